/*
 * Loads one user's memos from the umemo table into an observable list, filters them by a chosen
 * field, and keeps that list in step with an embedded editor. The constructor hooks the editor's
 * save and delete callbacks, so UpsertRow and RemoveRow patch the list without querying again.
 * Selecting a row sends its number to the editor to load. LoadInitialAsync and SearchAsync share
 * the IsBusy flag and both pass their results through FillRows.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Data;

namespace Alvolio.ERP.ViewModels.Doc;

// 비망록 조회 행
public class UmemoSearchRow : ObservableObject
{
    /// <summary>
    /// UpsertRow and RemoveRow find rows by this number, and inserts place new rows by it.
    /// </summary>
    public long No1 { get; set; }
    public string Mday { get; set; } = "";
    public string Jek { get; set; } = "";
    public string Txt { get; set; } = "";
    public int Gu { get; set; }
}

// 조회 화면 ViewModel
// 편집은 Editor(UmemoViewModel, IsEmbeddedEditor=true)에 위임
public partial class UmemoSearchViewModel : ObservableObject
{
    public UmemoViewModel Editor { get; }
    /// <summary>
    /// Read from the editor each time it is used, so every query and load uses the editor's current
    /// user.
    /// </summary>
    private long UserCode => Editor.AppUserCode;

    // 조회 조건 목록
    public IReadOnlyList<SearchFieldItem> SearchFields { get; } = new[]
    {
        new SearchFieldItem { Field = SearchField.No1,  Label = "번호" },
        new SearchFieldItem { Field = SearchField.Jek,  Label = "적요" },
        new SearchFieldItem { Field = SearchField.Txt,  Label = "메모" },
        new SearchFieldItem { Field = SearchField.Mday, Label = "일자" },
    };

    public enum SearchField { No1, Jek, Txt, Mday }
    public sealed class SearchFieldItem
    {
        public SearchField Field { get; init; }
        public override string ToString() => Label;
        public string Label { get; init; } = "";
    }
    /// <summary>
    /// The constructor sets this to the second entry, so Jek is the default, and SearchAsync also
    /// falls back to Jek when this is null.
    /// </summary>
    [ObservableProperty] private SearchFieldItem? _selectedField;
    [ObservableProperty] private string _searchText = "";

    public ObservableCollection<UmemoSearchRow> Rows { get; } = new();
    [ObservableProperty] private UmemoSearchRow? _selectedRow;
    /// <summary>
    /// Set to Rows.Count after every fill, insert, replacement and removal.
    /// </summary>
    [ObservableProperty] private int _recordCount;
    [ObservableProperty] private string _statusText = "조회 준비됨";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _showDetail = true;

    public UmemoSearchViewModel(UmemoViewModel editor)
    {
        Editor = editor;
        Editor.IsEmbeddedEditor = true;
        _selectedField = SearchFields[1]; // 기본: 적요

        // 저장/삭제 콜백 → 행 즉시 반영
        Editor.OnRecordSaved = (no1, mday, jek, gu) => UpsertRow(no1, mday, jek, gu);
        Editor.OnRecordDeleted = no1 => RemoveRow(no1);
    }

    // 행 선택 시 편집 패널 로드
    private Task _loadTask = Task.CompletedTask;

    partial void OnSelectedRowChanged(UmemoSearchRow? value)
    {
        if (value == null) return;
        // Loads run one after another and are not awaited here, so the property setter stays
        // synchronous and the list does not wait for the editor.
        _loadTask = LoadSelectedAsync(_loadTask, value.No1);
    }

    private async Task LoadSelectedAsync(Task previous, long no1)
    {
        try { await previous; } catch { }
        if (SelectedRow?.No1 != no1) return;
        await Editor.LoadRecordAsync(UserCode, no1);
    }

    // ── 조회 ─────────────────────────────────────────────────────────────

    [RelayCommand]
    public async Task LoadInitialAsync()
    {
        // A call made while another load or search is running returns at once and does nothing.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            long userCode = UserCode;
            var dt = await CalrirenDB.DtAsync(
                "SELECT no1,mday,jek,txt,gu FROM umemo WHERE code=@c ORDER BY no1",
                ("@c", userCode));
            FillRows(dt);
            StatusText = $"총 {RecordCount}건";
        }
        catch (System.Exception ex) { StatusText = "초기조회 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    public async Task SearchAsync()
    {
        if (IsBusy) return;
        string raw = (SearchText ?? "").Trim();
        // IsBusy has not been set yet at this point, so LoadInitialAsync's own guard lets it
        // through when the text is empty or only whitespace.
        if (string.IsNullOrEmpty(raw)) { await LoadInitialAsync(); return; }

        IsBusy = true;
        try
        {
            // The trimmed text is wrapped in wildcards for LIKE, so "abc" becomes "%abc%". The No1
            // query does not use @s.
            var dt = await CalrirenDB.DtAsync(BuildSearchSql(SelectedField?.Field ?? SearchField.Jek, raw),
                ("@c", UserCode), ("@s", "%" + raw + "%"));
            FillRows(dt);
            StatusText = RecordCount == 0 ? "조회 결과 없음"
                : $"조회 {RecordCount}건 ({SelectedField?.Label}: {raw})";
        }
        catch (System.Exception ex) { StatusText = "조회 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Every branch selects the same five columns so that FillRows can read any result. No1 acts as
    /// a lower bound: searching 120 lists memos 120 and above. Jek and Mday results are sorted by
    /// that field first.
    /// </summary>
    private string BuildSearchSql(SearchField f, string raw)
    {
        return f switch
        {
            SearchField.No1  => "SELECT no1,mday,jek,txt,gu FROM umemo WHERE code=@c"
                                + $" AND no1 >= {Alvolio.Calriren.CalrirenInt(raw)} ORDER BY no1",
            SearchField.Jek  => "SELECT no1,mday,jek,txt,gu FROM umemo WHERE code=@c"
                                 + " AND jek LIKE @s ORDER BY jek, no1",
            SearchField.Txt  => "SELECT no1,mday,jek,txt,gu FROM umemo WHERE code=@c"
                                 + " AND txt LIKE @s ORDER BY no1",
            SearchField.Mday => "SELECT no1,mday,jek,txt,gu FROM umemo WHERE code=@c"
                                 + " AND mday LIKE @s ORDER BY mday, no1",
            _ => "SELECT no1,mday,jek,txt,gu FROM umemo WHERE code=@c ORDER BY no1"
        };
    }

    // ── 행 목록 갱신 ──────────────────────────────────────────────────────

    private void FillRows(System.Data.DataTable dt)
    {
        Rows.Clear();
        foreach (System.Data.DataRow r in dt.Rows)
            Rows.Add(new UmemoSearchRow
            {
                No1  = Alvolio.Calriren.CalrirenInt(r["no1"]),
                Mday = Alvolio.Calriren.CalrirenNull(r["mday"]),
                Jek  = Alvolio.Calriren.CalrirenNull(r["jek"]),
                Txt  = Alvolio.Calriren.CalrirenNull(r["txt"]),
                Gu   = Alvolio.Calriren.CalrirenInt(r["gu"]),
            });
        RecordCount = Rows.Count;
        // This triggers OnSelectedRowChanged, so each fill loads the first memo into the editor.
        // An empty result sets the selection to null, which the handler ignores.
        SelectedRow = Rows.FirstOrDefault();
    }

    // 저장 후 행 인서트/갱신
    public void UpsertRow(long no1, string mday, string jek, int gu)
    {
        // The row properties have plain setters that raise no change notifications, so a matching
        // row is replaced with a new object instead of being edited in place.
        var existing = Rows.FirstOrDefault(r => r.No1 == no1);
        var item = new UmemoSearchRow { No1 = no1, Mday = mday, Jek = jek, Txt = Editor.Txt ?? "", Gu = gu };

        if (existing != null)
        {
            int idx = Rows.IndexOf(existing);
            Rows[idx] = item;
            SelectedRow = item;
            RecordCount = Rows.Count;
            return;
        }

        // The new row goes before the first row with a larger No1, or at the end. For example,
        // rows 3, 7 and 9 with a new no1 of 8 give i = 2.
        int i = Rows.Count;
        for (int k = 0; k < Rows.Count; k++)
            if (no1 < Rows[k].No1) { i = k; break; }
        Rows.Insert(i, item);
        RecordCount = Rows.Count;
        SelectedRow = item;
    }

    // 삭제 후 행 제거
    public void RemoveRow(long no1)
    {
        var r = Rows.FirstOrDefault(x => x.No1 == no1);
        // A number that is not in the list, such as a memo outside the current filter, is ignored.
        if (r == null) return;
        Rows.Remove(r);
        RecordCount = Rows.Count;
    }
}
