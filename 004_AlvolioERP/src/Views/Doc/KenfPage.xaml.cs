/*
 * Code-behind for the estimate page that turns keys, clicks and grid Enter presses into calls on
 * the KenfViewModel read from DataContext, and every handler does nothing when DataContext is not
 * that view model. Three PreviewKeyDown handlers split the function keys by modifier: F2 alone
 * opens the customer picker, Shift keys run product edit, price setting and row restore, and
 * unmodified keys run new, delete, insert, copy, save, print and close. Modal pickers for
 * customers, products and orders return a choice that is handed to the view model. After rows
 * change, GridMove is queued at Background priority to place the current cell and start editing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Alvolio.ERP.ViewModels;

namespace Alvolio.ERP.Views.Doc;

public partial class KenfPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Handlers are attached here but read the view model from DataContext each time a key arrives,
    /// so a DataContext assigned after construction is still used.
    /// </summary>
    public KenfPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;

        // F2로 고객선택 팝업 열기 (수식어 없음)
        PreviewKeyDown += (_, e) =>
        {
            // Requiring no modifiers keeps Shift+F2 from also opening the customer picker, because
            // the next handler takes that combination.
            if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
            {
                OpenCustomerPicker(true);
                e.Handled = true;
            }
        };

        // Shift+ 기능키 단축키
        PreviewKeyDown += async (_, e) =>
        {
            // Only an exact Shift state passes, so Ctrl+Shift or Alt+Shift combinations fall
            // through untouched.
            if (Keyboard.Modifiers != ModifierKeys.Shift) return;
            if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;

            switch (e.Key)
            {
                case Key.F2:   // Shift+F2 = 상품 수정
                    vm.OpenProductEditCommand.Execute(null);
                    e.Handled = true;
                    break;

                // Same steps as ActionBar_GgssSetting_Click, so a change to one should be made in
                // the other too.
                case Key.F3: // Shift+F3 = 단가세팅
                {
                    var item = vm.SelectedItem;
                    long code = Calriren.CalrirenInt(vm.CodeText);
                    long scode = item?.Scode ?? 0;
                    // With no selected row scode becomes 0 and this guard exits, so past it item
                    // is known to be non-null, which the item! dereferences rely on.
                    if (code <= 0 || scode <= 0)
                    {
                        vm.StatusText = "거래처와 상품을 선택한 후 단가세팅하세요.";
                        e.Handled = true;
                        break;
                    }
                    // ok is passed inverted as isNew, so a false result opens the price dialog in
                    // new-entry mode with whatever price and memo came back.
                    e.Handled = true;
                    var (ok, price, memo) = await vm.LoadGgssAsync(code, scode);
                    var ggssVm = App.GetService<Alvolio.ERP.ViewModels.Code.GgssEditViewModel>();
                    bool saved = Views.Code.GgssEditWindow.ShowDialog(
                        Window.GetWindow(this), ggssVm,
                        code, (int)scode, vm.Cname, item!.Sname, item!.Kug,
                        price, memo, isNew: !ok);
                    if (saved) vm.StatusText = $"단가세팅 저장됨 — {item!.Sname}";
                    e.Handled = true;
                    break;
                }

                case Key.F5:              // Shift+F5 = 행 복원
                    vm.RestoreRowCommand.Execute(null);
                    e.Handled = true;
                    break;
            }
        };

        // 기능키 단축키 (수식어 없음)
        PreviewKeyDown += async (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;

            switch (e.Key)
            {
                case Key.F3: // F3 = 신규
                    e.Handled = true;
                    await vm.NewAsync();
                    break;

                case Key.F4: // F4 = 행 삭제
                    vm.RemoveRowCommand.Execute(null);
                    e.Handled = true;
                    break;

                case Key.F5: // F5 = 행 삽입
                    // The index is taken before the insert and the row found there afterwards gets
                    // focus; with 3 rows and none selected insertPos is 3, and focus moves only if
                    // the list has grown to at least 4.
                    int insertPos = vm.SelectedItem != null ? vm.Items.IndexOf(vm.SelectedItem) : vm.Items.Count;
                    vm.InsertRowCommand.Execute(null);
                    e.Handled = true;
                    // 삽입된 새 행의 품명 칸으로 이동해 곧장 편집 상태로 진입시킨다
                    if (insertPos >= 0 && insertPos < vm.Items.Count)
                    {
                        var inserted = vm.Items[insertPos];
                        await Dispatcher.CurrentDispatcher.InvokeAsync(
                            () => GridMove(ItemsGrid, inserted, "품명"),
                            System.Windows.Threading.DispatcherPriority.Background);
                    }
                    break;

                case Key.F6: // F6 = 행 복사
                    // CopyRow returns the row that gets focus on its "수량" column, and a null
                    // result skips the focus move.
                    e.Handled = true;
                    var copy = vm.CopyRow();
                    if (copy != null)
                    {
                        await Dispatcher.CurrentDispatcher.InvokeAsync(
                            () => GridMove(ItemsGrid, copy, "수량"),
                            System.Windows.Threading.DispatcherPriority.Background);
                    }
                    e.Handled = true;
                    break;

                case Key.F8: // F8 = 저장
                    e.Handled = true;
                    await vm.SaveAsync();
                    break;

                case Key.F9: // F9 = 견적서 출력
                    // Print and close reuse the click handlers with a new RoutedEventArgs, since
                    // neither handler reads sender or its arguments.
                    PrintButton_Click(this, new System.Windows.RoutedEventArgs());
                    e.Handled = true;
                    break;

                case Key.F12: // F12 = 닫기(탭 닫기)
                    CloseTab_Click(this, new System.Windows.RoutedEventArgs());
                    e.Handled = true;
                    break;
            }
        };
    }

    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // If DataContext is not the view model, nothing is checked or loaded.
        if (DataContext is Alvolio.ERP.ViewModels.Doc.KenfViewModel vm)
        {
            // 역할 기반 화면 접근 제어 — 화면 접근 권한 없으면 닫기
            if (!vm.CanViewKenf)
            {
                // Access is checked before any loading, and the page closes its tab rather than
                // loading data.
                MessageBox.Show("견적 화면 접근 권한이 없습니다.", "권한 없음",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                CloseTab_Click(this, new System.Windows.RoutedEventArgs());
                return;
            }
            // RefreshLockAsync is awaited, so either load starts only after it has completed.
            await vm.RefreshLockAsync();
            vm.LoadPrintTemplatesAsync();
            // An embedded editor only loads the company list, while a standalone page runs the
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
        // Enter runs RefreshCommand only when it can execute; otherwise the key is left unhandled.
        if (e.Key == Key.Enter)
        {
            if (DataContext is Alvolio.ERP.ViewModels.Doc.KenfViewModel vm &&
                vm.RefreshCommand.CanExecute(null))
            {
                vm.RefreshCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    // 고객명 더블클릭 → 거래처 선택창
    private void CustomerName_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenCustomerPicker(true);
    }

    // 고객명 선택(▼) 버튼 → 거래처 선택창
    private void CustomerPick_Click(object sender, RoutedEventArgs e)
    {
        OpenCustomerPicker(true);
    }

    // 고객명에서 Enter: 이름 입력 후 조회 — 한 건이면 즉시 반영, 아니면 선택창
    private async void CustomerName_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;
        // Handled is set before the first await because once the handler yields the key event has
        // finished routing, and a later assignment would no longer stop it.
        e.Handled = true;

        // A null name is searched as an empty string; exactly one match is applied directly, while
        // zero or several matches open the picker seeded with the same text.
        var q = (vm.Cname ?? "").Trim();
        var rows = await vm.SearchCustomersAsync(q);
        if (rows.Count == 1)
        {
            var r = rows[0];
            vm.ApplyCustomer(r.Code, r.Name, r.Tel, r.Sg);
        }
        else
        {
            OpenCustomerPicker(true, q);
        }
    }

    private void OpenCustomerPicker(bool forcePopup, string? initialQuery = null)
    {
        if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;
        // The picker query falls back to the current customer name, and nothing changes unless the
        // dialog returns true with a selection.
        var picker = new Alvolio.ERP.Views.Dialogs.GerePickerWindow(initialQuery ?? vm.Cname) { Owner = System.Windows.Window.GetWindow(this) };
        if (picker.ShowDialog() == true && picker.Selected is { } r)
        {
            vm.ApplyCustomer(r.Code, r.Name, r.Tel, r.Sg);
        }
    }

    // 상품품목 표 Enter 처리:
    // - 품명 Enter: 자동 선택되면 바로 반영, 아니면 '상품 조회창'을 띄운다.
    // - 수량 Enter: 단가 필드 편집
    // - 단가 Enter: 다음 행 품명 필드 편집
    private async void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        var grid = sender as System.Windows.Controls.DataGrid;
        if (grid == null) return;
        // Only text columns are handled and the branch is chosen by header text, so renaming a
        // header in the layout silently drops its Enter behaviour.
        if (grid.CurrentColumn is not System.Windows.Controls.DataGridTextColumn col) return;
        if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;
        var header = col.Header as string ?? "";

        if (header == "품명")
        {
            if (grid.CurrentItem is not Alvolio.ERP.ViewModels.Doc.KsanItem item) return;
            e.Handled = true;
            // Committing the cell and then the row writes the typed text into item.Sname before it
            // is read for the lookup.
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            
            string typedName = item.Sname?.Trim() ?? "";
            var autoRow = await vm.TryAutoPickSangAsync(typedName);
            
            // A non-null autoRow is applied to this row without any dialog, and focus goes
            // straight to its quantity.
            if (autoRow != null)
            {
                vm.ApplySang(item, autoRow);
                await GridMoveAsync(grid, item, "수량");
            }
            else
            {
                // A customer code that does not parse as a long is passed to the product picker as
                // 0.
                long code = long.TryParse(vm.CodeText, out var c) ? c : 0;
                var picker = new Alvolio.ERP.Views.Dialogs.SangPickerWindow(typedName, vm.CustomerSg, customerKcode: code)
                {
                    Owner = System.Windows.Window.GetWindow(this)
                };
                if (picker.ShowDialog() == true)
                {
                    var selectedList = picker.SelectedList;
                    // A confirmed dialog with an empty selection leaves the row as it was.
                    if (selectedList == null || selectedList.Count == 0) return;
                    // ApplySangMulti returns the last row it filled, so when several products are
                    // picked focus lands on the quantity of the final one.
                    var lastItem = vm.ApplySangMulti(item, selectedList);
                    await GridMoveAsync(grid, lastItem, "수량");
                }
            }
        }
        else if (header == "수량")
        {
            if (grid.CurrentItem is not Alvolio.ERP.ViewModels.Doc.KsanItem item) return;
            e.Handled = true;
            // Only the cell is committed here, since focus stays on the same row for the unit
            // price.
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            await GridMoveAsync(grid, item, "단가");
        }
        else if (header == "단가")
        {
            if (grid.CurrentItem is not Alvolio.ERP.ViewModels.Doc.KsanItem item) return;
            e.Handled = true;
            // 현재 행 단가 커밋 후 다음 행의 품명으로 이동
            int idx = vm.Items.IndexOf(item);
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            var target = idx >= 0 && idx + 1 < vm.Items.Count ? vm.Items[idx + 1] : vm.Items[^1];
            var nextRow = target as Alvolio.ERP.ViewModels.Doc.KsanItem;
            await Dispatcher.CurrentDispatcher.InvokeAsync(
                () => GridMove(grid, nextRow!, "품명"),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private static System.Threading.Tasks.Task GridMoveAsync(System.Windows.Controls.DataGrid grid, object item, string header)
    {
        // Returning the dispatcher operation's Task lets callers await the focus move.
        return Dispatcher.CurrentDispatcher.InvokeAsync(
            () => GridMove(grid, item, header),
            System.Windows.Threading.DispatcherPriority.Background).Task;
    }

    // 커밋 직후 Preview 처리 중 즉시 CurrentCell/BeginEdit 설정을 방지하기 위해
    // Background 우선순위로 디스패치한다.
    private static void GridMove(System.Windows.Controls.DataGrid grid, object item, string header)
    {
        // Columns are matched by exact header text, and a header that matches none leaves
        // selection and focus unchanged.
        var col = System.Linq.Enumerable.FirstOrDefault(grid.Columns, c => (c.Header as string) == header);
        if (col == null) return;
        // Selection, scrolling and CurrentCell are set first because BeginEdit starts editing the
        // current cell.
        grid.SelectedItem = item;
        grid.ScrollIntoView(item, col);
        grid.CurrentCell = new System.Windows.Controls.DataGridCellInfo(item, col);
        // 편집(에디팅) 상태 진입
        grid.BeginEdit();
    }

    // 받는사람(인사말) 입력칸: 아래 화살표 → 자동완성 목록으로 이동 → Enter/더블클릭 시 선택 반영
    private void Bg2Box_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;

        // Down moves into the list only while suggestions are open and non-empty; otherwise the
        // text box keeps the key.
        if (e.Key == Key.Down && vm.IsSuggestOpen && Bg2SuggestList.Items.Count > 0)
        {
            Bg2SuggestList.SelectedIndex = 0;
            // When no container has been generated for index 0 yet, focus goes to the ListBox
            // itself instead.
            if (Bg2SuggestList.ItemContainerGenerator.ContainerFromIndex(0) is System.Windows.Controls.ListBoxItem lbi)
                lbi.Focus();
            else
                Bg2SuggestList.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && vm.IsSuggestOpen)
        {
            vm.IsSuggestOpen = false;
            e.Handled = true;
        }
    }

    private void Bg2SuggestList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;

        if (e.Key == Key.Enter)
        {
            ApplySuggestion();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            vm.IsSuggestOpen = false;
            // Focus returns to the input box after the list closes, so typing can continue there.
            Bg2Box.Focus();
            e.Handled = true;
        }
    }

    private void Bg2SuggestList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ApplySuggestion();
    }

    /// <summary>
    /// async void because it is called from event handlers; a selection that is not a
    /// KenfSuggestion does nothing.
    /// </summary>
    private async void ApplySuggestion()
    {
        if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;
        if (Bg2SuggestList.SelectedItem is not Alvolio.ERP.ViewModels.Doc.KenfSuggestion sel) return;
        await vm.ApplySuggestionAsync(sel);
    }

    private async void JumuToKenf_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;

        // Filling from an order is allowed only in New mode, so this path never runs for an
        // estimate in any other mode.
        if (vm.Mode != Alvolio.ERP.ViewModels.Code.EditMode.New)
        {
            MessageBox.Show("자료 추가 상태에서만 [주문▷견적] 이동이 가능합니다.", "주문▷견적",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The order picker is seeded with the current customer code, and only the chosen order's
        // Jcode reaches the view model.
        var picker = new Alvolio.ERP.Views.Dialogs.JumuPickerWindow(Calriren.CalrirenInt(vm.CodeText)) { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() != true || picker.Selected == null) return;

        await vm.InitFromJumuAsync(picker.Selected.Jcode);
    }

    private void PrintButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;
        // The print window is modal and receives the same view model instance as this page.
        new KenfPrintWindow(vm) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    // 하단 액션바 : 상품 조회 (다중 선택 지원)
    private async void ActionBar_LookupSang_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;
        var item = vm.SelectedItem;
        // Nothing happens without a selected row, and that row's current name seeds the product
        // search.
        if (item == null) return;

        long code = long.TryParse(vm.CodeText, out var c) ? c : 0;
        var picker = new Alvolio.ERP.Views.Dialogs.SangPickerWindow(item.Sname ?? "", vm.CustomerSg, customerKcode: code) { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() != true) return;
        var selectedList = picker.SelectedList;
        if (selectedList == null || selectedList.Count == 0) return;

        var lastItem = vm.ApplySangMulti(item, selectedList);
        await GridMoveAsync(ItemsGrid, lastItem, "수량");
    }

    // 하단 액션바 : 단가 세팅 (거래처별 상품 단가 조회/수정 편집창)
    private async void ActionBar_GgssSetting_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;
        var item = vm.SelectedItem;
        // Same steps as the Shift+F3 shortcut; past the guard, item is non-null because scode came
        // from it.
        long code = Calriren.CalrirenInt(vm.CodeText);
        long scode = item?.Scode ?? 0;
        if (code <= 0 || scode <= 0)
        {
            vm.StatusText = "거래처와 상품을 선택한 후 단가세팅하세요.";
            return;
        }

        var (ok, price, memo) = await vm.LoadGgssAsync(code, scode);

        var ggssVm = App.GetService<Alvolio.ERP.ViewModels.Code.GgssEditViewModel>();
        bool saved = Views.Code.GgssEditWindow.ShowDialog(
            Window.GetWindow(this), ggssVm,
            code, (int)scode, vm.Cname, item!.Sname, item!.Kug,
            price, memo, isNew: !ok);
        if (saved) vm.StatusText = $"단가세팅 저장됨 — {item!.Sname}";
    }

    // 하단 액션바 : 행 삽입
    private async void ActionBar_InsertRow_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;
        // Same capture-before-insert rule as the F5 shortcut, so the row at insertPos afterwards
        // gets the "품명" cell in edit.
        int insertPos = vm.SelectedItem != null ? vm.Items.IndexOf(vm.SelectedItem) : vm.Items.Count;
        vm.InsertRowCommand.Execute(null);
        if (insertPos >= 0 && insertPos < vm.Items.Count)
        {
            var inserted = vm.Items[insertPos];
            await Dispatcher.CurrentDispatcher.InvokeAsync(
                () => GridMove(ItemsGrid, inserted, "품명"),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    // 하단 액션바 : 행 복사
    private async void ActionBar_CopyRow_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not Alvolio.ERP.ViewModels.Doc.KenfViewModel vm) return;
        // Mirrors F6: a null copy skips the focus move.
        var copy = vm.CopyRow();
        if (copy != null)
        {
            await Dispatcher.CurrentDispatcher.InvokeAsync(
                () => GridMove(ItemsGrid, copy, "수량"),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    // 상단 닫기(X) 버튼: 메인 화면이면 현재 탭만 닫고, 아니면 창을 닫는다
    private void CloseTab_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var window = System.Windows.Window.GetWindow(this);
        // The command closes whichever tab the main view model has selected; if no window hosts
        // the page, nothing happens.
        if (window?.DataContext is MainViewModel vm)
        {
            if (vm.SelectedTab is TabItemModel tab)
            {
                vm.CloseTabCommand.Execute(tab);
            }
        }
        else
        {
            window?.Close();
        }
    }
}
