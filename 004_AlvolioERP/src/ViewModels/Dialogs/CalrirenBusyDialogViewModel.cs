/*
 * Backs a busy dialog. The running work updates the message, sub-message and progress properties,
 * and CancelCommand cancels Cts. Cancellation only takes effect where that work watches Cts.Token.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alvolio.ERP.ViewModels.Dialogs;

/// <summary>
/// 바쁨 다이얼로그 ViewModel
/// </summary>
public partial class CalrirenBusyDialogViewModel : ObservableObject
{
    /// <summary>
    /// Every caller shares this single source, so one cancel reaches everything that holds its
    /// token.
    /// </summary>
    public CancellationTokenSource Cts { get; } = new();

    /// <summary>메인 메시지</summary>
    [ObservableProperty]
    private string _message = "처리 중...";

    /// <summary>서브 메시지</summary>
    [ObservableProperty]
    private string _subMessage = "";

    /// <summary>진행률 (0~100). IsIndeterminate=false 일 때 사용</summary>
    [ObservableProperty]
    private int _progressValue;

    /// <summary>불명확 모드(무한 rotation)</summary>
    [ObservableProperty]
    private bool _isIndeterminate;

    /// <summary>
    /// The toolkit generates CancelCommand from this method. Calling Cancel again after the first
    /// time has no further effect.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        Cts.Cancel();
    }
}
