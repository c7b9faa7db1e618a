/*
 * Backs a tax-invoice search screen: the list is filled from one query that joins each invoice
 * header to its party's name and business number, and picking a row loads that invoice into the
 * embedded editor. LoadInitialAsync and SearchAsync share the IsBusy flag and the same BaseSelect
 * text, and both end in FillRows. FillRows rebuilds Rows, resets the check count and selects the
 * first row. That selection fires OnSelectedRowChanged, which passes the row's mday, kno and sno
 * to the editor. Check counts live here and are only recomputed when RefreshCheckedCount or
 * ToggleAllSelected is called.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 세금계산서 검색 좌측 + 하단 편집 (Editor 직접 관리).
/// </summary>
public partial class SetgSearchViewModel : ObservableObject
{
    /// <summary>
    /// Set once in the constructor and flagged as embedded before any loading starts.
    /// </summary>
    public SetgViewModel Editor { get; }

    public IReadOnlyList<SearchFieldItem> SearchFields { get; } =
    [
        new() { Field = SearchField.Cname, Label = "거래처명" },
        new() { Field = SearchField.Bsaup, Label = "사업자번호" },
        new() { Field = SearchField.Mday, Label = "작성일" },
        new() { Field = SearchField.Kno,  Label = "기간(YYMM)" },
    ];

    /// <summary>
    /// Starts as the first search field (customer name), set in the constructor.
    /// </summary>
    [ObservableProperty] private SearchFieldItem _selectedField;

    [ObservableProperty]
    private string _searchText = "";

    /// <summary>
    /// Zero drops the mgu condition entirely; any other value limits every query to that mgu.
    /// </summary>
    [ObservableProperty] private int _mguFilter = 21;

    public ObservableCollection<SetgSearchRow> Rows { get; } = [];

    [ObservableProperty]
    private SetgSearchRow? _selectedRow;

    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private int _checkedCount;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "조회 준비됨";
    [ObservableProperty] private bool _showDetail = true;

    private const int InitialLimit = 50;  // 초기조회 시 최대 행 수
    private const int SearchLimit = 500;  // 검색 시 최대 행 수

    private readonly PermissionService? _perm;

    public SetgSearchViewModel(SetgViewModel editor, PermissionService? permissionService = null)
    {
        Editor = editor;
        _perm = permissionService;
        Editor.IsEmbeddedEditor = true;
        _selectedField = SearchFields[0];
    }

    [RelayCommand]
    public async Task LoadInitialAsync()
    {
        // A missing permission service counts as allowed, so the check only blocks when a service
        // is present and denies the right.
        if (!(_perm?.Has("세금.조회") ?? true))
        {
            StatusText = "세금계산서 조회 권한 없음";
            return;
        }
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            await Editor.LoadCompaniesAsync();
            var dt = await CalrirenDB.DtAsync(BaseSelect() + $"ORDER BY V.mday DESC, V.sno DESC LIMIT {InitialLimit}");
            FillRows(dt);
            StatusText = $"최근 {RecordCount}건";
        }
        catch (Exception ex) { StatusText = "초기조회 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }
    [RelayCommand]
    public async Task SearchAsync()
    {
        if (!(_perm?.Has("세금.조회") ?? true))
        {
            StatusText = "세금계산서 조회 권한 없음";
            return;
        }
        if (IsBusy) return;
        var raw = (SearchText ?? "").Trim();
        // Falls back before IsBusy is set; otherwise LoadInitialAsync would see the flag and
        // return without loading.
        if (string.IsNullOrEmpty(raw)) { await LoadInitialAsync(); return; }
        IsBusy = true;
        try
        {
            // Every search except the period search is a prefix match: "12" becomes "12%". @raw is
            // used only for the exact period match.
            var dt = await CalrirenDB.DtAsync(BuildSearchSql(SelectedField?.Field ?? SearchField.Cname, raw),
                ("@like", raw + "%"), ("@raw", raw));
            FillRows(dt);
            StatusText = RecordCount == 0 ? "조회 결과 없음" : $"조회 {RecordCount}건 ({SelectedField?.Label}: {raw})";
        }
        catch (Exception ex) { StatusText = "조회 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }

    private string BaseSelect()
    {
        // BaseSelect ends in "WHERE 1=1 " so each caller can append "AND ..." clauses. With the
        // default 21 it adds "AND V.mgu=21 ".
        var w = MguFilter == 0 ? "" : $"AND V.mgu={MguFilter} ";
        // Both joins are gated on xgu, so an invoice gets its party fields from tvat2 when xgu=1
        // and from gere otherwise.
        return "SELECT V.mgu, V.kno, V.sno, V.mday, V.code, V.gem, V.vat, V.bg, "
             + "V.gu, V.tbgu, V.tbcy, V.pubcode, V.issueid, V.tbtxt, V.xgu, V.sku1, "
             + "CASE WHEN V.xgu=1 THEN T2.bsaup ELSE G.bsaup END AS bsaup, "
             + "CASE WHEN V.xgu=1 THEN T2.name  ELSE G.name  END AS cname, "
             + "CASE WHEN V.xgu=1 THEN T2.bname ELSE G.bname END AS bname "
             + "FROM tvat V LEFT JOIN gere G ON G.code=V.code AND V.xgu=0 "
             + "LEFT JOIN tvat2 T2 ON T2.mgu=V.mgu AND T2.kno=V.kno AND T2.sno=V.sno AND V.xgu=1 "
             + "WHERE 1=1 " + w;
    }
    private string BuildSearchSql(SearchField f, string raw)
    {
        var order = $"ORDER BY V.mday DESC, V.sno DESC LIMIT {SearchLimit}";
        // A field value not listed here ignores the search text and returns the initial 50-row
        // listing.
        return f switch
        {
            SearchField.Cname => BaseSelect() + "AND (G.name LIKE @like OR T2.name LIKE @like) " + order,
            SearchField.Bsaup => BaseSelect() + "AND (G.bsaup LIKE @like OR T2.bsaup LIKE @like) " + order,
            SearchField.Mday => BaseSelect() + "AND V.mday LIKE @like " + order,
            SearchField.Kno => BaseSelect() + "AND V.kno=@raw " + order,
            _ => BaseSelect() + $"ORDER BY V.mday DESC, V.sno DESC LIMIT {InitialLimit}"
        };
    }

    /// <summary>
    /// Replaces the whole list, so earlier checks are gone and CheckedCount is reset to match.
    /// </summary>
    private void FillRows(DataTable dt)
    {
        Rows.Clear();
        foreach (DataRow r in dt.Rows)
        {
            // Total is the net amount plus tax, for example gem 100000 and vat 10000 give 110000.
            decimal gem = Calriren.CalrirenDec(r["gem"]);
            decimal vat = Calriren.CalrirenDec(r["vat"]);
            Rows.Add(new SetgSearchRow
            {
                Mgu = Calriren.CalrirenInt(r["mgu"]),
                Kno = Calriren.CalrirenNull(r["kno"]),
                Sno = Calriren.CalrirenInt(r["sno"]),
                Mday = NormalizeMday(r["mday"]),
                Cname = dt.Columns.Contains("cname") ? Calriren.CalrirenNull(r["cname"]) : "",
                Bname = dt.Columns.Contains("bname") ? Calriren.CalrirenNull(r["bname"]) : "",
                Bsaup = dt.Columns.Contains("bsaup") ? Calriren.CalrirenNull(r["bsaup"]) : "",
                Gem = gem,
                Vat = vat,
                Total = gem + vat,
                Bg = Calriren.CalrirenNull(r["bg"]),
                Gu = Calriren.CalrirenInt(r["gu"]),
                Tbgu = Calriren.CalrirenInt(r["tbgu"]),
                Tbcy = Calriren.CalrirenInt(r["tbcy"]),
                Xgu = Calriren.CalrirenInt(r["xgu"]),
                Pubcode = Calriren.CalrirenNull(r["pubcode"]),
                Issueid = Calriren.CalrirenNull(r["issueid"]),
                Tbtxt = Calriren.CalrirenNull(r["tbtxt"])
            });
        }
        RecordCount = Rows.Count;
        CheckedCount = 0;
        // Selecting the first row loads it into the editor through OnSelectedRowChanged. An empty
        // result sets null, and the editor keeps what it had.
        SelectedRow = Rows.FirstOrDefault();
    }

    /// <summary>
    /// Rows are not observed here, so the view must call this after a single checkbox changes.
    /// </summary>
    public void RefreshCheckedCount() =>
        CheckedCount = Rows.Count(r => r.IsChecked);

    public void ToggleAllSelected(bool selectAll)
    {
        foreach (var r in Rows) r.IsChecked = selectAll;
        CheckedCount = selectAll ? Rows.Count : 0;
    }

    /// <summary>
    /// 체크된 항목이 없으면 SelectedRow를 체크된 것으로 처리.
    /// </summary>
    public IReadOnlyList<SetgSearchRow> GetSelectedItems()
    {
        // Checked rows take priority. Only when none are checked does the highlighted row stand
        // in, and with neither the result is empty.
        var checked2 = Rows.Where(r => r.IsChecked).ToList();
        if (checked2.Count > 0) return checked2;
        if (SelectedRow != null) return [SelectedRow];
        return Array.Empty<SetgSearchRow>();
    }

    /// <summary>
    /// mday normalization. DB DateTime/string -> yyyy-MM-dd.
    /// </summary>
    private static string NormalizeMday(object cell)
    {
        if (cell == null || Convert.IsDBNull(cell)) return "";
        if (cell is DateTime dt) return dt.ToString("yyyy-MM-dd");
        var s = cell.ToString() ?? "";
        // A string that DateTime.TryParse rejects is passed through unchanged rather than blanked.
        if (!DateTime.TryParse(s, out var parsed)) return s;
        return parsed.ToString("yyyy-MM-dd");
    }

    partial void OnSelectedRowChanged(SetgSearchRow? value)
    {
        // An mgu of 0 leaves the editor's current mgu in place.
        if (value == null) return;
        // 1. mgu 캐시 갱신
        if (value.Mgu != 0)
            Editor.Mgu = value.Mgu;
        // 2. DB 재조회
        _ = Editor.LoadRecordAsync(value.Mday ?? "", value.Kno, value.Sno);
    }

    public sealed class SearchFieldItem
    {
        public SearchField Field { get; init; }
        public string Label { get; init; } = "";
        /// <summary>
        /// Lets a combo box show the label without a display-member binding.
        /// </summary>
        public override string ToString() => Label;
    }

    public enum SearchField
    {
        Cname = 0,
        Bsaup = 1,
        Mday = 2,
        Kno = 3,
    }
}
