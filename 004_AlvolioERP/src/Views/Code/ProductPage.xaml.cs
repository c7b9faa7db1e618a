/*
 * Shows ProductViewModel rows in a read-only grid, loads them on Loaded and then scrolls to the
 * last row. Buttons, and F9 for printing, open modal windows for a product's change log, the
 * product list print and the storage-location print. The log handler reads the creator and updater
 * columns of the sang row whose scode equals the selected code and hands them to LogViewerWindow.
 */
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Code;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Code
{
    public partial class ProductPage : UserControl
    {
        public ProductPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // F9 → 인쇄
            PreviewKeyDown += (_, e) =>
            {
                // Preview lets F9 be caught even when focus is inside the grid or the search box.
                // Requiring no modifiers means Shift+F9 and similar combinations are ignored.
                if (e.Key == Key.F9 && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None)
                {
                    Print_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
            };
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProductViewModel vm)
            {
                // No first-run guard here, so every Loaded event reloads the rows and scrolls
                // again.
                await vm.LoadAsync();
                ScrollToLast();
            }
        }

        private void ScrollToLast()
        {
            if (DataContext is not ProductViewModel vm) return;
            // Guards Rows[^1], which would throw on an empty list.
            if (vm.Rows.Count == 0) return;
            var last = vm.Rows[^1];
            ProductsGrid.ScrollIntoView(last);
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The CanExecute check keeps Enter from running the refresh while the command is
            // disabled.
            if (e.Key == Key.Enter)
                if (DataContext is ProductViewModel vm && vm.RefreshCommand.CanExecute(null)) vm.RefreshCommand.Execute(null);
        }

        // ── 상품 Log (PK = code) ──
        private async void LogView_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ProductViewModel vm) return;
            if (vm.SelectedRow == null) { MessageBox.Show("상품을 먼저 선택하세요.", "Log 조회", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            long code = vm.SelectedRow.Code;

            try
            {
                // The selected code is a long and is written straight into the query text.
                var dt = await CalrirenDB.DtAsync(
                    $"SELECT a_code, a_tm, u_code, u_tm FROM sang WHERE scode = {code}");

                // Defaults are kept when no row comes back or a column is absent. For example, a
                // row without u_code leaves uCode at 0.
                int aCode = 0, uCode = 0;
                string aTm = "", uTm = "";
                if (dt.Rows.Count > 0)
                {
                    var dr = dt.Rows[0];
                    if (dt.Columns.Contains("a_code")) aCode = Calriren.CalrirenInt(dr["a_code"]);
                    if (dt.Columns.Contains("a_tm"))   aTm   = Calriren.CalrirenNull(dr["a_tm"]);
                    if (dt.Columns.Contains("u_code")) uCode = Calriren.CalrirenInt(dr["u_code"]);
                    if (dt.Columns.Contains("u_tm"))   uTm   = Calriren.CalrirenNull(dr["u_tm"]);
                }

                // The title reads as the code in brackets followed by the product name, for
                // example [1001] followed by the name.
                var win = new Views.Dialogs.LogViewerWindow(
                    $"[{code}] {vm.SelectedRow.Sname}",
                    aCode, aTm, uCode, uTm,
                    -1, "")
                {
                    Owner = Window.GetWindow(this)
                };
                win.ShowDialog();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Log 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each print dialog has its own try/catch, so a window that fails to open is
                // reported in a message box and not thrown.
                var win = new Views.Dialogs.SangPrintWindow { Owner = Window.GetWindow(this) };
                win.ShowDialog();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("인쇄 창 열기 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BoPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var win = new Views.Doc.BoPrintWindow { Owner = Window.GetWindow(this) };
                win.ShowDialog();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("보관위치 인쇄 창 열기 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same tab-closing logic as the hub page, without a floating window to clean up first.
            var mainVm = Window.GetWindow(this)?.DataContext as MainViewModel;
            if (mainVm != null)
            {
                var tab = mainVm.SelectedTab;
                if (tab != null) mainVm.CloseTabCommand.Execute(tab);
            }
        }
    }
}
