/*
 * Backs a search screen over mtig rows joined to gere, limited to mgu 11 and the chosen date
 * range. LoadInitialAsync and SearchAsync both build SQL from BaseSelect plus extra conditions,
 * fetch a DataTable through CalrirenDB and pass it to FillRows, which rebuilds Rows and resets check
 * state and selection. Setting SelectedRow, including FillRows picking the first row, makes the
 * embedded Editor load that slip. Check order is kept by stamping each newly checked row with a
 * rising number that GetSelectedItems sorts by, and IsBusy keeps the two load paths from
 * overlapping.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio;
using Alvolio.ERP.ViewModels.Code;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class MitgSearchViewModel : ObservableObject
{
    #region 검색 필드 정의

    /// <summary>
    /// Chooses which extra WHERE condition and ORDER BY BuildSearchSql appends.
    /// </summary>
    public enum SearchField
    {
        No1,    // 전표번호 → no1 >= 검색값
        Cname,  // 거래처명 → LIKE 검색
        Mday,   // 출고일   → mday LIKE '검색값%'
        Bigo    // 비고     → bigo LIKE '%검색값%'
    }

    /// <summary>
    /// ToString returns Label so a list control with no display path still shows the label text.
    /// </summary>
    public sealed class SearchFieldItem
    {
        public SearchField Field { get; init; }
        public string Label { get; init; } = "";
        public override string ToString() => Label;
    }
    #endregion

    public MitgViewModel Editor { get; }

    /// <summary>
    /// Computed from Editor rather than stored; it only notifies through the handler set up in the
    /// constructor.
    /// </summary>
    public bool IsEditorNew => Editor.Mode == EditMode.New;

    /// <summary>
    /// Order matters: the constructor takes index 1 as the default field.
    /// </summary>
    public IReadOnlyList<SearchFieldItem> SearchFields { get; } = new[]
    {
        new SearchFieldItem { Field = SearchField.No1,   Label = "전표번호" },
        new SearchFieldItem { Field = SearchField.Cname, Label = "거래처명" },
        new SearchFieldItem { Field = SearchField.Mday,  Label = "일자" },
        new SearchFieldItem { Field = SearchField.Bigo,  Label = "비고" },
    };

    [ObservableProperty] private SearchFieldItem _selectedField;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    public ObservableCollection<MitgSearchRow> Rows { get; } = new();
    [ObservableProperty] private MitgSearchRow _selectedRow;
    [ObservableProperty] private int _recordCount;
    /// <summary>
    /// Always recomputed from Rows rather than counted up, so it stays right after any mix of check
    /// and uncheck calls.
    /// </summary>
    [ObservableProperty] private int _checkedCount;
    [ObservableProperty] private string _statusText = "조회 준비됨";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _showDetail = true;

    // 조회 시작 시 기본 건수, 검색 시 최대 건수 (성능/안전)
    private const int InitialLimit = 50;
    /// <summary>
    /// SearchLimit caps every typed search; InitialLimit only reaches the SQL through the default
    /// branch of BuildSearchSql, and LoadInitialAsync adds no LIMIT.
    /// </summary>
    private const int SearchLimit = 500;

    // 체크 순서 부여용 일련번호
    private int _nextCheckSeq;

    public MitgSearchViewModel(MitgViewModel editor)
    {
        Editor = editor;
        Editor.IsEmbeddedEditor = true;
        // Writes the backing field directly, so no change notification is raised during
        // construction.
        _selectedField = SearchFields[1]; // 거래처명

        // 하위 뷰모델의 Mode 변경 → 버튼 바인딩 갱신
        Editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Editor.Mode))
                OnPropertyChanged(nameof(IsEditorNew));
        };
    }

    // 화면 진입 시 검색어 없이 기간 내 전표 표시
    [RelayCommand]
    public async Task LoadInitialAsync()
    {
        // A call made while a load is running returns at once without loading.
        if (IsBusy)
            return;

        IsBusy = true;

        try
        {
            // Dates go into the SQL as yyyy-MM-dd text, and BETWEEN includes both ends, so slips
            // dated EndDate are listed.
            var from = StartDate.ToString("yyyy-MM-dd");
            var to = EndDate.ToString("yyyy-MM-dd");

            var sql = BaseSelect()
                + $"AND M.mday BETWEEN '{from}' AND '{to}' "
                + "ORDER BY M.mday DESC, M.no1 DESC";

            var dt = await CalrirenDB.DtAsync(sql);

            FillRows(dt);

            StatusText = $"{from} ~ {to}  {RecordCount}건";
        }
        catch (Exception ex)
        {
            // A query failure leaves Rows as they were, because FillRows only runs after the query
            // returns.
            StatusText = "초기조회 실패: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // 검색 버튼
    [RelayCommand]
    public async Task SearchAsync()
    {
        if (IsBusy)
            return;

        // Null text counts as empty, and a blank or whitespace-only entry falls back to the plain
        // date-range listing.
        var raw = (SearchText ?? "").Trim();

        if (string.IsNullOrEmpty(raw))
        {
            // Has to run before IsBusy is set below, or LoadInitialAsync would see IsBusy true and
            // return without loading.
            await LoadInitialAsync();
            return;
        }

        IsBusy = true;

        try
        {
            // With no field selected the search goes by customer name.
            var sql = BuildSearchSql(SelectedField?.Field ?? SearchField.Cname, raw, out var value);
            // Only the No1 and default branches leave value null, because their SQL holds no @q
            // placeholder.
            var dt = value == null
                ? await CalrirenDB.DtAsync(sql)
                : await CalrirenDB.DtAsync(sql, ("@q", value));

            FillRows(dt);

            StatusText = RecordCount == 0
                ? "조회 결과 없음"
                : $"조회 {RecordCount}건 (기준: {SelectedField?.Label}, 검색어: {raw})";
        }
        catch (Exception ex)
        {
            StatusText = "조회 실패: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Every query starts from this text; the trailing space after mgu=11 lets the following AND
    /// fragments be appended directly.
    /// </summary>
    private static string BaseSelect()
    {
        return "SELECT " +
               "  M.mday, M.no1, M.code, M.gs, M.vat, M.ig, M.dcg, M.hms, M.bigo, " +
               "  G.name, G.tel, G.htel " +
               "FROM mtig M " +
               "INNER JOIN gere G ON M.code = G.code " +
               "WHERE M.mgu=11 ";
    }

    private string DateCond()
    {
        return $"AND M.mday BETWEEN '{StartDate:yyyy-MM-dd}' AND '{EndDate:yyyy-MM-dd}' ";
    }

    private string BuildSearchSql(SearchField f, string raw, out object value)
    {
        var date = DateCond();
        value = null;

        switch (f)
        {
            case SearchField.No1:
                {
                    // The number is a lower bound: entering 120 lists slips numbered 120 and up
                    // within the range, lowest first within each day.
                    var n = Calriren.CalrirenInt(raw);

                    return BaseSelect()
                        + date
                        + $"AND M.no1 >= {n} "
                        + $"ORDER BY M.mday DESC, M.no1 ASC LIMIT {SearchLimit}";
                }

            case SearchField.Cname:
                {
                    // * 로 시작하면 중간일치
                    var nameLike = raw.StartsWith("*")
                        ? "%" + raw.Substring(1) + "%"
                        : raw + "%";
                    value = nameLike;

                    return BaseSelect()
                        + date
                        + "AND G.name LIKE @q "
                        + $"ORDER BY G.name, M.mday DESC LIMIT {SearchLimit}";
                }

            case SearchField.Mday:
                // Typing a leading part of the yyyy-MM-dd form matches every day starting with it,
                // still only inside the date range.
                value = raw + "%";
                return BaseSelect()
                    + date
                    + "AND M.mday LIKE @q "
                    + $"ORDER BY M.mday DESC, M.no1 DESC LIMIT {SearchLimit}";

            case SearchField.Bigo:
                value = "%" + raw + "%";
                return BaseSelect()
                    + date
                    + "AND M.bigo LIKE @q "
                    + $"ORDER BY M.mday DESC, M.no1 DESC LIMIT {SearchLimit}";

            // Reached only for a value outside the enum, since each named member has its own case.
            default:
                return BaseSelect()
                    + date
                    + $"ORDER BY M.mday DESC, M.no1 DESC LIMIT {InitialLimit}";
        }
    }

    private void FillRows(DataTable dt)
    {
        Rows.Clear();

        foreach (DataRow r in dt.Rows)
        {
            var gs = Calriren.CalrirenDec(r["gs"]);
            var vat = Calriren.CalrirenDec(r["vat"]);

            Rows.Add(new MitgSearchRow
            {
                IsChecked = false,
                Mday = NormalizeMday(r["mday"]),
                No1 = Calriren.CalrirenInt(r["no1"]),
                Code = Calriren.CalrirenInt(r["code"]),
                Cname = Calriren.CalrirenNull(r["name"]),
                Tel = Calriren.CalrirenNull(r["tel"]),
                Hp = dt.Columns.Contains("htel") ? Calriren.CalrirenNull(r["htel"]) : "",
                Gs = gs,
                Vat = vat,
                Total = gs + vat,
                Ig = Calriren.CalrirenDec(r["ig"]),
                Hms = Calriren.CalrirenDec(r["hms"]),
                Bigo = Calriren.CalrirenNull(r["bigo"])
            });
        }

        RecordCount = Rows.Count;
        // A new result starts with nothing checked, and numbering restarts at 1.
        CheckedCount = 0;
        _nextCheckSeq = 0;
        // Setting the first row triggers OnSelectedRowChanged so the editor loads it; an empty
        // result sets null and the editor keeps what it had.
        SelectedRow = Rows.FirstOrDefault();
    }

    /// <summary>
    /// Called for a row after its IsChecked changes. Example: checking A, B, C then unchecking B
    /// leaves A at 1 and C at 3, and checking B again gives it 4, placing it after C.
    /// </summary>
    public void OnRowChecked(MitgSearchRow row)
    {
        if (row.IsChecked)
            row.CheckSeq = ++_nextCheckSeq;
        else
            row.CheckSeq = 0;

        CheckedCount = Rows.Count(r => r.IsChecked);
    }

    public void RefreshCheckedCount()
    {
        CheckedCount = Rows.Count(r => r.IsChecked);
    }

    /// <summary>
    /// 전체선택 헤더 체크 True=전체, False=전체 해제
    /// </summary>
    public void ToggleAllSelected(bool selectAll)
    {
        if (selectAll)
        {
            foreach (var row in Rows)
            {
                row.IsChecked = true;
                // Rows already checked get new numbers too, so after select-all the order follows
                // their position in Rows.
                row.CheckSeq = ++_nextCheckSeq;
            }
        }
        else
        {
            foreach (var row in Rows)
            {
                row.IsChecked = false;
                row.CheckSeq = 0;
            }
            _nextCheckSeq = 0;
        }

        CheckedCount = selectAll ? Rows.Count : 0;
    }

    /// <summary>
    /// A new command object is created each time this property is read.
    /// </summary>
    public ICommand ToggleAllCommand => new RelayCommand<bool>(ToggleAllSelected);

    /// <summary>
    /// 체크 순서대로 선택행 반환. 체크 없으면 SelectedRow 하나
    /// </summary>
    public IReadOnlyList<MitgSearchRow> GetSelectedItems()
    {
        // Sorting by CheckSeq returns rows in the order they were ticked.
        var checkedRows = Rows
            .Where(r => r.IsChecked)
            .OrderBy(r => r.CheckSeq)
            .ToList();

        if (checkedRows.Count > 0)
            return checkedRows;

        if (SelectedRow != null)
            return new[] { SelectedRow };

        return Array.Empty<MitgSearchRow>();
    }

    /// <summary>
    /// Turns a date cell into yyyy-MM-dd whether it arrives as DateTime or text; null or DBNull
    /// give an empty string, and text that does not parse comes back unchanged.
    /// </summary>
    private static string NormalizeMday(object? cell)
    {
        if (cell == null || Convert.IsDBNull(cell))
            return "";

        if (cell is DateTime dt)
            return dt.ToString("yyyy-MM-dd");

        var s = cell.ToString() ?? "";

        if (DateTime.TryParse(s, out var parsed))
            return parsed.ToString("yyyy-MM-dd");

        return s;
    }

    partial void OnSelectedRowChanged(MitgSearchRow value)
    {
        if (value == null)
            return;

        // The editor is asked for the slip by the row's normalized date and its number.
        Editor.LoadRecordAsync(value.Mday, value.No1);
    }
}

public partial class MitgSearchRow : ObservableObject
{
    [ObservableProperty] private bool _isChecked;

    /// <summary>
    /// Zero means unchecked; a plain property, so changing it raises no notification.
    /// </summary>
    public int CheckSeq { get; set; }
    public long No1 { get; set; }
    public long Code { get; set; }

    public decimal Gs { get; set; }
    public decimal Vat { get; set; }
    public decimal Total { get; set; }
    public decimal Ig { get; set; }
    public decimal Hms { get; set; }

    public string Mday { get; set; } = "";
    public string Cname { get; set; } = "";
    public string Tel { get; set; } = "";
    public string Hp { get; set; } = "";
    public string Bigo { get; set; } = "";
}

public class MitgCompanyItem
{
    public int Com { get; set; }
    public string CName { get; set; } = "";
    /// <summary>
    /// Joins number and name, e.g. Com 3 with CName "Main" gives "3. Main".
    /// </summary>
    public string Display => $"{Com}. {CName}";
}
