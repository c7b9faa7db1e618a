/*
 * Sign-in window shown by the splash. LoginViewModel checks the user and fills the session; on
 * success this window starts the server link, shows the main window as the application's main
 * window, applies the menu permissions and closes itself. Cancel, or closing it without signing in,
 * ends the program.
 */
using System.Windows;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.Views.Shell;

namespace Alvolio.ERP.Views.Login;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel    _vm;
    private readonly AppState          _appState;
    private readonly UserService       _users;
    private readonly PermissionService _perm;
    private readonly ConnectionService _connection;
    private readonly MainWindow        _mainWindow;
    private bool _loggedIn;

    public LoginWindow(
        LoginViewModel vm,
        AppState appState,
        UserService users,
        PermissionService perm,
        ConnectionService connection,
        MainWindow mainWindow)
    {
        InitializeComponent();
        _vm         = vm;
        _appState   = appState;
        _users      = users;
        _perm       = perm;
        _connection = connection;
        _mainWindow = mainWindow;
        DataContext = vm;
        Loaded += async (_, _) =>
        {
            (string.IsNullOrEmpty(_vm.UserId) ? (UIElement)TxtUserId : PwdBox).Focus();
            await _vm.LoadAsync();
        };
    }

    private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (!_vm.ShowPassword) _vm.Password = PwdBox.Password;
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        BtnLogin.IsEnabled = false;
        try
        {
            if (!await _vm.LoginAsync(_appState, _users, _perm))
            {
                PwdBox.Clear();
                PwdBox.Focus();
                return;
            }

            _connection.Start();
            Application.Current.MainWindow = _mainWindow;
            _mainWindow.Show();
            _mainWindow.ApplyMenuVisibility();
            _loggedIn = true;
            Close();
        }
        finally
        {
            BtnLogin.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

    /// <summary>
    /// The main window already exists (hidden) from the container, so closing this window without
    /// signing in would leave the program running with no window: end it instead.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (!_loggedIn) Application.Current?.Shutdown();
    }
}
