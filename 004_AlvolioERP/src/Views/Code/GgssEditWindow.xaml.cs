/*
 * Modal edit dialog over a GgssEditViewModel. The static ShowDialog loads the view model with the
 * passed values, builds the window and returns true only when the view model's CloseRequested
 * closes it. Unmodified F8, F4, Escape and F12 are forwarded to the view model's commands. On
 * close the window unsubscribes and disposes the view model.
 */
using Alvolio.ERP.ViewModels.Code;
using System.Windows;
using System.Windows.Input;
using TextBox = System.Windows.Controls.TextBox;

namespace Alvolio.ERP.Views.Code;

/// <summary>용직규 수정 모달 — 창 열림 시 보수(GemBox) 입력 박스에 포커스.
/// F8 = Save, F4 = Delete, Esc/F12 = Close.</summary>
public partial class GgssEditWindow : Window
{
    /// <summary>
    /// Kept so that OnClosed can detach from and dispose the same instance.
    /// </summary>
    private readonly GgssEditViewModel _vm;

    /// <summary>
    /// Private, so callers must go through the static ShowDialog, which loads the view model first.
    /// </summary>
    private GgssEditWindow(GgssEditViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.CloseRequested += OnCloseRequested;
        Loaded += (_, _) => GemBox.Focus();
        Closed += OnClosed;
    }

    private void OnCloseRequested()
    {
        // Setting DialogResult throws when the window was not shown modally; the catch lets Close
        // still run.
        try { DialogResult = true; } catch { /* 모달 외 호출 fallback */ }
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _vm.CloseRequested -= OnCloseRequested;
        // After this disposal, the view model passed to ShowDialog cannot be reused once the
        // dialog returns.
        _vm.Dispose();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With any modifier held, these keys reach the focused control unchanged.
        if (e.KeyboardDevice.Modifiers != ModifierKeys.None) return;
        switch (e.Key)
        {
            case Key.F8:
                _vm.SaveCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F4:
                _vm.DeleteCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Escape:
            case Key.F12:
                _vm.CloseCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    /// <summary>외부 호출 진입점 — ViewModel 셋업 후 modal 창 오픈.</summary>
    public static bool ShowDialog(Window? owner, GgssEditViewModel vm,
        long code, int scode, string gereName, string? sname, string? kug, decimal gem, string? mday,
        bool isNew = false, int sg = 0)
    {
        // Loaded before the window is constructed, so the bindings see the values on first
        // display.
        vm.Load(code, scode, gereName, sname, kug, gem, mday, isNew, sg);
        var win = new GgssEditWindow(vm) { Owner = owner };
        // A closed dialog without a DialogResult yields null or false, and both map to false.
        return win.ShowDialog() == true;
    }
}
