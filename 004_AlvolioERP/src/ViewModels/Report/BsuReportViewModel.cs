/*
 * Builds a per-product quantity and amount summary from the tsan table for either the sales side
 * (mgu 21) or the purchase side (mgu 11), and loads the transaction lines for one selected product
 * on demand. SearchAsync copies the chosen dates into _qStart/_qEnd and runs a grouped query. That
 * query filters by the sign of su and, optionally, by a gcode range, and a rounded average column
 * is then added on the client. LoadDetailAsync reuses that saved period with the current
 * IsPurchase and Deal values. Permissions decide the starting direction and whether searching is
 * enabled.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.ViewModels.Report;

public partial class BsuReportViewModel : ObservableObject
{
    /// <summary>
    /// When null, both CanSales and CanPurchase are true, so nothing is restricted.
    /// </summary>
    private readonly PermissionService? _perm;

    [ObservableProperty] private DateTime _startDate;
    [ObservableProperty] private DateTime _endDate;

    // 마지막 조회시점의 기간 (DetailView가 현재 날짜선택 컨트롤 값과
    // 분리된 채로 동일 기간 상세 거래내역을 조회하기 위함)
    private DateTime _qStart;
    private DateTime _qEnd;
    private int _detailVersion;
    [ObservableProperty] private bool _isPurchase;
    [ObservableProperty] private DealType _deal;
    /// <summary>
    /// Applied only when both GubunFrom and GubunTo are also set.
    /// </summary>
    [ObservableProperty] private bool _useGubunFilter;
    [ObservableProperty] private GubunGItem? _gubunFrom;
    [ObservableProperty] private GubunGItem? _gubunTo;
    [ObservableProperty] private DataView? _rowsView;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText;
    [ObservableProperty] private bool _showDetail;
    /// <summary>
    /// Changing this while ShowDetail is on reloads DetailRows for the new row.
    /// </summary>
    [ObservableProperty] private DataRowView? _selectedRow;
    [ObservableProperty] private string _detailTitle;
    [ObservableProperty] private bool _isLoadingDetail;

    /// <summary>
    /// Filled once by LoadGubunAsync in gcode order, so the first and last items bound the full
    /// range.
    /// </summary>
    public ObservableCollection<GubunGItem> GubunItems { get; } = new();
    public ObservableCollection<BsuDetailRow> DetailRows { get; } = new();

    /// <summary>
    /// 선택 상품의 마지막 조회 기간(_qStart~_qEnd, 즉 마지막 "조회" 시점의 날짜 선택대로,
    /// 현재 날짜선택 컨트롤 값과 같다고 보장하지 않음) 상세 거래내역 조회.
    /// IsPurchase/Deal 필터는 현재 값 그대로 적용.
    /// </summary>
    private async Task LoadDetailAsync(DataRowView drv)
    {
        var ver = ++_detailVersion;
        try
        {
            var scode = Calriren.CalrirenInt(drv["scode"]);
            var sname = Calriren.CalrirenNull(drv["sname"]);
            IsLoadingDetail = true;
            DetailTitle = $"거래내역 — {sname}";
            var d1 = _qStart.ToString("yyyy-MM-dd");
            var d2 = _qEnd.ToString("yyyy-MM-dd");
            // Uses the same mgu mapping as SearchAsync, so the detail lines match the summary row
            // they expand.
            var mgu = IsPurchase ? 11 : 21;
            // The per-line amount is computed as su times this column rather than read from a
            // stored total.
            var tgemCol = IsPurchase ? "ig" : "tg";
            // Same sign rule as the summary: InOut keeps positive su, Refund keeps negative su,
            // and All adds no condition.
            var dealW = Deal switch
            {
                DealType.InOut => "AND T.su > 0",
                DealType.Refund => "AND T.su < 0",
                _ => ""
            };
            // The INNER JOIN drops lines without a matching mtig header, while the LEFT JOINs keep
            // lines whose product or gere code has no entry and turn the missing names into empty
            // strings.
            var sql = $@"SELECT T.mday AS Mday, IFNULL(G.name,'') AS GereName, IFNULL(S.kug,'') AS Kug, IFNULL(S.unit,'') AS Unit,
 T.su AS Su, T.{tgemCol} AS Tg, T.su * T.{tgemCol} AS Gem, IFNULL(T.pbg,'') AS Pbg
 FROM tsan T INNER JOIN mtig M ON T.mgu=M.mgu AND T.mday=M.mday AND T.no1=M.no1 LEFT JOIN sang S ON T.scode=S.scode LEFT JOIN gere G ON M.code=G.code
 WHERE T.scode={scode} AND T.mgu={mgu} AND T.mday BETWEEN '{d1}' AND '{d2}'
 {dealW}
 ORDER BY T.mday, M.no1, T.no2";
            var dt = await CalrirenDB.DtAsync(sql);
            if (ver != _detailVersion) return;
            // Cleared only after the query succeeds, so the previous lines stay visible while
            // loading.
            DetailRows.Clear();
            foreach (DataRow r in dt.Rows)
            {
                DetailRows.Add(new BsuDetailRow
                {
                    Mday = Calriren.CalrirenNull(r["Mday"]),
                    GereName = Calriren.CalrirenNull(r["GereName"]),
                    Kug = Calriren.CalrirenNull(r["Kug"]),
                    Unit = Calriren.CalrirenNull(r["Unit"]),
                    Su = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Su"])),
                    Tg = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Tg"])),
                    Gem = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Gem"])),
                    Pbg = Calriren.CalrirenNull(r["Pbg"]),
                });
            }
        }
        catch (Exception ex)
        {
            if (ver != _detailVersion) return;
            // The error is shown in the title because the detail panel has no separate status
            // field.
            DetailTitle = $"거래내역 — 조회 실패: {ex.Message}";
            DetailRows.Clear();
        }
        finally
        {
            if (ver == _detailVersion) IsLoadingDetail = false;
        }
    }

    /// <summary>
    /// The two flags combine with IsPurchase in CanSearch and in the constructor's direction
    /// choice.
    /// </summary>
    public bool CanSales => _perm?.Has("매출.조회") ?? true;
    public bool CanPurchase => _perm?.Has("매입.조회") ?? true;

    public string DealInOutLabel => IsPurchase ? "입고" : "출고";
    public string DealAllLabel => "전체";
    /// <summary>
    /// Purchase mode gives All its own label, while in sales mode All falls through to the default
    /// label.
    /// </summary>
    public string ReportTitle => IsPurchase
        ? Deal switch { DealType.InOut => "상품입고", DealType.Refund => "매입반품", DealType.All => "상품매입", _ => "상품매출" }
        : Deal switch { DealType.InOut => "상품출고", DealType.Refund => "매출반품", _ => "상품매출" };

    public string QtyColName => IsPurchase
        ? Deal switch { DealType.InOut => "입고수량", DealType.Refund => "반품수량", DealType.All => "매입수량", _ => "매출수량" }
        : Deal switch { DealType.InOut => "출고수량", DealType.Refund => "반품수량", _ => "매출수량" };

    public string SumColName => IsPurchase
        ? Deal switch { DealType.InOut => "입고합계", DealType.Refund => "반품합계", DealType.All => "매입합계", _ => "매출합계" }
        : Deal switch { DealType.InOut => "출고합계", DealType.Refund => "반품합계", _ => "매출합계" };

    public BsuReportViewModel(PermissionService? perm = null)
    {
        StartDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        EndDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).AddDays(-1);
        // Set on the field directly, so OnDealChanged does not run during construction.
        _deal = DealType.Refund; // 엑셀 원본 기본값: "반품" 라디오 선택
        _statusText = "대기중";
        _detailTitle = "거래내역";
        _perm = perm;
        // Runs without awaiting, so GubunItems fills after the constructor returns.
        _ = LoadGubunAsync();
        if (!IsPurchase && !CanSales && CanPurchase) IsPurchase = true;
        if (IsPurchase && !CanPurchase && CanSales) IsPurchase = false;
    }

    private async Task LoadGubunAsync()
    {
        try
        {
            GubunItems.Clear();
            foreach (DataRow r in (await CalrirenDB.DtAsync("SELECT gcode, gname FROM sagu ORDER BY gcode")).Rows)
                GubunItems.Add(new GubunGItem { GCode = Calriren.CalrirenNull(r["gcode"]), GName = Calriren.CalrirenNull(r["gname"]) });
            if (GubunItems.Count > 0)
            {
                GubunFrom = GubunItems[0];
                GubunTo = GubunItems[^1];
            }
            // Turns the group filter off when no groups exist, because there would be no bounds to
            // pick.
            if (GubunItems.Count == 0) UseGubunFilter = false;
        }
        catch (Exception ex)
        {
            StatusText = $"구분 목록 조회 실패: {ex.Message}";
        }
    }

    /// <summary>
    /// Enables Search only for the direction the user may view; OnIsPurchaseChanged re-evaluates
    /// it.
    /// </summary>
    private bool CanSearch() => IsPurchase ? CanPurchase : CanSales;

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            // This saved period is what LoadDetailAsync uses, even if the date pickers change
            // later.
            _qStart = StartDate;
            _qEnd = EndDate;
            var d1 = _qStart.ToString("yyyy-MM-dd");
            var d2 = _qEnd.ToString("yyyy-MM-dd");
            var mgu = IsPurchase ? 11 : 21;
            var tgemCol = IsPurchase ? "igem" : "tgem";
            var dealW = Deal switch
            {
                DealType.InOut => "AND su > 0",
                DealType.Refund => "AND su < 0",
                _ => ""
            };
            // All three conditions must hold; otherwise the query runs unfiltered with no
            // parameters.
            var useGubun = UseGubunFilter && GubunFrom != null && GubunTo != null;
            // This WHERE belongs to the outer query, so groups are filtered after aggregation and
            // the join.
            var gubunW = useGubun
                ? "WHERE s.gcode BETWEEN @gubunFrom AND @gubunTo"
                : "";
            var gubunParams = useGubun
                ? new (string, object)[] { ("@gubunFrom", GubunFrom!.GCode.PadLeft(3, '0')), ("@gubunTo", GubunTo!.GCode.PadLeft(3, '0')) }
                : Array.Empty<(string, object)>();
            // The subquery sums su and the amount per scode. The INNER JOIN then omits products
            // with no matching tsan rows in the period and tsan codes with no sang row.
            var sql = $@"
                SELECT s.scode, s.sname, s.kug, s.unit, b.tsu, b.tgem
                FROM sang s
                INNER JOIN (
                    SELECT scode, SUM(su) AS tsu, SUM({tgemCol}) AS tgem
                    FROM tsan
                    WHERE mgu = {mgu}
                      AND mday BETWEEN '{d1}' AND '{d2}'
                      {dealW}
                    GROUP BY scode
                ) b ON s.scode = b.scode
                {gubunW}
                ORDER BY s.sname, s.kug";
            var dt = await CalrirenBusyDialog.RunAsync(System.Windows.Application.Current.MainWindow, "반품합계 조회중...", async (progress, subProgress, ct) =>
            {
                subProgress.Report("집계 조회...");
                progress.Report(10);
                var result = await CalrirenDB.DtAsync(sql, ct, gubunParams);
                progress.Report(90);
                progress.Report(100);
                subProgress.Report("완료");
                return result;
            });
            // A null result from the busy dialog is treated as cancellation, and the previous
            // results are kept.
            if (dt == null) { StatusText = "취소됨"; return; }

            // The average is derived here rather than in SQL so that a zero quantity can be mapped
            // to 0 instead of dividing.
            if (!dt.Columns.Contains("avg")) dt.Columns.Add("avg", typeof(decimal));
            foreach (DataRow r in dt.Rows)
            {
                decimal tsu = r["tsu"] == DBNull.Value ? 0 : Convert.ToDecimal(r["tsu"]);
                decimal tgem = r["tgem"] == DBNull.Value ? 0 : Convert.ToDecimal(r["tgem"]);
                // Math.Round uses banker's rounding here: tgem 25 over tsu 10 gives 2.5, which
                // becomes 2, and tsu 0 gives 0.
                r["avg"] = tsu != 0 ? Math.Round(tgem / tsu, 0) : 0m;
            }

            // Replacing the view rebinds the grid; SelectedRow from the old table may still point
            // at an old row.
            RowsView = dt.DefaultView;
            RecordCount = dt.Rows.Count;
            StatusText = RecordCount == 0
                ? $"조회완료 — 결과 없음 · {d1} ~ {d2} · {ReportTitle}"
                : $"조회완료 — {RecordCount}건 · {d1} ~ {d2} · {ReportTitle}";
        }
        catch (Exception ex)
        {
            StatusText = $"조회 실패: {ex.Message}";
            // Failures update the status text and also show a modal box.
            System.Windows.MessageBox.Show($"반품합계 조회 실패: {ex.Message}", "오류",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    partial void OnIsPurchaseChanged(bool value)
    {
        // The permission that CanSearch checks depends on IsPurchase, so the command state must be
        // refreshed.
        SearchCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(DealInOutLabel));
        OnPropertyChanged(nameof(DealAllLabel));
        OnPropertyChanged(nameof(ReportTitle));
        OnPropertyChanged(nameof(QtyColName));
        OnPropertyChanged(nameof(SumColName));
    }

    partial void OnDealChanged(DealType value)
    {
        // DealInOutLabel depends only on IsPurchase, so it is not raised here.
        OnPropertyChanged(nameof(ReportTitle));
        OnPropertyChanged(nameof(QtyColName));
        OnPropertyChanged(nameof(SumColName));
    }

    partial void OnShowDetailChanged(bool value)
    {
        // Opening the panel loads details for the row that is already selected; selecting rows
        // while it is closed loads nothing.
        if (value && SelectedRow != null) _ = LoadDetailAsync(SelectedRow);
    }

    partial void OnSelectedRowChanged(DataRowView? value)
    {
        // Clearing the selection leaves the last detail lines in place.
        if (value != null && ShowDetail) _ = LoadDetailAsync(value);
    }
}
