/*
 * Runs quote searches on kenf joined to gere and shows the results as grid rows tied to an
 * embedded KenfViewModel editor. LoadInitialAsync fetches the newest quotes in the date range, and
 * SearchAsync builds a filtered query through BuildSearchSql, falling back to the initial load
 * when the search text is blank. Both pass the resulting DataTable to FillRows, which rebuilds
 * Rows, resets check state and selects the first row. That selection makes the editor load the
 * quote. Checked rows carry a sequence number, so GetTargetKcodes and GetSelectedItems return them
 * in the order the user checked them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class KenfSearchViewModel : ObservableObject
{
    public KenfViewModel Editor { get; }

    /// <summary>초기 조회(LoadInitialAsync) 완료 시 완료되는 Task.</summary>
    public Task ReadyTask => _readyTcs.Task;

    /// <summary>
    /// When true, OnSelectedRowChanged skips loading the editor, so the selection can change
    /// without replacing the record being edited.
    /// </summary>
    internal bool SuppressSelectionLoad { get; set; }

    /// <summary>
    /// Wrapper over the editor's flag; the constructor re-raises its change notification so
    /// bindings to this property stay current.
    /// </summary>
    public bool IsEditorNew => Editor.IsEditorNew;

    public enum SearchField
    {
        Kcode,   // 견적서번호 ≥ 값
        Cname,   // 거래처 LIKE
        Kday,    // 일자 접두어 또는 ≥ 값
        Bigo2,   // 담당자 LIKE
        Bg2,     // 제목 LIKE
        Bg1,     // 수신담당 LIKE
    }

    public sealed class SearchFieldItem
    {
        public SearchField Field { get; init; }
        public string      Label { get; init; } = "";
        public override string ToString() => Label;
    }

    /// <summary>
    /// Order matters: the constructor picks index 1 as the default field, which is the Cname entry.
    /// </summary>
    public IReadOnlyList<SearchFieldItem> SearchFields { get; } =
    [
        new SearchFieldItem { Field = SearchField.Kcode,  Label = "코드"      },
        new SearchFieldItem { Field = SearchField.Cname,  Label = "거래처명"  },
        new SearchFieldItem { Field = SearchField.Kday,   Label = "견적일자"  },
        new SearchFieldItem { Field = SearchField.Bigo2,  Label = "담당자"    },
        new SearchFieldItem { Field = SearchField.Bg2,    Label = "견적제목"  },
        new SearchFieldItem { Field = SearchField.Bg1,    Label = "수신담당"  },
    ];

    [ObservableProperty] private SearchFieldItem _selectedField;
    [ObservableProperty] private string          _searchText     = "";
    /// <summary>
    /// The default range covers one month back through today; both ends are inclusive through
    /// BETWEEN in DateCond.
    /// </summary>
    [ObservableProperty] private DateTime        _startDate      = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime        _endDate        = DateTime.Today;

    public ObservableCollection<KenfSearchRow> Rows { get; } = [];
    [ObservableProperty] private KenfSearchRow? _selectedRow;
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private int _checkedCount;
    /// <summary>
    /// Counter behind CheckSeq; it only grows until a new result set or uncheck-all resets it to 0.
    /// </summary>
    private int _nextCheckSeq;

    [ObservableProperty] private string _statusText = "조회 준비됨";
    [ObservableProperty] private bool   _isBusy;
    [ObservableProperty] private bool   _showDetail = true;

    /// <summary>
    /// The initial load shows only the 50 newest quotes, while an explicit search allows up to 500.
    /// </summary>
    private const int InitialLimit = 50;
    private const int SearchLimit  = 500;

    /// <summary>
    /// Completed on the first finish of LoadInitialAsync, whether it succeeded or failed; later
    /// loads leave it as is.
    /// </summary>
    private readonly TaskCompletionSource _readyTcs = new();

    public KenfSearchViewModel(KenfViewModel editor)
    {
        Editor = editor;
        // This marks the editor as embedded before any record is loaded into it.
        Editor.IsEmbeddedEditor = true;
        Editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(KenfViewModel.IsEditorNew))
                OnPropertyChanged(nameof(IsEditorNew));
        };
        // This writes the field directly rather than through the generated property, so no change
        // notification is raised during construction.
        _selectedField = SearchFields[1]; // 기본: 거래처명
    }

    [RelayCommand]
    public async Task LoadInitialAsync()
    {
        // Calls made while a query is running return at once and do nothing, so two loads can't
        // overlap.
        if (IsBusy) return;
        IsBusy = true;

        try
        {
            string from = StartDate.ToString("yyyy-MM-dd");
            string to   = EndDate.ToString("yyyy-MM-dd");

            var dt = await CalrirenDB.DtAsync(
                $"{BaseSelect()}{DateCond()}ORDER BY K.kcode DESC LIMIT {InitialLimit}");

            FillRows(dt);
            StatusText = $"{from} ~ {to}  {RecordCount}건 (전체 조회는 검색어를 입력하고 [조회])";
        }
        catch (Exception ex)
        {
            StatusText = "초기조회 실패: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // TrySetResult is used because this method runs again on every blank search, and a
            // second SetResult would throw.
            _readyTcs.TrySetResult();
        }
    }

    [RelayCommand]
    public async Task SearchAsync()
    {
        if (IsBusy) return;
        string raw = (SearchText ?? "").Trim();

        // A blank or whitespace-only search means "show the recent list", so it defers to the
        // initial load, which has its own busy guard.
        if (string.IsNullOrEmpty(raw))
        {
            await LoadInitialAsync();
            return;
        }

        IsBusy = true;

        try
        {
            // A null selection is searched as Cname, the same field the constructor selects.
            var field = SelectedField?.Field ?? SearchField.Cname;
            string sql = BuildSearchSql(field, raw, out object param);
            var dt     = await CalrirenDB.DtAsync(sql, ("@q", param));

            FillRows(dt);
            StatusText = RecordCount > 0
                ? $"조회 {RecordCount}건 (기준: {SelectedField?.Label}, 검색어: {raw})"
                : "조회 결과 없음";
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
    /// "WHERE 1=1" lets every later condition start with AND. The inner join drops quotes whose
    /// code has no row in gere.
    /// </summary>
    private static string BaseSelect() =>
        "SELECT K.kcode, K.code, K.kday, K.gs, K.vat, K.bg1, K.bg2, K.bigo1, K.bigo2, " +
        "       G.name, G.tel, G.htel " +
        "FROM kenf K INNER JOIN gere G ON K.code = G.code WHERE 1=1 ";

    /// <summary>
    /// The dates are formatted into the SQL text, not bound; the trailing space keeps the next
    /// concatenated clause apart.
    /// </summary>
    private string DateCond() =>
        $"AND K.kday BETWEEN '{StartDate:yyyy-MM-dd}' AND '{EndDate:yyyy-MM-dd}' ";

    private string BuildSearchSql(SearchField field, string raw, out object param)
    {
        string dt  = DateCond();

        // The LIKE pattern is chosen per field. For Cname, "abc" becomes "abc%" (prefix), while
        // "*abc" strips the star and becomes "%abc%" (contains). Text fields always match
        // anywhere.
        param = field switch
        {
            SearchField.Cname => raw.StartsWith("*") ? $"%{raw[1..]}%" : $"{raw}%",
            SearchField.Kday  => IsLikelyPartialDate(raw) ? $"{raw}%" : raw,
            SearchField.Bigo2 or SearchField.Bg2 or SearchField.Bg1 => $"%{raw}%",
            _ => raw,
        };

        // Kcode does not use @q; the input is parsed and put into the SQL as a number. A
        // non-numeric input becomes 0, which lists every quote in the date range in ascending
        // kcode order.
        return field switch
        {
            SearchField.Kcode =>
                BaseSelect() + dt + $"AND K.kcode >= {(long.TryParse(raw, out long kc) ? kc : 0L)} ORDER BY K.kcode ASC LIMIT {SearchLimit}",

            SearchField.Cname =>
                BaseSelect() + dt + "AND G.name LIKE @q " +
                $"ORDER BY G.name, K.kcode DESC LIMIT {SearchLimit}",

            SearchField.Kday =>
                // yyyyMM 처럼 일부만 입력한 경우 → LIKE 접두어 검색
                IsLikelyPartialDate(raw)
                    ? BaseSelect() + dt + $"AND K.kday LIKE @q ORDER BY K.kday DESC, K.kcode DESC LIMIT {SearchLimit}"
                    : BaseSelect() + dt + $"AND K.kday >= @q ORDER BY K.kday ASC, K.kcode ASC LIMIT {SearchLimit}",

            SearchField.Bigo2 =>
                BaseSelect() + dt + $"AND K.bigo2 LIKE @q ORDER BY K.bigo2, K.kcode DESC LIMIT {SearchLimit}",
            SearchField.Bg2 =>
                BaseSelect() + dt + $"AND K.bg2 LIKE @q ORDER BY K.bg2, K.kcode DESC LIMIT {SearchLimit}",
            SearchField.Bg1 =>
                BaseSelect() + dt + $"AND K.bg1 LIKE @q ORDER BY K.bg1, K.kcode DESC LIMIT {SearchLimit}",

            _ => BaseSelect() + dt + $"ORDER BY K.kcode DESC LIMIT {InitialLimit}"
        };
    }

    /// <summary>
    /// Only the length is checked, so any text under 10 characters is treated as a date prefix.
    /// </summary>
    private static bool IsLikelyPartialDate(string s) =>
        s.Length < 10;

    /// <summary>
    /// Clearing and re-adding raises a change event per row on the bound ObservableCollection.
    /// </summary>
    private void FillRows(System.Data.DataTable dt)
    {
        Rows.Clear();
        foreach (System.Data.DataRow dr in dt.Rows)
        {
            decimal gs = Calriren.CalrirenDec(dr["gs"]);
            decimal vt = Calriren.CalrirenDec(dr["vat"]);
            // Total is derived here, not read from the database: for example, gs 100000 and vat
            // 10000 give 110000.
            Rows.Add(new KenfSearchRow
            {
                IsChecked = false,
                Kcode     = Calriren.CalrirenInt(dr["kcode"]),
                Cname     = Calriren.CalrirenNull(dr["name"]),
                Tel       = Calriren.CalrirenNull(dr["tel"]),
                Hp        = dt.Columns.Contains("htel")
                                ? Calriren.CalrirenNull(dr["htel"])
                                : "",
                Gs        = gs,
                Vat       = vt,
                Total     = gs + vt,
                Kday      = Calriren.CalrirenNull(dr["kday"]),
                Title     = Calriren.CalrirenNull(dr["bg2"]),
            });
        }
        // Check state is reset to match the new, unchecked rows.
        RecordCount = Rows.Count;
        CheckedCount = 0;
        _nextCheckSeq = 0;
        // Selecting the first row loads it into the editor unless SuppressSelectionLoad is set; an
        // empty result leaves SelectedRow null and the editor unchanged.
        SelectedRow = Rows.FirstOrDefault();
    }

    /// <summary>행 체크 변경 시 체크 순번 부여 및 체크 수 갱신.</summary>
    public void OnRowChecked(KenfSearchRow row)
    {
        // Rechecking a row gives it a new, higher number, so it moves to the end of the check
        // order.
        if (row.IsChecked)
            row.CheckSeq = ++_nextCheckSeq;
        else
            row.CheckSeq = 0;
        // The count is recomputed by scanning all rows instead of being adjusted by one.
        CheckedCount = Rows.Count(r => r.IsChecked);
    }

    /// <summary>체크 없으면 현재 선택 행만.</summary>
    public long[] GetTargetKcodes()
    {
        var codes = Rows.Where(r => r.IsChecked)
            .OrderBy(r => r.CheckSeq)
            .Select(r => r.Kcode)
            .ToArray();
        // With nothing checked and nothing selected, an empty array is returned.
        if (codes.Length == 0 && SelectedRow is not null)
            return [SelectedRow.Kcode];
        return codes;
    }

    /// <summary>현재 그리드 체크 수 갱신.</summary>
    public void RefreshCheckedCount() => CheckedCount = Rows.Count(r => r.IsChecked);

    /// <summary>전체 선택/해제.</summary>
    public void ToggleAllSelected(bool selectAll)
    {
        // Select-all numbers rows in grid order, which replaces any earlier check order.
        if (selectAll)
            foreach (var r in Rows)
            {
                r.IsChecked = true;
                r.CheckSeq = ++_nextCheckSeq;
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

    /// <summary>XAML Command="{Binding ToggleAllCommand}" 용 릴레이 커맨드.</summary>
    public System.Windows.Input.ICommand ToggleAllCommand
        => new CommunityToolkit.Mvvm.Input.RelayCommand<bool>(ToggleAllSelected);

    /// <summary>체크 행 우선, 없으면 선택 행.</summary>
    public IReadOnlyList<KenfSearchRow> GetSelectedItems()
    {
        var items = Rows.Where(r => r.IsChecked)
            .OrderBy(r => r.CheckSeq).ToList();
        if (items.Count > 0) return items;
        if (SelectedRow is not null) return [SelectedRow];
        return [];
    }

    partial void OnSelectedRowChanged(KenfSearchRow? value)
    {
        if (value is null || SuppressSelectionLoad) return;
        // Reached for every non-null selection change, including the automatic first-row selection
        // in FillRows.
        Editor.LoadRecordAsync(value.Kcode);
    }
}

// ─── 검색 행 ─────────────────────────────────────
public partial class KenfSearchRow : ObservableObject
{
    /// <summary>
    /// A value of 0 means unchecked; it is a plain property, so changing it raises no notification.
    /// </summary>
    public int  CheckSeq { get; set; }
    [ObservableProperty] private bool  _isChecked;
    public long    Kcode  { get; set; }
    public string  Cname  { get; set; } = "";
    public string  Tel    { get; set; } = "";
    public string  Hp     { get; set; } = "";
    public decimal Gs     { get; set; }
    public decimal Vat    { get; set; }
    public decimal Total  { get; set; }
    public string  Kday   { get; set; } = "";
    public string  Title  { get; set; } = "";
}

// ─── 거래처 드롭다운 ─────────────────────────────
public class CompanyItem
{
    public string Com   { get; set; } = "";
    public string Cname { get; set; } = "";

    /// <summary>
    /// An empty Com shows only Cname; otherwise the result is Com and Cname joined by a dot, for
    /// example "A1.Name".
    /// </summary>
    public string Display =>
        !string.IsNullOrEmpty(Com) ? Com + "." + Cname : Cname;

    public override string ToString() => Display;
}

// ─── 자동완성 제안 행 ─────────────────────────────
/// <summary>
/// 견적제목 · 거래처 · 견적일 · 행 수 · 합계금액
/// </summary>
public class KenfSuggestion
{
    public long    Kcode { get; set; }
    public string  Kday  { get; set; } = "";
    public string  Cname { get; set; } = "";
    public string  Bg2   { get; set; } = "";
    public decimal Gs    { get; set; }
    public int     Cnt   { get; set; }

    /// <summary>
    /// Gs uses N0, so it is shown rounded with group separators and no decimals.
    /// </summary>
    public string Display =>
        $"{Bg2}  ·  {Cname}  ·  {Kday}  ·  {Cnt}행  ·  {Gs:N0}";
}
