/*
 * Runs a sales-slip entry page whose function keys, combo boxes, customer box and grid context
 * menu all forward to the SetgViewModel found in DataContext, and do nothing when DataContext is
 * any other type. The two combo boxes hold numeric view-model values, mapped in both directions
 * through SyncCombos and the SelectionChanged handlers. A shared flag keeps those two directions
 * from feeding each other. Customer lookup has two routes: an Enter search that fills the slip
 * directly on a single hit, and GerePickerWindow, which is reached from Enter, F2, the "…" button
 * or the view model's NeedCustomerSearch event.
 */
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Dialogs;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 售貨單（選客戶走 GerePickerWindow）
/// </summary>
public partial class SetgPage : UserControl
{
    /// <summary>
    /// Set only while SyncCombos writes SelectedIndex, so the SelectionChanged handlers skip
    /// writing back. Without it, Mgu 5 would show index 0 and then be overwritten with 21.
    /// </summary>
    private bool _suppressComboSync;

    /// <summary>The view model whose events were last subscribed in OnLoaded.</summary>
    private SetgViewModel? _hookedVm;

    public SetgPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // PreviewKeyDown tunnels, so these keys are caught before the grid or text box can consume
        // them. Keys whose guard fails stay unhandled. F4 and F8 honour CanExecute, while F1 and
        // F9 execute unconditionally.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.F1 when DataContext is SetgViewModel vn:
                    vn.NewCommand.Execute(null); e.Handled = true; break;
                case Key.F2 when Keyboard.Modifiers == ModifierKeys.None:
                    OpenCustomerPicker(); e.Handled = true; break;
                case Key.F4 when DataContext is SetgViewModel vd
                                  && vd.DeleteCommand.CanExecute(null):
                    vd.DeleteCommand.Execute(null); e.Handled = true; break;
                // Shift+F6 divides the current row, and F6 with any other modifier multiplies it.
                // No current row means no action.
                case Key.F6 when DataContext is SetgViewModel vv
                                 && ItemsGrid.CurrentItem is SetgItem cur:
                    if (Keyboard.Modifiers == ModifierKeys.Shift) vv.ApplyVatDiv11(cur);
                    else vv.ApplyVatX10(cur);
                    e.Handled = true; break;
                case Key.F8 when DataContext is SetgViewModel vs
                                 && vs.SaveCommand.CanExecute(null):
                    vs.SaveCommand.Execute(null); e.Handled = true; break;
                case Key.F9 when DataContext is SetgViewModel vp:
                    vp.PrintPreviewCommand.Execute(null); e.Handled = true; break;
                case Key.F12:
                    CloseTabInternal(); e.Handled = true; break;
            }
        };
    }

    /// <summary>
    /// Combos are synced only after the company load completes. NeedCustomerSearch is queued with
    /// BeginInvoke, so the modal picker opens after the raising code has returned rather than
    /// inside it.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SetgViewModel vm) return;
        if (ReferenceEquals(_hookedVm, vm)) return;
        _hookedVm = vm;
        await vm.LoadCompaniesAsync();
        SyncCombos(vm);
        vm.PropertyChanged += (s, pe) =>
        {
            if (pe.PropertyName is nameof(vm.Mgu) or nameof(vm.Gu)) SyncCombos(vm);
            if (pe.PropertyName == nameof(vm.UseAlt))
                AltDetailExpander.IsExpanded = vm.UseAlt;
        };
        // 需要搜尋客戶 → 打开统一选客对话框
        vm.NeedCustomerSearch += () => Dispatcher.BeginInvoke(
            new Action(() => OpenCustomerPicker()));
    }

    private void SyncCombos(SetgViewModel vm)
    {
        _suppressComboSync = true;
        try
        {
            MguCombo.SelectedIndex = vm.Mgu == 11 ? 1 : 0;     // mgu=1 ; mgs=0
            // Gu values other than 1 or 3 display as index 0.
            GuCombo.SelectedIndex = vm.Gu switch { 1 => 1, 3 => 2, _ => 0 };  // cash / oth
        }
        finally { _suppressComboSync = false; }
    }

    // ---- 公司：mgu/mgs は combo ⇄ 数値 ----
    private void MguCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressComboSync || DataContext is not SetgViewModel vm) return;
        vm.Mgu = MguCombo.SelectedIndex == 0 ? 21 : 11;
    }

    private void GuCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressComboSync || DataContext is not SetgViewModel vm) return;
        // Inverse of SyncCombos: index 2 maps to Gu 3, and index 0 maps to Gu 0.
        vm.Gu = GuCombo.SelectedIndex switch { 1 => 1, 2 => 3, _ => 0 };
    }

    // ---- 客戶：Enter 查詢，單筆自动带入，否则弹选择对话框 ----
    private async void CnameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not SetgViewModel vm) return;
        e.Handled = true;
        // A null name becomes an empty query. Zero or several hits open the picker prefilled with
        // the trimmed text.
        var q = (vm.Cname ?? "").Trim();
        var hits = await vm.SearchCustomersAsync(q);
        if (hits.Count == 1)
        {
            var h = hits[0];
            vm.ApplyGere(h.Code, h.Name, h.Tel, h.Sg, 0m);
        }
        else
        {
            OpenCustomerPicker(q);   // 統一入口：F2 / Enter 同一流程
        }
    }

    private void CustomerPick_Click(object sender, RoutedEventArgs e) => OpenCustomerPicker();

    /// <summary>打开客户选择对话框（F2）；检索可预填。</summary>
    private void OpenCustomerPicker(string? initialQuery = null)
    {
        if (DataContext is not SetgViewModel vm) return;
        // When no query is passed, the picker starts from the current, untrimmed Cname.
        var win = new GerePickerWindow(initialQuery ?? vm.Cname)
        {
            Owner = Window.GetWindow(this)
        };
        // Cancelling, or closing without a selection, leaves the view model unchanged.
        if (win.ShowDialog() != true || win.Selected is not { } h) return;
        vm.ApplyGere(h.Code, h.Name, h.Tel, h.Sg, 0m);
    }

    // ---- 右鍵：稅込計算 ----
    private void VatX10_Click(object sender, RoutedEventArgs e)
    {
        // Acts on the grid's current item, which is not necessarily the row that was
        // right-clicked.
        if (DataContext is SetgViewModel vm && ItemsGrid.CurrentItem is SetgItem it)
            vm.ApplyVatX10(it);
    }

    private void VatDiv11_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SetgViewModel vm && ItemsGrid.CurrentItem is SetgItem it)
            vm.ApplyVatDiv11(it);
    }

    private void CloseTab_Click(object sender, RoutedEventArgs e) => CloseTabInternal();

    /// <summary>
    /// Inside a MainViewModel window this closes whichever tab is selected, and does nothing if
    /// none is selected. In any other window it closes the whole window, and outside a window it
    /// does nothing.
    /// </summary>
    private void CloseTabInternal()
    {
        var win = Window.GetWindow(this);
        if (win?.DataContext is MainViewModel main)
        {
            if (main.SelectedTab is { } tab)
                main.CloseTabCommand.Execute(tab);
        }
        else win?.Close();
    }
}
