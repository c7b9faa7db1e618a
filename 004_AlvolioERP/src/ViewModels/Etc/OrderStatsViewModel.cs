/*
 * Builds a per-staff order and shipping summary. SearchAsync picks the staff column from OwnerKind
 * and totals order counts and prices from ord. It also totals shipped item rows and quantities
 * from osan under the same filters, joins both with user names from rbac_users, and fills Rows
 * with a totals row on top. Selecting a non-total row while ShowDetail is on loads that staff
 * member's orders into DetailRows. The detail query reads the current filter values, not those
 * used by the last search.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Text;
using System.Windows;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Doc;
using Alvolio.ERP.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alvolio.ERP.ViewModels.Etc;

/// <summary>주문배송집계표 행(담당자)</summary>
public class OrderStatsRow
{
    /// <summary>
    /// Value of the column the search grouped by; LoadDetailAsync treats 0 as matching both 0 and
    /// NULL owner values, and the totals row also uses 0.
    /// </summary>
    public int Code { get; set; }              // 담당자 코드 (a_code/u_code/p_code)
    public string Name { get; set; } = "";     // 담당자명
    public decimal Cn { get; set; }            // 건수
    public decimal Tsg { get; set; }           // 소비자가
    public decimal Tbg1 { get; set; }          // 공급가
    public decimal Tbg2 { get; set; }          // 택배비
    /// <summary>
    /// Counts matched osan rows (COUNT(S.okey)), so an order with three item rows adds 3 and one
    /// with none adds 0.
    /// </summary>
    public decimal Scn { get; set; }           // 배송상품종수 (osan)
    public decimal Tsu { get; set; }           // 배송상품수량 (osu)
    /// <summary>
    /// Marks the totals row placed at index 0; the detail handlers skip it.
    /// </summary>
    public bool IsSummary { get; set; }        // 합계 행 여부
}

/// <summary>쇼핑몰 콤보 아이템</summary>
public class ShopItem
{
    public int Code { get; set; }
    public string Display { get; set; } = "";
}

/// <summary>주문상태 콤보 아이템</summary>
public class OrderStatusItem
{
    public int Value { get; set; }             // gu 값 (0,1,2,3)
    public string Display { get; set; } = "";  // "0 신규" 형태
}

public partial class OrderStatsViewModel : ObservableObject
{
    // ═══════════════════════════════════════════════════════════
    // 검색 조건
    // ═══════════════════════════════════════════════════════════
    [ObservableProperty] private DateTime _startDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Only the date part matters, because both bounds are written into the SQL as yyyy-MM-dd text.
    /// </summary>
    [ObservableProperty] private DateTime _endDate = DateTime.Today;

    /// <summary>
    /// The shop and status filters apply only when their Use flag is on and an item is selected;
    /// otherwise the query spans every shop or status.
    /// </summary>
    [ObservableProperty] private bool _useShopFilter;
    [ObservableProperty] private ShopItem? _selectedShop;

    /// <summary>신규/포장중/포장완료/발송완료</summary>
    [ObservableProperty] private OrderStatusItem? _selectedStatus;

    /// <summary>등록자(a_code) / 수정자(u_code) / 포장자(p_code)</summary>
    [ObservableProperty] private OrderOwnerKind _ownerKind = OrderOwnerKind.Packed;

    /// <summary>콤보박스 데이터 (쇼핑몰)</summary>
    public ObservableCollection<ShopItem> ShopItems { get; } = new();
    /// <summary>콤보박스 데이터 (주문상태)</summary>
    public ObservableCollection<OrderStatusItem> StatusItems { get; } = new();

    [ObservableProperty] private bool _useStatusFilter;

    // ═══════════════════════════════════════════════════════════
    // 집계 결과
    // ═══════════════════════════════════════════════════════════
    public ObservableCollection<OrderStatsRow> Rows { get; } = new();
    /// <summary>
    /// Number of staff rows, not counting the totals row.
    /// </summary>
    [ObservableProperty] private int _recordCount;
    /// <summary>
    /// Each change runs OnSelectedRowChanged, which reloads the detail list only while the panel is
    /// shown.
    /// </summary>
    [ObservableProperty] private OrderStatsRow? _selectedRow;

    // ═══════════════════════════════════════════════════════════
    // Detail 패널
    // ═══════════════════════════════════════════════════════════
    [ObservableProperty] private bool _showDetail;
    public ObservableCollection<OrderDetailRow> DetailRows { get; } = new();
    private int _detailLoadVersion;
    [ObservableProperty] private string _detailTitle = "세부내역";
    [ObservableProperty] private string _statusText = "대기중";

    /// <summary>
    /// Fills the fixed status list, preselects status 2 and starts the shop load without awaiting
    /// it, so ShopItems and SelectedShop can still be empty when the view first binds.
    /// </summary>
    public OrderStatsViewModel()
    {
        // 주문상태 아이템
        StatusItems.Add(new OrderStatusItem { Value = 0, Display = "0 신규" });
        StatusItems.Add(new OrderStatusItem { Value = 1, Display = "1 포장중" });
        StatusItems.Add(new OrderStatusItem { Value = 2, Display = "2 포장완료" });
        StatusItems.Add(new OrderStatusItem { Value = 3, Display = "3 발송완료" });
        SelectedStatus = StatusItems[2]; // 기본: 2 포장완료

        _ = LoadShopsAsync();
    }

    private async Task LoadShopsAsync()
    {
        try
        {
            ShopItems.Clear();
            // Shops come from gere rows with codes 30 through 39, in code order.
            var dt = await CalrirenDB.DtAsync(@"SELECT code, name FROM gere WHERE code BETWEEN 30 AND 39 ORDER BY code");
            foreach (DataRow dr in dt.Rows)
            {
                int code = Calriren.CalrirenInt(dr["code"]);
                ShopItems.Add(new ShopItem
                {
                    Code = code,
                    Display = $"{code} : {Calriren.CalrirenNull(dr["name"])}"
                });
            }
            // The first shop is preselected, but it filters only when UseShopFilter is on.
            if (ShopItems.Count > 0) SelectedShop = ShopItems[0];
        }
        catch { /* 콤보만 로드 실패해도 조회는 가능하게 */ }
    }

    // ═══════════════════════════════════════════════════════════
    // 조회 (담당자별 집계 + 배송상품 집계 JOIN)
    // ═══════════════════════════════════════════════════════════
    [RelayCommand]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";

            // LoadDetailAsync repeats this mapping; both must give the same column, or detail
            // orders will not match the summary row. Unknown values fall back to p_code.
            string ownerCol = OwnerKind switch
            {
                OrderOwnerKind.Registered => "a_code",
                OrderOwnerKind.Updated => "u_code",
                OrderOwnerKind.Packed => "p_code",
                _ => "p_code"
            };

            string d1 = StartDate.ToString("yyyy-MM-dd");
            string d2 = EndDate.ToString("yyyy-MM-dd");

            // 1) 담당자별 집계
            var sbOrd = new StringBuilder();
            // COUNT(*) counts every order, so the group of orders with no owner also gets its
            // real cn alongside its price sums.
            sbOrd.Append($"SELECT {ownerCol} AS code, COUNT(*) AS cn,");
            sbOrd.Append(" SUM(osg) AS tsg, SUM(obg1) AS tbg1, SUM(obg2) AS tbg2");
            sbOrd.Append(" FROM ord");
            sbOrd.Append($" WHERE jdate BETWEEN '{d1}' AND '{d2} 99'");
            if (UseShopFilter && SelectedShop != null) sbOrd.Append($" AND code = {SelectedShop.Code}");
            if (UseStatusFilter && SelectedStatus != null) sbOrd.Append($" AND gu = {SelectedStatus.Value}");
            sbOrd.Append($" GROUP BY {ownerCol}");

            // 2) 담당자별 배송상품 집계 (osan JOIN)
            var sbOs = new StringBuilder();
            // The LEFT JOIN keeps orders that have no osan rows, so they still count toward this
            // owner's group with nothing added to scn or tsu.
            sbOs.Append($"SELECT O.{ownerCol} AS code, COUNT(S.okey) AS scn, SUM(S.osu) AS tsu");
            sbOs.Append(" FROM ord O LEFT JOIN osan S ON O.xkey = S.xkey");
            sbOs.Append($" WHERE O.jdate BETWEEN '{d1}' AND '{d2} 99'");
            if (UseShopFilter && SelectedShop != null) sbOs.Append($" AND O.code = {SelectedShop.Code}");
            if (UseStatusFilter && SelectedStatus != null) sbOs.Append($" AND O.gu = {SelectedStatus.Value}");
            sbOs.Append($" GROUP BY O.{ownerCol}");

            // The staff list comes from A. B and the user names are left-joined, so a staff member
            // with no item rows gets NULL scn and tsu. A NULL owner group never matches in either
            // join, because NULL = NULL is not true.
            string wholeSql =
                $"SELECT A.code, U.name, A.cn, A.tsg, A.tbg1, A.tbg2, B.scn, B.tsu" +
                $" FROM ({sbOrd}) A" +
                $" LEFT JOIN ({sbOs}) B ON A.code = B.code" +
                $" LEFT JOIN rbac_users U ON A.code = U.user_code";

            // The busy dialog reports progress 10, then 90. A null result returns at once, leaving
            // Rows unchanged and "조회중..." in the status.
            var dt = await CalrirenBusyDialog.RunAsync(Application.Current.MainWindow, "주문배송집계 조회 중...",
                async (progress, sub, ct) =>
                {
                    sub.Report("담당자별 집계 쿼리...");
                    progress.Report(10);
                    var result = await CalrirenDB.DtAsync(wholeSql, ct);
                    progress.Report(90);
                    return result;
                });
            if (dt == null) return;

            Rows.Clear();
            // Totals are added up while the rows are read, so they always equal the sum of the
            // listed staff rows.
            var summary = new OrderStatsRow { Code = 0, Name = "합계", IsSummary = true };
            foreach (DataRow dr in dt.Rows)
            {
                int code = Calriren.CalrirenInt(dr["code"]);
                // Code 0 with no user name is labelled "(미지정)"; any other missing name stays
                // empty.
                var row = new OrderStatsRow
                {
                    Code = code,
                    Name = (code == 0 && string.IsNullOrEmpty(Calriren.CalrirenNull(dr["name"]))) ? "(미지정)" : Calriren.CalrirenNull(dr["name"]),
                    Cn = Calriren.CalrirenDec(dr["cn"]),
                    Tsg = Calriren.CalrirenDec(dr["tsg"]),
                    Tbg1 = Calriren.CalrirenDec(dr["tbg1"]),
                    Tbg2 = Calriren.CalrirenDec(dr["tbg2"]),
                    Scn = Calriren.CalrirenDec(dr["scn"]),
                    Tsu = Calriren.CalrirenDec(dr["tsu"])
                };
                Rows.Add(row);
                summary.Cn += row.Cn;
                summary.Tsg += row.Tsg;
                summary.Tbg1 += row.Tbg1;
                summary.Tbg2 += row.Tbg2;
                summary.Scn += row.Scn;
                summary.Tsu += row.Tsu;
            }
            // Inserted after the loop so its sums cover every row. For example, staff rows with cn
            // 5 and 3 give a totals cn of 8 and a RecordCount of 2.
            Rows.Insert(0, summary); // 합계 행을 맨 위에

            RecordCount = Rows.Count - 1; // 합계 행 제외
            StatusText = $"조회완료 — {RecordCount}건 · {d1} ~ {d2}";
        }
        catch (Exception ex)
        {
            // On failure, Rows keeps whatever was cleared or added before the exception.
            StatusText = "조회 실패: " + ex.Message;
            MessageBox.Show("주문배송집계 조회 실패: " + ex.Message, "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ══════════════════════════════════════════════════════════════
    // 주문배송관리 띄우기 (포장자 컬럼 팝업)
    // ══════════════════════════════════════════════════════════════
    public async Task OpenOrderManageAsync(string xkey)
    {
        // An empty key or an unresolved view model returns silently. The order loads before the
        // window is built, and Show leaves the window modeless.
        if (string.IsNullOrEmpty(xkey)) return;
        var vm = App.GetService<OrderManageViewModel>();
        if (vm == null) return; // OrderManageViewModel DI 등록 필요 (App.cs)
        await vm.LoadAsync(xkey);
        var win = new OrderManageFloatingWindow
        {
            DataContext = vm,
            Title = "주문배송 — " + xkey,
            Owner = Application.Current.MainWindow,
        };
        win.Show();
    }

    public async Task LoadDetailAsync(OrderStatsRow row)
    {
        int version = ++_detailLoadVersion;
        try
        {
            DetailRows.Clear();
            // The totals row has no single owner, so selecting it only clears the list and resets
            // the title.
            if (row.IsSummary) { DetailTitle = "세부내역"; return; }

            string ownerCol = OwnerKind switch
            {
                OrderOwnerKind.Registered => "a_code",
                OrderOwnerKind.Updated => "u_code",
                OrderOwnerKind.Packed => "p_code",
                _ => "p_code"
            };
            string d1 = StartDate.ToString("yyyy-MM-dd");
            string d2 = EndDate.ToString("yyyy-MM-dd");

            var sb = new StringBuilder();
            sb.Append("SELECT xkey, jdate, jname, bname, gu, osg, obg1, obg2, bno");
            sb.Append(" FROM ord");
            // Code 0 stands for the unassigned group and matches both 0 and NULL, so the list
            // covers every order that the summary could have placed in that group.
            string where = row.Code == 0
                ? $"({ownerCol} = 0 OR {ownerCol} IS NULL)"
                : $"{ownerCol} = {row.Code}";
            sb.Append($" WHERE {where}");
            // Repeats SearchAsync's filters so the listed orders belong to the selected summary
            // row.
            sb.Append($" AND jdate BETWEEN '{d1}' AND '{d2} 99'");
            if (UseShopFilter && SelectedShop != null) sb.Append($" AND code = {SelectedShop.Code}");
            if (UseStatusFilter && SelectedStatus != null) sb.Append($" AND gu = {SelectedStatus.Value}");
            sb.Append(" ORDER BY jdate DESC");

            var dt = await CalrirenDB.DtAsync(sb.ToString());
            if (version != _detailLoadVersion) return;
            foreach (DataRow dr in dt.Rows)
            {
                // Labels follow the StatusItems values; any other gu gives an empty label.
                int gu = Calriren.CalrirenInt(dr["gu"]);
                DetailRows.Add(new OrderDetailRow
                {
                    Xkey = Calriren.CalrirenNull(dr["xkey"]),
                    Jdate = Calriren.CalrirenNull(dr["jdate"]),
                    Jname = Calriren.CalrirenNull(dr["jname"]),
                    Bname = Calriren.CalrirenNull(dr["bname"]),
                    Gu = gu,
                    GuLabel = gu switch
                    {
                        0 => "신규",
                        1 => "포장중",
                        2 => "포장완료",
                        3 => "발송완료",
                        _ => ""
                    },
                    Osg = Calriren.CalrirenDec(dr["osg"]),
                    Obg1 = Calriren.CalrirenDec(dr["obg1"]),
                    Obg2 = Calriren.CalrirenDec(dr["obg2"]),
                    Bno = Calriren.CalrirenNull(dr["bno"])
                });
            }
            // The count in the title is the number of orders listed, newest jdate first.
            DetailTitle = $"{row.Name} — 세부내역 ({DetailRows.Count}건)";
        }
        catch (Exception ex)
        {
            // The error shows in the title, and rows added before the failure stay in the list.
            if (version != _detailLoadVersion) return;
            DetailTitle = "세부내역 로드 실패: " + ex.Message;
        }
    }

        /// <summary>
        /// Starts a detail load without awaiting it, only while the panel is open and the row is
        /// not the totals row.
        /// </summary>
        partial void OnSelectedRowChanged(OrderStatsRow? value)
        {
            if (ShowDetail && value != null && !value.IsSummary)
                _ = LoadDetailAsync(value);
        }

        /// <summary>
        /// Opening the panel loads the row that is already selected, because selections made while
        /// it was hidden loaded nothing.
        /// </summary>
        partial void OnShowDetailChanged(bool value)
        {
            if (value && SelectedRow != null && !SelectedRow.IsSummary)
                _ = LoadDetailAsync(SelectedRow);
        }
    }

    /// <summary>세부내역 행</summary>
    public class OrderDetailRow
    {
        public string Xkey { get; set; } = "";
        /// <summary>
        /// Kept as the text read from jdate.
        /// </summary>
        public string Jdate { get; set; } = "";
        public string Jname { get; set; } = "";
        public string Bname { get; set; } = "";
        public int Gu { get; set; }
        public string GuLabel { get; set; } = "";
        public decimal Osg { get; set; }
        public decimal Obg1 { get; set; }
        public decimal Obg2 { get; set; }
        public string Bno { get; set; } = "";
    }
