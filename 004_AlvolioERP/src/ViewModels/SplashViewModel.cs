/*
 * State the splash window shows while the start-up checks run: version line, current step,
 * progress, and the error panel with its retry button.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alvolio.ERP.ViewModels;

public partial class SplashViewModel : ObservableObject
{
    [ObservableProperty] private string _versionText = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _errorText = "";
    [ObservableProperty] private int _percent;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _showRetry;
}
