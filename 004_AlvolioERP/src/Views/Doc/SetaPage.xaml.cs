/*
 * Maps function keys to SetaViewModel commands and keeps two combo boxes in step with Mgu and Gu
 * in both directions. A customer chosen by search or picker is applied through ApplyGere. Every
 * handler re-checks DataContext and does nothing without the view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.Views.Doc;

public partial class SetaPage
{
    public SetaPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // PreviewKeyDown sees keys before the focused control does. F1 and F9 run without checking
        // CanExecute, while F4 and F8 run only when it allows them. F2 fires only when no modifier
        // key is held.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.F1: // 신규
                    if (DataContext is SetaViewModel vmNew)
                    {
                        vmNew.NewCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;
                case Key.F2 when Keyboard.Modifiers == ModifierKeys.None: // 거래처 검색
                    OpenCustomerPicker();
                    e.Handled = true; break;
                case Key.F4: // 삭제
                    if (DataContext is SetaViewModel vmDel && vmDel.DeleteCommand.CanExecute(null))
                    {
                        vmDel.DeleteCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;
                case Key.F8: // 저장(UpDateData)
                    if (DataContext is SetaViewModel vmSave && vmSave.SaveCommand.CanExecute(null))
                    {
                        vmSave.SaveCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;
                case Key.F9: // 인쇄
                    if (DataContext is SetaViewModel vmPrint)
                    {
                        vmPrint.PrintPreviewCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;
                case Key.F12: // 닫기(폼만 닫기 원칙)
                    CloseTabInternal();
                    e.Handled = true; break;
            }
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SetaViewModel vm) return;
        // Companies load before the first sync, and later changes to Mgu or Gu resync the combos.
        await vm.LoadCompaniesAsync();
        SyncCombos(vm);
        if (_subscribedVm != null) _subscribedVm.PropertyChanged -= OnVmPropertyChanged;
        _subscribedVm = vm;
        vm.PropertyChanged += OnVmPropertyChanged;
    }

    private SetaViewModel? _subscribedVm;

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs pe)
    {
        if (sender is SetaViewModel vm && pe.PropertyName is (nameof(SetaViewModel.Mgu) or nameof(SetaViewModel.Gu)))
            SyncCombos(vm);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribedVm is null) return;
        _subscribedVm.PropertyChanged -= OnVmPropertyChanged;
        _subscribedVm = null;
    }

    private void SyncCombos(SetaViewModel vm)
    {
        // The flag stops the SelectionChanged handlers from writing values back while the combos
        // are being set. The finally block clears the flag even if setting an index throws.
        _suppressComboSync = true;
        try
        {
            // Mgu 21 selects index 1, and any other value selects index 0. Picking index 0 writes
            // back 11.
            MguCombo.SelectedIndex = vm.Mgu == 21 ? 1 : 0;
            GuCombo.SelectedIndex = vm.Gu == 1 ? 1 : 0;
        }
        finally
        {
            _suppressComboSync = false;
        }
    }

    private bool _suppressComboSync;

    private void MguCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressComboSync) return;
        if (DataContext is not SetaViewModel vm) return;
        vm.Mgu = MguCombo.SelectedIndex == 1 ? 21 : 11;
    }

    private void GuCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressComboSync) return;
        if (DataContext is not SetaViewModel vm) return;
        vm.Gu = GuCombo.SelectedIndex == 1 ? 1 : 0;
    }

    private async void CnameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not SetaViewModel vm) return;
        // Enter is consumed before the search is awaited. Exactly one match is applied directly,
        // and none or several open the picker with the same query.
        e.Handled = true;
        var query = (vm.Cname ?? "").Trim();
        var rows = await vm.SearchCustomersAsync(query);
        if (rows.Count == 1)
        {
            vm.ApplyGere(rows[0].Code, rows[0].Name, rows[0].Tel, rows[0].Sg, 0);
        }
        else
        {
            OpenCustomerPicker(query);
        }
    }

    private void CustomerPick_Click(object sender, RoutedEventArgs e) => OpenCustomerPicker();

    private void OpenCustomerPicker(string? initialQuery = null)
    {
        if (DataContext is not SetaViewModel vm) return;
        // Without a query, the picker starts from Cname. A row is applied only when the dialog
        // returns true with a selection.
        var picker = new GerePickerWindow(initialQuery ?? vm.Cname) { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() == true && picker.Selected is { } row)
            vm.ApplyGere(row.Code, row.Name, row.Tel, row.Sg, 0);
    }

    private void CloseTab_Click(object sender, RoutedEventArgs e) => CloseTabInternal();

    /// <summary>닫기(폼만 닫기 원칙) — 메인 창이면 창을 닫지 않고 현재 탭 닫기 요청, 아니면 창을 닫는다.</summary>
    private void CloseTabInternal()
    {
        // Inside the main window, only the selected tab closes. Elsewhere the whole window closes,
        // and with no window nothing happens.
        var win = Window.GetWindow(this);
        if (win?.DataContext is MainViewModel vm)
        {
            if (vm.SelectedTab is { } tab)
                vm.CloseTabCommand.Execute(tab);
        }
        else
            win?.Close();
    }
}
