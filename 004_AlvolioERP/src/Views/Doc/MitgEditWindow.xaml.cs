/*
 * Shows the purchase/payment editor as a modal dialog around a view model taken from the service
 * container, either starting a new record or loading an existing one by day and number. ShowAsync
 * builds the window, blocks in ShowDialog and wraps the outcome in an already completed task. The
 * view model's CloseRequested event ends the dialog with a true result, and loading is deferred
 * until the window has appeared.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

// 매입/지급 편집 창
public partial class MitgEditWindow : Window
{
    private readonly MitgViewModel _vm;
    private readonly MitgEditorMode _mode;
    private readonly string _mday;
    private readonly long _no1;

    private MitgEditWindow(MitgViewModel vm, MitgEditorMode mode, string mday, long no1)
    {
        InitializeComponent();
        _vm = vm;
        _mode = mode;
        _mday = mday;
        _no1 = no1;
        // Marks the view model as hosted in this dialog; the page's Loaded handler checks this
        // flag and then only loads warehouses, because this window loads the record itself.
        vm.IsEmbeddedEditor = true;

        DataContext = vm;
        vm.CloseRequested += OnCloseRequested;

        Title = mode switch
        {
            MitgEditorMode.Add  => "매입/지급 — 신규 입력",
            MitgEditorMode.Edit => $"매입/지급 — 수정 ({mday}/{no1})",
            _                   => "매입/지급",
        };

        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private void OnCloseRequested()
    {
        try { DialogResult = true; } catch { /* 모달이 아니면 DialogResult 설정 불가 */ }
        Close();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Yielding at Background priority lets the window render before the load starts.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        try
        {
            switch (_mode)
            {
                case MitgEditorMode.Add:
                    await _vm.NewAsync();
                    break;
                case MitgEditorMode.Edit:
                    // An edit request with an empty day or a number of zero or less loads nothing
                    // and leaves the editor as it was.
                    if (!string.IsNullOrEmpty(_mday) && _no1 > 0)
                    {
                        await _vm.LoadRecordAsync(_mday, _no1);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "매입/지급 편집 창 초기화 실패:\n" + ex.Message, "매입/지급", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnClosed(object sender, EventArgs e)
    {
        _vm.CloseRequested -= OnCloseRequested;
    }

    public static Task<bool> ShowAsync(Window owner, MitgEditorMode mode, string mday = "", long no1 = 0)
    {
        var vm = App.GetService<MitgViewModel>();
        var win = new MitgEditWindow(vm, mode, mday, no1) { Owner = owner };
        var ok = win.ShowDialog() == true;
        return Task.FromResult(ok);
    }
}
