/*
 * Drives an order search screen: it builds SQL over the jumu table joined to gere, runs it through
 * CalrirenDB.DtAsync and turns each result row into a JumuSearchRow in Rows. Both queries always
 * apply the StartDate to EndDate range. Setting SelectedRow, whether by the grid or by FillRows,
 * loads that jcode into the embedded Editor. Checkbox toggles stamp each row with a rising
 * sequence number, so batch actions receive checked rows in the order they were checked. When
 * nothing is checked, batch actions fall back to the single selected row.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class JumuSearchViewModel : ObservableObject
{
    public JumuViewModel Editor { get; }
    /// <summary>
    /// Re-raised from the constructor's handler whenever Editor.Mode changes, so bindings on this
    /// flag follow the editor's mode.
    /// </summary>
    public bool IsEditorNew => Editor.Mode == Alvolio.ERP.ViewModels.Code.EditMode.New;

    /// <summary>검색 기준 콤보 항목</summary>
    public enum SearchField { Jcode, Cname, Jday, Bigo2, Bg2, Bg1 }

    /// <summary>콤보 표시용 (표시 라벨 + 실제 값)</summary>
    public sealed class SearchFieldItem
    {
        public SearchField Field { get; init; }
        public string Label { get; init; } = "";
        public override string ToString() => Label;
    }

    /// <summary>
    /// Index 1 is the constructor's default (거래처명), so reordering this list changes the default
    /// search field.
    /// </summary>
    public IReadOnlyList<SearchFieldItem> SearchFields { get; } = new[]
    {
        new SearchFieldItem { Field = SearchField.Jcode, Label = "코드" },
        new SearchFieldItem { Field = SearchField.Cname, Label = "거래처명" },
        new SearchFieldItem { Field = SearchField.Jday,  Label = "주문일자" },
        new SearchFieldItem { Field = SearchField.Bigo2, Label = "담당자" },
        new SearchFieldItem { Field = SearchField.Bg2,   Label = "주문제목" },
        new SearchFieldItem { Field = SearchField.Bg1,   Label = "수신담당" },
    };

    /// <summary>VM 선택값과 콤보 바인딩 — null 이면 빈 콤보 박스</summary>
    [ObservableProperty] private SearchFieldItem? _selectedField;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime _endDate   = DateTime.Today;

    public ObservableCollection<JumuSearchRow> Rows { get; } = new();
    [ObservableProperty] private JumuSearchRow? _selectedRow;

    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private int _checkedCount;
    [ObservableProperty] private string _statusText = "조회 준비됨";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _showDetail = true;

    // 초기 조회는 jcode 역순 상위 50건만 — 전체 조회는 검색어 입력 후 [조회]
    private const int InitialLimit = 50;
    private const int SearchLimit = 500; // 검색 결과 상한
    /// <summary>
    /// Last number handed out by OnRowChecked or ToggleAllSelected. It is reset only by FillRows
    /// and by clear-all, not when a single row is unchecked.
    /// </summary>
    private int _nextCheckSeq;

    public JumuSearchViewModel(JumuViewModel editor)
    {
        Editor = editor;
        Editor.IsEmbeddedEditor = true;
        // Assigns the backing field directly, so no change notification is raised during
        // construction.
        _selectedField = SearchFields[1]; // 기본: 거래처명
        // Without this handler IsEditorNew would never notify, because it is computed from another
        // object's property.
        Editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(JumuViewModel.Mode))
                OnPropertyChanged(nameof(IsEditorNew));
        };
    }

    [RelayCommand]
    public async Task LoadInitialAsync()
    {
        // A second press while a query runs is ignored rather than queued.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var from = StartDate.ToString("yyyy-MM-dd");
            var to = EndDate.ToString("yyyy-MM-dd");

            var sql = BaseSelect() + DateCond()
                    + $"ORDER BY K.jcode DESC LIMIT {InitialLimit}";
            var dt = await CalrirenDB.DtAsync(sql);
            FillRows(dt);
            StatusText = $"{from} ~ {to}  {RecordCount}건 (전체 조회는 검색어를 입력하고 [조회])";
        }
        catch (Exception ex) { StatusText = "초기조회 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    public async Task SearchAsync()
    {
        if (IsBusy) return;
        var raw = (SearchText ?? "").Trim();
        // An empty search falls back to the initial query; it runs before IsBusy is set because
        // LoadInitialAsync does its own busy check.
        if (string.IsNullOrEmpty(raw)) { await LoadInitialAsync(); return; }

        IsBusy = true;
        try
        {
            // If no field is selected, the search is by customer name.
            var dt = await CalrirenDB.DtAsync(BuildSearchSql(SelectedField?.Field ?? SearchField.Cname, raw));
            FillRows(dt);
            StatusText = RecordCount == 0 ? "조회 결과 없음"
                       : $"조회 {RecordCount}건 (기준: {SelectedField?.Label}, 검색어: {raw})";
        }
        catch (Exception ex) { StatusText = "조회 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// WHERE 1=1 lets every caller append conditions that all begin with AND.
    /// </summary>
    private static string BaseSelect() =>
        "SELECT K.jcode, K.code, K.jday, K.gs, K.vat, K.bg1, K.bg2, K.bigo1, K.bigo2, "
      + "       G.name, G.tel, G.htel "
      + "FROM jumu K INNER JOIN gere G ON K.code = G.code WHERE 1=1 ";

    /// <summary>조회기간 조건 — 기본 전월~오늘</summary>
    private string DateCond() =>
        $"AND K.jday BETWEEN '{StartDate:yyyy-MM-dd}' AND '{EndDate:yyyy-MM-dd}' ";

    private string BuildSearchSql(SearchField field, string raw)
    {
        // Backslashes are doubled and single quotes doubled, so ab'c becomes ab''c inside the
        // quoted literal.
        var esc = raw.Replace("\\", "\\\\").Replace("'", "''");
        var dateCond = DateCond();
        switch (field)
        {
            case SearchField.Jcode:
                // 번호 순방향 — 지정 번호부터 오름차순
                long jcode = 0;
                // If the text is not a number, jcode stays 0 and the condition matches every jcode
                // from 0 up.
                long.TryParse(raw, out jcode);
                return BaseSelect() + dateCond
                    + $"AND K.jcode >= {jcode} ORDER BY K.jcode ASC LIMIT {SearchLimit}";
            case SearchField.Cname:
                // * 시작이면 부분 일치, 그 외는 시작 일치(옛날 검색규칙)
                var like = esc.StartsWith("*") ? "%" + esc[1..] + "%" : esc + "%";
                return BaseSelect() + dateCond
                    + $"AND G.name LIKE '{like}' ORDER BY G.name, K.jcode DESC LIMIT {SearchLimit}";
            case SearchField.Jday:
                // 순수히 연-월-일 일부만 입력했을 때(예: "2026-05")만 시작일치,
                // 완전한 날짜면 그 일자부터 번호 순방향(정방향)으로.
                if (IsLikelyPartialDate(raw))
                    return BaseSelect() + dateCond
                        + $"AND K.jday LIKE '{esc}%' ORDER BY K.jday DESC, K.jcode DESC LIMIT {SearchLimit}";
                // A full 10-character date selects that day and later ones within the range,
                // ascending.
                return BaseSelect() + dateCond
                    + $"AND K.jday >= '{esc}' ORDER BY K.jday ASC, K.jcode ASC LIMIT {SearchLimit}";
            case SearchField.Bigo2:
                // The 담당자, 주문제목 and 수신담당 fields all use a contains match and sort by the searched
                // column, then by newest jcode.
                return BaseSelect() + dateCond
                    + $"AND K.bigo2 LIKE '%{esc}%' ORDER BY K.bigo2, K.jcode DESC LIMIT {SearchLimit}";
            case SearchField.Bg2:
                return BaseSelect() + dateCond
                    + $"AND K.bg2 LIKE '%{esc}%' ORDER BY K.bg2, K.jcode DESC LIMIT {SearchLimit}";
            case SearchField.Bg1:
                return BaseSelect() + dateCond
                    + $"AND K.bg1 LIKE '%{esc}%' ORDER BY K.bg1, K.jcode DESC LIMIT {SearchLimit}";
            default:
                // Reached only by a value outside the listed cases; it behaves like the initial
                // query.
                return BaseSelect() + dateCond + $"ORDER BY K.jcode DESC LIMIT {InitialLimit}";
        }
    }

    private static bool IsLikelyPartialDate(string s)
    {
        // 날짜의 일부(앞부분)만 입력된 경우 — yyyy-MM, yyyy-MM-D, M월 등.
        // 형식 기준은 "숫자·하이픈 10자(yyyy-MM-dd) 미만"으로 단순화.
        return s.Length < 10;
    }

    private void FillRows(System.Data.DataTable dt)
    {
        Rows.Clear();
        foreach (System.Data.DataRow r in dt.Rows)
        {
            var gs = Calriren.CalrirenDec(r["gs"]);
            // Total is computed here from these two values and is not read from the query.
            var vat = Calriren.CalrirenDec(r["vat"]);
            Rows.Add(new JumuSearchRow
            {
                IsChecked = false,
                Jcode = Calriren.CalrirenInt(r["jcode"]),
                Cname = Calriren.CalrirenNull(r["name"]),
                Tel = Calriren.CalrirenNull(r["tel"]),
                Hp = dt.Columns.Contains("htel") ? Calriren.CalrirenNull(r["htel"]) : "",
                Gs = gs,
                Vat = vat,
                Total = gs + vat,
                Jday = Calriren.CalrirenNull(r["jday"]),
                Title = Calriren.CalrirenNull(r["bg2"]),
            });
        }
        // Checks and check numbering start over because every row object was replaced.
        RecordCount = Rows.Count;
        CheckedCount = 0;
        _nextCheckSeq = 0;
        // 첫 행을 선택 상태로 — DataGrid 선택 색상으로 "어느 행이 상세로 열리는지" 알 수 있게
        SelectedRow = Rows.FirstOrDefault();
        // SelectedRow setter → 편집폼으로 자동 로딩
    }

    /// <summary>체크박스 토글 — 체크 순서를 기록</summary>
    public void OnRowChecked(JumuSearchRow row)
    {
        // With A and then B checked, A gets 1 and B gets 2. Unchecking A sets it to 0, and B keeps
        // 2.
        if (row.IsChecked)
            row.CheckSeq = ++_nextCheckSeq;
        else
            row.CheckSeq = 0;
        CheckedCount = Rows.Count(r => r.IsChecked);
    }

    /// <summary>인쇄/이메일/엑셀 대상 jcode 배열 — 체크 우선(체크순), 체크 없으면 SelectedRow 1건.</summary>
    public long[] GetTargetJcodes()
    {
        // Checked rows come out in check order, whatever their grid order.
        var picked = Rows.Where(r => r.IsChecked).OrderBy(r => r.CheckSeq).Select(r => r.Jcode).ToArray();
        if (picked.Length > 0) return picked;
        if (SelectedRow is { } sr) return new[] { sr.Jcode };
        return Array.Empty<long>();
    }

    public void RefreshCheckedCount() => CheckedCount = Rows.Count(r => r.IsChecked);

    /// <summary>전부 선택/해제 — 행을 실제 클릭하지 않아도 토글됨</summary>
    public void ToggleAllSelected(bool selectAll)
    {
        if (selectAll)
        {
            // Rows that were already checked get fresh, higher numbers in grid order.
            foreach (var row in Rows) { row.IsChecked = true; row.CheckSeq = ++_nextCheckSeq; }
        }
        else
        {
            foreach (var row in Rows) { row.IsChecked = false; row.CheckSeq = 0; }
            // Resetting here means the next check starts again at 1.
            _nextCheckSeq = 0;
        }
        CheckedCount = selectAll ? Rows.Count : 0;
    }

    public System.Windows.Input.ICommand ToggleAllCommand =>
        new RelayCommand<bool>(ToggleAllSelected);

    /// <summary>체크된 행(체크순 정렬) 또는 SelectedRow — 엑셀/이메일/인쇄 배치용</summary>
    public IReadOnlyList<JumuSearchRow> GetSelectedItems()
    {
        // Uses the same selection rule as GetTargetJcodes but returns the row objects.
        var checkedRows = Rows.Where(r => r.IsChecked).OrderBy(r => r.CheckSeq).ToList();
        if (checkedRows.Count > 0) return checkedRows;
        if (SelectedRow is { } sr) return new[] { sr };
        return Array.Empty<JumuSearchRow>();
    }

    partial void OnSelectedRowChanged(JumuSearchRow? value)
    {
        if (value is null) return;
        // The returned task is not awaited, so this setter finishes before the record has loaded.
        Editor.LoadRecordAsync(value.Jcode);
    }
}

public partial class JumuSearchRow : ObservableObject
{
    /// <summary>
    /// 0 means unchecked. Only the relative order among checked rows matters.
    /// </summary>
    public int CheckSeq { get; set; }          // 체크 순서

    [ObservableProperty]
    private bool _isChecked;                   // 체크박스 상태 — propertychanged로 합계 실시간

    public long Jcode { get; set; }
    public string Cname { get; set; } = "";
    public string Tel { get; set; } = "";
    public string Hp { get; set; } = "";
    public decimal Gs { get; set; }
    public decimal Vat { get; set; }
    public decimal Total { get; set; }         // gs + vat, 화면용 미리 계산
    public string Jday { get; set; } = "";
    public string Title { get; set; } = "";    // bg2 주문제목
}

/// <summary>제목 타이핑 중 뜨는 자동완성 항목</summary>
public class JumuSuggestion
{
    public long Jcode { get; set; }
    /// <summary>
    /// N0 shows Gs with digit grouping and no decimals.
    /// </summary>
    public string Display => $"{Bg2}  ·  {Cname}  ·  {Jday}  ·  {Cnt}행  ·  {Gs:N0}";
    public string Jday { get; set; } = "";
    public string Cname { get; set; } = "";
    public string Bg2 { get; set; } = "";
    public decimal Gs { get; set; }
    public int Cnt { get; set; }
}
