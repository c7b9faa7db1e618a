/*
 * Opens a read-only grid that shows the stock rows of one item code; OpenForScode builds the view
 * model from the service provider and defers loading until the window has loaded.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

public partial class StorageStockWindow : Window
{
    public StorageStockWindow() { InitializeComponent(); }

    /// <summary>
    /// 입고 항목에서 품번별 재고를 조회하는 창을 엽니다.
    /// </summary>
    public static StorageStockWindow OpenForScode(Window? owner, long scode, IServiceProvider sp)
    {
        var vm = ActivatorUtilities.CreateInstance<StorageStockViewModel>(sp);
        var win = new StorageStockWindow { DataContext = vm, Owner = owner };
        // The load starts on Loaded, so the caller must Show the returned window before any rows
        // arrive.
        win.Loaded += async (_, _) => await vm.LoadAsync(scode);
        return win;
    }

    // ESC / F12 로 닫기
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Both keys close the window before the base handler or any child control sees them.
        if (e.Key == Key.Escape || e.Key == Key.F12) { Close(); e.Handled = true; return; }
        base.OnPreviewKeyDown(e);
    }

    private void BtnClose_Click(object s, RoutedEventArgs e) => Close();
}
