/*
 * Builds and runs a product stock report for one storage, then loads a product's transaction
 * history on demand. The constructor takes the storage number from the app state and starts two
 * loads without awaiting them; they fill the storage and gcode lists and seed the range bounds.
 * The search command turns the filter properties into one SQL statement through BuildQuery, runs
 * it inside a busy dialog, adds a computed shortage column and exposes the table as RowsView. When
 * the detail panel is shown and a row is selected, in either order, DetailRows is filled for that
 * product and storage.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Report;

public partial class JjgReportViewModel : ObservableObject
{
    private readonly PermissionService? _perm;

    public JjgReportViewModel(PermissionService? perm = null, AppState? appState = null)
    {
        _perm = perm;
        // The backing field is set directly, so OnSelectedStorageChanged does not run here, and
        // the name is resolved when LoadStorageAsync finishes. A missing, non-numeric or
        // non-positive StorageNo falls back to 1: "3" gives 3, while "0" gives 1.
        _selectedStorage = int.TryParse(appState?.StorageNo, out var n) && n > 0 ? n : 1;
        // Neither load is awaited, so the constructor returns before the lists are filled, and
        // each load swallows its own errors.
        _ = LoadStorageAsync();
        _ = LoadGubunAsync();
    }

    [ObservableProperty] private DateTime _baseDate  = DateTime.Today;
    [ObservableProperty] private bool     _allProducts;
    [ObservableProperty] private bool     _useGubunRange = false;
    [ObservableProperty] private string   _gubunFrom;  // 첫 로드 시 목록 첫 항목으로 초기화
    [ObservableProperty] private string   _gubunTo;    // 첫 로드 시 목록 마지막 항목으로 초기화

    public bool IsGubunEnabled => UseGubunRange;

    /// <summary>
    /// Raised by hand because IsGubunEnabled is computed and gets no change notification of its
    /// own.
    /// </summary>
    partial void OnUseGubunRangeChanged(bool value)
        => OnPropertyChanged(nameof(IsGubunEnabled));

    [ObservableProperty] private JjgSort  _sortType   = JjgSort.Name;
    [ObservableProperty] private JjgPrint _printType  = JjgPrint.MainSupplier;
    [ObservableProperty] private bool  _isMainSupplier = true;   // true=주거래처별, false=일반
    [ObservableProperty] private string _icodeFilter   = "";     // 0=전체, 숫자=특정거래처

    public bool IsIcodeEnabled => IsMainSupplier;

    [ObservableProperty] private int    _selectedStorage     = 1;
    [ObservableProperty] private string _selectedStorageName;
    public ObservableCollection<StorageItem> StorageList { get; } = new();

    [ObservableProperty] private DataView? _rowsView;
    [ObservableProperty] private int    _recordCount = 0;
    [ObservableProperty] private string _statusText  = "대기중";

    [ObservableProperty] private bool         _showDetail;
    [ObservableProperty] private DataRowView? _selectedRow;
    [ObservableProperty] private string       _detailTitle    = "거래내역";
    [ObservableProperty] private bool         _isLoadingDetail;
    public ObservableCollection<JjgDetailRow> DetailRows { get; } = new();

    // SortType 변경 시 ReportTitle도 갱신
    partial void OnSortTypeChanged(JjgSort value)
        => OnPropertyChanged(nameof(ReportTitle));

    public string ReportTitle => SortType switch
    {
        JjgSort.Code     => "상품적정재고(코드순)",
        JjgSort.Gubun    => "상품적정재고(구분순)",
        JjgSort.Name     => "상품적정재고(품명순)",
        JjgSort.Location => "상품적정재고(위치순)",
        _                => "상품적정재고",
    };

    /// <summary>
    /// Keeps PrintType in step with the flag: true selects MainSupplier and false selects All.
    /// </summary>
    partial void OnIsMainSupplierChanged(bool value)
    {
        // 0=전체거래처, 1=주거래처별
        PrintType = value ? JjgPrint.MainSupplier : JjgPrint.Basic;
        // IsIcodeEnabled is computed, so the binding must be told that it changed.
        OnPropertyChanged(nameof(IsIcodeEnabled));
    }

    partial void OnSelectedStorageChanged(int value)
    {
        // If the storage list has not loaded yet, the name becomes null until LoadStorageAsync
        // sets it.
        var selected = StorageList.FirstOrDefault(x => x.Cno == value);
        SelectedStorageName = selected?.Name;
    }

    public ObservableCollection<GubunItem> GubunList { get; } = new();

    // ── 초기화 ──────────────────────────────────────────────
    private async Task LoadStorageAsync()
    {
        try
        {
            var dt = await CalrirenDB.DtAsync("SELECT DISTINCT cno, cbo2 FROM sangc ORDER BY cno");
            if (dt == null) return;
            StorageList.Clear();
            foreach (DataRow r in dt.Rows)
            {
                var cno  = Convert.ToInt32(r["cno"]);
                var name = r["cbo2"] is DBNull ? $"{cno:00}창고" : r["cbo2"]?.ToString() ?? $"{cno:00}창고";
                StorageList.Add(new StorageItem(cno, name));
            }
            // 기본 선택값에 맞는 이름 표시
            var selected = StorageList.FirstOrDefault(x => x.Cno == SelectedStorage);
            SelectedStorageName = selected?.Name;
        }
        catch { /* 로드 실패 시 무시 */ }
    }

    private async Task LoadGubunAsync()
    {
        try
        {
            var dt = await CalrirenDB.DtAsync("SELECT * FROM sagu ORDER BY gcode");
            if (dt == null) return;
            GubunList.Clear();
            foreach (DataRow r in dt.Rows)
            {
                var gcode = r["gcode"]?.ToString() ?? "";
                var gname = r["gname"]?.ToString() ?? "";
                GubunList.Add(new GubunItem(gcode, gname));
            }
            // 첫 로드 시 시작/끝 각각 목록 첫 항목 / 마지막 항목으로 설정
            if (GubunList.Count > 0)
            {
                GubunFrom = GubunList.First().Gcode;
                GubunTo   = GubunList.Last().Gcode;
            }
        }
        catch (Exception ex) { StatusText = "구분 목록 조회 실패: " + ex.Message; }
    }

    // ── 쿼리 빌더 ──────────────────────────────────────────
    private static string SqlText(string? s)
        => (s ?? "").Replace("\\", "\\\\").Replace("'", "''");

    private string BuildQuery()
    {
        var date    = BaseDate.ToString("yyyy-MM-dd");
        var storage = SelectedStorage;
        // Both bounds go through SqlText, which doubles backslashes and single quotes before they
        // sit inside quoted literals, so O'K becomes O''K.
        var gFrom   = SqlText(GubunFrom);
        var gTo     = SqlText(GubunTo);

        // 적정재고 조건
        string stockWhere;
        // There are four cases. Without AllProducts, only rows with nonzero cjj greater than cjg
        // are kept. UseGubunRange adds the gcode BETWEEN condition, which is inclusive at both
        // ends. With AllProducts and no range there is no WHERE clause.
        if (!AllProducts && UseGubunRange)
            stockWhere = $"WHERE C.cjj <> 0 AND C.cjj > C.cjg AND S.gcode BETWEEN '{gFrom}' AND '{gTo}'";
        else if (!AllProducts)
            stockWhere = $"WHERE C.cjj <> 0 AND C.cjj > C.cjg";
        else if (UseGubunRange)
            stockWhere = $"WHERE S.gcode BETWEEN '{gFrom}' AND '{gTo}'";
        else
            stockWhere = "";

        // 거래처 필터 (0=전체거래처, 숫자=특정거래처)
        if (IsMainSupplier && long.TryParse(IcodeFilter?.Trim(), out var icode))
        {
            // Any text that parses as a long, including 0, adds an equality test, and blank or
            // non-numeric text adds nothing. Substring(4) removes the leading "AND " when no WHERE
            // exists yet, giving "WHERE S.icode = 12".
            var icodeCond = "AND S.icode = " + icode;
            stockWhere = string.IsNullOrEmpty(stockWhere)
                ? "WHERE " + icodeCond.Substring(4)
                : stockWhere + " " + icodeCond;
        }

        // In supplier mode every ordering starts with S.icode, so rows group by supplier before
        // the chosen sort applies.
        var orderBy = IsMainSupplier ? SortType switch
        {
            JjgSort.Code     => "ORDER BY S.icode, S.scode",
            JjgSort.Gubun    => "ORDER BY S.icode, S.gcode, S.sname, S.kug",
            JjgSort.Name     => "ORDER BY S.icode, S.sname, S.kug",
            JjgSort.Location => "ORDER BY S.icode, S.bo, S.sname, S.kug",
            _                => "ORDER BY S.sname, S.kug"
        }
        : SortType switch
        {
            JjgSort.Code     => "ORDER BY S.scode",
            JjgSort.Gubun    => "ORDER BY S.gcode, S.sname, S.kug",
            JjgSort.Name     => "ORDER BY S.sname, S.kug",
            JjgSort.Location => "ORDER BY S.bo, S.sname, S.kug",
            _                => "ORDER BY S.sname, S.kug"
        };

        // The storage number sits in the join condition, so it limits C only. Products with no row
        // for that storage still appear with NULL C columns, but only when AllProducts is set,
        // because a NULL cjj fails the cjj <> 0 test.
        return $"""
            SELECT S.*, C.cjg, C.cgem, C.cjj, IFNULL(C.cbo,'') AS cbo, G.name AS iname
            FROM sang S
            LEFT JOIN sangc C ON S.scode = C.scode AND C.cno = {storage}
            LEFT JOIN gere  G ON S.icode = G.code
            {stockWhere}
            {orderBy}
            """;
    }

    // ── 조회 ────────────────────────────────────────────────
    public bool CanPrint => _perm?.Has("상품.조회") ?? true;

    /// <summary>
    /// The command's CanExecute follows CanPrint, so searching is allowed whenever no
    /// PermissionService was supplied.
    /// </summary>
    private bool CanSearch() => CanPrint;

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        try
        {
            StatusText = "조회중...";
            var sql = BuildQuery();

            // The cancellation token goes to the database call, and a cancelled run is expected to
            // come back as null.
            var dt = await Alvolio.ERP.Views.Dialogs.CalrirenBusyDialog.RunAsync(
                System.Windows.Application.Current.MainWindow,
                "상품적정재고 조회중...",
                async (progress, subProgress, ct) =>
                {
                    subProgress.Report("재고 조회...");
                    progress.Report(10);
                    var result = await CalrirenDB.DtAsync(sql, ct);
                    progress.Report(100);
                    subProgress.Report("완료");
                    return result;
                });

            // A null result leaves the previous RowsView and count in place.
            if (dt == null) { StatusText = "취소됨"; return; }

            // The S.* columns could already include a column named shortage. If that column is
            // read-only, the writes below would throw, so it is made writable.
            if (!dt.Columns.Contains("shortage"))
                dt.Columns.Add("shortage", typeof(decimal));
            else
                dt.Columns["shortage"]!.ReadOnly = false;

            foreach (System.Data.DataRow row in dt.Rows)
            {
                // NULL values count as zero, so a product with cjj 10 and no C row gets a shortage
                // of 10. With cjj 10 and cjg 4 it gets 6.
                decimal jj = row["cjj"] is DBNull ? 0m : Convert.ToDecimal(row["cjj"]);
                decimal jg = row["cjg"] is DBNull ? 0m : Convert.ToDecimal(row["cjg"]);
                row["shortage"] = jj - jg;
            }

            // Setting RowsView last means the grid only sees the table once every shortage is
            // filled.
            RowsView    = dt.DefaultView;
            RecordCount = dt.Rows.Count;
            StatusText  = RecordCount == 0 ? "조회완료 — 결과 없음" : $"조회완료 — {RecordCount}건";
        }
        catch (Exception ex)
        {
            StatusText = "조회 실패: " + ex.Message;
            System.Windows.MessageBox.Show($"상품적정재고 조회 실패: {ex.Message}",
                "오류", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    // ── 입출고 내역 조회 ────────────────────────────────────────
    private int _detailVersion;

    private async Task LoadDetailAsync(DataRowView row)
    {
        var version = ++_detailVersion;
        try
        {
            // The product code is converted to an int and placed in the SQL without quotes, next
            // to the current storage number.
            var scode = Calriren.CalrirenInt(row["scode"]);
            var sname = Calriren.CalrirenNull(row["sname"]);
            var cno   = SelectedStorage;

            IsLoadingDetail = true;
            DetailTitle = $"입출고 내역 — {sname}";

            // The query returns the newest 200 lines at most. The inner join drops lines with no
            // matching mtig header. Gem is Su times Tg, and mgu 21 is labelled as a sale while any
            // other value is labelled as a purchase.
            var dt = await CalrirenDB.DtAsync($"""
                SELECT T.mday AS Mday,
                       IF(T.mgu=21,'매출','매입') AS MguText,
                       IFNULL(G.name,'') AS GereName,
                       T.su AS Su,
                       T.tg AS Tg,
                       T.su * T.tg AS Gem,
                       T.ig AS Ig,
                       IFNULL(T.pbg,'') AS Pbg
                FROM tsan T
                INNER JOIN mtig M ON T.mgu=M.mgu AND T.mday=M.mday AND T.no1=M.no1
                LEFT JOIN gere G ON M.code=G.code
                WHERE T.scode={scode} AND T.cno={cno}
                ORDER BY T.mday DESC, M.no1 DESC
                LIMIT 200
                """);
            if (version != _detailVersion) return;

            // The old rows stay visible until the new query has returned; the catch clears them on
            // failure.
            DetailRows.Clear();
            foreach (DataRow r in dt.Rows)
            {
                DetailRows.Add(new JjgDetailRow
                {
                    Mday     = Calriren.CalrirenNull(r["Mday"]),
                    MguText  = Calriren.CalrirenNull(r["MguText"]),
                    GereName = Calriren.CalrirenNull(r["GereName"]),
                    Su       = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Su"])),
                    Tg       = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Tg"])),
                    Gem      = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Gem"])),
                    Ig       = Calriren.CalrirenVal(Calriren.CalrirenNull(r["Ig"])),
                    Pbg      = Calriren.CalrirenNull(r["Pbg"])
                });
            }
        }
        catch (Exception ex)
        {
            // The error is shown in the title because this path shows no message box.
            if (version != _detailVersion) return;
            DetailTitle = $"입출고 내역 — 조회 실패: {ex.Message}";
            DetailRows.Clear();
        }
        finally { if (version == _detailVersion) IsLoadingDetail = false; }
    }

    partial void OnShowDetailChanged(bool value)
    {
        // Together with OnSelectedRowChanged, this loads the detail only when the panel is shown
        // and a row is selected, whichever happens second.
        if (value && SelectedRow != null) _ = LoadDetailAsync(SelectedRow);
    }

    partial void OnSelectedRowChanged(DataRowView? value)
    {
        // Each new selection starts another load while the panel is open, and only the latest load
        // clears and refills DetailRows when it finishes.
        if (value != null && ShowDetail) _ = LoadDetailAsync(value);
    }
}

/// <summary>
/// One line of the detail grid. Its numeric fields come from column text converted by CalrirenVal,
/// and Gem arrives already computed by the query.
/// </summary>
public class JjgDetailRow
{
    public string  Mday     { get; set; } = "";
    public string  MguText  { get; set; } = "";
    public string  GereName { get; set; } = "";
    public decimal Su       { get; set; }
    public decimal Tg       { get; set; }
    public decimal Gem      { get; set; }
    public decimal Ig       { get; set; }
    public string  Pbg      { get; set; } = "";
}
