/*
 * Code-behind for the summary report screen bound to a DsumReportViewModel: F9 runs the print
 * handler and F12 closes the selected tab through the main window's view model, as on the other
 * report pages.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.Models.Charts;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Charts;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Report;

public partial class DsumReportPage : UserControl
{
    public DsumReportPage()
    {
        InitializeComponent();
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
        if (DataContext is not DsumReportViewModel vm) return;
        // Requires query results first, then only shows an information message with the report
        // title and range; no document is produced.
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A one-day range shows a single date; otherwise the start and end dates are joined with a
        // tilde.
        string rangeText = vm.StartDate == vm.EndDate
            ? vm.StartDate.ToString("yyyy-MM-dd")
            : $"{vm.StartDate:yyyy-MM-dd} ~ {vm.EndDate:yyyy-MM-dd}";
        MessageBox.Show($"인쇄 기능은 TASK-007(P1)에서 구현됩니다.\n{vm.ReportTitle} ({rangeText})", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        var mainVm = (Window.GetWindow(this) as FrameworkElement)?.DataContext as MainViewModel;
        var tab    = mainVm?.SelectedTab;
        if (tab != null && mainVm != null)
            mainVm.CloseTabCommand.Execute(tab);
    }
}
