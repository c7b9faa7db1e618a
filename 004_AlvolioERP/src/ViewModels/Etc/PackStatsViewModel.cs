/*
 * Declares plain data rows for a packing-performance report. They hold a gift item choice, a
 * per-packer totals row with flags for the totals and unassigned rows, and a detail row with an
 * order key, date, name, quantity and a numeric Pck value with its label.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alvolio.ERP.ViewModels.Etc;

/// <summary>
/// A combo item for a gift product, keyed by a text goods code instead of an int.
/// </summary>
public class SagItem
{
    public string GCode { get; set; } = "";     // 사은품 코드 (goods key)
    public string Display { get; set; } = "";   // "코드 : 품명"
}

/// <summary>포장실적집계표 행(포장자)</summary>
public class PackStatsRow
{
    public int Code { get; set; }              // 포장자 코드 (p_code)
    public string Name { get; set; } = "";     // 포장자명
    public decimal Cn { get; set; }            // ord 배송건수
    public decimal Scn { get; set; }           // 포장상품종수 (osan)
    public decimal Pcn { get; set; }           // 포장건수
    public decimal Psu { get; set; }           // 포장상품수량
    public bool IsSummary { get; set; }        // 합계 행
    public bool IsNullOwner { get; set; }      // p_code NULL (미지정) 행 구분 배경색
}

/// <summary>포장실적 Detail 행</summary>
public class PackDetailRow
{
    public string Xkey { get; set; } = "";
    public string Jdate { get; set; } = "";
    public string Sname { get; set; } = "";
    public decimal Osu { get; set; }
    public int Pck { get; set; }
    public string PckLabel { get; set; } = "";
}

/*
 * Loads a list of group codes when it is built, and then totals order rows per packing owner for a
 * date range. The owner column comes from PackOwnerKind, and optional status and group filters
 * narrow the rows. Each search refills Rows with a summary row first. Selecting a row while
 * ShowDetail is on loads that owner's lines into DetailRows. Detail loads read the current filter
 * properties rather than the ones used at search time, so changing a filter without searching
 * again can make the detail differ from the totals shown. OpenOrderManageAsync loads the order
 * view model before it creates the window.
 */
public partial class PackStatsViewModel : ObservableObject
{
    /// <summary>
    /// Filled by LoadSagsAsync, which also selects the first item.
    /// </summary>
    public ObservableCollection<SagItem> SagItems { get; } = [];
    public ObservableCollection<OrderStatusItem> StatusItems { get; } = [];
    public ObservableCollection<PackStatsRow> Rows { get; } = [];

    /// <summary>
    /// Defaults to the first day of the current month, and EndDate defaults to today. Both are
    /// formatted as yyyy-MM-dd before they go into the SQL text.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private bool _useSagFilter;
    [ObservableProperty] private SagItem? _selectedSag;
    /// <summary>
    /// Chooses the column that rows are grouped by. Both SearchAsync and LoadDetailAsync read it.
    /// </summary>
    [ObservableProperty] private PackOwnerKind _packOwnerKind = PackOwnerKind.Completed;
    [ObservableProperty] private bool _useStatusFilter;
    [ObservableProperty] private OrderStatusItem? _selectedStatus;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "대기중";
    [ObservableProperty] private PackStatsRow? _selectedRow;
    [ObservableProperty] private bool _showDetail;
    [ObservableProperty] private string _detailTitle = "세부내역";

    public ObservableCollection<PackDetailRow> DetailRows { get; } = [];

    public PackStatsViewModel()
    {
        StatusItems.Add(new OrderStatusItem { Value = 0, Display = "0 신규" });
        StatusItems.Add(new OrderStatusItem { Value = 1, Display = "1 포장중" });
        StatusItems.Add(new OrderStatusItem { Value = 2, Display = "2 포장완료" });
        StatusItems.Add(new OrderStatusItem { Value = 3, Display = "3 발송완료" });
        // Index 2 is selected by default, but it has no effect until UseStatusFilter is set.
        SelectedStatus = StatusItems[2]; // 기본 2 포장완료

        // This call is not awaited, so the constructor returns before the list is filled.
        // LoadSagsAsync swallows any exception, which can leave the list empty or partly filled.
        _ = LoadSagsAsync();
    }

    private async System.Threading.Tasks.Task LoadSagsAsync()
    {
        try
        {
            SagItems.Clear();
            var dt = await CalrirenDB.DtAsync("SELECT gcode, gname FROM sag1 ORDER BY gcode");
            foreach (DataRow r in dt.Rows)
            {
                var code = Calriren.CalrirenNull(r["gcode"]);
                SagItems.Add(new SagItem { GCode = code, Display = code + " : " + Calriren.CalrirenNull(r["gname"]) });
            }
            // The query orders by gcode, so the lowest code is selected. It is used only when
            // UseSagFilter is true.
            if (SagItems.Count > 0) SelectedSag = SagItems[0];
        }
        catch { }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";

            // 담당자 기준 컬럼명
            var by = PackOwnerKind switch
            {
                PackOwnerKind.Warehouse => "a_code",
                PackOwnerKind.Stacked => "u_code",
                PackOwnerKind.Completed => "p_code",
                _ => "p_code",
            };

            var sd = StartDate.ToString("yyyy-MM-dd");
            var ed = EndDate.ToString("yyyy-MM-dd");

            var prms = new System.Collections.Generic.List<(string, object)>();
            var sub = new System.Text.StringBuilder();
            sub.Append($"SELECT P.{by} AS code,");
            // Only the first count is DISTINCT on xkey, the second is DISTINCT on okey and the
            // third is not DISTINCT. For example, one ord row that joins two osan rows, each
            // matching one osp row, counts 1, 2 and 2.
            sub.Append(" COUNT(DISTINCT O.xkey) AS cn,");
            sub.Append(" COUNT(DISTINCT S.okey) AS scn,");
            sub.Append(" COUNT(P.okey) AS pcn,");
            sub.Append(" SUM(P.osu) AS psu");
            sub.Append(" FROM ord O");
            // The LEFT JOINs keep ord rows that have no match. Those rows get a NULL owner and
            // form their own group.
            sub.Append(" LEFT JOIN osan S ON O.xkey = S.xkey");
            sub.Append(" LEFT JOIN osp P ON S.okey = P.okey");
            sub.Append($" WHERE O.jdate BETWEEN '{sd}' AND '{ed} 99'");
            if (UseStatusFilter && SelectedStatus != null)
                sub.Append($" AND O.gu = {SelectedStatus.Value}");
            if (UseSagFilter && SelectedSag != null && !string.IsNullOrEmpty(SelectedSag.GCode))
            {
                // The group code is bound as a parameter. A condition on S after the LEFT JOIN
                // drops ord rows that have no osan match.
                sub.Append(" AND S.sg1 = @sg1");
                prms.Add(("@sg1", SelectedSag.GCode));
            }
            sub.Append($" GROUP BY P.{by}");

            // 사용자명 조인
            var sql = $"SELECT A.code, U.name, A.cn, A.scn, A.pcn, A.psu" +
                      $" FROM ({sub}) A" +
                      $" LEFT JOIN rbac_users U ON A.code = U.user_code";

            var dt = await Views.Dialogs.CalrirenBusyDialog.RunAsync(
                System.Windows.Application.Current.MainWindow,
                "포장상품집계 조회 중...",
                async (progress, sub2, ct) => {
                    sub2.Report("담당자별 포장 집계 쿼리...");
                    progress.Report(10);
                    var d = await CalrirenDB.DtAsync(sql, ct, prms.ToArray());
                    progress.Report(90);
                    return d;
                });
            // A null result returns before Rows is touched, so the previous results stay on
            // screen.
            if (dt == null) return;

            Rows.Clear();
            var sum = new PackStatsRow { Code = 0, Name = "합계", IsSummary = true };

            foreach (DataRow r in dt.Rows)
            {
                // A NULL code becomes 0 and sets IsNullOwner. The flag tells it apart from a real
                // 0. LoadDetailAsync uses the flag to choose between IS NULL and = 0.
                var isNull = r["code"] == DBNull.Value;
                var code = isNull ? 0 : Calriren.CalrirenInt(r["code"]);

                var row = new PackStatsRow
                {
                    Code = code,
                    IsNullOwner = isNull,
                    Name = isNull ? "(미포장)" : (code == 0 ? "(미지정)" : Calriren.CalrirenNull(r["name"])),
                    Cn = Calriren.CalrirenDec(r["cn"]),
                    Scn = Calriren.CalrirenDec(r["scn"]),
                    Pcn = Calriren.CalrirenDec(r["pcn"]),
                    Psu = Calriren.CalrirenDec(r["psu"]),
                };
                Rows.Add(row);

                sum.Cn += row.Cn;
                sum.Scn += row.Scn;
                sum.Pcn += row.Pcn;
                sum.Psu += row.Psu;
            }

            // The summary row is inserted after the loop so it holds the full totals. With no
            // result rows, Rows holds only the summary and RecordCount is 0.
            Rows.Insert(0, sum);
            RecordCount = Rows.Count - 1; // 합계 제외

            StatusText = $"조회완료 — {RecordCount}건 · {sd} ~ {ed}";
        }
        catch (Exception ex)
        {
            StatusText = "조회 실패: " + ex.Message;
            System.Windows.MessageBox.Show("포장상품집계 조회 실패: " + ex.Message, "오류",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>주문배송 창 열기 — xkey로 상세 로드 후 표시</summary>
    public async System.Threading.Tasks.Task OpenOrderManageAsync(string xkey)
    {
        // An empty xkey, or no registered view model, opens nothing.
        if (string.IsNullOrEmpty(xkey)) return;
        var vm = App.GetService<Doc.OrderManageViewModel>();
        if (vm == null) return;
        // The order is loaded before the window exists, so the window opens with data. Show is not
        // modal.
        await vm.LoadAsync(xkey);
        var win = new Views.Doc.OrderManageFloatingWindow
        {
            DataContext = vm,
            Title = "주문배송 — " + xkey,
            Owner = System.Windows.Application.Current.MainWindow
        };
        win.Show();
    }

    private int _detailLoadVersion;

    public async System.Threading.Tasks.Task LoadDetailAsync(PackStatsRow row)
    {
        int version = ++_detailLoadVersion;
        try
        {
            DetailRows.Clear();
            // The summary row clears the detail and resets the title without running a query.
            if (row.IsSummary) { DetailTitle = "세부내역"; return; }

            // 담당자 기준 컬럼
            var by = PackOwnerKind switch
            {
                PackOwnerKind.Warehouse => "a_code",
                PackOwnerKind.Stacked => "u_code",
                PackOwnerKind.Completed => "p_code",
                _ => "p_code",
            };

            var sd = StartDate.ToString("yyyy-MM-dd");
            var ed = EndDate.ToString("yyyy-MM-dd");

            var prms = new System.Collections.Generic.List<(string, object)>();
            var sql = new System.Text.StringBuilder();
            sql.Append("SELECT O.xkey, O.jdate, S.osna AS sname, P.osu, P.pck");
            sql.Append(" FROM ord O");
            sql.Append(" LEFT JOIN osan S ON O.xkey = S.xkey");
            sql.Append(" LEFT JOIN osp P ON S.okey = P.okey");

            // Mirrors the names chosen in SearchAsync. IsNullOwner gives IS NULL, code 0 gives =
            // 0, and any other code is compared directly.
            var where = row.IsNullOwner
                ? "P." + by + " IS NULL"
                : (row.Code == 0 ? "P." + by + " = 0" : $"P.{by} = {row.Code}");
            sql.Append($" WHERE {where}");
            sql.Append($" AND O.jdate BETWEEN '{sd}' AND '{ed} 99'");
            if (UseStatusFilter && SelectedStatus != null)
                sql.Append($" AND O.gu = {SelectedStatus.Value}");
            if (UseSagFilter && SelectedSag != null && !string.IsNullOrEmpty(SelectedSag.GCode))
            {
                sql.Append(" AND S.sg1 = @sg1");
                prms.Add(("@sg1", SelectedSag.GCode));
            }
            sql.Append(" ORDER BY O.jdate DESC, S.okey");

            // Unlike SearchAsync, this query runs without the busy dialog.
            var dt = await CalrirenDB.DtAsync(sql.ToString(), prms.ToArray());
            if (version != _detailLoadVersion) return;
            foreach (DataRow r in dt.Rows)
            {
                var pck = Calriren.CalrirenInt(r["pck"]);
                DetailRows.Add(new PackDetailRow
                {
                    Xkey = Calriren.CalrirenNull(r["xkey"]),
                    Jdate = Calriren.CalrirenNull(r["jdate"]),
                    Sname = Calriren.CalrirenNull(r["sname"]),
                    Osu = Calriren.CalrirenDec(r["osu"]),
                    Pck = pck,
                    PckLabel = pck switch
                    {
                        0 => "준비",
                        1 => "창고",
                        2 => "적재",
                        3 => "완료",
                        4 => "취소",
                        _ => "",
                    }
                });
            }
            DetailTitle = $"{row.Name} — 세부내역 ({DetailRows.Count}건)";
        }
        catch (Exception ex)
        {
            // Rows added before a failure stay in DetailRows, and the error shows in the title.
            if (version != _detailLoadVersion) return;
            DetailTitle = "세부내역 로드 실패: " + ex.Message;
        }
    }

    partial void OnSelectedRowChanged(PackStatsRow? value)
    {
        // Reads the backing field, which holds the same value as ShowDetail. Summary and null
        // selections load nothing.
        if (_showDetail && value != null && !value.IsSummary)
            _ = LoadDetailAsync(value);
    }

    partial void OnShowDetailChanged(bool value)
    {
        // Turning detail on loads the current selection. Turning it off leaves DetailRows as it
        // was.
        if (value && SelectedRow != null && !SelectedRow.IsSummary)
            _ = LoadDetailAsync(SelectedRow);
    }
}
