/*
 * Drives a MitgViewModel taken from DataContext for the purchase/payment entry page. Function
 * keys, plain and with Shift, and action-bar buttons call view model commands. Enter in the code
 * box, the name box and the grid cells runs supplier and product lookups that apply a single match
 * directly or open a picker dialog. After rows change, focus is moved by GridMove, queued at
 * Background priority so the grid has finished committing and laying out rows first. Closing goes
 * through the main window's tab command when the page is hosted there, and closes the surrounding
 * window otherwise.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Calriren = Alvolio.Calriren;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.Views.Doc;

public partial class MitgPage : UserControl
{
    public MitgPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        PreviewKeyDown += async (_, e) =>
        {
            // Only unmodified keys are handled here; Shift combinations go to the second handler
            // below, and keys held with Ctrl or Alt are ignored by both.
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            var vm = DataContext as MitgViewModel;
            if (vm == null) return;
            switch (e.Key)
            {
                case Key.F2: // 거래처 선택 팝업
                    OpenCustomerPicker(forcePopup: true);
                    e.Handled = true; break;
                case Key.F3: // 신규
                    await vm.NewAsync();
                    e.Handled = true; break;
                case Key.F4: // 행 삭제
                    vm.RemoveRowCommand.Execute(null);
                    e.Handled = true; break;
                case Key.F5: // 행 삽입 — 새 행을 현재 행 다음에 삽입
                {
                    var oldSel = vm.SelectedItem;
                    // Focus goes to the row found at the old selection's index once the insert has
                    // run; with no selection the index is the old row count, which only passes the
                    // bounds check if the command grew the list.
                    int insertIdx = oldSel != null ? vm.Items.IndexOf(oldSel) : vm.Items.Count;
                    vm.InsertRowCommand.Execute(null);
                    e.Handled = true;
                    if (insertIdx >= 0 && insertIdx < vm.Items.Count)
                    {
                        var inserted = vm.Items[insertIdx];
                        await Dispatcher.CurrentDispatcher.InvokeAsync(() => GridMove(ItemsGrid, inserted, "품명"), System.Windows.Threading.DispatcherPriority.Background);
                    }
                    break;
                }
                case Key.F6: // 행 복사
                {
                    var newItem = vm.CopyRow();
                    if (newItem != null)
                    {
                        await Dispatcher.CurrentDispatcher.InvokeAsync(() => GridMove(ItemsGrid, newItem, "수량"), System.Windows.Threading.DispatcherPriority.Background);
                    }
                    e.Handled = true;
                    break;
                }
                case Key.F8: // 저장
                    await vm.SaveAsync();
                    e.Handled = true; break;
                case Key.F9: // 인쇄
                    if (vm.OpenPrintWindowCommand.CanExecute(null))
                        vm.OpenPrintWindowCommand.Execute(null);
                    e.Handled = true; break;
                case Key.F12: // 닫기(탭)
                    CloseTab_Click(this, new RoutedEventArgs());
                    e.Handled = true; break;
            }
        };

        // Shift+F2/F3/F5 — 상품수정 / 단가세팅 / 행 복구
        PreviewKeyDown += async (_, e) =>
        {
            // Exact match on Shift alone, so Ctrl+Shift combinations fall through untouched.
            if (Keyboard.Modifiers != ModifierKeys.Shift) return;
            var vm = DataContext as MitgViewModel;
            if (vm == null) return;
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
        if (DataContext is MitgViewModel vm)
        {
            // Without view permission the page warns and closes its tab or window before any data
            // is loaded.
            if (!vm.CanViewMitg)
            {
                MessageBox.Show("매입 화면 접근 권한이 없습니다.", "권한 없음",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                CloseTab_Click(this, new RoutedEventArgs());
                return;
            }
            // The lock state is refreshed before loading; an embedded editor only needs warehouses
            // because the dialog that set IsEmbeddedEditor loads the record through NewAsync or
            // LoadRecordAsync.
            await vm.RefreshLockAsync();
            if (vm.IsEmbeddedEditor)
                await vm.LoadWarehousesAsync();
            else
                await vm.LoadAsync();
        }
    }

    // ===== 거래처 Enter → 거래처 검색 (단일=자동선택 / 다중=팝업) =====
    // 코드 입력 칸 Enter → 거래처 조회
    private async void CodeText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not MitgViewModel vm) return;
        e.Handled = true;
        if (vm.LookupCustomerCommand.CanExecute(null))
            await vm.LookupCustomerAsync();
    }

    // 상호 입력 칸 → 엔터 = 거래처 검색 (단일 자동선택 / 다중 팝업)
    private async void CustomerName_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not MitgViewModel vm) return;
        e.Handled = true;

        var q = (vm.Cname ?? "").Trim();
        var results = await vm.SearchCustomersAsync(q);
        // Exactly one match is applied directly with a zero amount; no match and several matches
        // both open the picker seeded with the typed text.
        if (results.Count == 1)
        {
            var r = results[0];
            vm.ApplyCustomer(r.Code, r.Name, r.Tel, r.Sg, decimal.Zero);
            return;
        }
        OpenCustomerPicker(forcePopup: true, initialQuery: q);
    }

    // 거래처 [보기] 버튼 — GerePickerWindow 팝업
    private void CustomerPick_Click(object sender, RoutedEventArgs e)
    {
        OpenCustomerPicker(forcePopup: true);
    }

    private void OpenCustomerPicker(bool forcePopup, string? initialQuery = null)
    {
        if (DataContext is not MitgViewModel vm) return;
        // The picker is seeded with initialQuery when given, otherwise with the current supplier
        // name; a cancelled dialog or one without a selection leaves the view model unchanged.
        var dlg = new GerePickerWindow(initialQuery ?? vm.Cname) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true && dlg.Selected is { } r)
        {
            vm.ApplyCustomer(r.Code, r.Name, r.Tel, r.Sg, decimal.Zero);
        }
    }

    // DataGrid PreviewKeyDown — 품명/수량/단가 Enter
    private async void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (sender is not DataGrid grid) return;
        // Only text columns are handled, and the branch is chosen by header text, so renaming a
        // header in the XAML silently disables its Enter behaviour.
        if (grid.CurrentColumn is not DataGridTextColumn col) return;
        if (DataContext is not MitgViewModel vm) return;

        var header = col.Header as string ?? "";

        if (header == "품명")
        {
            if (grid.CurrentItem is not MitgItem item) return;
            e.Handled = true;

            // Committing cell and row first writes the typed text into item.Sname before it is
            // read as the search query.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);

            // Enter = 상품 검색 (단일 자동선택 / 다중 팝업)
            var q = (item.Sname ?? "").Trim();
            // A single automatic match is applied in place; otherwise the picker may return
            // several products, which are passed to ApplySangMulti with this row, and focus goes
            // to the row it returns.
            var auto = await vm.TryAutoPickSangAsync(q);
            if (auto != null)
            {
                vm.ApplySang(item, auto);
                await GridMoveAsync(grid, item, "수량");
                return;
            }

            var dlg = new SangPickerWindow(q, 11, 0L) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            var list = dlg.SelectedList;
            if (list == null || list.Count == 0) return;
            var first = vm.ApplySangMulti(item, list);
            await GridMoveAsync(grid, first, "수량");
        }
        else if (header == "수량")
        {
            if (grid.CurrentItem is not MitgItem item) return;
            e.Handled = true;
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            await GridMoveAsync(grid, item, "단가");
        }
        else if (header == "단가")
        {
            if (grid.CurrentItem is not MitgItem item) return;
            e.Handled = true;
            var idx = vm.Items.IndexOf(item);
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Focus goes to the next row's name cell, or stays on the last row when there is no
            // next one or the item was not found: with three rows, Enter on index 2 gives nextIdx
            // 2.
            int nextIdx = (idx >= 0 && idx + 1 < vm.Items.Count) ? idx + 1 : vm.Items.Count - 1;
            var nextItem = vm.Items[nextIdx];
            await Dispatcher.CurrentDispatcher.InvokeAsync(
                () => GridMove(grid, nextItem, "품명"),
                DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Same deferred move as GridMove, but returned as a Task so callers can await it.
    /// </summary>
    private static Task GridMoveAsync(DataGrid grid, object item, string header)
        => Dispatcher.CurrentDispatcher.InvokeAsync(
            () => GridMove(grid, item, header),
            DispatcherPriority.Background).Task;

    /// <summary>
    /// Finds the column by header text and does nothing if none matches; otherwise selects the row,
    /// scrolls it into view, makes that cell current and opens it for editing, in that order so
    /// BeginEdit acts on the new cell.
    /// </summary>
    private static void GridMove(DataGrid grid, object item, string header)
    {
        var column = grid.Columns.FirstOrDefault(c => (c.Header as string) == header);
        if (column == null) return;
        grid.SelectedItem = item;
        grid.ScrollIntoView(item, column);
        grid.CurrentCell = new DataGridCellInfo(item, column);
        grid.BeginEdit();
    }

    // 품조회 — 다중 선택 가능
    private async void ActionBar_LookupSang_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MitgViewModel vm) return;
        var item = vm.SelectedItem;
        // With no selected row there is nothing to apply products to, so the button does nothing.
        if (item == null) return;

        var dlg = new SangPickerWindow(item.Sname ?? "", 11, 0L) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        var list = dlg.SelectedList;
        if (list == null || list.Count == 0) return;
        var first = vm.ApplySangMulti(item, list);
        if (first != null)
            await GridMoveAsync(ItemsGrid, first, "수량");
    }

    private async void ActionBar_GgssSetting_Click(object sender, RoutedEventArgs e) => await GgssSettingAsync();

    private async void ActionBar_InsertRow_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MitgViewModel vm) return;
        var oldSel = vm.SelectedItem;
        // Same index capture and deferred focus as the F5 key.
        int insertIdx = oldSel != null ? vm.Items.IndexOf(oldSel) : vm.Items.Count;
        vm.InsertRowCommand.Execute(null);
        if (insertIdx >= 0 && insertIdx < vm.Items.Count)
        {
            var inserted = vm.Items[insertIdx];
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => GridMove(ItemsGrid, inserted, "품명"), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private async void ActionBar_CopyRow_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MitgViewModel vm) return;
        var newItem = vm.CopyRow();
        if (newItem != null)
        {
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => GridMove(ItemsGrid, newItem, "수량"), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    // ===== 단가세팅 =====
    private async Task GgssSettingAsync()
    {
        if (DataContext is not MitgViewModel vm) return;
        var item = vm.SelectedItem;
        // The supplier id comes from the code box and the product id from the selected row; both
        // must be positive, and scode above zero also means item is not null for the later item!
        // use.
        long mas = Calriren.CalrirenInt(vm.CodeText);
        long scode = item?.Scode ?? 0;

        if (mas <= 0 || scode <= 0)
        {
            vm.StatusText = "거래처와 상품을 선택한 후 단가세팅하세요.";
            return;
        }

        // The existing price and memo for this supplier and product are loaded first, so the
        // dialog opens with them.
        var (isFirst, currentPrice, currentMemo) = await vm.LoadGgssAsync(mas, scode);

        var ggssVm = App.GetService<Alvolio.ERP.ViewModels.Code.GgssEditViewModel>();
        var dlg = Alvolio.ERP.Views.Code.GgssEditWindow.ShowDialog(
            owner: Window.GetWindow(this),
            vm: ggssVm,
            code: mas,
            scode: (int)scode,
            gereName: vm.Cname,
            sname: item!.Sname,
            kug: item.Kug,
            gem: currentPrice,
            mday: currentMemo,
            isNew: !isFirst,
            sg: 0);

        // Only a true result from the dialog updates the status line.
        if (dlg)
        {
            vm.StatusText = "단가세팅 저장됨 — " + item.Sname;
        }
    }

    private void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);
        // Inside the main window the currently selected tab is closed through its command; in any
        // other window, such as the edit dialog, the window itself is closed.
        if (win?.DataContext is MainViewModel main)
        {
            if (main.SelectedTab is { } tab) main.CloseTabCommand.Execute(tab);
        }
        else win?.Close();
    }
}
