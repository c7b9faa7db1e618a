/*
 * Handles this report page's toolbar actions. F9 and F12 go to the print and close handlers.
 * Printing turns the bound view model's rows into a document shown in a non-modal preview. Closing
 * shuts the current tab through the main window's view model.
 */
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Report;

public partial class JanReportPage : UserControl
{
    public JanReportPage()
    {
        InitializeComponent();

        // PreviewKeyDown tunnels down from the page, so the shortcuts work even while the date
        // picker has focus; marking it handled stops the key from going further.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.F9:         // F9 = 출력
                    Print_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.F12:        // F12 = 닫기
                    CloseBtn_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
            }
        };
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JanReportViewModel vm) return;
        // Printing needs a bound view model and at least one queried row; otherwise only a message
        // is shown.
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string dateStart = vm.BaseDate.ToString("yyyy-MM-dd") + " 현재";
        var doc = Views.Doc.JanPrintRenderer.Render(vm.RowsView, vm.ReportTitle, dateStart);

        // The owner ties the preview to the hosting window, and Show leaves the page usable
        // meanwhile.
        var pv = new Views.Doc.PrintPreviewWindow(doc, vm.ReportTitle)
        {
            Owner = Window.GetWindow(this)
        };
        pv.Show();
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("엑셀 저장은 다음 단계에서 제공됩니다.", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes whichever tab is selected at that moment; without a main view model nothing
        // happens.
        var parent = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (parent is not null)
        {
            var tab = parent.SelectedTab;
            if (tab is not null)
                parent.CloseTabCommand.Execute(tab);
        }
    }
}
