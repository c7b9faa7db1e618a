/*
 * Page of the product in/out summary (R_SU): a double-click loads the row's detail, print goes through SuPrintOptionDialog and SuPrintRenderer into a preview.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using System.Data;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Report;

public partial class SuReportPage : UserControl
{
    public SuReportPage()
    {
        InitializeComponent();
        // F9 prints and F12 closes, as on the sibling report pages.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.F9: Print_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.F12: CloseBtn_Click(this, new RoutedEventArgs()); e.Handled = true; break;
            }
        };
    }

    /// <summary>
    /// Runs only when the page's view model is a SuReportViewModel with a DataRowView selected; the
    /// row's scode value, passed through Calriren's helpers and cast to long, is the key handed to
    /// LoadDetailAsync.
    /// </summary>
    private async void MainGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not SuReportViewModel vm || vm.SelectedRow is not DataRowView drv) return;
        // Set before the await, so ShowDetail is already true while the detail load runs.
        vm.ShowDetail = true;
        await vm.LoadDetailAsync((long)Calriren.CalrirenVal(Calriren.CalrirenNull(drv["scode"])));
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SuReportViewModel vm) return;
        // A null or empty RowsView means nothing has been searched yet, so the user is told to run
        // the search first and nothing prints.
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The range spans the first and last column labels: labels A, B, C give "A ~ C", a single
        // label A gives "A ~ A", and no labels give an empty string.
        string range = vm.Labels.Length > 0 ? vm.Labels[0] + " ~ " + vm.Labels[^1] : "";
        // IsYearly wins over IsDaily; when neither is set, the mode is Monthly.
        var mode = vm.IsYearly ? SuPeriodMode.Yearly : vm.IsDaily ? SuPeriodMode.Daily : SuPeriodMode.Monthly;
        var dlg = new SuPrintOptionDialog(range, mode) { Owner = Window.GetWindow(this) };
        // Printing goes on only if the dialog returns true and its result is Print.
        if (dlg.ShowDialog() != true || dlg.UserResult != SuPrintOptionDialog.Result.Print) return;
        var doc = SuPrintRenderer.Render(vm.RowsView, vm.Labels, dlg.Vm, vm.BaseDate);
        // The preview opens non-modally, owned by this page's window.
        new PrintPreviewWindow(doc, "상품집계 [" + range + "]") { Owner = Window.GetWindow(this) }.Show();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes the selected tab through the main window's view model.
        var main = Window.GetWindow(this)?.DataContext as MainViewModel;
        // Without a main view model or a selected tab, nothing is closed.
        if (main?.SelectedTab is TabItemModel tab)
            main.CloseTabCommand.Execute(tab);
    }
}
