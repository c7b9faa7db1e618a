/*
 * Code-behind for the entry page: it loads the HenViewModel once on the first Loaded event,
 * forwards the toolbar buttons and unmodified function keys to the view model, and drives keyboard
 * entry in the grid. Enter walks a row from 입금액 to 지급액 and then to the 적요 cell of the next
 * editable row, adding a row when none follows. F2 or Enter on the code or description cells
 * resolves an account through JeakPickerWindow and writes it back into the current HenItem. Rows,
 * selection and totals live in the view model, and every cell move is queued on the dispatcher so
 * it runs after the grid has finished committing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc
{
    public partial class HenPage : UserControl
    {
        /// <summary>
        /// Loaded can fire again whenever the page re-enters the visual tree, so this flag makes
        /// LoadInitialAsync run only the first time.
        /// </summary>
        private bool _initialized = false;

        public HenPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;
            _initialized = true;

            if (DataContext is HenViewModel vm)
            {
                try { await vm.LoadInitialAsync(); } catch { }
            }
        }

        // ── 입출고전표 JEAE0210 버튼 이벤트 ─────────────────
        //   저장 / 전표삭제 / 추가 / 삭제 / 취소(탭 닫기)

        /// <summary>추가</summary>
        private async void AddRow_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is HenViewModel vm)
            {
                // The Enter handler below also treats SelectedItem as the freshly added row after
                // AddRow, so scrolling to it brings the new row into view.
                vm.AddRow();                 // 입력 행 하나 추가(행 추가 UX)
                if (vm.SelectedItem != null)
                    ItemsGrid.ScrollIntoView(vm.SelectedItem);
            }
        }

        /// <summary>선택 행 삭제</summary>
        private void RemoveRow_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is HenViewModel vm)
                vm.RemoveRow();              // 선택된 행 삭제
        }

        /// <summary>저장</summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Commits the pending row edit first, so a value still being typed reaches the bound
            // HenItem before SaveAsync reads Items.
            ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            if (DataContext is HenViewModel vm)
                await vm.SaveAsync();
        }

        /// <summary>전표삭제</summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is HenViewModel vm)
                await vm.DeleteAsync();
        }

        /// <summary>취소 = 현재 탭 닫기(dirty면 확인)</summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Asks only when the view model reports unsaved changes; answering No keeps the tab
            // open.
            if (DataContext is HenViewModel vm && vm.IsDirty)
            {
                var r = MessageBox.Show("저장하지 않은 변경사항이 있습니다. 탭을 닫으시겠습니까?",
                                        "확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (r == MessageBoxResult.No) return;
            }
            // Closes whichever tab MainViewModel has selected, found through the host window's
            // DataContext; if that is not a MainViewModel or no tab is selected, nothing happens.
            var main = Window.GetWindow(this)?.DataContext as MainViewModel;
            var tab = main?.SelectedTab;
            if (main != null && tab != null)
                main.CloseTabCommand.Execute(tab);
        }

        // ── 전역 단축키 ────────────────────────────────────────────────
        //   F3=행추가 / F5=입력행삽입 / F9=인쇄 / F8=저장 / F12=닫기
        private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is not HenViewModel vm) return;
            // A held Ctrl, Alt or Shift lets the key pass through untouched, so modified function
            // keys keep their normal meaning.
            if (Keyboard.Modifiers != ModifierKeys.None) return;

            switch (e.Key)
            {
                case Key.F3:
                    vm.AddRowCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F5:
                    vm.InsertRowCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F9:
                    // If the view model exposes no PrintCommand or it cannot run, F9 is still
                    // swallowed but does nothing.
                    if (vm.PrintCommand?.CanExecute(null) == true)
                        vm.PrintCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F8:
                    if (vm.SaveCommand.CanExecute(null))
                        vm.SaveCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F12:
                    // F12 reuses the cancel button path, including the unsaved-changes prompt.
                    CloseBtn_Click(sender, new RoutedEventArgs());
                    e.Handled = true;
                    break;
            }
        }

        private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (DataContext is not HenViewModel vm)
                return;

            // CellEditEnding fires before the edited value is written to the item, so the totals
            // refresh is queued at DataBind priority to run after the binding has updated the
            // source.
            Dispatcher.BeginInvoke(vm.UpdateTotals,
                System.Windows.Threading.DispatcherPriority.DataBind);
        }

        private async void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only F2 and Enter are handled here; on non-editable rows or other columns Enter
            // returns without setting Handled and keeps the grid's default move.
            if (e.Key != Key.F2 && e.Key != Key.Enter)
                return;

            if (DataContext is not HenViewModel vm || ItemsGrid.CurrentItem is not HenItem item)
                return;

            // Columns are identified by header text, so renaming a header in the XAML changes
            // which branch runs.
            var cname = ItemsGrid.CurrentCell.Column?.Header?.ToString();

            // ── 입금액 → Enter → 지급액 → Enter → 다음 행 적요 ──────────────
            if (e.Key == Key.Enter && item.IsEditable)
            {
                // 입금액 컬럼 Enter → 지급액으로 이동
                if (cname == "입금액")
                {
                    e.Handled = true;
                    // A cell-level commit pushes the deposit into the item without ending the row
                    // edit before focus moves to 지급액.
                    ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    MoveToColumn(item, "지급액");
                    return;
                }

                // 지급액 컬럼 Enter → commit, 다음 편집 가능 행으로 이동
                if (cname == "지급액")
                {
                    e.Handled = true;

                    // 1) 행 편집 확정
                    ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);

                    // 2) 합계 갱신
                    vm.UpdateTotals();

                    // 3) 현재 행 인덱스 기준 다음 편집 가능 행 찾기
                    var idx = vm.Items.IndexOf(item);
                    // Searches forward from the current row for the next IsEditable row; with rows
                    // 0 to 3 where row 2 is not editable, Enter on row 1 lands on row 3.
                    HenItem nextRow = null;
                    for (int j = idx + 1; j < vm.Items.Count; j++)
                    {
                        if (vm.Items[j].IsEditable)
                        {
                            nextRow = vm.Items[j];
                            break;
                        }
                    }

                    // 4) 다음 편집 가능 행이 없으면 새 행 자동 추가
                    if (nextRow == null)
                    {
                        // When no editable row follows, a row is appended and taken from
                        // SelectedItem; if that is not a HenItem, nextRow stays null and focus
                        // does not move.
                        vm.AddRow();
                        nextRow = vm.SelectedItem as HenItem;
                    }

                    // 5) 이동 + 적요 셀 선택
                    if (nextRow != null)
                    {
                        vm.SelectedItem = nextRow;
                        MoveToColumn(nextRow, "적요");
                    }
                    return;
                }
            }

            // ── 계정 선택 창 (계정코드 열: F2 / 계정코드·적요 열: Enter) ──
            bool isCodeCol = cname == "계정코드";   // 현재 셀이 계정코드
            bool isDebitCol = cname == "적요"; // 현재 셀이 적요
            // F2 opens the lookup only on the code column, Enter on the code or description
            // columns; other cases return unhandled so the grid processes the key.
            if (e.Key == Key.F2 && !isCodeCol) return;
            if (e.Key == Key.Enter && !isCodeCol && !isDebitCol) return;
            // Non-editable rows never open the lookup.
            if (!item.IsEditable) return;

            e.Handled = true;

            // 편집 중일 때는 DataGrid SelectedCell 이 null 이 될 수 있으므로
            // TextBox.Text 를 직접 읽는 방식으로 입력값 획득
            string selectedCode = GetCellEditText(ItemsGrid);
            // When no edit TextBox text is found, the lookup starts from the stored value of the
            // current column: CodeId on the code column, Jname otherwise.
            if (selectedCode == null)
                selectedCode = isCodeCol ? item.CodeId : item.Jname;

            // Ends the cell edit before any search or dialog takes over.
            ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);

            Alvolio.ERP.Views.Dialogs.JeakPickerWindow.Row row;

            // Enter → 자동 검색 우선, 결과가 없으면 선택 창
            if (e.Key == Key.Enter)
            {
                // Enter first tries SmartSearchAsync with the typed text; only if it returns no
                // row does a picker open, seeded with the query it returned rather than the raw
                // input.
                var (found, query) = await JeakPickerWindow.SmartSearchAsync(selectedCode);
                row = found;
                if (row == null)
                {
                    var picker = new JeakPickerWindow(query)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    // Cancelling the picker yields null.
                    row = picker.ShowDialog() == true ? picker.Selected : null;
                }
            }
            else
            {
                // F2 skips the automatic search and always opens the picker with the typed text.
                var picker = new JeakPickerWindow(selectedCode)
                {
                    Owner = Window.GetWindow(this)
                };
                row = picker.ShowDialog() == true ? picker.Selected : null;
            }

            // No match and no pick leave the row unchanged.
            if (row == null) return;

            // Both code and description are overwritten from the chosen account, then totals are
            // recalculated before focus moves to 입금액.
            item.CodeId = row.CodeId;
            item.Jname = row.Jname;
            vm.UpdateTotals();

            // 계정 선택 후 입금액 셀로 포커스 이동
            MoveToColumn(item, "입금액");
        }

        /// <summary>
        /// 현재 DataGrid 편집 중인 TextBox.Text 를 읽어옴.
        /// 포커스된 TextBox 가 없으면 visual tree 의 첫 DataGridCell 내용에서 찾음.
        /// </summary>
        private static string GetCellEditText(DataGrid grid)
        {
            // FocusedElement: 편집 TextBox 가 포커스 보유 시
            if (Keyboard.FocusedElement is TextBox fe) return fe.Text;
            // The fallback takes the first DataGridCell found in the grid's visual tree, whose
            // content is a TextBox only while that cell is in edit mode; any exception during the
            // walk counts as no text.
            try
            {
                var cell = FindVisualChild<DataGridCell>(grid);
                if (cell?.Content is TextBox tb) return tb.Text;
            }
            catch { }
            // Null tells the caller to fall back to the item's stored value.
            return null;
        }

        /// <summary>visual tree 를 내려가며 T 타입의 첫 번째 자식을 찾음</summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Depth-first pre-order: each child is tested before its descendants and the first
            // match at any depth wins; null when the subtree has none.
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T match) return match;
                var result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>항목의 지정 열로 셀 포커스 이동</summary>
        private void MoveToColumn(object item, string colHeader)
        {
            // Header text that matches no column makes the call do nothing.
            var col = ItemsGrid.Columns.FirstOrDefault(c => c.Header?.ToString() == colHeader);
            if (col != null)
            {
                // Queued at Input priority so the move runs after the current key event and any
                // commit or row addition are processed; BeginEdit then opens the target cell for
                // typing.
                Dispatcher.BeginInvoke(() =>
                {
                    ItemsGrid.CurrentCell = new DataGridCellInfo(item, col);
                    ItemsGrid.ScrollIntoView(item, col);
                    ItemsGrid.BeginEdit();
                }, System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }
}
