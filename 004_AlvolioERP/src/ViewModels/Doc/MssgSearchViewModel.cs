/*
 * Lists mssg records for a date range and feeds the chosen one to an embedded MssgViewModel
 * editor. LoadInitialAsync and SearchAsync build SQL from BaseSelect plus a date condition, run it
 * through CalrirenDB.DtAsync and pass the DataTable to FillRows, which rebuilds Rows and selects the
 * first row. Selecting a row calls Editor.LoadRecordAsync. The editor's save and delete callbacks,
 * wired in the constructor, patch Rows in place through UpsertRow and RemoveRow. A record is
 * identified by its Mday text and No1 together, and IsBusy makes a second query started while one
 * is running return at once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Data;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// MssgViewModel 의 "Search" 부분에서 파생된 목록 투영 뷰모델.
///
/// 참고: 공장일마감(mssg) 목록 조회
///   - SearchFields: 생산내용, 일자, 비고, 번호
/// </summary>
public partial class MssgSearchViewModel : ObservableObject
{
    /// <summary>
    /// The constructor assigns the editor's OnRecordSaved and OnRecordDeleted, replacing any
    /// handlers set on it before.
    /// </summary>
    public MssgViewModel Editor { get; }

    // ══════════════════════════════════════
    // 검색 상태
    // ══════════════════════════════════════
    public sealed class SearchFieldItem
    {
        public string Label { get; init; } = "";
        public SearchField Field { get; init; }
        /// <summary>
        /// Returning Label lets a list control that shows the item itself display the Korean label.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>"공장일마감" mssg 문서타입의 검색 필드</summary>
    public enum SearchField
    {
        Jna,   // 내용
        Mday,  // 날짜
        Bigo,  // 비고
        No1,   // 번호
    }

    /// <summary>
    /// The constructor selects index 0, so the first entry here is the default search field.
    /// </summary>
    public IReadOnlyList<SearchFieldItem> SearchFields { get; } =
    [
        new() { Label = "생산내용", Field = SearchField.Jna  },
        new() { Label = "일자",     Field = SearchField.Mday },
        new() { Label = "비고",     Field = SearchField.Bigo },
        new() { Label = "번호",     Field = SearchField.No1  },
    ];

    /// <summary>
    /// null! only quiets nullability; the constructor sets this to SearchFields[0] before any query
    /// runs.
    /// </summary>
    [ObservableProperty] private SearchFieldItem _selectedField = null!;
    [ObservableProperty] private string   _searchText          = "";
    /// <summary>
    /// Both ends are inclusive because the queries use BETWEEN on these dates formatted as
    /// yyyy-MM-dd.
    /// </summary>
    [ObservableProperty] private DateTime _startDate           = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime _endDate             = DateTime.Today;

    // ══════════════════════════════════════
    // 목록
    // ══════════════════════════════════════
    public ObservableCollection<MssgSearchRow> Rows { get; } = [];

    /// <summary>
    /// Every assignment, including those in FillRows and UpsertRow, makes OnSelectedRowChanged load
    /// that record into the editor.
    /// </summary>
    [ObservableProperty] private MssgSearchRow? _selectedRow;
    [ObservableProperty] private int    _recordCount;
    /// <summary>
    /// Changes only through FillRows, RefreshCheckedCount and ToggleAllSelected, not when a single
    /// row's IsChecked flips.
    /// </summary>
    [ObservableProperty] private int    _checkedCount;
    [ObservableProperty] private string _statusText = "조회 준비됨";
    [ObservableProperty] private bool   _isBusy;
    [ObservableProperty] private bool   _showDetail = true;

    /// <summary>
    /// InitialLimit appears only in the default switch branch of BuildSearchSql; LoadInitialAsync
    /// adds no LIMIT, so it returns every row in the range.
    /// </summary>
    private const int InitialLimit = 50;
    private const int SearchLimit  = 500;

    public MssgSearchViewModel(MssgViewModel editor)
    {
        Editor = editor;
        Editor.IsEmbeddedEditor   = true;
        _selectedField = SearchFields[0]; // 기본값: 내용
        // 등록/수정 후 목록 갱신
        Editor.OnRecordSaved = (mday, no1, jna, gss, gsy, bigo) =>
        {
            UpsertRow(mday, no1, jna, gss, gsy, bigo);
        };
        // 삭제 후 목록에서 제거
        Editor.OnRecordDeleted = (mday, no1) =>
        {
            RemoveRow(mday, no1);
        };
    }

    /// <summary>화면 진입 시 기본조회 (기간 내 전체)</summary>
    [RelayCommand]
    public async Task LoadInitialAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // The editor's combo data is loaded before FillRows selects the first row and asks the
            // editor to load it.
            await Editor.LoadComboDataAsync();
            var from = StartDate.ToString("yyyy-MM-dd");
            var to = EndDate.ToString("yyyy-MM-dd");
            var sql = BaseSelect()
                    + $"AND M.mday BETWEEN '{from}' AND '{to}' "
                    + "ORDER BY M.mday DESC, M.no1 DESC";
            var dt = await CalrirenDB.DtAsync(sql);
            FillRows(dt);
            StatusText = $"{from} ~ {to}  {RecordCount}건";
        }
        catch (Exception ex) { StatusText = "초기조회 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>선택된 검색기준 + 키워드로 조회</summary>
    [RelayCommand]
    public async Task SearchAsync()
    {
        if (IsBusy) return;
        // Null becomes empty, so null, empty and whitespace-only text all take the fallback below.
        var raw = (SearchText ?? "").Trim();
        // IsBusy is still false here, so the guard in LoadInitialAsync lets the full date-range
        // load run.
        if (raw.Length == 0) { await LoadInitialAsync(); return; }

        IsBusy = true;
        try
        {
            // A null selection falls back to searching the content field.
            string sql = BuildSearchSql(SelectedField?.Field ?? SearchField.Jna, raw);
            // Only the Jna, Mday and Bigo queries reference @kw; the No1 query places
            // Calriren.CalrirenInt(raw) directly in the SQL text.
            var dt = await CalrirenDB.DtAsync(sql, ("@kw", (object)raw));
            FillRows(dt);
            StatusText = RecordCount == 0
                ? "조회 결과 없음"
                : $"조회 {RecordCount}건 (기준: {SelectedField?.Label}, 검색어: {raw})";
        }
        catch (Exception ex) { StatusText = "조회 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// 검색 SQL — 공장일마감(mssg) 전용.
    /// 내용/날짜/비고/번호만 지원.
    /// </summary>
    private static string BaseSelect() =>
        "SELECT M.mday, M.no1, M.jna, M.gss, M.gsy, M.bigo FROM mssg M WHERE 1=1 ";

    private string DateCond() =>
        $"AND M.mday BETWEEN '{StartDate:yyyy-MM-dd}' AND '{EndDate:yyyy-MM-dd}' ";

    /// <summary>
    /// Each branch joins BaseSelect, DateCond, one field filter, an ORDER BY and a LIMIT. No1 uses
    /// &gt;= with ascending number, so keyword 5 lists numbers 5 and up within each day. Mday
    /// matches the keyword as a prefix. Jna and Bigo match it anywhere in the text.
    /// </summary>
    private string BuildSearchSql(SearchField f, string raw)
    {
        var date = DateCond();
        return f switch
        {
            SearchField.No1  => BaseSelect() + date
                               + $"AND M.no1 >= {Calriren.CalrirenInt(raw)} "
                               + $"ORDER BY M.mday DESC, M.no1 ASC LIMIT {SearchLimit}",
            SearchField.Jna  => BaseSelect() + date
                               + "AND M.jna  LIKE CONCAT('%', @kw, '%') "
                               + $"ORDER BY M.mday DESC, M.no1 DESC LIMIT {SearchLimit}",
            SearchField.Mday => BaseSelect() + date
                               + "AND M.mday LIKE CONCAT(@kw, '%')  "
                               + $"ORDER BY M.mday DESC, M.no1 DESC LIMIT {SearchLimit}",
            SearchField.Bigo => BaseSelect() + date
                               + "AND M.bigo LIKE CONCAT('%', @kw, '%') "
                               + $"ORDER BY M.mday DESC, M.no1 DESC LIMIT {SearchLimit}",
            _                => BaseSelect() + date
                               + $"ORDER BY M.mday DESC, M.no1 DESC LIMIT {InitialLimit}",
        };
    }

    private void FillRows(DataTable dt)
    {
        // Clearing first means rows from the previous query never mix with the new result.
        Rows.Clear();
        foreach (DataRow dr in dt.Rows)
        {
            Rows.Add(new MssgSearchRow
            {
                IsChecked = false,
                // mday는 DateTime으로 내려오므로 yyyy-MM-dd로 정규화
                Mday = NormalizeMday(dr["mday"]),
                No1  = Calriren.CalrirenInt(dr["no1"]),
                Jna  = Calriren.CalrirenNull(dr["jna"]),
                Gss  = Calriren.CalrirenDec(dr["gss"]),
                Gsy  = Calriren.CalrirenDec(dr["gsy"]),
                Bigo = Calriren.CalrirenNull(dr["bigo"]),
            });
        }
        // Every new row starts unchecked, so the checked count resets to zero.
        RecordCount = Rows.Count;
        CheckedCount = 0;
        // Null when the result is empty; otherwise the first row is loaded into the editor.
        SelectedRow = Rows.FirstOrDefault();
    }

    /// <summary>
    /// Must be called after individual check boxes change, since rows do not report back here.
    /// </summary>
    public void RefreshCheckedCount()
        => CheckedCount = Rows.Count(r => r.IsChecked);

    public void ToggleAllSelected(bool selectAll)
    {
        foreach (var r in Rows) r.IsChecked = selectAll;
        CheckedCount = selectAll ? Rows.Count : 0;
    }

    public IReadOnlyList<MssgSearchRow> GetSelectedItems()
    {
        // Checked rows win; with none checked, the current row is used alone, and an empty list is
        // returned when nothing is selected either.
        var picked = Rows.Where(r => r.IsChecked).ToList();
        if (picked.Count > 0) return picked;
        return SelectedRow is null ? [] : [SelectedRow];
    }

    // ══════════════════════════════════════
    // 목록 행 갱신 (등록/수정/삭제 후 호출됨)
    // ══════════════════════════════════════

    /// <summary>저장된 레코드를 목록에 반영 — 이미 있으면 교체, 없으면 정렬 위치에 삽입</summary>
    public void UpsertRow(string mday, int no1, string jna, decimal gss, decimal gsy, string bigo)
    {
        var row = new MssgSearchRow
        {
            Mday = mday, No1 = no1,
            Jna = jna, Gss = gss, Gsy = gsy, Bigo = bigo,
        };
        // Matching compares Mday as text, so the callback's mday must use the same yyyy-MM-dd form
        // that NormalizeMday produces.
        for (int i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].Mday == mday && Rows[i].No1 == no1)
            {
                // The replacement is a new object, so the row's check mark is carried over and
                // RecordCount stays the same.
                row.IsChecked = Rows[i].IsChecked;
                Rows[i] = row;
                SelectedRow = row;
                return;
            }
        }
        // Keeps Rows ordered by Mday descending, then No1 descending. yyyy-MM-dd text sorts
        // correctly under ordinal comparison. Example: rows with No1 3 then 1 on the same day, and
        // a new No1 2: at index 0, 2 > 3 fails; at index 1, 2 > 1 holds, so it goes at index 1.
        // With no match it goes at the end.
        int insertAt = Rows.Count;
        for (int i = 0; i < Rows.Count; i++)
        {
            int cmp = string.Compare(mday, Rows[i].Mday, StringComparison.Ordinal);
            if (cmp > 0 || (cmp == 0 && no1 > Rows[i].No1))
            {
                insertAt = i;
                break;
            }
        }
        Rows.Insert(insertAt, row);
        RecordCount = Rows.Count;
        // Selecting the saved row reloads it into the editor.
        SelectedRow = row;
    }

    /// <summary>삭제된 레코드를 목록에서 제거</summary>
    public void RemoveRow(string mday, int no1)
    {
        var target = Rows.FirstOrDefault(r => r.Mday == mday && r.No1 == no1);
        // Deleting a record that is not in the current list does nothing.
        if (target is null) return;
        Rows.Remove(target);
        RecordCount = Rows.Count;
        RefreshCheckedCount();
    }

    /// <summary>
    /// MySQL DB에서 mday가 DATETIME으로 오므로 yyyy-MM-dd 문자열로 통일.
    /// DBNull이면 빈 문자열 반환.
    /// </summary>
    private static string NormalizeMday(object cell)
    {
        // Null and DBNull both yield an empty string, which matches no saved record's key.
        if (cell is null || Convert.IsDBNull(cell)) return "";
        if (cell is DateTime dt) return dt.ToString("yyyy-MM-dd");
        var s = cell.ToString() ?? "";
        // Text that parses as a date is reformatted; anything else is kept as it is.
        if (DateTime.TryParse(s, out var parsed)) return parsed.ToString("yyyy-MM-dd");
        return s;
    }

    /// <summary>
    /// Runs only when SelectedRow actually changes, so reselecting the same row does not reload it.
    /// </summary>
    partial void OnSelectedRowChanged(MssgSearchRow? value)
    {
        if (value is null) return;
        Editor.LoadRecordAsync(value.Mday, value.No1);
    }
}

public partial class MssgSearchRow : ObservableObject
{
    /// <summary>
    /// Only IsChecked raises change notifications; the other fields are set when the row is
    /// created, and UpsertRow swaps in a new row instead of editing them.
    /// </summary>
    [ObservableProperty] private bool _isChecked;
    public string Mday { get; set; } = "";
    public long   No1  { get; set; }
    public string Jna  { get; set; } = "";
    public decimal Gss { get; set; }
    public decimal Gsy { get; set; }
    public string Bigo { get; set; } = "";
}
