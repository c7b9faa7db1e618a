/*
 * Page of the sales profit report in six groupings (R_HSUM): print through WegaPrintRenderer with default options into a preview.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Report;

public partial class WegaReportPage : UserControl
{
    public WegaReportPage()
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

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WegaReportViewModel vm) return;
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string period = $"{vm.StartDate:yyyy-MM-dd} ~ {vm.EndDate:yyyy-MM-dd}";
        var opts = new WegaPrintOptionDialogViewModel { PeriodText = period };
        var doc = WegaPrintRenderer.Render(vm.RowsView, vm.ReportType, vm.ShowBalance, vm.ReportTitle, period, opts);
        new PrintPreviewWindow(doc, vm.ReportTitle) { Owner = Window.GetWindow(this) }.Show();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes the selected tab through the main window's view model.
        var main = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (main?.SelectedTab is TabItemModel tab)
            main.CloseTabCommand.Execute(tab);
    }
}
