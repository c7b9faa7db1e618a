/*
 * Code-behind for a journal-entry grid page that turns keyboard and mouse input into calls on the
 * page's Hen2ViewModel. Page-level function keys add rows, insert rows, save and close the tab.
 * The grid's own key handler moves Enter from the debit column to the credit column and then on to
 * the next editable row, and opens the account picker from the code or description column. Totals
 * are refreshed after every edit path. Columns are always found by their header text, so these
 * strings must match the XAML headers exactly.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.Views.Doc
{
    public partial class Hen2Page : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Guards OnLoaded, because WPF raises Loaded again each time the control re-enters the
        /// visual tree, for example when its tab is shown again.
        /// </summary>
        private bool _initialized = false;

        public Hen2Page()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;

            // 단축키
            this.PreviewKeyDown += (_, e) =>
            {
                // Only unmodified keys are handled, so Shift+F3 or Ctrl+F8 pass through untouched.
                if (Keyboard.Modifiers != ModifierKeys.None) return;

                if (DataContext is not Hen2ViewModel vm) return;

                switch (e.Key)
                {
                    case Key.F3: vm.AddRowCommand.Execute(null); e.Handled = true; break;
                    case Key.F5: vm.InsertRowCommand.Execute(null); e.Handled = true; break;
                    case Key.F8:
                        // Save alone checks CanExecute, so F8 is swallowed even when saving is not
                        // allowed.
                        if (vm.SaveCommand.CanExecute(null)) vm.SaveCommand.Execute(null);
                        e.Handled = true; break;
                    // F12 reuses the close-button handler and needs no real sender or event data.
                    case Key.F12: CloseBtn_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                }
            };
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;
            _initialized = true;
            if (DataContext is Hen2ViewModel vm)
            {
                // The catch keeps a load failure from escaping this async void handler.
                try
                {
                    await vm.LoadInitialAsync();
                }
                catch { }
            }
        }

        private void AddRow_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not Hen2ViewModel vm) return;
            vm.AddRow();
            // The scroll relies on AddRow leaving the new row in SelectedItem.
            if (vm.SelectedItem != null)
                ItemsGrid.ScrollIntoView(vm.SelectedItem);
        }

        private void RemoveRow_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not Hen2ViewModel vm) return;
            vm.RemoveRow();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Commits any pending row edit first so typed values reach the bound item before
            // SaveAsync reads them.
            ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            if (DataContext is not Hen2ViewModel vm) return;
            await vm.SaveAsync();
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not Hen2ViewModel vm) return;
            await vm.DeleteAsync();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // The main view model is reached through the hosting window's DataContext; the
            // currently selected tab is the one closed.
            var mainVm = System.Windows.Window.GetWindow(this)?.DataContext as Alvolio.ERP.ViewModels.MainViewModel;
            if (mainVm == null) return;
            var tab = mainVm.SelectedTab;
            if (tab == null) return;
            mainVm.CloseTabCommand.Execute(tab);
        }

        // ── 셀 편집 완료 후 합계 갱신 ──────────────────────
        private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (DataContext is not Hen2ViewModel vm) return;
            // Deferred because CellEditEnding fires before the edited value is written to the
            // item; queuing at DataBind priority lets UpdateTotals see the new value.
            Dispatcher.BeginInvoke(new Action(vm.UpdateTotals),
                System.Windows.Threading.DispatcherPriority.DataBind);
        }

        // ── F2/Enter: 계정코드/적요 팝업 검색 ───────────────────
        private async void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F2 && e.Key != Key.Enter) return;
            if (DataContext is not Hen2ViewModel vm) return;
            if (ItemsGrid.CurrentItem is not Hen2Item item) return;

            // Null when no cell is current, and then none of the header comparisons below match.
            var currentCol = ItemsGrid.CurrentCell.Column?.Header?.ToString();

            // ── Enter: 차변에서 → 대변으로 이동 / 대변에서 → 다음 행 적요로 이동 ──
            if (e.Key == Key.Enter && item.IsEditable)
            {
                // Enter in the debit column commits the cell and moves to the credit column.
                if (currentCol == "차변(입금)")
                {
                    e.Handled = true;
                    ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    MoveToColumn(item, "대변(지급)");
                    return;
                }

                if (currentCol == "대변(지급)")
                {
                    e.Handled = true;
                    // Committing the whole row here ends the row edit before the selection moves
                    // to another row.
                    ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                    vm.UpdateTotals();

                    // 다음 편집 가능 행 찾기
                    var curIdx = vm.Items.IndexOf(item);
                    Hen2Item? nextItem = null;
                    // Rows that are not editable are skipped. If the current row is index 2 and
                    // row 3 is not editable, the search lands on row 4.
                    for (int i = curIdx + 1; i < vm.Items.Count; i++)
                        if (vm.Items[i].IsEditable) { nextItem = vm.Items[i]; break; }

                    // 없으면 행 추가
                    if (nextItem == null)
                    {
                        // When no editable row follows, a new row is appended and taken from
                        // SelectedItem.
                        vm.AddRow();
                        nextItem = vm.SelectedItem;
                    }

                    if (nextItem != null)
                    {
                        vm.SelectedItem = nextItem;
                        MoveToColumn(nextItem, "적요");
                    }
                    return;
                }
            }

            // ── F2(계정코드) 또는 Enter(계정코드/적요): 팝업 ──
            bool acctCol = currentCol == "계정코드";
            bool jeakCol = currentCol == "적요";
            bool f2FromAcct = e.Key == Key.F2 && acctCol;
            bool enterFromAcct = e.Key == Key.Enter && acctCol;
            bool enterFromJeak = e.Key == Key.Enter && jeakCol;
            // F2 opens the picker only from the account-code column; Enter opens it from the code
            // or description column. Any other key and column combination leaves the event
            // unhandled.
            if (!f2FromAcct && !enterFromAcct && !enterFromJeak) return;
            // On a non-editable row the event is not marked handled, so the grid applies its
            // default Enter behaviour.
            if (!item.IsEditable) return;
            e.Handled = true;

            // The text is read before CommitEdit removes the editing TextBox. If nothing is found,
            // it falls back to the bound value of whichever column is current.
            var typedText = GetCellEditText(ItemsGrid);
            if (typedText == null)
                typedText = acctCol ? item.CodeId : item.Jname;

            // 현재 셀 편집 종료
            ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);

            JeakPickerWindow.Row? result;
            // Enter first tries SmartSearchAsync. If that returns no row, the dialog opens seeded
            // with the search text it returned. F2 always opens the dialog directly.
            if (e.Key == Key.Enter)
            {
                // Enter → 통합 검색
                (result, string searchText) = await JeakPickerWindow.SmartSearchAsync(typedText);

                if (result == null)
                {
                    var win = new JeakPickerWindow(searchText) { Owner = System.Windows.Window.GetWindow(this) };
                    result = win.ShowDialog() == true ? win.Selected : null;
                }
            }
            else
            {
                var win = new JeakPickerWindow(typedText) { Owner = System.Windows.Window.GetWindow(this) };
                result = win.ShowDialog() == true ? win.Selected : null;
            }

            // A cancelled dialog leaves the row unchanged.
            if (result == null) return;

            // Code and description are both overwritten, whichever column started the search.
            item.CodeId = result.CodeId;
            item.Jname = result.Jname;
            vm.UpdateTotals();
            // 선택 후 차변(입금)으로 이동
            MoveToColumn(item, "차변(입금)");
        }

        /// <summary>지정 행의 지정 컬럼으로 포커스 이동</summary>
        private void MoveToColumn(object item, string colHeader)
        {
            var col = ItemsGrid.Columns.FirstOrDefault(c => c.Header?.ToString() == colHeader);
            // An unknown header moves focus nowhere.
            if (col == null) return;
            // Queued at Input priority so the grid finishes handling the current key and commit
            // before the current cell changes and editing starts.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ItemsGrid.CurrentCell = new DataGridCellInfo(item, col);
                ItemsGrid.ScrollIntoView(item, col);
                ItemsGrid.BeginEdit();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private static string? GetCellEditText(DataGrid grid)
        {
            // A focused TextBox is taken as the cell editor. Otherwise the grid's visual tree is
            // searched depth-first for the first DataGridCell, and its content is used if it is a
            // TextBox.
            if (Keyboard.FocusedElement is TextBox tb) return tb.Text;
            try
            {
                var cell = FindVisualChild<DataGridCell>(grid);
                if (cell?.Content is TextBox ctb) return ctb.Text;
            }
            catch { }
            return null;
        }

        // ── 결산 체크박스 클릭 ────────────────────────────
        private void ItemsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not Hen2ViewModel vm) return;
            // Only clicks landing on a TextBlock are considered; the cell and row are found by
            // walking up from it.
            if (e.Source is not TextBlock tb) return;

            var cell = FindVisualParent<DataGridCell>(tb);
            if (cell == null) return;

            var col = cell.Column;
            if (col == null) return;
            if (col.Header?.ToString() != "결산") return;

            var rowObj = FindVisualParent<DataGridRow>(cell);
            if (rowObj?.DataContext is not Hen2Item item) return;

            // "0" becomes "1"; any other value, including "1" or null, becomes "0".
            item.Gu1 = item.Gu1 == "0" ? "1" : "0";
            vm.UpdateTotals();
            // Marking the click handled stops the grid from also acting on it.
            e.Handled = true;
        }

        // ── Visual Tree 헬퍼 ──────────────────────────────
        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // The search starts at the parent, so the element itself is never returned, even if it
            // is a T.
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T t) return t;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Depth-first in child order, returning the first match at any depth, or null when
            // none exists.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) return t;
                var result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }
    }
}
