/*
 * Runs the view model's LoadCommand on Loaded and saves each change at once. Ticking a permission
 * checkbox saves that mapping row, and committing a catalog grid row saves that item.
 * Double-clicking a role selects it for mapping and switches tabs. The close button closes the
 * main window's selected tab.
 */
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Setup;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Alvolio.ERP.Views.Setup;

public partial class PermissionPage : UserControl
{
    public PermissionPage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is Alvolio.ERP.ViewModels.Setup.PermissionViewModel vm)
                await vm.LoadCommand.ExecuteAsync(null);
        };
    }

    // ── 직무 DataGrid 더블클릭 → 권한 매핑 탭으로 이동 ────────────────────
    private void RoleGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is Alvolio.ERP.ViewModels.Setup.PermissionViewModel vm &&
            vm.SelectedRole is Alvolio.ERP.ViewModels.Setup.RoleRow role)
        {
            vm.SelectedRoleForMapping = role;
            // Index 2 counts from the first tab, so this depends on the tab order in the markup.
            MainTab.SelectedIndex = 2; // 권한 매핑 탭
        }
    }

    // ── 권한 메뉴 체크 즉시 저장 ─────────────────────────────────────────────
    private async void PermCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is not Alvolio.ERP.ViewModels.Setup.PermissionViewModel vm) return;
        if (sender is CheckBox cb && cb.DataContext is Alvolio.ERP.ViewModels.Setup.PermissionItemRow row)
            await vm.SavePermissionMappingAsync(row);
    }

    private async void CatalogGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        // Cancelled edits are not saved.
        if (e.EditAction != DataGridEditAction.Commit) return;
        if (DataContext is not Alvolio.ERP.ViewModels.Setup.PermissionViewModel vm) return;
        if (e.Row.Item is not Alvolio.ERP.ViewModels.Setup.PermissionItem item) return;

        // RowEditEnding fires before the grid commits the edited values into the item. Yielding at
        // Background priority lets that commit finish first, so the save sees the new values.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        await vm.SavePermissionItemAsync(item);
    }

    private void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);
        if (win?.DataContext is Alvolio.ERP.ViewModels.MainViewModel mainVm)
        {
            var tab = mainVm.SelectedTab;
            if (tab != null)
                mainVm.CloseTabCommand.Execute(tab);
        }
    }
}
