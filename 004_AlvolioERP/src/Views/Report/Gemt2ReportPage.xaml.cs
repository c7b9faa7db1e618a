/*
 * Page of the taxable/exempt report per customer (R_GEMT2): print through Gemt2PrintOptionDialog and Gemt2PrintRenderer into a preview.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Report;

public partial class Gemt2ReportPage : UserControl
{
    public Gemt2ReportPage()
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
        if (DataContext is not Gemt2ReportViewModel vm) return;
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string period = $"{vm.StartDate:yyyy-MM-dd} ~ {vm.EndDate:yyyy-MM-dd}";
        var dlg = new Gemt2PrintOptionDialog(period) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true || dlg.UserResult != Gemt2PrintOptionDialog.Result.Print) return;
        var doc = Gemt2PrintRenderer.Render(vm.RowsView, vm.IsPurchase, dlg.Vm, period);
        new PrintPreviewWindow(doc, "거래처실적 (" + (vm.IsPurchase ? "매입" : "매출") + ")") { Owner = Window.GetWindow(this) }.Show();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes the selected tab through the main window's view model.
        var main = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (main?.SelectedTab is TabItemModel tab)
            main.CloseTabCommand.Execute(tab);
    }
}
