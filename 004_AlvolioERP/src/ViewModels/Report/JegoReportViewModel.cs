/*
 * Builds a stock ledger for one warehouse as of a chosen date, and shows one product's transaction
 * history on request. The constructor starts loading the warehouse and category lists without
 * awaiting them; those lists fill the combo boxes and set default category bounds. SearchAsync has
 * BuildQuery turn the current filter properties into one SQL statement and runs it behind a
 * cancellable progress dialog. It then adds a computed value column and exposes the table as
 * RowsView. Selecting a row while the detail pane is shown, in either order, triggers
 * LoadDetailAsync, which fills DetailRows for that product and the current SelectedStorage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Dialogs;
using System.Data;
using System.Windows;

namespace Alvolio.ERP.ViewModels.Report;

public partial class JegoReportViewModel : ObservableObject
{
    /// <summary>
    /// Optional; when it is null, CanPrint grants access, so searching is always allowed.
    /// </summary>
    private readonly PermissionService? _perm;

    [ObservableProperty] private DateTime _baseDate = DateTime.Today;
    [ObservableProperty] private bool _allProducts;
    [ObservableProperty] private bool _useGubunRange;
    [ObservableProperty] private string? _gubunFrom;
    [ObservableProperty] private string? _gubunTo;
    [ObservableProperty] private JegoSort _sortType = JegoSort.Name;
    [ObservableProperty] private JegoPrint _printType;
    /// <summary>
    /// The warehouse number that both the ledger query and the detail query filter on; it is 1
    /// until the user picks another.
    /// </summary>
    [ObservableProperty] private int _selectedStorage = 1;
    [ObservableProperty] private string? _selectedStorageName;
    [ObservableProperty] private DataView? _rowsView;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "대기중";

    // ── 상세 (거래내역) ──────────────────────────────────────────
    [ObservableProperty] private bool _showDetail;
    [ObservableProperty] private DataRowView? _selectedRow;
    [ObservableProperty] private string _detailTitle = "거래내역";
    [ObservableProperty] private bool _isLoadingDetail;
    public ObservableCollection<JegoDetailRow> DetailRows { get; } = new();
    private int _detailVersion;

    /// <summary>
    /// Paired with OnShowDetailChanged so the history loads whichever of the two conditions becomes
    /// true last; a null selection leaves the current DetailRows in place.
    /// </summary>
    partial void OnSelectedRowChanged(DataRowView? value)
    {
        if (value is not null && ShowDetail)
            _ = LoadDetailAsync(value);
    }

    partial void OnShowDetailChanged(bool value)
    {
        if (value && SelectedRow is not null)
            _ = LoadDetailAsync(SelectedRow);
    }

    private async Task LoadDetailAsync(DataRowView row)
    {
        var version = ++_detailVersion;
        try
        {
            // The warehouse is read at load time, so changing SelectedStorage later does not
            // reload an open history until the row or the detail toggle changes again.
            var scode = Calriren.CalrirenInt(row["scode"]);
            var sname = Calriren.CalrirenNull(row["sname"]);
            var cno = SelectedStorage;

            IsLoadingDetail = true;
            DetailTitle = $"입출고 내역 — {sname}";

            // Joins each tsan line to its mtig header on mgu, mday and no1 to reach gere; the LEFT
            // JOIN keeps lines with no gere match, using an empty name. Gem is computed here as su
            // × tg (for example, 3 × 1,200 = 3,600), and only the 200 newest lines come back.
            var dt = await CalrirenDB.DtAsync(
                "SELECT T.mday AS Mday, IF(T.mgu=21,'매출','매입') AS MguText, " +
                "IFNULL(G.name,'') AS GereName, T.su AS Su, T.tg AS Tg, " +
                "T.su * T.tg AS Gem, T.ig AS Ig, IFNULL(T.pbg,'') AS Pbg " +
                "FROM tsan T INNER JOIN mtig M ON T.mgu=M.mgu AND T.mday=M.mday AND T.no1=M.no1 " +
                "LEFT JOIN gere G ON M.code=G.code" +
                $" WHERE T.scode={scode} AND T.cno={cno}" +
                " ORDER BY T.mday DESC, M.no1 DESC LIMIT 200");
            if (version != _detailVersion) return;

            // Cleared only after the query succeeds, so the previous product's lines stay visible
            // while loading.
            DetailRows.Clear();
            foreach (DataRow r in dt.Rows)
                DetailRows.Add(new JegoDetailRow
                {
                    Mday = Calriren.CalrirenNull(r["Mday"]),
                    MguText = Calriren.CalrirenNull(r["MguText"]),
                    GereName = Calriren.CalrirenNull(r["GereName"]),
                    Su = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Su"])),
                    Tg = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Tg"])),
                    Gem = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Gem"])),
                    Ig = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Ig"])),
                    Pbg = Calriren.CalrirenNull(r["Pbg"])
                });
        }
        catch (Exception ex)
        {
            if (version != _detailVersion) return;
            // On failure the title carries the error text and the list is emptied, so no lines
            // from another product remain.
            DetailTitle = $"입출고 내역 — 조회 실패: {ex.Message}";
            DetailRows.Clear();
        }
        finally { if (version == _detailVersion) IsLoadingDetail = false; }
    }

    // 창고 목록
    public ObservableCollection<StorageItem> StorageList { get; } = [];

    // 구분 목록
    public ObservableCollection<GubunItem> GubunList { get; } = [];

    // 구분시작/끝 활성 여부
    public bool IsGubunEnabled => UseGubunRange;

    /// <summary>
    /// IsGubunEnabled is computed, so its change notification has to be raised by hand whenever
    /// UseGubunRange changes.
    /// </summary>
    partial void OnUseGubunRangeChanged(bool value)
        => OnPropertyChanged(nameof(IsGubunEnabled));

    // 정렬 기준 타이틀
    public string ReportTitle => SortType switch
    {
        JegoSort.Code => "상품재고대장(코드순)",
        JegoSort.Gubun => "상품재고대장(구분순)",
        JegoSort.Name => "상품재고대장(품명순)",
        JegoSort.Location => "상품재고대장(위치순)",
        _ => "상품재고대장"
    };

    /// <summary>
    /// ReportTitle is derived from SortType and needs the same manual notification.
    /// </summary>
    partial void OnSortTypeChanged(JegoSort value)
        => OnPropertyChanged(nameof(ReportTitle));

    /// <summary>
    /// If StorageList is not loaded yet or has no matching number, the name becomes null.
    /// </summary>
    partial void OnSelectedStorageChanged(int value)
    {
        var s = StorageList.FirstOrDefault(x => x.Cno == value);
        SelectedStorageName = s?.Name;
    }

    // 상품 조회권한
    public bool CanPrint => _perm?.Has("상품.조회") ?? true;

    public JegoReportViewModel(PermissionService? perm = null)
    {
        _perm = perm;
        // Both loads run concurrently and are not awaited; an exception in either is swallowed
        // inside it, which leaves that list empty.
        _ = LoadStorageAsync();
        _ = LoadGubunAsync();
    }

    // ── 데이터 로드 ──────────────────────────────────────────────

    private async Task LoadStorageAsync()
    {
        try
        {
            var dt = await CalrirenDB.DtAsync("SELECT DISTINCT cno, cbo2 FROM sangc ORDER BY cno");
            if (dt is null) return;
            StorageList.Clear();
            foreach (DataRow r in dt.Rows)
            {
                var cno = Convert.ToInt32(r["cno"]);
                // A DBNull or null cbo2 falls back to the number padded to two digits plus a
                // suffix; for example, cno 3 gives "03" followed by that suffix.
                var name = r["cbo2"] is DBNull ? $"{cno:00}창고" : r["cbo2"]?.ToString() ?? $"{cno:00}창고";
                StorageList.Add(new StorageItem(cno, name));
            }
            // Needed because the initial SelectedStorage value never raised
            // OnSelectedStorageChanged, and any earlier change ran while StorageList was still
            // empty.
            var first = StorageList.FirstOrDefault(x => x.Cno == SelectedStorage);
            SelectedStorageName = first?.Name;
        }
        catch { /* 조회 실패시 기본값 유지 */ }
    }

    private async Task LoadGubunAsync()
    {
        try
        {
            var dt = await CalrirenDB.DtAsync("SELECT * FROM sagu ORDER BY gcode");
            if (dt is null) return;
            GubunList.Clear();
            foreach (DataRow r in dt.Rows)
            {
                var gcode = r["gcode"]?.ToString() ?? "";
                var gname = r["gname"]?.ToString() ?? "";
                GubunList.Add(new GubunItem(gcode, gname));
            }
            // Taking the first and last gcode in sorted order makes the range cover every category
            // until the user narrows it; an empty table leaves both bounds null.
            if (GubunList.Count > 0)
            {
                GubunFrom = GubunList.First().Gcode;
                GubunTo = GubunList.Last().Gcode;
            }
        }
        catch (Exception ex) { StatusText = "구분 목록 조회 실패: " + ex.Message; }
    }

    // ── SQL 조건 빌더 ────────────────────────────────────────────
    private string BuildQuery()
    {
        var dayStr = BaseDate.ToString("yyyy-MM-dd");
        var cnoVal = SelectedStorage;

        string grCond;
        // Four cases. Unless AllProducts is set, products whose computed stock is zero are
        // dropped. With UseGubunRange, gcode must lie inclusively between the bounds. With
        // neither, there is no WHERE clause.
        if (!AllProducts && UseGubunRange)
            grCond = "WHERE (IFNULL(C.cjg,0)+IFNULL(T.xsu,0))<>0 AND S.gcode BETWEEN @gfrom AND @gto";
        else if (!AllProducts)
            grCond = "WHERE (IFNULL(C.cjg,0)+IFNULL(T.xsu,0))<>0";
        else if (UseGubunRange)
            grCond = "WHERE S.gcode BETWEEN @gfrom AND @gto";
        else
            grCond = "";

        var order = SortType switch
        {
            JegoSort.Code => "ORDER BY S.scode",
            JegoSort.Gubun => "ORDER BY S.gcode, S.sname, S.kug",
            JegoSort.Name => "ORDER BY S.sname, S.kug",
            JegoSort.Location => "ORDER BY C.cbo, S.sname, S.kug",
            _ => "ORDER BY S.sname, S.kug"
        };

        // hjg starts from cjg in sangc for this warehouse and adds xsu, the sum of tsan quantities
        // dated strictly after BaseDate. Rows with mgu above 20 are added and the rest subtracted.
        // For example, cjg 50 with later rows (mgu 21, su 3) and (mgu 11, su 5) gives xsu −2 and
        // hjg 48. Rows missing from either join count as 0.
        return $"SELECT (IFNULL(C.cjg,0) + IF(ISNULL(T.xsu),0,T.xsu)) AS hjg, IFNULL(C.cbo,'') AS cbo, S.*\n" +
               "FROM sang S\n" +
               $"LEFT JOIN sangc C ON S.scode = C.scode AND C.cno = {cnoVal}\n" +
               "LEFT JOIN (\n" +
               "    SELECT scode, SUM(IF(mgu > 20, su, -su)) AS xsu\n" +
               "    FROM tsan\n" +
               $"    WHERE mday > '{dayStr}' AND cno = {cnoVal}\n" +
               "    GROUP BY scode\n" +
               ") T ON S.scode = T.scode\n" +
               $"{grCond}\n" +
               $"{order}";
    }

    // ── 조회 Command ─────────────────────────────────────────────
    private bool CanSearch() => CanPrint;

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            var sql = BuildQuery();
            // Both parameters are always passed, even when the WHERE clause does not use them;
            // null bounds become empty strings.
            var gubunFrom = GubunFrom ?? "";
            var gubunTo = GubunTo ?? "";

            // 진행 다이얼로그 — 취소 지원 (CalrirenBusyDialog)
            var dt = await CalrirenBusyDialog.RunAsync(Application.Current.MainWindow, "상품재고 조회중...",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("재고 조회...");
                    progress.Report(10);
                    var result = await CalrirenDB.DtAsync(sql, ct,
                        ("@gfrom", (object)gubunFrom), ("@gto", (object)gubunTo));
                    progress.Report(100);
                    subProgress.Report("완료");
                    return result;
                });

            // A null result from the dialog means cancellation, and the previous RowsView stays
            // unchanged.
            if (dt == null)
            {
                StatusText = "취소됨";
                return;
            }

            // 계산 컬럼 추가: 재고금액 = 재고수량 × 단가
            if (!dt.Columns.Contains("jgem")) dt.Columns.Add("jgem", typeof(decimal));
            else dt.Columns["jgem"]!.ReadOnly = false;

            // jgem is hjg × ig, with DBNull treated as 0; for example, 48 × 1,500 = 72,000. The
            // column was added above if absent, or made writable if the query already returned it.
            foreach (DataRow r in dt.Rows)
            {
                decimal hjg = r["hjg"] is DBNull ? 0 : Convert.ToDecimal(r["hjg"]);
                decimal ig = r["ig"] is DBNull ? 0 : Convert.ToDecimal(r["ig"]);
                r["jgem"] = hjg * ig;
            }

            RowsView = dt.DefaultView;
            RecordCount = dt.Rows.Count;
            StatusText = RecordCount == 0 ? "조회완료 — 결과 없음" : $"조회완료 — {RecordCount}건";
        }
        catch (Exception ex)
        {
            // Unlike a cancellation, an exception sets the status and also shows a modal error
            // box.
            StatusText = $"조회 실패: {ex.Message}";
            MessageBox.Show($"상품재고 조회 실패: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

// ── 거래내역 DTO ──────────────────────────────────────────────────
public class JegoDetailRow
{
    /// <summary>
    /// Filled only by LoadDetailAsync; the numeric fields pass through Calriren.CalrirenVal after
    /// Calriren.CalrirenNull.
    /// </summary>
    public string Mday { get; set; } = "";
    public string MguText { get; set; } = "";
    public string GereName { get; set; } = "";
    public decimal Su { get; set; }
    public decimal Tg { get; set; }
    public decimal Gem { get; set; }
    public decimal Ig { get; set; }
    public string Pbg { get; set; } = "";
}

// ── 콤보 아이템 타입 ──────────────────────────────────────────────
public sealed class StorageItem(int cno, string name)
{
    public int Cno { get; } = cno;
    public string Name { get; } = name;
    /// <summary>
    /// Pads the number to two digits before the name; for example, cno 3 named "Main" shows as
    /// "[03] Main".
    /// </summary>
    public override string ToString() => $"[{Cno:00}] {Name}";
}

public sealed class GubunItem(string gcode, string gname)
{
    public string Gcode { get; } = gcode;
    public string Gname { get; } = gname;
    /// <summary>
    /// Shows the code, a space, then the name.
    /// </summary>
    public override string ToString() => $"{Gcode} {Gname}";
}
