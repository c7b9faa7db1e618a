/*
 * Lets the user change their own password. The three password boxes go to the view model's
 * ConfirmAsync, and they are cleared after a successful change or on cancel.
 */
using Alvolio.ERP.ViewModels.Setup;
using System.Windows;
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Setup;

public partial class PasswordChangePage : UserControl
{
    public PasswordChangePage()
    {
        InitializeComponent();
    }

    private async void BtnChange_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PasswordChangeViewModel vm) return;
        // On a false result the boxes keep their contents so the entries can be corrected.
        if (await vm.ConfirmAsync(PbCurrent.Password, PbNew.Password, PbConfirm.Password))
        {
            PbCurrent.Password = "";
            PbNew.Password = "";
            PbConfirm.Password = "";
            MessageBox.Show("암호가 변경되었습니다.", "완료", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        PbCurrent.Password = "";
        PbNew.Password = "";
        PbConfirm.Password = "";
        // Cancel also clears the view model's status message.
        if (DataContext is PasswordChangeViewModel vm)
            vm.StatusText = "";
    }
}
