/*
 * Code-behind for the list report page. F2 and F5 map to the print and close handlers. Print first
 * checks that the JlistReportViewModel in DataContext holds rows from a search.
 */
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Report;

public partial class JlistReportPage : UserControl
{
    public JlistReportPage()
    {
        InitializeComponent();
        // Tunnelling PreviewKeyDown catches F2 and F5 before child controls and marks them
        // Handled; other keys pass through.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.F2:
                    Print_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.F5:
                    CloseBtn_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
            }
        };
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JlistReportViewModel vm) return;
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "인쇄",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        MessageBox.Show("인쇄 기능은 다음 단계에서 제공됩니다. (TASK-007)", "인쇄",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes the tab the main window currently has selected, via its MainViewModel; no window
        // or no selected tab does nothing.
        var main = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (main?.SelectedTab is { } activeTab)
            main.CloseTabCommand.Execute(activeTab);
    }
}
