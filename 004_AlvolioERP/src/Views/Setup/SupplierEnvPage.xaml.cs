/*
 * Keeps two radio buttons and the view model's UseCompanyOverride flag in step by hand. Clicks
 * write the flag, and loading or replacing the view model writes the radios back.
 */
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Setup;
using System.Windows;
using System.Windows.Controls;

namespace Alvolio.ERP.Views.Setup;

/// <summary>
/// 운영 환경 편집 페이지 — ViewModel 로드 후 라디오 동기화
/// </summary>
public partial class SupplierEnvPage : UserControl
{
    public SupplierEnvPage()
    {
        InitializeComponent();

        // Runs on each Loaded event. Syncing waits for LoadAsync so the radios show the loaded
        // flag rather than its earlier value.
        Loaded += async (_, _) =>
        {
            if (DataContext is SupplierEnvViewModel vm)
            {
                await vm.LoadAsync();
                SyncRadios(vm);
            }
        };
        // A replacement view model is synced at once; this handler does not call LoadAsync.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is SupplierEnvViewModel vm)
                SyncRadios(vm);
        };
    }

    private void SyncRadios(SupplierEnvViewModel vm)
    {
        // The radios are always set as opposites, so exactly one ends up checked.
        RadioCommon.IsChecked = !vm.UseCompanyOverride;
        RadioCompany.IsChecked = vm.UseCompanyOverride;
    }

    private void RadioCommon_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SupplierEnvViewModel vm) vm.UseCompanyOverride = false;
    }

    private void RadioCompany_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SupplierEnvViewModel vm) vm.UseCompanyOverride = true;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        var vm = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (vm?.SelectedTab is { } tab)
            vm.CloseTabCommand.Execute(tab);
    }
}
