/*
 * Drives an invoice search grid over tva joined to gere. The initial load and the search command
 * both build a SELECT on BaseSelect, run it through CalrirenDB.DtAsync, and hand the table to FillRows,
 * which rebuilds Rows and selects the first row. Selecting a row pushes its values into the shared
 * Editor and starts loading that record, so every refill also reloads the editor. IsBusy keeps the
 * two commands from overlapping, and the public checkbox helpers keep CheckedCount in step with
 * the rows' IsChecked flags.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 면세계산서 검색 ViewModel.
/// 타겟: tva + gere.
/// </summary>
public partial class SetaSearchViewModel : ObservableObject
{
    // ══════════════════════════════════════════════════════
    // 초기화
    // ══════════════════════════════════════════════════════
    public SetaViewModel Editor { get; }

    /// <summary>
    /// Caps the recent-records list and the fallback branch of BuildSearchSql; SearchLimit caps
    /// filtered searches.
    /// </summary>
    private const int InitialLimit = 50;
    private const int SearchLimit  = 500;

    private readonly PermissionService? _perm;

    public SetaSearchViewModel(SetaViewModel editor, PermissionService? permissionService = null)
    {
        Editor = editor;
        _perm  = permissionService;
        Editor.IsEmbeddedEditor = true;
        // Defaults the field choice to index 0 (Cname), so a search works before the user picks a
        // field.
        _selectedField = SearchFields[0];
    }

    // ══════════════════════════════════════════════════════
    // 조회 필드 목록
    // ══════════════════════════════════════════════════════
    public enum SearchField { Cname, Bsaup, Mday, Kno }

    public sealed class SearchFieldItem
    {
        public SearchField Field { get; init; }
        public string      Label { get; init; } = "";
        public override string ToString() => Label;
    }

    /// <summary>
    /// Order matters: the constructor takes the first entry as the default field.
    /// </summary>
    public IReadOnlyList<SearchFieldItem> SearchFields { get; } = new[]
    {
        new SearchFieldItem { Field = SearchField.Cname, Label = "거래처명"   },
        new SearchFieldItem { Field = SearchField.Bsaup, Label = "사업자번호" },
        new SearchFieldItem { Field = SearchField.Mday,  Label = "작성일"     },
        new SearchFieldItem { Field = SearchField.Kno,   Label = "기간(YYMM)" },
    };

    // ══════════════════════════════════════════════════════
    // Observable 프로퍼티
    // ══════════════════════════════════════════════════════
    [ObservableProperty] private SearchFieldItem? _selectedField;
    [ObservableProperty] private string           _searchText = "";
    /// <summary>
    /// 0 drops the mgu condition in BaseSelect entirely; any other value is matched exactly.
    /// </summary>
    [ObservableProperty] private int              _mguFilter  = 21;   // 21=발급

    public ObservableCollection<SetaSearchRow> Rows { get; } = new();

    [ObservableProperty] private SetaSearchRow? _selectedRow;
    [ObservableProperty] private int            _recordCount;
    [ObservableProperty] private int            _checkedCount;
    [ObservableProperty] private string         _statusText = "조회 준비됨";
    [ObservableProperty] private bool           _isBusy;
    [ObservableProperty] private bool           _showDetail = true;  // 입력폼 접기/펼치기

    partial void OnSelectedRowChanged(SetaSearchRow? value)
    {
        if (value is null) return;
        // A row with Mgu 0 leaves the editor's current Mgu as it was.
        if (value.Mgu != 0) Editor.Mgu = value.Mgu;
        // Started without awaiting, so the setter returns at once; the record is keyed by Mday,
        // Kno and Sno.
        _ = Editor.LoadRecordAsync(value.Mday, value.Kno, value.Sno);
    }

    // ══════════════════════════════════════════════════════
    // 초기조회 (최근 50건)
    // ══════════════════════════════════════════════════════
    [RelayCommand]
    public async Task LoadInitialAsync()
    {
        // A null PermissionService counts as granted; only a service that denies the permission
        // stops the load, and it does so before IsBusy is touched.
        if (!(_perm?.Has("세금.조회") ?? true))
        {
            StatusText = "면세계산서 조회 권한 없음";
            return;
        }
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // The editor's company list is refreshed on every initial load, before the rows are
            // fetched.
            await Editor.LoadCompaniesAsync();
            string sql = BaseSelect() + $"ORDER BY V.mday DESC, V.sno DESC LIMIT {InitialLimit}";
            var dt = await CalrirenDB.DtAsync(sql);
            FillRows(dt);
            StatusText = $"최근 {RecordCount}건";
        }
        catch (Exception ex) { StatusText = "초기조회 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // ══════════════════════════════════════════════════════
    // 검색
    // ══════════════════════════════════════════════════════
    [RelayCommand]
    public async Task SearchAsync()
    {
        if (!(_perm?.Has("세금.조회") ?? true))
        {
            StatusText = "면세계산서 조회 권한 없음";
            return;
        }
        if (IsBusy) return;
        // Empty or whitespace-only text falls back to the recent list instead of running an
        // unfiltered 500-row search; IsBusy is still false here, so LoadInitialAsync applies its
        // own guards.
        string raw = (SearchText ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            await LoadInitialAsync();
            return;
        }

        IsBusy = true;
        try
        {
            // With no field selected, the search falls back to Cname.
            string sql = BuildSearchSql(SelectedField?.Field ?? SearchField.Cname, raw);
            // The user text only reaches the query as the @q parameter; the only values spliced
            // into the SQL are integer constants and MguFilter.
            var dt = await CalrirenDB.DtAsync(sql, ("@q", (object)raw));
            FillRows(dt);
            StatusText = RecordCount > 0
                ? $"조회 {RecordCount}건 ({SelectedField?.Label}: {raw})"
                : "조회 결과 없음";
        }
        catch (Exception ex) { StatusText = "조회 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // ══════════════════════════════════════════════════════
    // SQL 빌더
    // ══════════════════════════════════════════════════════
    private string BaseSelect()
    {
        // Each fragment ends in a space because the pieces are joined directly; WHERE 1=1 lets
        // every filter begin with AND.
        string mguClause = MguFilter == 0 ? "" : $"AND V.mgu={MguFilter} ";
        return "SELECT V.mgu, V.kno, V.sno, V.mday, V.code, V.gem, V.bg, " +
               "       V.gu, V.pubcode, V.issueid, V.tbgu, V.tbtxt, V.sku1, " +
               "       G.bsaup, G.name AS cname, G.bname " +
               "FROM tva V LEFT JOIN gere G ON G.code=V.code " +
               "WHERE 1=1 " + mguClause;
    }

    /// <summary>
    /// Cname, Bsaup and Mday are prefix matches (q "12" matches values that start with 12), while
    /// Kno needs an exact match; the default arm drops the filter and uses the smaller limit.
    /// </summary>
    private string BuildSearchSql(SearchField f, string raw)
    {
        string suffix = $"ORDER BY V.mday DESC, V.sno DESC LIMIT {SearchLimit}";
        return f switch
        {
            SearchField.Cname => BaseSelect() + "AND G.name LIKE CONCAT(@q, '%') "   + suffix,
            SearchField.Bsaup => BaseSelect() + "AND G.bsaup LIKE CONCAT(@q, '%') " + suffix,
            SearchField.Mday  => BaseSelect() + "AND V.mday LIKE CONCAT(@q, '%') "  + suffix,
            SearchField.Kno   => BaseSelect() + "AND V.kno=@q "                     + suffix,
            _                 => BaseSelect() + $"ORDER BY V.mday DESC, V.sno DESC LIMIT {InitialLimit}",
        };
    }

    // ══════════════════════════════════════════════════════
    // DataTable → Rows 변환
    // ══════════════════════════════════════════════════════
    private void FillRows(DataTable dt)
    {
        // Clearing also drops every check mark, which is why CheckedCount is reset below.
        Rows.Clear();
        foreach (DataRow dr in dt.Rows)
        {
            Rows.Add(new SetaSearchRow
            {
                Mgu     = Calriren.CalrirenInt(dr["mgu"]),
                Kno     = Calriren.CalrirenNull(dr["kno"]),
                Sno     = Calriren.CalrirenInt(dr["sno"]),
                Mday    = NormalizeMday(dr["mday"]),
                Cname   = dt.Columns.Contains("cname") ? Calriren.CalrirenNull(dr["cname"]) : "",
                Bname   = dt.Columns.Contains("bname") ? Calriren.CalrirenNull(dr["bname"]) : "",
                Bsaup   = dt.Columns.Contains("bsaup") ? Calriren.CalrirenNull(dr["bsaup"]) : "",
                Gem     = Calriren.CalrirenDec(dr["gem"]),
                Bg      = Calriren.CalrirenNull(dr["bg"]),
                Gu      = Calriren.CalrirenInt(dr["gu"]),
                Tbgu    = Calriren.CalrirenInt(dr["tbgu"]),
                Pubcode = Calriren.CalrirenNull(dr["pubcode"]),
                Issueid = Calriren.CalrirenNull(dr["issueid"]),
                Tbtxt   = Calriren.CalrirenNull(dr["tbtxt"]),
            });
        }
        RecordCount   = Rows.Count;
        CheckedCount  = 0;
        // This fires OnSelectedRowChanged and loads the first result into the editor; an empty
        // result sets null, and the editor keeps its current record.
        SelectedRow   = Rows.FirstOrDefault();
    }

    // ══════════════════════════════════════════════════════
    // 체크박스 헬퍼
    // ══════════════════════════════════════════════════════
    public void RefreshCheckedCount() =>
        CheckedCount = Rows.Count(r => r.IsChecked);

    public void ToggleAllSelected(bool selectAll)
    {
        // The count is set directly from selectAll instead of recounting.
        foreach (var r in Rows) r.IsChecked = selectAll;
        CheckedCount = selectAll ? Rows.Count : 0;
    }

    public IReadOnlyList<SetaSearchRow> GetSelectedItems()
    {
        var checkedRows = Rows.Where(r => r.IsChecked).ToList();
        // Checked rows take priority; otherwise the focused row is returned alone (0 checked, one
        // selected gives one item), and the result is empty when there is neither.
        if (checkedRows.Count > 0) return checkedRows;
        return SelectedRow != null ? new[] { SelectedRow } : Array.Empty<SetaSearchRow>();
    }

    private static string NormalizeMday(object cell)
    {
        // Null and DBNull both become an empty string.
        if (cell is null || Convert.IsDBNull(cell)) return "";
        if (cell is DateTime dt) return dt.ToString("yyyy-MM-dd");
        string s = cell.ToString() ?? "";
        // Text is parsed with the current culture; text that does not parse is returned unchanged.
        return DateTime.TryParse(s, out var d) ? d.ToString("yyyy-MM-dd") : s;
    }
}
