/*
 * Code-behind for a packing statistics page whose handlers read and update the PackStatsViewModel
 * found in DataContext; each handler returns quietly when DataContext is some other type. The
 * upper grid is captured on load so the chart handler can read its multi-row selection. The radio
 * buttons set which staff role the view model groups by, and the print handler gathers options
 * from a dialog and passes the view model's rows to a renderer. A double-click in the detail grid
 * asks the view model to open that order.
 */
using Alvolio.ERP.Models.Charts;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.ERP.ViewModels.Etc;
using Alvolio.ERP.Views.Dialogs;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinMessageBox = System.Windows.MessageBox;

namespace Alvolio.ERP.Views.Etc;

public partial class PackStatsPage : UserControl
{
    /// <summary>
    /// Set only when the upper grid loads; until then Chart_Click finds no selection and asks the
    /// user to pick rows.
    /// </summary>
    private DataGrid? _statsGrid;

    private void StatsGrid_Loaded(object sender, RoutedEventArgs e)
    {
        _statsGrid = (DataGrid)sender;
    }

    private bool _initialized;

    public PackStatsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;
    }

    // 담당자 3 RadioButton Checked → PackOwnerKind 매핑.
    private void OwnerKind_Checked(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PackStatsViewModel vm) return;
        // The ?. checks cover a Checked event raised while InitializeComponent is still assigning
        // the named buttons. Completed is the fallback whenever neither of the first two buttons
        // is checked.
        if (RbWarehouse?.IsChecked == true) vm.PackOwnerKind = PackOwnerKind.Warehouse;
        else if (RbStacked?.IsChecked == true) vm.PackOwnerKind = PackOwnerKind.Stacked;
        else vm.PackOwnerKind = PackOwnerKind.Completed;
    }

    // 차트 — 선택된 담당자(합계 제외) 포장수량 비교.
    private void Chart_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PackStatsViewModel vm) return;
        // Null or empty rows mean no query has run yet, so nothing is charted.
        if (vm.Rows == null || vm.Rows.Count == 0)
        {
            WinMessageBox.Show("먼저 조회를 실행하세요.", "안내",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // 사용자가 선택한 행만 사용 (합계 행 제외).
        var selectedRows = _statsGrid?.SelectedItems.OfType<PackStatsRow>() ?? Enumerable.Empty<PackStatsRow>();
        // The summary row is dropped even when selected, so only staff rows become series.
        var validRows = selectedRows.Where(r => !r.IsSummary).ToList();
        if (validRows.Count == 0)
        {
            WinMessageBox.Show("차트로 표시할 담당자 행을 선택하세요.",
                "안내", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // 다중 시리즈 차트 — 선택된 담당자별 1 시리즈 (카테고리: 주문/상품/포장/수량).
        var labels = new[] { "주문건수", "상품건수", "포장건수", "포장수량" };
        var series = new System.Collections.Generic.List<TrendSeries>();
        // Each selected staff member becomes one column series whose four values follow the order
        // of labels; selecting 3 rows gives 3 series of 4 columns.
        foreach (var r in validRows)
        {
            series.Add(new TrendSeries
            {
                Name = r.Name,
                Values = new[] { r.Cn, r.Scn, r.Pcn, r.Psu },
                AxisKind = TrendAxisKind.Primary,
                ChartType = TrendChartType.Column,
            });
        }
        var source = new TrendDataSource
        {
            Title = $"포장상품집계 ({validRows.Count}명 × 4개 카테고리)",
            XAxisTitle = "구분",
            YAxisTitle = "값",
            Y2AxisTitle = null,
            Labels = labels,
            Series = series,
        };
        Charts.TrendWindow.ShowFor(Window.GetWindow(this), source);
    }

    private void BtnOrient_Click(object sender, RoutedEventArgs e)
        => DockHost.ToggleOrient();

    private void BtnFloat_Click(object sender, RoutedEventArgs e)
        => DockHost.ToggleFloat();

    private void PrintBtn_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PackStatsViewModel vm) return;
        if (vm.Rows.Count == 0)
        {
            WinMessageBox.Show("먼저 조회를 실행하세요.", "인쇄",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var optDlg = new PackStatsPrintOptionDialog { Owner = Window.GetWindow(this) };
        if (optDlg.ShowDialog() != true) return;

        string ownerLabel = vm.PackOwnerKind switch
        {
            PackOwnerKind.Warehouse => "창고자",
            PackOwnerKind.Stacked   => "적재자",
            _                        => "완료자",
        };
        // A filter label is passed only when its filter is switched on and an item is chosen;
        // otherwise null goes to the renderer.
        string? shopLabel = vm.UseSagFilter && vm.SelectedSag != null ? vm.SelectedSag.Display : null;
        string? statusLabel = vm.UseStatusFilter && vm.SelectedStatus != null ? vm.SelectedStatus.Display : null;
        var doc = PackStatsPrintRenderer.Render(vm.Rows, ownerLabel,
            vm.StartDate, vm.EndDate, optDlg.Vm, shopLabel, statusLabel);

        // The document is rendered before the dialog's choice is checked, and only the Print
        // result opens a window here.
        if (optDlg.UserResult == PackStatsPrintOptionDialog.Result.Print)
        {
            var preview = new Views.Doc.PrintPreviewWindow(doc, "포장상품집계")
                { Owner = Window.GetWindow(this) };
            preview.ShowDialog();
        }
    }

    private void ExcelBtn_Click(object sender, RoutedEventArgs e)
    {
        WinMessageBox.Show("Excel 내보내기는 다음 Phase에서 구현됩니다.", "알림",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void DetailGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not PackStatsViewModel vm) return;
        // Acts on the grid's SelectedItem rather than the row under the pointer, and does nothing
        // unless that item is a PackDetailRow.
        if ((sender as DataGrid)?.SelectedItem is PackDetailRow row)
            await vm.OpenOrderManageAsync(row.Xkey);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // The floating window is closed first, then whichever tab the main view model reports as
        // selected is closed through its command.
        DockHost.CloseFloat();
        if (Window.GetWindow(this)?.DataContext is MainViewModel main
            && main.SelectedTab is { } tab) main.CloseTabCommand.Execute(tab);
    }
}
