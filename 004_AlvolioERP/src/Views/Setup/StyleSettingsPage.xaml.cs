/*
 * Resolves its view model from the app's services and records which color box has focus. Its close
 * button closes whichever tab is selected in the host window.
 */
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Setup;
using System.Windows;
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Setup;

public partial class StyleSettingsPage : UserControl
{
    public StyleSettingsPage()
    {
        InitializeComponent();
        DataContext = App.GetService<StyleSettingsViewModel>();
    }

    private void ColorBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // The box's Tag names the color field being edited; a box with no Tag sets the target to
        // an empty string.
        if (sender is TextBox tb && DataContext is StyleSettingsViewModel vm)
            vm.ColorPickerTarget = tb.Tag?.ToString() ?? "";
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        var vm = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (vm?.SelectedTab is { } tab)
            vm.CloseTabCommand.Execute(tab);
    }
}
