/*
 * Hosts the product-order grid in a dockable report host and runs its print flow. Printing checks
 * that rows exist and asks for options in a dialog. It then fetches the data again, loads name,
 * tel and fax from gere for each icode, and renders a fixed document that opens in a print
 * preview. Double-clicking a row opens the "V_MTIG" tab filled in with that row's day and number.
 * Closing shuts any floating host before closing the selected tab.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Common;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.Views.Doc;

public partial class ProductOrderPage : UserControl
{
    private bool _initialized;

    public ProductOrderPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;
    }

    private void BtnOrient_Click(object sender, RoutedEventArgs e) => DockHost.ToggleOrient();
    private void BtnFloat_Click(object sender, RoutedEventArgs e) => DockHost.ToggleFloat();

    private async void PrintBtn_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ProductOrderViewModel vm) return;
        // The rows on screen only gate printing; the printed data comes from the fresh fetch
        // below.
        if (vm.Rows.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new ProductOrderPrintOptionDialog { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;

        // The dialog's sort choice is stored on the view model before the fetch and also passed
        // into the render settings.
        vm.SortIndex = dlg.Vm.SortIndex;

        vm.StatusText = "인쇄 데이터 조회 중...";
        System.Data.DataTable? dt = await vm.FetchDataAsync();
        if (dt == null || dt.Rows.Count == 0)
        {
            vm.StatusText = "해당 자료 없음";
            MessageBox.Show("해당 자료 없음", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var settings = new ProductOrderPrintSettings
        {
            SortIndex = dlg.Vm.SortIndex,
            Check1 = dlg.Vm.Check1,
            Check2 = dlg.Vm.Check2,
        };
        var gere = await LoadGereCacheAsync(dt);
        vm.StatusText = $"인쇄 중... ({dt.Rows.Count}건)";
        var doc = ProductOrderPrintRenderer.Render(dt, settings, vm.DateFrom.ToString("yyyy-MM-dd"), vm.DateTo.ToString("yyyy-MM-dd"), gere);
        vm.StatusText = $"완료 ({dt.Rows.Count}건)";

        // An empty preferred printer makes TryGetPreferredQueue return null, so printing from this
        // preview always goes through the print dialog.
        new PrintPreviewWindow(doc, "상품 주문내역", preferredPrinter: "")
        {
            Owner = Window.GetWindow(this),
        }.ShowDialog();
    }

    private static async Task<Dictionary<int, (string name, string tel, string fax)>> LoadGereCacheAsync(System.Data.DataTable dt)
    {
        var cache = new Dictionary<int, (string name, string tel, string fax)>();
        // A HashSet keeps each icode once, so rows with codes 7, 7 and 12 produce one query with
        // IN (7,12); with no codes no query is run.
        var ids = new HashSet<int>();
        foreach (System.Data.DataRow r in dt.Rows) ids.Add(Calriren.CalrirenInt(r["icode"]));
        if (ids.Count == 0) return cache;
        System.Data.DataTable? gt = await CalrirenDB.DtAsync(
            $"SELECT code, name, tel, fax FROM gere WHERE code IN ({string.Join(",", ids)})");
        // Codes not found in gere stay out of the dictionary, and a null result leaves it empty.
        if (gt != null)
            foreach (System.Data.DataRow r in gt.Rows)
                cache[Calriren.CalrirenInt(r["code"])] = (Calriren.CalrirenNull(r["name"]), Calriren.CalrirenNull(r["tel"]), Calriren.CalrirenNull(r["fax"]));
        return cache;
    }

    // 그리드에서 더블클릭 시 상세 매출/입금 화면으로 이동 (mday/no1 파라미터 전달)
    private void DetailGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid dg || dg.SelectedItem is not ProductOrderDetailRow row) return;
        // Rows without a day, or with a number of zero or less, have nothing to open.
        if (string.IsNullOrEmpty(row.Mday) || row.No1 <= 0) return;

        var main = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (main == null) return;

        main.OpenTab("V_MTIG", "매출/입금");
        // The search page is filled only if the tab selected after OpenTab is an MtigSearchPage
        // that has its view model.
        if (main.SelectedTab?.Content is MtigSearchPage mtigPage && mtigPage.DataContext is MtigSearchViewModel mtigVm)
        {
            // Start and end get the same parsed day, a one-day range; an Mday that cannot be
            // parsed leaves the dates unchanged.
            if (DateTime.TryParse(row.Mday, out var dt))
            {
                mtigVm.StartDate = dt;
                mtigVm.EndDate = dt;
            }
            var matchField = mtigVm.SearchFields.FirstOrDefault(f => f.Field == MtigSearchViewModel.SearchField.No1);
            if (matchField != null) mtigVm.SelectedField = matchField;
            mtigVm.SearchText = row.No1.ToString();
        }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Any floating host window is closed first, then the tab currently selected in the main
        // view model is closed.
        DockHost.CloseFloat();
        if (Window.GetWindow(this)?.DataContext is MainViewModel main && main.SelectedTab is TabItemModel tab)
            main.CloseTabCommand.Execute(tab);
    }
}
