/*
 * Drives a document search screen: it queries the mscc table within the chosen date range, fills
 * Rows, and keeps an embedded MsccViewModel editor in step with the list. Choosing a row loads
 * that record into the editor, and the editor's save and delete callbacks patch Rows in place
 * instead of querying again. LoadInitialAsync and SearchAsync share the IsBusy flag, so only one
 * query runs at a time. Both queries rebuild the list through FillRows, which also selects the
 * first row and so loads it into the editor.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>mscc 이동내용 검색 ViewModel.</summary>
public partial class MsccSearchViewModel : ObservableObject
{
    public MsccViewModel Editor { get; }

    // 검색 기준 항목: (SELECT alias, 화면 표시)
    public IReadOnlyList<SearchFieldItem> SearchFields { get; } =
    [
        new() { Field = SearchField.Cna,  Label = "이동내용"  },
        new() { Field = SearchField.Mday, Label = "일자"    },
        new() { Field = SearchField.Bigo, Label = "비고"    },
        new() { Field = SearchField.No1,  Label = "번호"    },
    ];

    /// <summary>
    /// Set to the first SearchFields entry in the constructor, so it is never null after
    /// construction.
    /// </summary>
    [ObservableProperty] private SearchFieldItem _selectedField;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private MsccSearchRow? _selectedRow;
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    public ObservableCollection<MsccSearchRow> Rows { get; } = [];
    [ObservableProperty] private string _statusText = "조회 준비됨";
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private int _checkedCount;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _showDetail = true; // 검색결과/디테일 전환

    private const int InitialLimit = 50;
    private const int SearchLimit  = 500;

    public MsccSearchViewModel(MsccViewModel editor)
    {
        Editor = editor;

        Editor.IsEmbeddedEditor = true;
        _selectedField = SearchFields[0];
        // A successful save in the editor patches one row here, and a delete removes one row, with
        // no new query.
        Editor.OnRecordSaved = (mday, no1, cna, bigo) =>
        {
            UpsertRow(mday, no1, cna, bigo);
        };
        Editor.OnRecordDeleted = (mday, no1) =>
        {
            RemoveRow(mday, no1);
        };
    }

    [RelayCommand]
    public async Task LoadInitialAsync()
    {
        if (IsBusy)
            return;
        // The flag is only set after the guard, and finally always clears it, so a failed query
        // cannot leave the screen locked.
        IsBusy = true;
        try
        {
            // 콤보 데이터 로드
            await Editor.LoadComboDataAsync();

            string from = StartDate.ToString("yyyy-MM-dd");
            string to = EndDate.ToString("yyyy-MM-dd");
            // The date range is the only filter here, and there is no LIMIT, unlike the keyword
            // search.
            var dt = await CalrirenDB.DtAsync(BaseSelect() +
                $"AND M.mday BETWEEN '{from}' AND '{to}' " +
                "ORDER BY M.mday DESC, M.no1 DESC");
            FillRows(dt);
            StatusText = $"{from} ~ {to}  {RecordCount}건";
        }
        catch (Exception ex)
        {
            StatusText = "초기조회 실패: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    public async Task SearchAsync()
    {
        if (IsBusy)
            return;
        // A blank or whitespace-only keyword falls back to the date-range listing.
        var raw = (SearchText ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            // This is called before IsBusy is set to true; otherwise LoadInitialAsync would hit
            // its own guard and return without loading.
            await LoadInitialAsync();
            return;
        }

        IsBusy = true;
        try
        {
            // The keyword is passed as the @kw parameter, which the LIKE branches use.
            var dt = await CalrirenDB.DtAsync(BuildSearchSql(SelectedField?.Field ?? SearchField.Cna, raw),
                ("@kw", (object)raw));
            FillRows(dt);
            StatusText = RecordCount == 0
                ? "조회 결과 없음"
                : $"조회 {RecordCount}건 (기준: {SelectedField?.Label}, 검색어: {raw})";
        }
        catch (Exception ex)
        {
            StatusText = "조회 실패: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    private static string BaseSelect() =>
        "SELECT M.mday, M.no1, M.cna, M.bigo FROM mscc M WHERE 1=1 ";

    /// <summary>
    /// Both dates are inclusive, because BETWEEN includes its bounds.
    /// </summary>
    private string DateCond() =>
        $"AND M.mday BETWEEN '{StartDate:yyyy-MM-dd}' AND '{EndDate:yyyy-MM-dd}' ";

    private string BuildSearchSql(SearchField f, string raw)
    {
        string date = DateCond();
        // Mday is a prefix match on the date text, so a year-month keyword matches every day of
        // that month. Cna and Bigo match the keyword anywhere in the text. No1 lists numbers at or
        // above the converted keyword in ascending order, while every other branch sorts
        // descending.
        return f switch
        {
            SearchField.No1  => BaseSelect() + date
                                + $"AND M.no1 >= {Calriren.CalrirenInt(raw)} "
                                + $"ORDER BY M.mday DESC, M.no1 ASC LIMIT {SearchLimit}",
            SearchField.Cna  => BaseSelect() + date
                                + "AND M.cna  LIKE CONCAT('%', @kw, '%') "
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

    private void FillRows(System.Data.DataTable dt)
    {
        Rows.Clear();
        foreach (System.Data.DataRow r in dt.Rows)
        {
            Rows.Add(new MsccSearchRow
            {
                IsChecked = false,
                Mday = NormalizeMday(r["mday"]),
                No1  = Calriren.CalrirenInt(r["no1"]),
                Cna  = Calriren.CalrirenNull(r["cna"]),
                Bigo = Calriren.CalrirenNull(r["bigo"]),
            });
        }
        RecordCount = Rows.Count;
        CheckedCount = 0;
        // Selecting the first row triggers OnSelectedRowChanged, so the editor shows it at once;
        // an empty result leaves the selection null and the editor unchanged.
        SelectedRow = Rows.FirstOrDefault();
    }

    public void RefreshCheckedCount()
    {
        // Call this after the user flips one checkbox; the count is not tracked automatically.
        CheckedCount = Rows.Count(r => r.IsChecked);
    }

    public void ToggleAllSelected(bool selectAll)
    {
        foreach (var row in Rows)
            row.IsChecked = selectAll;
        // The count is set directly because every row now has the same state.
        CheckedCount = selectAll ? Rows.Count : 0;
    }

    public IReadOnlyList<MsccSearchRow> GetSelectedItems()
    {
        var selected = Rows.Where(r => r.IsChecked).ToList();
        if (selected.Count > 0)
            return selected;
        // With nothing checked, the highlighted row acts as the selection; with neither, the list
        // is empty.
        return SelectedRow is null ? Array.Empty<MsccSearchRow>() : [SelectedRow];
    }

    // SelectedRow 변경 시 디테일(Editor) 로드
    partial void OnSelectedRowChanged(MsccSearchRow? value)
    {
        if (value is null) return;
        // The returned task is not awaited, so the setter returns before the record has loaded.
        Editor.LoadRecordAsync(value.Mday, value.No1);
    }

    // 저장 성공 후: 화면의 해당 행만 갱신 (재조회 없음)
    public void UpsertRow(string mday, int no1, string cna, string bigo)
    {
        var updated = new MsccSearchRow { Mday = mday, No1 = no1, Cna = cna, Bigo = bigo };
        for (int i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].Mday == mday && Rows[i].No1 == no1)
            {
                // The replacement is a new object, so the row's checkbox state is carried over.
                updated.IsChecked = Rows[i].IsChecked;
                Rows[i] = updated;          // ObservableCollection 인덱서 교체 → UI 갱신
                SelectedRow = updated;
                return;
            }
        }
        // 새 행(추가 후 첫 저장) — 날짜 내림차순/번호 내림차순에 맞춰 정렬 삽입
        int insertAt = Rows.Count;
        for (int i = 0; i < Rows.Count; i++)
        {
            // An ordinal compare of yyyy-MM-dd text sorts the same way as the dates. For example,
            // if one day's rows have numbers 9 and 4 and a new row has number 6, the loop stops at
            // the row with 4 (6 > 4) and inserts the new row between them.
            int cmp = string.Compare(mday, Rows[i].Mday, StringComparison.Ordinal);
            if (cmp > 0 || (cmp == 0 && no1 > Rows[i].No1))
            {
                insertAt = i;
                break;
            }
        }
        // If no row is older or lower, insertAt stays at Rows.Count and the row goes last.
        Rows.Insert(insertAt, updated);
        RecordCount = Rows.Count;
        SelectedRow = updated;
    }

    public void RemoveRow(string mday, int no1)
    {
        var target = Rows.FirstOrDefault(r => r.Mday == mday && r.No1 == no1);
        if (target is null) return;
        // CheckedCount is recalculated after the removal.
        Rows.Remove(target);
        RecordCount = Rows.Count;
        RefreshCheckedCount();
    }

    // 날짜를 yyyy-MM-dd 문자열로 정규화 (mscc.mday는 DATE 타입이라 DB 조회 시 DateTime으로 들어옴)
    // null/DBNull → ""
    private static string NormalizeMday(object? cell)
    {
        if (cell is null || Convert.IsDBNull(cell))
            return "";
        if (cell is DateTime dt)
            return dt.ToString("yyyy-MM-dd");
        var text = cell.ToString() ?? "";
        // Text that does not parse under the current culture is returned as it is.
        return DateTime.TryParse(text, out DateTime parsed) ? parsed.ToString("yyyy-MM-dd") : text;
    }

    // ─── 내부 타입 ─────────────────────────────────────────────
    public enum SearchField { Cna, Mday, Bigo, No1 }

    public sealed class SearchFieldItem
    {
        public SearchField Field { get; init; }
        public string Label { get; init; } = "";
        /// <summary>
        /// The combo box shows Label because it displays items through ToString.
        /// </summary>
        public override string ToString() => Label;
    }
}

public partial class MsccSearchRow : ObservableObject
{
    [ObservableProperty] private bool _isChecked;
    public string Mday { get; set; } = "";
    public long No1  { get; set; }
    public string Cna  { get; set; } = "";
    public string Bigo { get; set; } = "";
}
