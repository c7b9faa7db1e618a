/*
 * Code-behind for the order entry page: it turns keyboard shortcuts, button clicks and Enter
 * presses in the grid into calls on the JumuViewModel held in DataContext, and opens modal pickers
 * and dialogs whose results go back to that view model. Every handler re-reads DataContext and
 * does nothing when it is not a JumuViewModel. Moving to a row after an insert, copy, product pick
 * or Enter goes through GridMove, queued at Background dispatcher priority so the grid has handled
 * the collection change before a cell is selected and put into edit mode. Customer and product
 * lookups share one pattern: an exact single match is applied directly, otherwise a picker dialog
 * opens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

public partial class JumuPage : UserControl
{
    /// <summary>
    /// Three PreviewKeyDown handlers are attached to the page itself. Preview events tunnel from
    /// the root down, so these handlers see function keys before the grid or the text boxes do.
    /// Each handler filters on its own modifier state, either none or Shift, so the same key can
    /// mean different things.
    /// </summary>
    public JumuPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;

        // F2: 거래처 찾기
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
            {
                OpenCustomerPicker(true);
                e.Handled = true;
            }
        };

        // 폼 내 단축키
        PreviewKeyDown += async (_, e) =>
        {
            // Only unmodified keys are handled here and Shift combinations fall to the next
            // handler. Enter has no case, so it passes on to the grid and the text boxes.
            if (Keyboard.Modifiers != ModifierKeys.None)
                return;

            if (DataContext is not JumuViewModel vm)
                return;

            switch (e.Key)
            {
                case Key.F3:
                    await vm.NewAsync();
                    e.Handled = true;
                    break;
                case Key.F4:
                    vm.RemoveRowCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F5:
                {
                    // The index is captured before inserting, and the row found at that index
                    // afterwards is taken as the new one. With row 2 of 5 selected, Items[2] is
                    // read after the insert. With no selection the index is Count, for example 5,
                    // which becomes valid only once the count has grown to 6.
                    var idx = vm.SelectedItem != null ? vm.Items.IndexOf(vm.SelectedItem) : vm.Items.Count;
                    vm.InsertRowCommand.Execute(null);
                    e.Handled = true;
                    // The bounds check skips the move when the index is still out of range, for
                    // example when IndexOf returned -1 or no row was added.
                    if (idx >= 0 && idx < vm.Items.Count)
                    {
                        var inserted = vm.Items[idx];
                        await Dispatcher.CurrentDispatcher.InvokeAsync(() => GridMove(ItemsGrid, inserted, "품명"), DispatcherPriority.Background);
                    }
                    break;
                }
                case Key.F6:
                {
                    // CopyRow returns the new row or null; on null there is no row to move to.
                    var newRow = vm.CopyRow();
                    e.Handled = true;
                    if (newRow != null)
                    {
                        await Dispatcher.CurrentDispatcher.InvokeAsync(() => GridMove(ItemsGrid, newRow, "수량"), DispatcherPriority.Background);
                    }
                    break;
                }
                case Key.F8:
                    await vm.SaveAsync();
                    e.Handled = true;
                    break;
                case Key.F9:
                    PrintButton_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.F12:
                    CloseTab_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
            }
        };

        // Shift 단축키
        PreviewKeyDown += async (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.Shift)
                return;

            if (DataContext is not JumuViewModel vm)
                return;

            switch (e.Key)
            {
                case Key.F2:
                    vm.OpenProductEditCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F3:
                    await GgssSettingAsync();
                    e.Handled = true;
                    break;
                case Key.F5:
                    vm.RestoreRowCommand.Execute(null);
                    e.Handled = true;
                    break;
            }
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is JumuViewModel vm)
        {
            // Permission is checked before any data is loaded. Without it the user is warned, the
            // tab is closed and nothing else runs.
            if (!vm.CanViewJumu)
            {
                MessageBox.Show("주문 화면 접근 권한이 없습니다.", "권한 없음",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                CloseTab_Click(this, new RoutedEventArgs());
                return;
            }
            await vm.RefreshLockAsync();
            vm.LoadPrintTemplatesAsync();
            // An embedded editor loads only the company list, while a standalone page runs the
            // full LoadAsync.
            if (vm.IsEmbeddedEditor)
            {
                await vm.LoadCompaniesAsync();
            }
            else
            {
                await vm.LoadAsync();
            }
        }
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is JumuViewModel vm && vm.RefreshCommand.CanExecute(null))
            {
                vm.RefreshCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void CustomerName_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenCustomerPicker(true);
    }

    private void CustomerPick_Click(object sender, RoutedEventArgs e)
    {
        OpenCustomerPicker(true);
    }

    private async void CustomerName_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not JumuViewModel vm) return;
        e.Handled = true;

        // A null Cname is treated as empty and the query is trimmed, so "  ABC " searches for
        // "ABC".
        var q = (vm.Cname ?? "").Trim();
        var rows = await vm.SearchCustomersAsync(q);

        if (rows.Count == 1)
        {
            // 정확히 1건 매칭 → 자동 채움
            var r = rows[0];
            vm.ApplyCustomer(r.Code, r.Name, r.Tel, r.Sg);
        }
        else
        {
            // 0건 또는 2건 이상: 찾기창 오픈
            OpenCustomerPicker(true, initialQuery: q);
        }
    }

    private void OpenCustomerPicker(bool forcePopup, string? initialQuery = null)
    {
        if (DataContext is not JumuViewModel vm) return;

        // The picker starts from the explicit query when one is given, otherwise from the current
        // Cname. The customer is applied only when the dialog returns true with a selection, so
        // cancelling leaves the form unchanged.
        var dlg = new Dialogs.GerePickerWindow(initialQuery ?? vm.Cname)
        {
            Owner = Window.GetWindow(this),
        };
        if (dlg.ShowDialog() == true && dlg.Selected is { } r)
        {
            vm.ApplyCustomer(r.Code, r.Name, r.Tel, r.Sg);
        }
    }

    private async void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (sender is not DataGrid grid) return;
        // Routing is by column header text, so these strings must match the XAML headers exactly.
        // Enter in any other column is left for the grid to handle normally.
        if (grid.CurrentColumn is not DataGridTextColumn col) return;

        var header = col.Header as string ?? "";
        if (DataContext is not JumuViewModel vm) return;

        // 품명 컬럼에서 Enter: SangPicker
        if (header == "품명")
        {
            if (grid.CurrentItem is not JsanItem item) return;
            e.Handled = true;

            // Committing the cell and then the row pushes the typed product name into the item
            // before Sname is read below.
            grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            var q = (item.Sname ?? "").Trim();

            // 일치가 정확히 1건이면 자동 매칭, 아니면 조회창 오픈
            var auto = await vm.TryAutoPickSangAsync(q);
            if (auto != null)
            {
                vm.ApplySang(item, auto);
                // 조회창을 띄우지 않고 바로 수량칸으로 이동
                await GridMoveAsync(grid, item, "수량");
                return;
            }

            // A customer code that does not parse as a number is passed to the picker as 0.
            long custCode = long.TryParse(vm.CodeText, out var c) ? c : 0;

            var dlg = new Dialogs.SangPickerWindow(
                initialQuery: q,
                customerSg: vm.CustomerSg,
                customerKcode: custCode)
            {
                Owner = Window.GetWindow(this),
            };

            // A multi-selection is applied starting at the current row. ApplySangMulti returns the
            // row to continue on, and editing resumes at that row's quantity cell.
            if (dlg.ShowDialog() == true && dlg.SelectedList is { Count: > 0 } selList)
            {
                var firstRow = vm.ApplySangMulti(item, selList);
                await GridMoveAsync(grid, firstRow, "수량");
            }
        }
        else if (header == "수량")
        {
            if (grid.CurrentItem is not JsanItem item) return;
            e.Handled = true;
            grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            await GridMoveAsync(grid, item, "단가");
        }
        else if (header == "단가")
        {
            if (grid.CurrentItem is not JsanItem item) return;
            e.Handled = true;
            var idx = vm.Items.IndexOf(item);
            grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            // 다음 행 품명 컬럼으로 이동 (마지막 행이면 마지막 행에 머문다)
            int nextIndex = idx >= 0 && idx + 1 < vm.Items.Count ? idx + 1 : vm.Items.Count - 1;
            var nextRow = vm.Items[nextIndex];
            await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                GridMove(grid, nextRow, "품명"), DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Returns the dispatcher operation's Task so callers can await the end of the move.
    /// </summary>
    private static Task GridMoveAsync(DataGrid grid, object item, string header)
    {
        return Dispatcher.CurrentDispatcher.InvokeAsync(() => GridMove(grid, item, header), DispatcherPriority.Background)
            .Task;
    }

    private static void GridMove(DataGrid grid, object item, string header)
    {
        // A header that matches no column makes the move a no-op. Selecting and scrolling first
        // brings the row into view, so setting CurrentCell and calling BeginEdit act on a visible
        // cell.
        var targetCol = grid.Columns.FirstOrDefault(c => c.Header as string == header);
        if (targetCol == null) return;

        grid.SelectedItem = item;
        grid.ScrollIntoView(item, targetCol);
        grid.CurrentCell = new DataGridCellInfo(item, targetCol);
        grid.BeginEdit();
    }

    private void Bg2Box_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not JumuViewModel vm) return;

        // Down moves focus from the remark box into the open suggestion list and selects its first
        // entry. With an empty list the key is left unhandled.
        if (e.Key == Key.Down && vm.IsSuggestOpen)
        {
            if (Bg2SuggestList.Items.Count > 0)
            {
                Bg2SuggestList.SelectedIndex = 0;
                // ListBoxItem 에 직접 포커스 (없으면 ListBox 에 포커스)
                var firstItem = Bg2SuggestList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
                if (firstItem != null)
                    firstItem.Focus();
                else
                    Bg2SuggestList.Focus();
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Escape && vm.IsSuggestOpen)
        {
            // Esc: 추천 목록 닫기
            vm.IsSuggestOpen = false;
            e.Handled = true;
        }
    }

    private void Bg2SuggestList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not JumuViewModel vm) return;

        // Enter applies the selected suggestion. Escape closes the popup and returns focus to the
        // remark box so typing can continue.
        if (e.Key == Key.Enter)
        {
            ApplySuggestion();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            vm.IsSuggestOpen = false;
            Bg2Box.Focus();
            e.Handled = true;
        }
    }

    private void Bg2SuggestList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ApplySuggestion();
    }

    private async void ApplySuggestion()
    {
        if (DataContext is not JumuViewModel vm) return;
        // Nothing happens when no entry is selected, for example after a double-click on empty
        // list space.
        if (Bg2SuggestList.SelectedItem is not JumuSuggestion suggestion) return;
        await vm.ApplySuggestionAsync(suggestion);
    }

    /// <summary>
    /// Opens the product picker for the selected row, using the row's current name as the query.
    /// Unlike Enter in the name column, it does not try an automatic match first.
    /// </summary>
    private async void ActionBar_LookupSang_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JumuViewModel vm) return;
        var item = vm.SelectedItem;
        if (item == null) return;

        long custCode = long.TryParse(vm.CodeText, out var c) ? c : 0;
        var dlg = new Dialogs.SangPickerWindow(
            initialQuery: item.Sname ?? "",
            customerSg: vm.CustomerSg,
            customerKcode: custCode)
        {
            Owner = Window.GetWindow(this),
        };

        if (dlg.ShowDialog() == true && dlg.SelectedList is { Count: > 0 } selList)
        {
            var firstRow = vm.ApplySangMulti(item, selList);
            await GridMoveAsync(ItemsGrid, firstRow, "수량");
        }
    }

    private async void ActionBar_GgssSetting_Click(object sender, RoutedEventArgs e)
    {
        await GgssSettingAsync();
    }

    private async void ActionBar_InsertRow_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JumuViewModel vm) return;
        var idx = vm.SelectedItem != null ? vm.Items.IndexOf(vm.SelectedItem) : vm.Items.Count;
        vm.InsertRowCommand.Execute(null);
        if (idx >= 0 && idx < vm.Items.Count)
        {
            var inserted = vm.Items[idx];
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => GridMove(ItemsGrid, inserted, "품명"), DispatcherPriority.Background);
        }
    }

    private async void ActionBar_CopyRow_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JumuViewModel vm) return;
        var newRow = vm.CopyRow();
        if (newRow != null)
        {
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => GridMove(ItemsGrid, newRow, "수량"), DispatcherPriority.Background);
        }
    }

    private async Task GgssSettingAsync()
    {
        if (DataContext is not JumuViewModel vm) return;
        var item = vm.SelectedItem;
        // Both a customer code and a product code above zero are required. scode is only positive
        // when a row is selected, so item is non-null past this check.
        long code = Calriren.CalrirenInt(vm.CodeText);
        long scode = item?.Scode ?? 0;

        if (code <= 0 || scode <= 0)
        {
            vm.StatusText = "거래처와 상품을 선택한 후 단가세팅하세요.";
            return;
        }

        // Any existing price entry is loaded first and passed to the dialog together with a flag
        // saying whether the entry is new. The status line changes only when the dialog returns
        // true.
        var (exists, price, memo) = await vm.LoadGgssAsync(code, scode);

        var ggssVm = App.GetService<ViewModels.Code.GgssEditViewModel>();
        if (Code.GgssEditWindow.ShowDialog(
                Window.GetWindow(this),
                ggssVm,
                code,
                (int)scode,
                vm.Cname,
                item!.Sname,
                item.Kug,
                price,
                memo,
                !exists))
        {
            vm.StatusText = "단가세팅 저장됨 — " + item.Sname;
        }
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JumuViewModel vm) return;

        // The preview window shares this page's view model, so it works on the order currently on
        // screen.
        var previewWindow = new JumuPrintWindow(vm)
        {
            Owner = Window.GetWindow(this),
        };
        previewWindow.ShowDialog();
    }

    private void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        // Inside the main shell, the selected tab is closed through MainViewModel. In any other
        // host window, the whole window is closed instead.
        var win = Window.GetWindow(this);
        var mainVm = win?.DataContext as MainViewModel;
        if (mainVm != null)
        {
            if (mainVm.SelectedTab != null)
            {
                mainVm.CloseTabCommand.Execute(mainVm.SelectedTab);
            }
        }
        else
        {
            win?.Close();
        }
    }
}
