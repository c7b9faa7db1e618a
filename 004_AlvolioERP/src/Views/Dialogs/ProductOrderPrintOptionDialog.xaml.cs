/*
 * Shows a modal dialog that loads the saved product order sort index and two flags into Vm and
 * lets the user change them. It reports the outcome through Vm and UserResult. The sort order
 * follows three radio buttons through Sort_Checked, while the flags are bound to check boxes.
 * Buttons and F9, F11 and F12 print, save without closing, or cancel.
 */
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Dialogs;
using System.Windows;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Dialogs;

public partial class ProductOrderPrintOptionDialog : Window
{
    public ProductOrderPrintOptionViewModel Vm { get; }
    public Result UserResult { get; private set; } = Result.Cancel;

    public ProductOrderPrintOptionDialog()
    {
        Vm = new ProductOrderPrintOptionViewModel();

        // 저장된 설정 로드
        var settings = ProductOrderPrintSettings.Load();
        Vm.SortIndex = settings.SortIndex;
        Vm.Check1    = settings.Check1;
        // These are set before DataContext. The check boxes bind to them, so they show the loaded
        // flags with no handler.
        Vm.Check2    = settings.Check2;

        DataContext = Vm;
        InitializeComponent();

        // Index 0 is name, 1 is code and 2 is the Gubu radio. A value of 1 or anything else checks
        // RbSortCode, whose handler sets SortIndex to 1. For example, a saved 5 becomes 1.
        switch (settings.SortIndex)
        {
            case 0: RbSortName.IsChecked  = true; break;
            case 2: RbSortGubu.IsChecked  = true; break;
            default: RbSortCode.IsChecked = true; break;
        }
    }

    private void Sort_Checked(object sender, RoutedEventArgs e)
    {
        if (Vm == null || RbSortCode == null) return;
        // These numbers must match the switch in the constructor and the values that Save
        // persists.
        if      (RbSortName.IsChecked  == true) Vm.SortIndex = 0;
        else if (RbSortCode.IsChecked  == true) Vm.SortIndex = 1;
        else if (RbSortGubu.IsChecked  == true) Vm.SortIndex = 2;
    }

    private void PrintBtn_Click(object sender, RoutedEventArgs e)
    {
        UserResult = Result.Print;
        // Setting DialogResult closes the modal window after UserResult is ready for the caller.
        DialogResult = true;
    }

    private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Check1 and Check2 hold whatever the check box bindings last wrote.
        new ProductOrderPrintSettings
        {
            SortIndex = Vm.SortIndex,
            Check1    = Vm.Check1,
            Check2    = Vm.Check2
        }.Save();

        MessageBox.Show("설정이 저장되었습니다.", "설정저장", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        UserResult = Result.Cancel;
        DialogResult = false;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F9:
                // Marking the key handled stops further routing before the button handler runs.
                e.Handled = true;
                PrintBtn_Click(sender, new RoutedEventArgs());
                break;
            case Key.F11:
                e.Handled = true;
                SaveSettingsBtn_Click(sender, new RoutedEventArgs());
                break;
            case Key.F12:
                e.Handled = true;
                CloseBtn_Click(sender, new RoutedEventArgs());
                break;
        }
    }

    public enum Result { Print, Cancel }
}
