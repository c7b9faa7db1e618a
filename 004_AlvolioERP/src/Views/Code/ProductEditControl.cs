/*
 * Product editor panel that opens two tool windows for the current product: storage location and
 * stock-level analysis. It works with any DataContext implementing IProductLocationSource. Each
 * window is tracked in a field, so a second click activates the open one instead of creating
 * another. A Closed handler resets the field.
 */
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.Views.Doc;
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace Alvolio.ERP.Views.Code;

public partial class ProductEditControl : UserControl
{
    /// <summary>
    /// Null while no location window is open.
    /// </summary>
    private LocationWindow? _locationWindow;
    private SangJJAnalysisWindow? _jjWindow;

    public ProductEditControl()
    {
        InitializeComponent();
    }

    private void BtnLocation_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not IProductLocationSource vm) return;
        var scode = vm.CurrentScode;
        // A code of zero or below means no product is selected, so the user is told and nothing
        // opens.
        if (scode <= 0)
        {
            MessageBox.Show("먼저 상품을 선택하세요.", "보관위치",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A closed window reports IsLoaded false, so a new one is created in its place.
        if (_locationWindow is { IsLoaded: true })
        {
            _locationWindow.Activate();
            return;
        }

        // The product code is narrowed to int for the window's factory.
        _locationWindow = LocationWindow.OpenForSang(Window.GetWindow(this), (int)scode,
            $"{vm.CurrentSname} 보관위치", App.Host.Services);
        _locationWindow.Closed += (_, _) => _locationWindow = null;
    }

    private void BtnJJ_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not IProductLocationSource vm) return;
        var scode = vm.CurrentScode;
        if (scode <= 0)
        {
            MessageBox.Show("먼저 상품을 선택하세요.", "적정재고 분석",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Same single-instance rule as the location window.
        if (_jjWindow is { IsLoaded: true })
        {
            _jjWindow.Activate();
            return;
        }

        _jjWindow = SangJJAnalysisWindow.OpenForScode(Window.GetWindow(this), (int)scode, vm.CurrentSname,
            App.Host.Services);
        // The Closed handler is attached before Show, so the field is cleared however the window
        // ends.
        _jjWindow.Closed += (_, _) => _jjWindow = null;
        _jjWindow.Show();
    }
}
