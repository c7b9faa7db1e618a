/*
 * Update page whose only logic closes the host window's selected tab.
 */
using Alvolio.ERP.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Setup;

public partial class SUpdatePage : UserControl
{
    public SUpdatePage()
    {
        InitializeComponent();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        var vm = Window.GetWindow(this)?.DataContext as MainViewModel;
        // Does nothing when there is no host window, no main view model, or no selected tab.
        if (vm?.SelectedTab is { } tab)
            vm.CloseTabCommand.Execute(tab);
    }
}
