/*
 * Runs a document-entry page whose grid rows recalculate price and amount, look up products and
 * react to function keys. OnLoaded loads the view model's data unless it is an embedded editor,
 * then hooks the page-wide key handler. In the grid, Enter commits the cell and moves focus
 * through product name, quantity and unit price, then on to an empty row. Cell commits and lookups
 * feed RecalcItem and then vm.UpdateTotals, so the line amount always changes before the totals
 * do. Closing checks IsDirty first and then closes either the active main tab or the host window.
 */
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.ERP.ViewModels;
using MsgBox = System.Windows.MessageBox;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

public partial class MsccPage : System.Windows.Controls.UserControl
{
    public MsccPage()
    {
        this.InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MsccViewModel vm && !vm.IsEmbeddedEditor)
        {
            // A failed initial load is reported, and the page still opens and still gets its key
            // handler.
            try { await vm.LoadInitialAsync(); }
            catch (Exception ex)
            {
                MsgBox.Show($"데이터를 불러오지 못했습니다.\n{ex.Message}", "오류",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        // Loaded can fire more than once, for example when a tab is shown again, so removing the
        // handler first keeps F8 or F12 from running twice.
        PreviewKeyDown -= OnPreviewKeyDown;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MsccViewModel vm && vm.IsDirty)
        {
            if (MsgBox.Show("변경된 내용이 있습니다. 저장하지 않고 닫으시겠습니까?", "확인",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }
        // 탭 모드에서는 탭 닫기, 윈도우 모드에서는 윈도우 닫기
        var win = Window.GetWindow(this);
        // Under the main window the page lives in a tab, so the selected tab is closed; any other
        // host window is closed outright.
        if (win?.DataContext is MainViewModel mainVm)
        {
            if (mainVm.SelectedTab is { } activeTab)
                mainVm.CloseTabCommand.Execute(activeTab);
        }
        else
            win?.Close();
    }

    /// <summary>그리드 PreviewKeyDown — F2=상품찾기, Enter 수정확정 후 다음 컬럼 이동.</summary>
    private async void ItemGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MsccViewModel vm) return;
        if (ItemGrid.CurrentItem is not MsccItem item) return;

        // F2 only has an effect in the product-name column; in other columns the key is left to
        // the grid.
        if (e.Key != Key.F2 && e.Key != Key.Enter) return;

        var colHeader = ItemGrid.CurrentCell.Column?.Header?.ToString();
        if (colHeader == null) return;

        // Enter → 수정 확정 후 다음 컬럼 이동
        if (e.Key == Key.Enter)
        {
            if (colHeader == "수량")
            {
                e.Handled = true;
                ItemGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                RecalcItem(item);
                vm.UpdateTotals();
                MoveToColumn(ItemGrid, item, "단가");
                return;
            }
            if (colHeader == "단가")
            {
                e.Handled = true;
                ItemGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                RecalcItem(item);
                vm.UpdateTotals();
                // The next target is an empty row other than the one just finished, and one is
                // appended when none exists, so Enter always lands on a fresh product-name cell.
                var emptyItem = vm.Items.FirstOrDefault(it => it.IsEmpty && it != item);
                if (emptyItem == null)
                {
                    emptyItem = new MsccItem();
                    vm.Items.Add(emptyItem);
                }
                MoveToColumn(ItemGrid, emptyItem, "상품명");
                return;
            }
            if (colHeader == "금액")
            {
                e.Handled = true;
                // The whole row is committed here, and RecalcItem is not called, so the amount is
                // kept as the grid commits it.
                ItemGrid.CommitEdit(DataGridEditingUnit.Row, true);
                vm.UpdateTotals();
                var emptyItem = vm.Items.FirstOrDefault(it => it.IsEmpty && it != item);
                if (emptyItem == null)
                {
                    emptyItem = new MsccItem();
                    vm.Items.Add(emptyItem);
                }
                MoveToColumn(ItemGrid, emptyItem, "상품명");
                return;
            }
        }

        // 상품명 컬럼에서 Enter/F2 — 코드/바코드로 로컬 조회, 실패 시 다이얼로그
        if (colHeader == "상품명")
        {
            e.Handled = true;
            // The text is read before CommitEdit because the editing TextBox is replaced by the
            // commit; if no TextBox has focus, the row's current Sname is used instead.
            var txt = GetCellEditText(ItemGrid) ?? item.Sname ?? "";
            ItemGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            var q = txt.Trim();
            string? whereSql = null;
            // A 5-digit number is matched as a product code, so "01234" becomes scode = 1234. A
            // number of 8 to 14 digits is matched against the barcode. Any other text goes
            // straight to the search dialog.
            if (q.Length == 5 && int.TryParse(q, out var code))
                whereSql = $"scode = {code}";
            else if (q.Length is >= 8 and <= 14 && long.TryParse(q, out _))
                whereSql = $"bar = '{q}'";

            if (whereSql != null)
            {
                try
                {
                    // LIMIT 2 together with the Count == 1 check means only a unique match is
                    // applied. Zero rows, two rows or an exception fall through to the dialog.
                    var dt = await CalrirenDB.DtAsync(
                        $"SELECT scode, sname, kug, unit, ig FROM sang WHERE {whereSql} LIMIT 2");
                    if (dt.Rows.Count == 1)
                    {
                        var r = dt.Rows[0];
                        item.Scode      = Calriren.CalrirenInt(r["scode"]);
                        item.Sname      = Calriren.CalrirenNull(r["sname"]);
                        item.Kug        = Calriren.CalrirenNull(r["kug"]);
                        item.Unit       = Calriren.CalrirenNull(r["unit"]);
                        // The product's ig value seeds both Tg and Ig, and the Master* fields
                        // record the product's own name, spec and unit next to the editable ones.
                        item.Tg         = Calriren.CalrirenDec(r["ig"]);
                        item.Ig         = Calriren.CalrirenDec(r["ig"]);
                        item.MasterSname = Calriren.CalrirenNull(r["sname"]);
                        item.MasterKug   = Calriren.CalrirenNull(r["kug"]);
                        item.MasterUnit  = Calriren.CalrirenNull(r["unit"]);
                        vm.UpdateTotals();
                        MoveToColumn(ItemGrid, item, "수량");
                        return;
                    }
                }
                catch { }
            }

            var dlgResult = new SangPickerWindow(txt, 11) { Owner = Window.GetWindow(this) };
            if (dlgResult.ShowDialog() != true) return;
            // When the dialog reports a multi-selection, only its first entry is used; otherwise
            // the single Selected row is used.
            var row = dlgResult.SelectedList.Count > 0 ? dlgResult.SelectedList[0] : dlgResult.Selected;
            if (row == null) return;
            item.Scode       = row.Scode;
            item.Sname       = row.Sname;
            item.Kug         = row.Kug;
            item.Unit        = row.Unit;
            item.Tg          = (decimal)row.Ig;
            item.Ig          = (decimal)row.Ig;
            item.MasterSname = row.Sname;
            item.MasterKug   = row.Kug;
            item.MasterUnit  = row.Unit;
            vm.UpdateTotals();
            MoveToColumn(ItemGrid, item, "수량");
        }
    }

    // ── 셀 편집 종료 시 합산 재계산 ──────────────────────────────────────────

    private void ItemGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (DataContext is not MsccViewModel vm) return;
        if (e.Row.Item is not MsccItem item) return;
        // Cancelled edits are ignored, and only the three numeric columns trigger a recalculation.
        if (e.EditAction != DataGridEditAction.Commit) return;

        var colHeader = e.Column.Header?.ToString();
        if (colHeader != "수량" && colHeader != "단가" && colHeader != "금액") return;

        // 편집 중인 TextBox에서 값 읽기 (BindingExpression 미갱신 방지)
        if (e.EditingElement is TextBox tb &&
            decimal.TryParse(tb.Text.Replace(",", ""), System.Globalization.NumberStyles.Any,
                             System.Globalization.CultureInfo.InvariantCulture, out var typed))
        {
            switch (colHeader)
            {
                case "수량": item.Su    = typed; break;
                case "단가": item.Tg    = typed; break;
                case "금액": item.Tgem  = typed; break;
            }
        }

        RecalcItem(item);
        vm.UpdateTotals();
    }

    // ── 헬퍼: 수량×단가→금액 or 금액÷수량→단가 ─────────────────────────────

    private static void RecalcItem(MsccItem item)
    {
        // With Su 3 and Tg 1200 the amount becomes 3600. With Su 3, Tg 0 and Tgem 1000, Tg becomes
        // 333.333. While both Su and Tg are nonzero, a typed amount is overwritten by Su × Tg.
        if (item.Su != 0 && item.Tg != 0)
            item.Tgem = item.Su * item.Tg;
        else if (item.Su != 0 && item.Tgem != 0 && item.Tg == 0)
            item.Tg = Math.Round(item.Tgem / item.Su, 3);
    }

    // ── 헬퍼: 그리드 특정 컬럼으로 포커스 이동 + 편집 진입 ───────────────────

    private static void MoveToColumn(DataGrid grid, object item, string colHeader)
    {
        var col = grid.Columns.FirstOrDefault(c => (c.Header?.ToString() ?? "") == colHeader);
        // If no column has that header, focus stays where it is.
        if (col == null) return;
        grid.SelectedItem = item;
        grid.ScrollIntoView(item, col);
        grid.CurrentCell = new DataGridCellInfo(item, col);
        // The item is selected and scrolled into view before CurrentCell is set, so BeginEdit
        // opens the intended cell.
        grid.BeginEdit();
    }

    private static string? GetCellEditText(DataGrid grid)
    {
        // This returns the text of whatever TextBox holds keyboard focus, not just one inside this
        // grid.
        if (Keyboard.FocusedElement is TextBox tb)
            return tb.Text;
        return null;
    }

    // ── 전역 키 처리 (PreviewKeyDown) ────────────────────────────────────────

    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MsccViewModel vm) return;

        // With Shift held, none of the function keys below act.
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        switch (e.Key)
        {
            case Key.F9 when !shift:   // F9: 거래명세서 인쇄
                new MsccPrintWindow(vm) { Owner = Window.GetWindow(this) }.ShowDialog();
                e.Handled = true;
                break;

            case Key.F8 when !shift:   // F8: 전표 저장
                // Save and delete run only when their command allows it, but the key is marked
                // handled either way.
                e.Handled = true;
                if (vm.SaveCommand.CanExecute(null))
                    await vm.SaveCommand.ExecuteAsync(null);
                break;

            case Key.F12 when !shift:  // F12: 전표 삭제
                e.Handled = true;
                if (vm.DeleteCommand.CanExecute(null))
                    await vm.DeleteCommand.ExecuteAsync(null);
                break;

            case Key.F5 when !shift:   // F5: 전표 닫기
                // F5 goes through the same unsaved-changes prompt as the close button.
                CloseBtn_Click(sender, new RoutedEventArgs());
                e.Handled = true;
                break;
        }
    }
}
