/*
 * Shows the print-form list and opens at most one designer window for it. The list is loaded
 * through the view model when the page loads and again whenever the designer closes.
 */
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Setup;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Setup;

public partial class PrintFormManagePage : UserControl
{
    private PrintFormDesignerWindow? _designerWin;

    public PrintFormManagePage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PrintFormManageViewModel vm)
            await vm.LoadAsync();
    }

    private void EditBtn_Click(object sender, RoutedEventArgs e)
    {
        OpenDesignerWindow();
    }

    private void ListGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenDesignerWindow();
    }

    private void OpenDesignerWindow()
    {
        if (DataContext is not PrintFormManageViewModel vm) return;
        // Nothing opens unless a row is selected.
        if (vm.SelectedRow == null) return;

        // If a designer is already open, it is brought forward instead of opening a second one.
        if (_designerWin != null)
        {
            _designerWin.Activate();
            return;
        }

        _designerWin       = new PrintFormDesignerWindow(vm);
        _designerWin.Owner = Window.GetWindow(this);
        // Clearing the field lets the next request open a new window, and the reload shows any
        // edits made in the designer.
        _designerWin.Closed += async (_, _) =>
        {
            _designerWin = null;
            await vm.LoadAsync();
        };
        _designerWin.Show();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes whichever tab the main view model has selected.
        if (Window.GetWindow(this)?.DataContext is MainViewModel mainVm &&
            mainVm.SelectedTab is { } tab)
            mainVm.CloseTabCommand.Execute(tab);
    }
}
