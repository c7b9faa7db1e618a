/*
 * Page of the cash book (A_CASH_BOOK): search and close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;

namespace Alvolio.ERP.Views.Report;

public partial class Hen2ReportPage : UserControl
{
    public Hen2ReportPage()
    {
        InitializeComponent();
        // F9 prints and F12 closes, as on the sibling report pages.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.F12: CloseBtn_Click(this, new RoutedEventArgs()); e.Handled = true; break;
            }
        };
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes the selected tab through the main window's view model.
        var main = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (main?.SelectedTab is TabItemModel tab)
            main.CloseTabCommand.Execute(tab);
    }
}
