/*
 * Opens a modal quotation editor window around a view model from the service container, in new,
 * edit or copy mode. The view model is filled only after the window has loaded and rendered. The
 * window closes when the view model raises CloseRequested, and the static opener returns true only
 * for that path.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 견적서 편집 창 (한 창에서 그리드 + 폼 통합 편집).
///
/// 사용 방식:
///   <code>
///   // 신규
///   await KenfEditWindow.ShowAsync(owner, KenfEditorMode.Add);
///   // 수정
///   await KenfEditWindow.ShowAsync(owner, KenfEditorMode.Edit, kcode);
///   // 복사
///   await KenfEditWindow.ShowAsync(owner, KenfEditorMode.Copy, kcode);
///   </code>
///
/// 컨테이너 창에서 <see cref="KenfViewModel"/>을 하나 만들고
/// <c>IsEmbeddedEditor = true</c>로 표시한 뒤 <see cref="KenfViewModel.NewAsync"/> /
/// <see cref="KenfViewModel.LoadRecordAsync"/> / 복사 경로 중 하나를 호출한다.
/// 이 ViewModel이 <see cref="KenfViewModel.CloseRequested"/>를 발생시키면
/// 창을 닫는다.
/// </summary>
public partial class KenfEditWindow : Window
{
    /// <summary>
    /// The mode and kcode are kept until OnLoaded, which picks the load call after the first
    /// render.
    /// </summary>
    private readonly KenfViewModel _vm;
    private readonly KenfEditorMode _mode;
    private readonly long        _kcode;

    private KenfEditWindow(KenfViewModel vm, KenfEditorMode mode, long kcode)
    {
        InitializeComponent();
        _vm     = vm;
        _mode   = mode;
        _kcode  = kcode;

        // ★ vm의 CloseRequested 구독자가 DialogResult를 true로 세팅하여
        //   ShowAsync 결과가 true가 되도록 한다.
        vm.IsEmbeddedEditor  = true;
        DataContext          = vm;

        // Detached again in OnClosed, so a later CloseRequested never reaches a closed window.
        vm.CloseRequested += OnCloseRequested;

        Title = mode switch
        {
            KenfEditorMode.Add  => "견적서 — 신규 입력",
            KenfEditorMode.Edit => $"견적서 — 수정 (kcode={kcode})",
            KenfEditorMode.Copy => $"견적서 — 복사 입력 (원본 kcode={kcode})",
            _ => "견적서",
        };

        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private void OnCloseRequested()
    {
        // DialogResult is set before Close so that ShowDialog returns true; WPF throws when it is
        // set on a window not shown as a dialog.
        try { DialogResult = true; } catch { /* 윈도우 이미 닫혀 있을 수 있음 */ }
        Close();
    }

    /// <summary>
    /// This is async void, so every failure after the yield must be caught here to keep it off the
    /// dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 렌더링 선행 후 ViewModel 초기화
        await Dispatcher.Yield(DispatcherPriority.Background);

        try
        {
            // Edit or Copy with kcode 0 (the ShowAsync default) matches no case and leaves the
            // view model unloaded.
            switch (_mode)
            {
                case KenfEditorMode.Add:
                    await _vm.NewAsync();
                    break;
                case KenfEditorMode.Edit when _kcode > 0:
                    await _vm.LoadRecordAsync(_kcode);
                    break;
                case KenfEditorMode.Copy when _kcode > 0:
                    await _vm.CopyFromKcodeAsync(_kcode);
                    break;
            }
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(this,
                "견적서 편집 창 초기화 실패:\n" + ex.Message,
                "견적서", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnClosed(object sender, System.EventArgs e)
    {
        _vm.CloseRequested -= OnCloseRequested;
    }

    /// <summary>편집 창을 모달로 연다.</summary>
    /// <returns>ViewModel의 닫기 요청으로 창이 닫혔으면 true.</returns>
    public static Task<bool> ShowAsync(Window owner, KenfEditorMode mode, long kcode = 0)
    {
        var vm  = App.GetService<KenfViewModel>();
        var win = new KenfEditWindow(vm, mode, kcode)
        {
            Owner = owner,
        };

        // This blocks until the window closes. A close not requested by the view model yields
        // false or null, which maps to false, so the returned task is already complete.
        bool? result = win.ShowDialog();
        return Task.FromResult(result ?? false);
    }
}
