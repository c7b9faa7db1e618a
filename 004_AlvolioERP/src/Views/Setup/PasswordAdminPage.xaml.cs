/*
 * Manages staff records in code-behind. When the view model's selected user changes, the name,
 * login id and password boxes are refilled. The buttons read these boxes and pass their values to
 * the view model to update the user's info or reset the password.
 */
using Alvolio.ERP.ViewModels.Setup;
using System.Windows;
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Setup;

public partial class PasswordAdminPage : UserControl
{
    public PasswordAdminPage()
    {
        InitializeComponent();
        // The subscription waits for DataContext to be assigned, because no view model exists yet
        // in the constructor.
        DataContextChanged += (_, _) => BindSelectionChange();
    }

    private void BindSelectionChange()
    {
        if (DataContext is PasswordAdminViewModel vm)
        {
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(vm.SelectedUser))
                    FillUserFields(vm.SelectedUser);
            };
        }
    }

    private void FillUserFields(Services.RbacUserInfo? user)
    {
        TxName.Text = user?.Name ?? "";
        TxLoginId.Text = user?.LoginId ?? "";
        // Both password boxes are cleared on every selection change, so typed text never carries
        // over to another user.
        PbNew.Password = "";
        PbConfirm.Password = "";
    }

    private async void BtnUpdateInfo_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PasswordAdminViewModel vm) return;
        if (vm.SelectedUser is null)
        {
            vm.StatusText = "직원을 선택하세요.";
            return;
        }
        // Name and login id are trimmed of surrounding whitespace before being passed on.
        await vm.UpdateUserInfoAsync(vm.SelectedUser, TxName.Text.Trim(), TxLoginId.Text.Trim());
    }

    private async void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PasswordAdminViewModel vm) return;
        if (vm.SelectedUser == null)
        {
            MessageBox.Show("직원을 선택하세요.", "안내", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The user is captured before the await, so the message names the user that was actually
        // reset even if the selection changes meanwhile.
        var target = vm.SelectedUser;
        if (await vm.ResetUserPwdAsync(target, PbNew.Password, PbConfirm.Password))
        {
            PbNew.Password = "";
            PbConfirm.Password = "";
            MessageBox.Show($"[{target.Name}] 암호가 재설정되었습니다.", "완료",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
