/*
 * Loads vouchers from mtig joined to gere, either for the date range alone or narrowed by one
 * chosen field, and fills the observable Rows list the view binds to. Every query starts from
 * BaseSelect and ends in FillRows, which resets the tick counters and selects the first row.
 * Selecting a row makes the embedded editor load that voucher. Ticked rows carry a rising sequence
 * number, so GetSelectedItems can return them in the order they were ticked. IsBusy keeps the two
 * queries from running at the same time.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class MtigSearchViewModel : ObservableObject
{
    public MtigViewModel Editor { get; }

    /// <summary>
    /// This computed property has no field of its own to notify, so the constructor raises it again
    /// whenever the editor's Mode changes.
    /// </summary>
    public bool IsEditorNew => Editor.Mode == Code.EditMode.New;

    public enum SearchField { No1, Cname, Mday, Bigo }

    public sealed class SearchFieldItem
    {
        public SearchField Field { get; init; }
        public string Label { get; init; } = "";
        public override string ToString() => Label;
    }

    public IReadOnlyList<SearchFieldItem> SearchFields { get; } =
    [
        new() { Field = SearchField.No1, Label = "전표번호" },
        new() { Field = SearchField.Cname, Label = "거래처명" },
        new() { Field = SearchField.Mday, Label = "일자" },
        new() { Field = SearchField.Bigo, Label = "비고" },
    ];

    [ObservableProperty] private SearchFieldItem _selectedField;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;

    public ObservableCollection<MtigSearchRow> Rows { get; } = new();

    [ObservableProperty] private MtigSearchRow? _selectedRow;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private int _checkedCount;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "조회 준비됨";
    [ObservableProperty] private bool _showDetail = true;

    private const int InitialLimit = 50;
    private const int SearchLimit = 500;
    /// <summary>
    /// Source of CheckSeq values; FillRows and untick-all reset it to zero, so numbering restarts
    /// at 1 after each load.
    /// </summary>
    private int _nextCheckSeq;

    public MtigSearchViewModel(MtigViewModel editor)
    {
        Editor = editor;
        Editor.IsEmbeddedEditor = true;
        // The default is the second entry, Cname, which is also the fallback in SearchAsync when
        // nothing is selected.
        _selectedField = SearchFields[1];
        Editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MtigViewModel.Mode))
                OnPropertyChanged(nameof(IsEditorNew));
        };
    }

    [RelayCommand]
    public async Task LoadInitialAsync()
    {
        // SearchAsync checks this flag before it calls here for empty text, so that path never
        // blocks itself.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var from = StartDate.ToString("yyyy-MM-dd");
            var to = EndDate.ToString("yyyy-MM-dd");
            // This query has no LIMIT, so it returns every voucher in the range, newest day first
            // and higher no1 first within a day.
            var dt = await CalrirenDB.DtAsync(
                BaseSelect() + $"AND M.mday BETWEEN '{from}' AND '{to}' " + "ORDER BY M.mday DESC, M.no1 DESC");
            FillRows(dt);
            StatusText = $"{from} ~ {to}  {RecordCount}건";
        }
        catch (Exception ex)
        {
            StatusText = "초기조회 실패: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task SearchAsync()
    {
        if (IsBusy) return;
        // Whitespace-only text counts as empty and falls back to the plain date-range load.
        var raw = (SearchText ?? "").Trim();
        if (raw == "")
        {
            await LoadInitialAsync();
            return;
        }

        IsBusy = true;
        try
        {
            var field = SelectedField?.Field ?? SearchField.Cname;
            var (sql, args) = BuildSearchSql(field, raw);
            var dt = await CalrirenDB.DtAsync(sql, args);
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
    /// Every query starts here; the open WHERE and the trailing space let callers append AND
    /// clauses directly, and the INNER JOIN drops vouchers whose code has no gere row.
    /// </summary>
    private static string BaseSelect() =>
        "SELECT M.mday, M.no1, M.code, M.gs, M.vat, M.ig, M.dcg, M.hms, M.bigo, " +
        "       G.name, G.tel, G.htel " +
        "FROM mtig M INNER JOIN gere G ON M.code = G.code " +
        "WHERE M.mgu=21 ";

    /// <summary>
    /// Same inclusive range as LoadInitialAsync, so every field search is also limited to StartDate
    /// through EndDate.
    /// </summary>
    private string DateCond() =>
        $"AND M.mday BETWEEN '{StartDate:yyyy-MM-dd}' AND '{EndDate:yyyy-MM-dd}' ";

    private (string Sql, (string, object)[] Args) BuildSearchSql(SearchField f, string raw)
    {
        var dc = DateCond();
        switch (f)
        {
            case SearchField.No1:
                // This is a lower bound, not an exact match: text 1200 returns rows with no1 of
                // 1200 or more, ascending within each day.
                long minNo = Calriren.CalrirenInt(raw);
                return (BaseSelect() + dc +
                        $"AND M.no1 >= {minNo} ORDER BY M.mday DESC, M.no1 ASC LIMIT {SearchLimit}", []);
            case SearchField.Cname:
                // A leading * turns prefix matching into contains matching: abc becomes abc%,
                // while *abc becomes %abc%.
                string likeName = raw.StartsWith("*") ? "%" + raw[1..] + "%" : raw + "%";
                return (BaseSelect() + dc +
                        $"AND G.name LIKE @p ORDER BY G.name, M.mday DESC LIMIT {SearchLimit}", [("@p", likeName)]);
            case SearchField.Mday:
                // Prefix match, so a partial date string matches every mday that begins with it.
                return (BaseSelect() + dc +
                        $"AND M.mday LIKE @p ORDER BY M.mday DESC, M.no1 DESC LIMIT {SearchLimit}", [("@p", raw + "%")]);
            case SearchField.Bigo:
                return (BaseSelect() + dc +
                        $"AND M.bigo LIKE @p ORDER BY M.mday DESC, M.no1 DESC LIMIT {SearchLimit}", [("@p", "%" + raw + "%")]);
            default:
                // Reached only for a SearchField value outside the four named ones.
                return (BaseSelect() + dc + $"ORDER BY M.mday DESC, M.no1 DESC LIMIT {InitialLimit}", []);
        }
    }

    private void FillRows(System.Data.DataTable dt)
    {
        // The whole list is replaced, so ticks and tick order from the previous result are lost.
        Rows.Clear();
        foreach (System.Data.DataRow r in dt.Rows)
        {
            var gs = Calriren.CalrirenDec(r["gs"]);
            var vat = Calriren.CalrirenDec(r["vat"]);
            Rows.Add(new MtigSearchRow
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
        CheckedCount = 0;
        _nextCheckSeq = 0;
        // Setting this fires OnSelectedRowChanged, so each load opens its first voucher; on an
        // empty result it becomes null and the editor keeps what it showed.
        SelectedRow = Rows.FirstOrDefault();
    }

    /// <summary>
    /// Ticking takes the next sequence number and unticking clears it. For example, ticking A, B
    /// and C gives 1, 2 and 3; unticking B and ticking it again gives B 4, so the order becomes A,
    /// C, B.
    /// </summary>
    public void OnRowChecked(MtigSearchRow row)
    {
        if (row.IsChecked)
            row.CheckSeq = ++_nextCheckSeq;
        else
            row.CheckSeq = 0;
        CheckedCount = Rows.Count(r => r.IsChecked);
    }

    /// <summary>
    /// Recounts without touching sequence numbers.
    /// </summary>
    public void RefreshCheckedCount() =>
        CheckedCount = Rows.Count(r => r.IsChecked);

    public void ToggleAllSelected(bool selectAll)
    {
        if (selectAll)
        {
            foreach (var r in Rows)
            {
                r.IsChecked = true;
                // Rows that were already ticked are renumbered too, so after select-all the tick
                // order follows list order.
                r.CheckSeq = ++_nextCheckSeq;
            }
        }
        else
        {
            foreach (var r in Rows)
            {
                r.IsChecked = false;
                r.CheckSeq = 0;
            }
            _nextCheckSeq = 0;
        }

        CheckedCount = selectAll ? Rows.Count : 0;
    }

    /// <summary>
    /// Each read of this property creates a new command instance.
    /// </summary>
    public System.Windows.Input.ICommand ToggleAllCommand => new RelayCommand<bool>(ToggleAllSelected);

    public IReadOnlyList<MtigSearchRow> GetSelectedItems()
    {
        // Returns ticked rows in tick order; with none ticked, only the focused row; otherwise an
        // empty list.
        var sel = Rows.Where(r => r.IsChecked).OrderBy(r => r.CheckSeq).ToList();
        if (sel.Count > 0)
            return sel;
        if (SelectedRow != null)
            return [SelectedRow];
        return Array.Empty<MtigSearchRow>();
    }

    partial void OnSelectedRowChanged(MtigSearchRow? value)
    {
        if (value == null) return;
        // The load is started without being awaited, so this handler returns before the editor has
        // the voucher.
        _ = Editor.LoadRecordAsync(value.Mday, value.No1);
    }

    /// <summary>
    /// Returns yyyy-MM-dd for DateTime cells or for text that parses in the current culture, an
    /// empty string for null or DBNull, and any other text unchanged.
    /// </summary>
    private static string NormalizeMday(object? cell)
    {
        if (cell == null || Convert.IsDBNull(cell)) return "";
        if (cell is DateTime d)
            return d.ToString("yyyy-MM-dd");
        var s = cell.ToString() ?? "";
        if (DateTime.TryParse(s, out var x))
            return x.ToString("yyyy-MM-dd");
        return s;
    }
}
