/*
 * Edits one production/consumption document through two grids that share the same handlers, with a
 * grid and its item collection passed in. When the page loads, the view model loads initial data
 * unless the page is embedded. The cursor then goes to the first production row's product name
 * cell, and page-wide shortcut keys are bound. In a grid, Enter walks quantity → price → the next
 * empty row. The product name column turns typed text into a code, barcode or picker lookup.
 * Committed numeric edits go through RecalcItem and then vm.UpdateTotals, and the context menu
 * edits rows through one copy buffer shared by both grids.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 생산/소모 편집기
/// </summary>
public partial class MssgPage : UserControl
{
    public MssgPage()
    {
        InitializeComponent();
        // Loading and key binding wait for Loaded so that the DataContext can be checked there.
        Loaded += OnLoaded;
    }

    private bool _keysBound;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Without a MssgViewModel the page neither loads data nor binds shortcut keys.
        if (DataContext is not ViewModels.Doc.MssgViewModel vm) return;

        // 임베드 편집기는 초기 로드를 생략
        if (vm.IsEmbeddedEditor) return;

        // Load failures are reported, and focusing and key binding still run with whatever items
        // exist.
        try { await vm.LoadInitialAsync(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "로드 실패", MessageBoxButton.OK, MessageBoxImage.Error); }

        // Deferred to Loaded priority so the grid has rows for the loaded items before a cell is
        // selected.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (ProdGrid.Items.Count > 0)
            {
                ProdGrid.SelectedIndex = 0;
                // The user starts in edit mode in the product name column of the first production
                // row, ready to type a lookup.
                ProdGrid.CurrentCell = new DataGridCellInfo(ProdGrid.Items[0],
                    ProdGrid.Columns.FirstOrDefault(c => c.Header?.ToString() == "상품명")!);
                ProdGrid.Focus();
                ProdGrid.BeginEdit();
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);

        // Preview at page level lets shortcuts fire whatever has focus. F5, F12, F9 and F8 act
        // only without Shift, F4 only with Shift, and PageUp/PageDown regardless of modifiers.
        if (_keysBound) return;
        _keysBound = true;
        PreviewKeyDown += async (s, e) =>
        {
            if (DataContext is not ViewModels.Doc.MssgViewModel vm) return;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            switch (e.Key)
            {
                case Key.F5:
                    // F5 takes the same path as the close button, including the unsaved-changes
                    // prompt.
                    if (!shift) { CloseBtn_Click(s, new RoutedEventArgs()); e.Handled = true; } break;
                case Key.F12:
                    if (!shift) { e.Handled = true; if (vm.DeleteCommand.CanExecute(null)) await vm.DeleteCommand.ExecuteAsync(null); } break;
                case Key.F9:
                    if (!shift) { new MssgPrintWindow(vm) { Owner = Window.GetWindow(this) }.ShowDialog(); e.Handled = true; } break;
                case Key.F8:
                    if (!shift) { e.Handled = true; if (vm.SaveCommand.CanExecute(null)) await vm.SaveCommand.ExecuteAsync(null); } break;
                case Key.F4:
                    if (shift) { vm.NewCommand.Execute(null); e.Handled = true; } break;
                case Key.PageUp:
                    // PageUp/PageDown are marked handled even when the command cannot run, so the
                    // grid never scrolls on them.
                    e.Handled = true; if (vm.PrevRecordCommand.CanExecute(null)) await vm.PrevRecordCommand.ExecuteAsync(null); break;
                case Key.PageDown:
                    e.Handled = true; if (vm.NextRecordCommand.CanExecute(null)) await vm.NextRecordCommand.ExecuteAsync(null); break;
            }
        };
    }

    // ============================================================
    // 닫기 버튼
    // ============================================================
    private async void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // The prompt appears only while IsDirty. Cancel keeps the page, Yes saves and stops
        // closing if the document is still dirty afterwards, and No closes without saving.
        if (DataContext is ViewModels.Doc.MssgViewModel vm && vm.IsDirty)
        {
            var result = MessageBox.Show("저장하지 않은 변경 사항이 있습니다.\n\n저장하시겠습니까?",
                "닫기 확인", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel) return;
            if (result == MessageBoxResult.Yes)
            {
                await vm.SaveCommand.ExecuteAsync(null);
                if (vm.IsDirty) return;
            }
        }

        var win = Window.GetWindow(this);
        // Inside the main shell the page closes through the selected tab; in any other host window
        // the window itself is closed.
        if (win?.DataContext is ViewModels.MainViewModel mainVm)
        {
            var tab = mainVm.SelectedTab;
            if (tab != null) mainVm.CloseTabCommand.Execute(tab);
        }
        else
        {
            win?.Close();
        }
    }

    // ============================================================
    // 생산/소모 조회 화면 열기 (라벨 클릭)
    // ============================================================
    private void LdayLabel_Click(object sender, MouseButtonEventArgs e)
    {
        // Opens the "V_MSSG" query tab; outside the main shell the click does nothing.
        if (Window.GetWindow(this)?.DataContext is ViewModels.MainViewModel mainVm)
            mainVm.OpenTab("V_MSSG", "생산/소모 조회");
    }

    // ============================================================
    // PreviewKeyDown (상품 선택 팝업/빠른 전이)
    // ============================================================
    private async void ProdGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        await HandleGridKeyDown(ProdGrid, e, isProd: true);
    }

    private async void ConsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        await HandleGridKeyDown(ConsGrid, e, isProd: false);
    }

    /// <summary>
    /// Serves both grids; isProd only selects which collection gets a new empty row. Only F2 and
    /// Enter are handled.
    /// </summary>
    private async Task HandleGridKeyDown(DataGrid grid, KeyEventArgs e, bool isProd)
    {
        if (e.Key != Key.F2 && e.Key != Key.Enter) return;
        if (DataContext is not ViewModels.Doc.MssgViewModel vm) return;
        if (grid.CurrentItem is not ViewModels.Doc.MssgItem item) return;

        var col = grid.CurrentCell.Column;
        if (col == null) return;
        string? colHeader = col.Header?.ToString();
        if (colHeader == null) return;

        // Enter sets the entry order: quantity → price → product name of an empty row. Enter in
        // the amount column also jumps to an empty row.
        if (e.Key == Key.Enter)
        {
            if (colHeader == "수량")
            {
                e.Handled = true;
                // Committing first puts the typed value into the item through CellEditEnding
                // before RecalcItem and the totals run.
                grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                RecalcItem(item);
                vm.UpdateTotals();
                MoveToColumn(grid, item, "단가");
            }
            else if (colHeader == "단가")
            {
                e.Handled = true;
                grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                RecalcItem(item);
                vm.UpdateTotals();

                var items = isProd ? vm.ProductionItems : vm.ConsumptionItems;
                // An existing empty row other than the current one is reused, and a row is
                // appended only when none exists, so repeated Enter does not pile up blank rows.
                var empty = items.FirstOrDefault(it => it.IsEmpty && it != item);
                if (empty == null)
                {
                    empty = new ViewModels.Doc.MssgItem();
                    items.Add(empty);
                }
                MoveToColumn(grid, empty, "상품명");
            }
            else if (colHeader == "금액")
            {
                e.Handled = true;
                grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                vm.UpdateTotals();

                var items = isProd ? vm.ProductionItems : vm.ConsumptionItems;
                var empty = items.FirstOrDefault(it => it.IsEmpty && it != item);
                if (empty == null)
                {
                    empty = new ViewModels.Doc.MssgItem();
                    items.Add(empty);
                }
                MoveToColumn(grid, empty, "상품명");
            }
        }

        // F2/Enter = 상품 코드/바코드/상품명 복합 검색
        if (colHeader != "상품명") return;

        // Only the product name column gets here. Both F2 and Enter start a lookup and are
        // consumed; Enter in the other columns has already returned above.
        e.Handled = true;

        // The typed text is read from the focused editor before the commit. If focus is not a
        // TextBox, the row's current name is used.
        string name = GetCellEditText(grid) ?? item.Sname ?? "";
        grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);

        // Examples: "01234" is 5 digits and becomes scode = 1234; a 13-digit string like
        // "8801234567890" becomes the barcode parameter; words or 6–7 digit numbers skip the
        // database and go to the picker.
        string trimmed = name.Trim();
        string? whereClause = null;
        var args = Array.Empty<(string, object)>();

        // 1) 5자리 숫자 → 상품코드 완전일치
        if (trimmed.Length == 5 && int.TryParse(trimmed, out int numCode))
            whereClause = $"scode = {numCode}";
        // 2) 바코드 패턴 (EAN-8~14)
        else if (trimmed.Length >= 8 && trimmed.Length <= 14 && long.TryParse(trimmed, out _))
        {
            // The barcode is bound as a parameter and stays a string, so leading zeros are kept.
            whereClause = "bar = @bar";
            args = new (string, object)[] { ("@bar", trimmed) };
        }

        if (whereClause != null)
        {
            try
            {
                var dt = await CalrirenDB.DtAsync(
                    $"SELECT scode, sname, kug, unit, ig FROM sang WHERE {whereClause} LIMIT 2", args);
                if (dt.Rows.Count == 1)
                {
                    var sr = dt.Rows[0];
                    item.Scode     = Calriren.CalrirenInt(sr["scode"]);
                    item.Sname     = Calriren.CalrirenNull(sr["sname"]);
                    item.Kug       = Calriren.CalrirenNull(sr["kug"]);
                    item.Unit      = Calriren.CalrirenNull(sr["unit"]);
                    // Both Tg, the editable price, and Ig are filled from sang.ig. The Master*
                    // fields hold the catalog values next to the editable ones.
                    item.Tg        = Calriren.CalrirenDec(sr["ig"]);
                    item.Ig        = Calriren.CalrirenDec(sr["ig"]);
                    item.MasterSname = Calriren.CalrirenNull(sr["sname"]);
                    item.MasterKug   = Calriren.CalrirenNull(sr["kug"]);
                    item.MasterUnit  = Calriren.CalrirenNull(sr["unit"]);
                    vm.UpdateTotals();
                    MoveToColumn(grid, item, "수량");
                    return;
                }
            }
            catch { /* 조회 실패 시 상품선택 창으로 폴백 */ }
        }

        // 3) 상품명 키워드 → 상품선택 창
        var picker = new Dialogs.SangPickerWindow(name, 11) { Owner = Window.GetWindow(this) };
        // The picker receives the typed text. With a multi-selection only the first entry is used,
        // otherwise the single Selected. A null result or a cancelled dialog leaves the row as it
        // was committed.
        if (picker.ShowDialog() == true)
        {
            var result = picker.SelectedList.Count > 0 ? picker.SelectedList[0] : picker.Selected;
            if (result == null) return;

            item.Scode = result.Scode;
            item.Sname = result.Sname;
            item.Kug = result.Kug;
            item.Unit = result.Unit;
            item.Tg = (decimal)result.Ig;
            item.Ig = (decimal)result.Ig;
            item.MasterSname = result.Sname;
            item.MasterKug   = result.Kug;
            item.MasterUnit  = result.Unit;
            vm.UpdateTotals();
            MoveToColumn(grid, item, "수량");
        }
    }

    // ============================================================
    // 셀 편집 종료 — 계산 + 푸터 동기화
    // ============================================================
    private void ProdGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        HandleCellEditEnding(e);
    }

    private void ConsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        HandleCellEditEnding(e);
    }

    /// <summary>
    /// Reacts only to committed edits of the quantity, price and amount columns. The value is
    /// parsed from the editor's text itself, with commas stripped and invariant culture, e.g.
    /// "1,250.5" → 1250.5. Unparseable text leaves the field as it was, but recalculation and
    /// totals still run.
    /// </summary>
    private void HandleCellEditEnding(DataGridCellEditEndingEventArgs e)
    {
        if (DataContext is not ViewModels.Doc.MssgViewModel vm) return;
        if (e.Row.Item is not ViewModels.Doc.MssgItem item) return;
        if (e.EditAction != DataGridEditAction.Commit) return;

        string? colHeader = e.Column.Header?.ToString();
        if (colHeader != "수량" && colHeader != "단가" && colHeader != "금액") return;

        if (e.EditingElement is System.Windows.Controls.TextBox tb)
        {
            if (decimal.TryParse(tb.Text.Replace(",", ""),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out decimal val))
            {
                switch (colHeader)
                {
                    case "수량": item.Su = val; break;
                    case "단가": item.Tg = val; break;
                    case "금액": item.Tgem = val; break;
                }
            }
        }

        RecalcItem(item);
        vm.UpdateTotals();
    }

    /// <summary>금액 = 수량 × 단가, 단가가 없으면 금액 ÷ 수량으로 단가 역산</summary>
    private static void RecalcItem(ViewModels.Doc.MssgItem item)
    {
        if (item.Su != 0 && item.Tg != 0)
        {
            item.Tgem = item.Su * item.Tg;
        }
        else if (item.Su != 0 && item.Tgem != 0 && item.Tg == 0)
        {
            item.Tg = Math.Round(item.Tgem / item.Su, 3);
        }
    }

    /// <summary>
    /// The column is found by header text, and an unknown header does nothing. The cell is
    /// selected, scrolled into view and opened for editing so the user can type at once.
    /// </summary>
    private static void MoveToColumn(DataGrid grid, object item, string colHeader)
    {
        var targetColumn = grid.Columns.FirstOrDefault(c => c.Header?.ToString() == colHeader);
        if (targetColumn == null) return;
        grid.SelectedItem = item;
        grid.ScrollIntoView(item, targetColumn);
        grid.CurrentCell = new DataGridCellInfo(item, targetColumn);
        grid.BeginEdit();
    }

    /// <summary>
    /// Returns text only while a TextBox editor has keyboard focus, otherwise null.
    /// </summary>
    private static string? GetCellEditText(DataGrid grid)
    {
        if (Keyboard.FocusedElement is System.Windows.Controls.TextBox tb)
            return tb.Text;
        return null;
    }

    // ============================================================
    // 컨텍스트 메뉴 (Tag = "Prod" / "Cons")
    // ============================================================
    private (ObservableCollection<ViewModels.Doc.MssgItem> Items, DataGrid Grid) GetContextTarget(object sender)
    {
        // A menu Tag of "Prod" targets the production grid, and any other or missing tag targets
        // consumption. Without a view model the edits go into a throwaway empty collection.
        string tag = (sender as FrameworkElement)?.Tag?.ToString() ?? "";
        if (DataContext is not ViewModels.Doc.MssgViewModel vm)
            return (new ObservableCollection<ViewModels.Doc.MssgItem>(), ProdGrid);

        if (tag == "Prod")
            return (vm.ProductionItems, ProdGrid);
        else
            return (vm.ConsumptionItems, ConsGrid);
    }

    /// <summary>
    /// One buffer for both grids: Delete and Copy fill it and Restore reads it. It holds a clone,
    /// so later edits to the source row do not change it.
    /// </summary>
    private ViewModels.Doc.MssgItem? _copyBuffer;

    private void MenuRowDelete_Click(object sender, RoutedEventArgs e)
    {
        var (items, grid) = GetContextTarget(sender);
        // SelectedIndex is used as an index into the collection, so it is checked against Count.
        if (grid.SelectedIndex >= 0 && grid.SelectedIndex < items.Count)
        {
            // The deleted row is kept so Restore can put it back, in either grid.
            _copyBuffer = items[grid.SelectedIndex].Clone();
            items.RemoveAt(grid.SelectedIndex);
            if (DataContext is ViewModels.Doc.MssgViewModel vm) vm.UpdateTotals();
        }
    }

    private void MenuRowInsert_Click(object sender, RoutedEventArgs e)
    {
        var (items, grid) = GetContextTarget(sender);
        // Inserts above the selection, or appends when nothing is selected. The new row is blank,
        // so the totals are not refreshed.
        int idx = grid.SelectedIndex >= 0 ? grid.SelectedIndex : items.Count;
        items.Insert(idx, new ViewModels.Doc.MssgItem());
    }

    private void MenuRowCopy_Click(object sender, RoutedEventArgs e)
    {
        var (items, grid) = GetContextTarget(sender);
        if (grid.SelectedIndex >= 0 && grid.SelectedIndex < items.Count)
        {
            _copyBuffer = items[grid.SelectedIndex].Clone();
            // The duplicate goes directly below the source. The buffer and the inserted row are
            // separate clones, so neither shares edits with the other.
            items.Insert(grid.SelectedIndex + 1, _copyBuffer.Clone());
            if (DataContext is ViewModels.Doc.MssgViewModel vm) vm.UpdateTotals();
        }
    }

    private void MenuRowRestore_Click(object sender, RoutedEventArgs e)
    {
        if (_copyBuffer == null) return;
        var (items, grid) = GetContextTarget(sender);
        int idx = grid.SelectedIndex >= 0 ? grid.SelectedIndex : items.Count;
        // Inserts a fresh clone each time, so Restore can repeat; a row copied from production can
        // be restored into consumption.
        items.Insert(idx, _copyBuffer.Clone());
        if (DataContext is ViewModels.Doc.MssgViewModel vm) vm.UpdateTotals();
    }
}
