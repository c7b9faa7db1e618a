/*
 * Shows the profit-and-loss report. F9 and F12 run the same handlers as the print and close
 * buttons. Printing only goes ahead after the view model reports a finished calculation, and the
 * rendered document opens in a preview window owned by the host window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Doc;
namespace Alvolio.ERP.Views.Report;

public partial class PnlReportPage : UserControl
{
    public PnlReportPage()
    {
        InitializeComponent();
        // The preview stage sees the keys before child controls do, and marking them handled stops
        // a focused input from also receiving them.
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
        if (DataContext is not PnlReportViewModel vm) return;
        // Without a finished calculation there is nothing to render, so the user is asked to run
        // the query first.
        if (!vm.CalcDone) { MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var doc = PnlPrintRenderer.Render(vm);
        new PrintPreviewWindow(doc, "손익계산서") { Owner = Window.GetWindow(this) }.Show();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closing goes through the main window's view model and acts on whichever tab is selected
        // there.
        if (Window.GetWindow(this)?.DataContext is MainViewModel mainVm && mainVm.SelectedTab is { } tab)
            mainVm.CloseTabCommand.Execute(tab);
    }
}
