/*
 * Loads the delivery-type choices once at construction, then on each search builds a filtered join
 * query, turns its rows into OrdbgFeeRow items and recomputes the count and two fee sums shown in
 * the status line. BuildSql fills the parameter list that SearchAsync passes with the SQL, so
 * every @name in the text must have a matching entry. Rows, the totals and StatusText are the
 * state the view binds to. Opening a row resolves a separate order view model, loads it by the
 * row's key and shows it in a window owned by the main window.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Doc;
using System.Windows;

namespace Alvolio.ERP.ViewModels.Doc;

// ordbg + ord(주문자/수령인명) + gere 조인 조회.
public partial class OrderShippingFeeViewModel : ObservableObject
{
    private readonly AppState _appState;

    public ObservableCollection<OrdbgFeeRow>   Rows { get; } = new();
    public ObservableCollection<string> SearchFields { get; } =
        new() { "전체", "주문번호", "주문자명", "주문자전화", "수령인명", "수령인전화", "수령인 주소" };
    public ObservableCollection<ShipKindCode> ShipKindCodes { get; } = new();

    [ObservableProperty] private string _selectedField = "전체";
    [ObservableProperty] private ShipKindCode _selectedShipKind;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private DateTime _fromDate = DateTime.Today.AddDays(-15);
    [ObservableProperty] private DateTime _toDate = DateTime.Today;
    [ObservableProperty] private bool _igu;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "기간을 설정하고 조회하세요.";

    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private decimal _sumBgem;
    [ObservableProperty] private decimal _sumBsgem;

    public OrderShippingFeeViewModel(AppState appState)
    {
        _appState = appState;
        // The load is started but not awaited, so SelectedShipKind stays null until it finishes;
        // BuildSql reads it with a null-conditional and then adds no delivery-type condition.
        LoadShipKindsAsync();
    }

    private async Task LoadShipKindsAsync()
    {
        try
        {
            ShipKindCodes.Clear();
            // The entry with an empty Code means "no filter": BuildSql skips the gcode condition
            // for a blank code.
            ShipKindCodes.Add(new ShipKindCode { Code = "", Name = ">배송구분선택<" });
            var dt = await CalrirenDB.DtAsync("SELECT gcode, gname FROM sag1 ORDER BY gcode");
            foreach (DataRow r in dt.Rows)
                ShipKindCodes.Add(new ShipKindCode { Code = Calriren.CalrirenNull(r["gcode"]), Name = Calriren.CalrirenNull(r["gname"]) });
        }
        catch { }

        // A count of one means only the placeholder is left, because the query failed or returned
        // no rows, so the list is replaced with ShipKindCode.All().
        if (ShipKindCodes.Count <= 1)
        {
            ShipKindCodes.Clear();
            foreach (var s in ShipKindCode.All()) ShipKindCodes.Add(s);
        }

        SelectedShipKind = ShipKindCodes[0];
    }

    
	[RelayCommand]
    public async Task OpenOrderManageAsync(OrdbgFeeRow row)
    {
        // 방어 코드
        if (row == null || string.IsNullOrEmpty(row.Xkey)) return;

        // DI 컨테이너에서 OrderManageViewModel 인스턴스 가져오기
        var orderManageVM = App.GetService<OrderManageViewModel>();
        if (orderManageVM == null) // 인스턴스 생성 실패 시
        {
            StatusText = "OrderManageViewModel 인스턴스 생성 실패";
            return;
        }
        // 인스턴스 로드
        await orderManageVM.LoadAsync(row.Xkey);

        // Show is used rather than ShowDialog, so the list stays usable and several order windows
        // can be open at once.
        var win = new Alvolio.ERP.Views.Doc.OrderManageFloatingWindow
        {
            DataContext = orderManageVM,
            Title = $"주문배송 — {row.Xkey}",
            Owner = System.Windows.Application.Current.MainWindow
        };
        win.Show();
    }

    [RelayCommand]
    public async Task SearchAsync()
    {
        IsBusy = true;
        StatusText = "조회 중...";

        try
        {
            // Clearing before the query leaves the grid empty while it loads and also after an
            // error.
            Rows.Clear();
            var args = new List<(string, object)>();
            var dt = await CalrirenDB.DtAsync(BuildSql(args), args.ToArray());

            foreach (DataRow r in dt.Rows)
            {
                Rows.Add(new OrdbgFeeRow
                {
                    Xkey  = r.FStr("xkey"),
                    Gcode = r.FStr("gcode"),
                    Bdate = r.FStr("bdate"),
                    Bgem1 = r.FDec("bgem1"),
                    Bgem2 = r.FDec("bgem2"),
                    Bgem  = r.FDec("bgem"),
                    Igu   = r.FInt("igu") != 0,
                    Bsgem = r.FDec("bsgem"),
                    Jname = r.FStr("jname"),
                    Jtel  = r.FStr("jtel"),
                    Bname = r.FStr("bname"),
                    Btel  = r.FStr("btel"),
                    Bjuso = r.FStr("bjuso"),
                    Obno  = r.FStr("obno"),
                    Bigo  = r.FStr("bigo"),
                    GName = r.FStr("name"),
                });
            }

            // The totals come only from the loaded rows; for example, two rows with Bgem 3000 and
            // 2500 give SumBgem 5500, which the #,0 format shows as "5,500".
            TotalCount = Rows.Count;
            SumBgem    = Rows.Sum(r => r.Bgem);
            SumBsgem   = Rows.Sum(r => r.Bsgem);
            StatusText = $"총 {TotalCount}건 | 합계금액 {SumBgem:#,0} | 실배송비 {SumBsgem:#,0}";
        }
        catch (Exception ex)
        {
            StatusText = "조회 오류: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private string BuildSql(List<(string, object)> args)
    {
        // Only the date part is kept, and BETWEEN is inclusive at both ends, so both the From and
        // To days are included.
        var fromDate = FromDate.ToString("yyyy-MM-dd");
        var toDate   = ToDate.ToString("yyyy-MM-dd");

        string shipCon = "";
        if (!string.IsNullOrWhiteSpace(SelectedShipKind?.Code))
        {
            shipCon = " AND A.gcode = @gcode";
            args.Add(("gcode", SelectedShipKind.Code.Trim()));
        }

        // When Igu is checked, only rows with A.igu = 0 are kept.
        string guCon = Igu ? " AND A.igu = 0" : "";

        string searchCon = "";
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var s = SearchText.Trim();
            // A field with no case here, such as the first "all" entry, adds no condition and no
            // parameter, so the search text is ignored for it.
            searchCon = SelectedField switch
            {
                "주문번호"    => " AND A.xkey LIKE @search",
                "주문자명"    => " AND B.jname LIKE @search",
                "주문자전화"  => " AND B.jtel LIKE @search",
                "수령인명"    => " AND B.bname LIKE @search",
                "수령인전화"  => " AND B.btel LIKE @search",
                "수령인 주소" => " AND B.bjuso LIKE @search",
                _             => "",
            };
            if (searchCon != "")
                args.Add(("search", SelectedField == "주문번호" ? s + "%" : "%" + s + "%"));
        }

        // The LEFT JOINs keep ordbg rows that have no matching ord or gere row; their joined
        // columns come back null, which FStr turns into "". Results are sorted newest bdate first,
        // then by jname.
        return $"""
            SELECT A.*, B.jname, B.jtel, B.bname, B.btel, B.bjuso, G.name
            FROM (ordbg A LEFT JOIN ord B ON A.xkey = B.xkey)
                 LEFT JOIN gere G ON B.code = G.code
            WHERE A.bdate BETWEEN '{fromDate}' AND '{toDate}'
            {shipCon}{guCon}{searchCon}
            ORDER BY A.bdate DESC, B.jname
            """;
    }
}

/// <summary>
/// A missing column or a DBNull value gives "" or 0 instead of throwing, so the row mapping still
/// works when the query leaves out a column.
/// </summary>
internal static class DataRowFieldExtensions
{
    public static string FStr(this DataRow r, string c) =>
        r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? r[c].ToString()! : "";
    public static int    FInt(this DataRow r, string c) =>
        r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? Convert.ToInt32(r[c]) : 0;
    public static decimal FDec(this DataRow r, string c) =>
        r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? Calriren.CalrirenDec(r[c]) : 0;
}
