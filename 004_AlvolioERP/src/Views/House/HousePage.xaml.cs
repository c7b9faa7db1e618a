/*
 * Connects the house materials grid to HouseViewModel. Each time a view model is assigned as
 * DataContext, its house types load. A material row reaches the product lookup in two ways, a
 * double-click or Enter in the product-name cell, and both call PickSangAsync with that row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.Models.House;
using Alvolio.ERP.ViewModels.House;

namespace Alvolio.ERP.Views.House;

/// <summary>1-B house 마스터/상세 (RentMaster 포팅).</summary>
public partial class HousePage : UserControl
{
    public HousePage()
    {
        InitializeComponent();
        // Because loading is tied to DataContextChanged, it runs again every time a new
        // HouseViewModel is assigned, not once per page.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is HouseViewModel vm)
        {
            // The task is discarded, so this handler does not observe errors from the load.
            _ = vm.LoadHouseTypesAsync();
        }
    }

    /// <summary>행 더블 클릭 → 상품명(sang) 팝업 (VB6 DataGrid1_DblClick).</summary>
    private void MaterialGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not HouseViewModel vm) { return; }
        // The row comes from the clicked element's DataContext, so clicks on headers or empty
        // space find no HouseMaterial and do nothing.
        if (e.OriginalSource is FrameworkElement fe && fe.DataContext is HouseMaterial material)
        {
            _ = vm.PickSangAsync(material);
        }
    }

    /// <summary>상품명 셀 Enter → 입력값으로 제품조회.</summary>
    private async void MaterialGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) { return; }
        if (DataContext is not HouseViewModel vm) { return; }
        if (sender is not DataGrid grid) { return; }

        // 상품명 셀에서만
        if (grid.CurrentColumn?.Header is not string header || header != "상품명") { return; }
        if (grid.CurrentItem is not HouseMaterial material) { return; }

        // 현재 셀 편집 TextBox에서 직접 입력값을 읽는다.
        // - 아직 편집 미시작이면 OriginalSource가 DataGrid 자체 → TextBox 아님 → 처리하지 않음
        // - Delete 등으로 비운 경우 "" → sang 초기화
        if (e.OriginalSource is not TextBox editingTb) { return; }

        // Marking Enter handled keeps the grid from moving to the next row. The text is read
        // before CommitEdit so the typed value itself goes to the lookup, and an empty string
        // clears sang.
        e.Handled = true;
        string input = editingTb.Text;
        grid.CommitEdit(DataGridEditingUnit.Cell, true);

        await vm.PickSangAsync(material, input);
    }
}
