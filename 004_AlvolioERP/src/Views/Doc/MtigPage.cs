/*
 * Code-behind for the sales and payment entry page, which connects keyboard shortcuts, customer
 * and product pickers and grid cell navigation to the MtigViewModel in DataContext. Every handler
 * returns early when DataContext is not that view model. Item entry follows a fixed Enter cycle:
 * product name, then quantity, then unit price, then the next row's product name, with GridMove
 * setting the current cell and starting edit. Cell moves are queued at background dispatcher
 * priority so the grid finishes committing and laying out rows before focus changes. Columns are
 * found by header text, so these strings must match the grid's headers.
 */
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.Views.Code;
using Alvolio.ERP.Views.Dialogs;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Alvolio.ERP.Views.Doc;

/// <summary>매출정보입력 화면 (trans.frm 이식, v1.4.30).</summary>
public partial class MtigPage : UserControl
{
    public MtigPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;

        // F2 거래처선택 / F3 신규 / F4 행삭제 / F5 행삽입 / F6 행복사 / F8 저장 / F9 인쇄 / F12 닫기.
        // ESC 미점유.
        this.PreviewKeyDown += async (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            if (DataContext is not MtigViewModel vm) return;
            switch (e.Key)
            {
                case Key.F2:
                    e.Handled = true;
                    await OpenCustomerPickerAsync(forcePopup: true);
                    break;
                case Key.F3:
                    await vm.NewAsync(); e.Handled = true; break;
                case Key.F4:
                    vm.RemoveRowCommand.Execute(null); e.Handled = true; break;
                case Key.F5:
                    {
                        // The index is captured before the insert, and the row found at that index
                        // afterwards is the one focused. With no selection it equals the old
                        // count, which is in range only if the list grew.
                        int curIdx = vm.SelectedItem is not null ? vm.Items.IndexOf(vm.SelectedItem) : vm.Items.Count;
                        vm.InsertRowCommand.Execute(null);
                        e.Handled = true;
                        if (curIdx >= 0 && curIdx < vm.Items.Count)
                        {
                            var inserted = vm.Items[curIdx];
                            await Dispatcher.CurrentDispatcher.InvokeAsync(
                                () => GridMove(ItemsGrid, inserted, "품명"),
                                System.Windows.Threading.DispatcherPriority.Background).Task;
                        }
                        break;
                    }
                case Key.F6:
                    {
                        // On a null result no cell move is queued.
                        var copy = vm.CopyRow();
                        if (copy is not null)
                            await Dispatcher.CurrentDispatcher.InvokeAsync(
                                () => GridMove(ItemsGrid, copy, "수량"),
                                System.Windows.Threading.DispatcherPriority.Background).Task;
                        e.Handled = true;
                        break;
                    }
                case Key.F8:
                    await vm.SaveAsync(); e.Handled = true; break;
                case Key.F9:
                    // The command is checked first, so F9 does nothing while printing is
                    // unavailable.
                    if (vm.OpenPrintWindowCommand.CanExecute(null))
                        vm.OpenPrintWindowCommand.Execute(null);
                    e.Handled = true; break;
                case Key.F12:
                    CloseTab_Click(this, new System.Windows.RoutedEventArgs());
                    e.Handled = true; break;
            }
        };

        // Shift+F2 상품수정 / Shift+F3 단가세팅 / Shift+F5 행복원.
        this.PreviewKeyDown += async (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.Shift) return;
            if (DataContext is not MtigViewModel vm) return;
            switch (e.Key)
            {
                case Key.F2:
                    vm.OpenProductEditCommand.Execute(null); e.Handled = true; break;
                case Key.F3:
                    await GgssSettingAsync(); e.Handled = true; break;
                case Key.F5:
                    vm.RestoreRowCommand.Execute(null); e.Handled = true; break;
            }
        };
    }

    /// <summary>trading_detail_dlg.php 단가세팅 다이얼로그 호출 — 사장님 매출입력 화면에서 직접 매출 단가 설정.</summary>
    private async System.Threading.Tasks.Task GgssSettingAsync()
    {
        if (DataContext is not MtigViewModel vm) return;
        var item = vm.SelectedItem;
        long code = Calriren.CalrirenInt(vm.CodeText);
        long scode = item?.Scode ?? 0;
        // Both the customer code and the selected product code must be positive. A missing
        // selection gives scode 0 and stops here, which also keeps item from being null below.
        if (code <= 0 || scode <= 0)
        {
            vm.StatusText = "거래처와 상품을 선택한 후 단가세팅하세요.";
            return;
        }

        // ggss row 조회 — 기존이면 prefetch, 없으면 sprice 기본값으로 신규.
        var (exists, gPrice, gId) = await vm.LoadGgssAsync(code, scode);

        // GgssEditViewModel 인스턴스로 GgssEditWindow 표시. 채번은 기존 row id 또는 새 id.
        var ggssVm = App.GetService<Alvolio.ERP.ViewModels.Code.GgssEditViewModel>();
        // The product code is narrowed to int for the dialog, and !exists is true when no ggss row
        // was found.
        bool saved = GgssEditWindow.ShowDialog(
            Window.GetWindow(this), ggssVm,
            code, (int)scode,
            vm.Cname, item!.Sname, item.Kug,
            gPrice, gId, !exists);
        if (saved)
            vm.StatusText = "단가세팅 저장됨 — " + item.Sname;
    }

    /// <summary>
    /// Inside the main shell the selected tab is closed. In any other window, such as the modal
    /// editor, the window itself is closed.
    /// </summary>
    private void CloseTab_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var win = System.Windows.Window.GetWindow(this);
        if (win?.DataContext is MainViewModel shell)
        {
            if (shell.SelectedTab is { } tab)
                shell.CloseTabCommand.Execute(tab);
        }
        else
            win?.Close();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MtigViewModel vm)
        {
            // Without view permission the page warns and closes its tab or window before loading
            // anything.
            if (!vm.CanViewMtig)
            {
                MessageBox.Show("매출 화면 접근 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
                CloseTab_Click(this, new System.Windows.RoutedEventArgs());
                return;
            }
            await vm.RefreshLockAsync();
            // When the editor window set IsEmbeddedEditor, that window initializes the entry
            // itself, so only warehouses are loaded here.
            if (vm.IsEmbeddedEditor)
                await vm.LoadWarehousesAsync();           // 사장님 보고 2026-05-08: trans.frm 의 cbo_store 초기화
            else
                await vm.LoadAsync();
            await vm.LoadPrintTemplatesAsync();
        }
        // v1.5.6 사장님 보고: 매출입력 진입 시 사업자명 칸에 파란 캐럿 깜빡 (focus + IsFocused).
        if (!_focusedOnce && CnameBox != null)
        {
            _focusedOnce = true;
            // Focus is deferred to Loaded priority so the text box is ready, and both calls are
            // made to set keyboard focus as well as logical focus.
            await Dispatcher.InvokeAsync(() =>
            {
                Keyboard.Focus(CnameBox);
                CnameBox.Focus();
            }, DispatcherPriority.Loaded);
        }
    }
    private bool _focusedOnce;

    private void CnameBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // Selecting all text makes typing replace the current name.
        if (sender is System.Windows.Controls.TextBox tb)
        {
            // v1.5.6 사장님 보고: 사업자명 칸에 파란 캐럿이 깜빡이도록 selection 발생시킴.
            tb.SelectAll();
        }
    }

    // ── 저수준 키 핸들러 (코드 TextBox → 거래처 조회) ──
    private async void CodeText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not MtigViewModel vm) return;
        e.Handled = true;
        // Checks the command's CanExecute, then calls the lookup method directly.
        if (vm.LookupCustomerCommand.CanExecute(null))
            await vm.LookupCustomerAsync();
    }

    private async void CustomerName_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not MtigViewModel vm) return;
        e.Handled = true;
        var q = (vm.Cname ?? "").Trim();
        var candidates = await vm.SearchCustomersAsync(q);
        // Exactly one match fills the customer without a popup. Zero or several matches open the
        // picker prefilled with the trimmed query.
        if (candidates.Count == 1)
        {
            var r = candidates[0];
            await vm.ApplyCustomerAsync(r.Code, r.Name, r.Tel, r.Sg);
            return;
        }
        await OpenCustomerPickerAsync(forcePopup: true, initialQuery: q);
    }

    // ── 거래처선택 버튼 → 거래처 팝업 → 선택 시 폼 채움 (trans.frm:662 PopUp 경로) ──
    private async void CustomerPick_Click(object sender, RoutedEventArgs e)
        => await OpenCustomerPickerAsync(forcePopup: true);

    /// <param name="forcePopup">true = 키워드가 있어도 무조건 팝업 (F2 또는 거래처선택 버튼).</param>
    /// <param name="initialQuery">팝업 열 때 미리 채울 검색어. null 이면 vm.Cname.</param>
    private async System.Threading.Tasks.Task OpenCustomerPickerAsync(bool forcePopup, string? initialQuery = null)
    {
        if (DataContext is not MtigViewModel vm) return;
        // A null initialQuery falls back to the name currently typed.
        var win = new GerePickerWindow(initialQuery ?? vm.Cname) { Owner = Window.GetWindow(this) };
        // Only a dialog confirmed with a selection changes the customer.
        if (win.ShowDialog() == true && win.Selected is { } r)
            await vm.ApplyCustomerAsync(r.Code, r.Name, r.Tel, r.Sg);
    }

    // ── 상품 셀 Enter (trans.frm:392 일반번호 → 매칭/호출) ──
    private async void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (sender is not DataGrid grid) return;
        if (grid.CurrentColumn is not DataGridTextColumn curCol) return;
        if (DataContext is not MtigViewModel vm) return;
        // A non-string header becomes empty and matches no branch, so Enter keeps its default grid
        // behaviour.
        string header = curCol.Header as string ?? "";

        if (header == "품명")
        {
            if (grid.CurrentItem is not TsanItem item) return;
            e.Handled = true;
            // The cell and then the row are committed so item.Sname holds the typed text before it
            // is read as the search query.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);

            var query = (item.Sname ?? "").Trim();
            // A single automatic match is applied in place, and focus jumps to quantity without a
            // popup.
            var hit = await vm.TryAutoPickSangAsync(query);
            if (hit is not null)
            {
                vm.ApplySang(item, hit);
                await GridMoveAsync(grid, item, "수량");
                return;
            }

            // A code that does not parse as a number is passed as 0.
            long gereCode = long.TryParse(vm.CodeText, out var gc) ? gc : 0L;
            var popup = new SangPickerWindow(query, vm.CustomerSg, gereCode)
                { Owner = Window.GetWindow(this) };
            if (popup.ShowDialog() != true) return;
            var list = popup.SelectedList;
            if (list is null || list.Count == 0) return;

            // trans.frm:401-414 / 459-509 / 672-691 — 다중 선택 1행=기존, 2행+=Insert 후 채움.
            var movedTo = vm.ApplySangMulti(item, list);
            await GridMoveAsync(grid, movedTo, "수량");
        }
        else if (header == "수량")
        {
            if (grid.CurrentItem is not TsanItem item) return;
            e.Handled = true;
            // Only the cell is committed before moving to the price on the same row.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            await GridMoveAsync(grid, item, "단가");
        }
        else if (header == "단가")
        {
            if (grid.CurrentItem is not TsanItem item) return;
            e.Handled = true;
            int curIdx = vm.Items.IndexOf(item);
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);

            // Moves one row down or stays on the last row. With 5 rows, Enter on index 2 goes to
            // 3, and Enter on index 4 stays at 4. An item not found (-1) goes to the last row.
            int nextIdx = curIdx >= 0 && curIdx + 1 < vm.Items.Count ? curIdx + 1 : vm.Items.Count - 1;
            var next = vm.Items[nextIdx];
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => GridMove(grid, next, "품명"),
                DispatcherPriority.Background);
        }
    }

    // ── 상단 액션 / 그리드 토글 버튼 핸들러 (CloseTab_Click 등가) ──
    private async void ActionBar_LookupSang_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MtigViewModel vm) return;
        var item = vm.SelectedItem;
        if (item is null) return;
        long gereCode = long.TryParse(vm.CodeText, out var gc) ? gc : 0L;
        var popup = new SangPickerWindow(item.Sname ?? "", vm.CustomerSg, gereCode)
            { Owner = Window.GetWindow(this) };
        if (popup.ShowDialog() != true) return;
        var list = popup.SelectedList;
        if (list is null || list.Count == 0) return;
        var movedTo = vm.ApplySangMulti(item, list);
        await GridMoveAsync(ItemsGrid, movedTo, "수량");
    }

    private async void ActionBar_GgssSetting_Click(object sender, RoutedEventArgs e)
        => await GgssSettingAsync();

    private async void ActionBar_InsertRow_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MtigViewModel vm) return;
        // Uses the same index capture as the F5 shortcut.
        int curIdx = vm.SelectedItem is not null ? vm.Items.IndexOf(vm.SelectedItem) : vm.Items.Count;
        vm.InsertRowCommand.Execute(null);
        if (curIdx >= 0 && curIdx < vm.Items.Count)
        {
            var inserted = vm.Items[curIdx];
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => GridMove(ItemsGrid, inserted, "품명"),
                DispatcherPriority.Background);
        }
    }

    private async void ActionBar_CopyRow_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MtigViewModel vm) return;
        var copy = vm.CopyRow();
        if (copy is not null)
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => GridMove(ItemsGrid, copy, "수량"),
                DispatcherPriority.Background);
    }

    // ── trans.frm:404-414 — 상품 선택 후 mcnt.Text = 1, sang_no.SetFocus ──
    // WinUI SetFocus() → 다음 cell BeginEdit (trans_list.pas:181 InputText op=2 등가).
    private static Task GridMoveAsync(DataGrid grid, object item, string header)
    {
        // Returns the queued operation's task so callers can await the move.
        return Dispatcher.CurrentDispatcher.InvokeAsync(
            () => GridMove(grid, item, header),
            DispatcherPriority.Background).Task;
    }

    private static void GridMove(DataGrid grid, object item, string header)
    {
        // A header that matches no column turns the move into a no-op.
        var col = grid.Columns.FirstOrDefault(c => c.Header as string == header);
        if (col is null) return;
        // Selecting and scrolling come before CurrentCell and BeginEdit so the target row is on
        // screen when editing starts.
        grid.SelectedItem = item;
        grid.ScrollIntoView(item, col);
        grid.CurrentCell = new DataGridCellInfo(item, col);
        grid.BeginEdit();
    }
}
