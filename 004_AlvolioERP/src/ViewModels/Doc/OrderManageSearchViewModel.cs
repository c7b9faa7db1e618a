/*
 * Builds a filtered order query from the screen's date range, state, flags and keyword, and
 * refills Rows with one OrdSearchRow per result. It reports the row count and elapsed time in
 * StatusText. Making a row current loads it into the embedded editor, and the editor's close event
 * starts a fresh search. Each checked row gets an increasing number from _nextCheckSeq, so
 * GetSelectedItems returns rows in the order they were checked. A search resets that numbering
 * because it replaces every row.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class OrderManageSearchViewModel : ObservableObject
{
  private readonly AppState _appState;

  public OrderManageViewModel Editor { get; }

  [ObservableProperty] private bool _showDetail = true;

  [ObservableProperty] private DateTime _fromDate = DateTime.Today.AddDays(-15);
  [ObservableProperty] private DateTime _toDate   = DateTime.Today;
  [ObservableProperty] private bool _onlyUnpaid;
  [ObservableProperty] private bool _onlyUnmtig;
  [ObservableProperty] private OrderStateKind _selectedOrderStateFilter;

  [ObservableProperty] private string _selectedField = "주문자명";
  [ObservableProperty] private string _searchText    = "";

  public ObservableCollection<OrdSearchRow> Rows { get; } = [];

  [ObservableProperty] private OrdSearchRow _selectedRow;
  [ObservableProperty] private int _checkedCount;
  [ObservableProperty] private string _statusText = "기간을 지정하고 [조회] 하세요.";
  [ObservableProperty] private bool _isBusy;

  /// <summary>
  /// Counter shared by OnRowChecked and ToggleAllSelected, reset only by a search or by clearing
  /// all. Checking B and then A gives them 1 and 2, so GetSelectedItems returns B, A.
  /// </summary>
  private int _nextCheckSeq;

  public OrderManageSearchViewModel(AppState appState, OrderManageViewModel editor)
  {
    _appState = appState;
    Editor    = editor;
    Editor.IsEmbeddedEditor = true;
    // The task is discarded, so a close from the editor reruns the search without waiting and the
    // list picks up the edits.
    Editor.CloseRequested += () => _ = SearchAsync();
    // IsEditorNew is computed from Editor and raises no change of its own, so the editor's IsNew
    // changes are passed on under that name.
    Editor.PropertyChanged += (_, e) =>
    {
      if (e.PropertyName == nameof(OrderManageViewModel.IsNew))
        OnPropertyChanged(nameof(IsEditorNew));
    };

    OrderStateFilters = new ObservableCollection<OrderStateKind>(OrderStateKind.All());
    // The Code -1 entry goes first. SearchAsync adds a state condition only when Code >= 0, so
    // this entry applies no state filter.
    OrderStateFilters.Insert(0, new OrderStateKind { Code = -1, Name = "전체" });
    SelectedOrderStateFilter = OrderStateFilters[0];

    SearchFields = new ObservableCollection<string>
      { "전체", "주문번호", "주문자명", "주문자전화", "수령인", "수령인전화", "수령인주소" };
    // Index 2 must stay in step with the list above; it is the same value as the field's initial
    // default.
    SelectedField = SearchFields[2]; // 주문자명
  }

  public bool IsEditorNew => Editor.IsNew;
  public ObservableCollection<OrderStateKind> OrderStateFilters { get; }
  public ObservableCollection<string> SearchFields { get; }

  public int RecordCount => Rows.Count;

  [RelayCommand]
  public async Task SearchAsync()
  {
    IsBusy = true;
    try
    {
      var sw = Stopwatch.StartNew();

      var fromStr = FromDate.ToString("yyyy-MM-dd");
      var toStr   = ToDate.ToString("yyyy-MM-dd");

      var sql =
        "SELECT A.*, G.name AS gname FROM ord A LEFT JOIN gere G ON A.code = G.code " +
        $"WHERE A.jdate BETWEEN '{fromStr} 00:00' AND '{toStr} 99:99'";
      var prm = new List<(string, object)>();

      var filter = SelectedOrderStateFilter;
      if (filter != null && filter.Code >= 0)
        sql += $" AND A.gu = {filter.Code}";

      if (OnlyUnpaid)  sql += " AND A.oigub = 0";
      if (OnlyUnmtig)  sql += " AND A.mgu   = 0";

      var kw = (SearchText ?? "").Trim();
      if (!string.IsNullOrEmpty(kw))
      {
        // For "전체" or any unlisted field no column condition is appended, so the keyword does not
        // narrow the result.
        sql += SelectedField switch
        {
          "주문번호"   => " AND A.xkey  LIKE @kw",
          "주문자명"   => " AND A.jname LIKE @kw",
          "주문자전화" => " AND A.jtel  LIKE @kw",
          "수령인"     => " AND A.bname LIKE @kw",
          "수령인전화" => " AND A.btel  LIKE @kw",
          "수령인주소" => " AND A.bjuso LIKE @kw",
          _ => "",
        };
        // Order numbers match by prefix ("2401" becomes "2401%"). The other fields match anywhere
        // in the value ("kim" becomes "%kim%").
        prm.Add(("@kw", SelectedField == "주문번호" ? kw + "%" : "%" + kw + "%"));
      }

      sql += " ORDER BY A.jdate, A.xkey";

      var dt = await CalrirenDB.DtAsync(sql, prm.ToArray());
      // Rows is cleared only after the query returns. If the query fails, the catch keeps the
      // previous rows and shows the error instead.
      Rows.Clear();
      foreach (DataRow dr in dt.Rows)
        Rows.Add(new OrdSearchRow
        {
          Xkey  = Calriren.CalrirenNull(dr["xkey"]),
          Gname = Calriren.CalrirenNull(dr["gname"]),
          Mgu   = Calriren.CalrirenInt(dr["mgu"]),
          Gu    = Calriren.CalrirenInt(dr["gu"]),
          Oigub = Calriren.CalrirenInt(dr["oigub"]),
          Jdate = Calriren.CalrirenNull(dr["jdate"]),
          Kdate = Calriren.CalrirenNull(dr["kdate"]),
          Jname = Calriren.CalrirenNull(dr["jname"]),
          Jtel  = Calriren.CalrirenNull(dr["jtel"]),
          Bname = Calriren.CalrirenNull(dr["bname"]),
          Btel  = Calriren.CalrirenNull(dr["btel"]),
          Bzip  = Calriren.CalrirenNull(dr["bzip"]),
          Bjuso = Calriren.CalrirenNull(dr["bjuso"]),
          Osg   = Calriren.CalrirenDec(dr["osg"]),
          Obg1  = Calriren.CalrirenDec(dr["obg1"]),
          Bgu   = Calriren.CalrirenInt(dr["bgu"]),
          Bmsg  = Calriren.CalrirenNull(dr["bmsg"]),
          Bno   = Calriren.CalrirenNull(dr["bno"]),
          Bigo  = Calriren.CalrirenNull(dr["bigo"]),
        });

      // RecordCount is derived from Rows, so its change must be raised by hand after the refill.
      OnPropertyChanged(nameof(RecordCount));
      CheckedCount = 0;
      // The new rows arrive unchecked, so checked-row numbering starts again at 1.
      _nextCheckSeq = 0;
      StatusText = $"✅ {Rows.Count} 건  ({sw.ElapsedMilliseconds}ms)";
    }
    catch (Exception ex)
    {
      StatusText = "❌ 조회 실패: " + ex.Message;
    }
    finally { IsBusy = false; }
  }

  public void OnRowChecked(OrdSearchRow row)
  {
    if (row.IsChecked)
      row.CheckSeq = ++_nextCheckSeq;
    else
      row.CheckSeq = 0;
    // The count is recomputed rather than adjusted, so repeated calls for the same row cannot
    // drift it.
    CheckedCount = Rows.Count(r => r.IsChecked);
  }

  public void RefreshCheckedCount() =>
    CheckedCount = Rows.Count(r => r.IsChecked);

  public void ToggleAllSelected(bool selectAll)
  {
    if (selectAll)
      foreach (var r in Rows)
      {
        r.IsChecked  = true;
        // Every row, even one already checked, gets a fresh number in list order. With the counter
        // at 2 and three rows, they become 3, 4 and 5.
        r.CheckSeq = ++_nextCheckSeq;
      }
    else
    {
      foreach (var r in Rows)
      {
        r.IsChecked  = false;
        r.CheckSeq = 0;
      }
      _nextCheckSeq = 0;
    }
    CheckedCount = selectAll ? Rows.Count : 0;
  }

  public System.Windows.Input.ICommand ToggleAllCommand =>
    new CommunityToolkit.Mvvm.Input.RelayCommand<bool>(ToggleAllSelected);

  public IReadOnlyList<OrdSearchRow> GetSelectedItems()
  {
    // Checked rows come first in check order; without any, the current row alone is returned, and
    // otherwise an empty list.
    var sel = Rows.Where(r => r.IsChecked).OrderBy(r => r.CheckSeq).ToList();
    if (sel.Count > 0) return sel;
    if (SelectedRow != null) return new[] { SelectedRow };
    return Array.Empty<OrdSearchRow>();
  }

  [RelayCommand]
  public async Task AddAsync()
  {
    await Editor.LoadAsync(null);
    ShowDetail = true;
  }

  [RelayCommand]
  public async Task EditAsync()
  {
    // Without a current row there is no key to load, so the command does nothing.
    if (SelectedRow == null) return;
    await Editor.LoadAsync(SelectedRow.Xkey);
    ShowDetail = true;
  }

  [RelayCommand]
  public void Close() { }

  partial void OnSelectedRowChanged(OrdSearchRow value)
  {
    if (value == null) return;
    // The load is not awaited, so each selection starts its own load. Clearing the selection
    // leaves the editor as it was.
    _ = Editor.LoadAsync(value.Xkey);
  }
}
