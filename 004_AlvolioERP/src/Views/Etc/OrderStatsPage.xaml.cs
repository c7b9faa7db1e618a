/*
 * Backs the per-staff order and delivery totals screen: toolbar handlers take the
 * OrderStatsViewModel's current rows and filters and hand them to the chart window, the print
 * renderer or MainViewModel. The statistics grid stores itself in _statsGrid when it loads, so the
 * chart handler can read its multi-row selection. A double-click on the detail grid opens an order
 * by its Xkey. The owner radio buttons write the chosen kind back to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Alvolio.ERP.Models.Charts;
using Alvolio.ERP.Services.Print;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Etc;
using Alvolio.ERP.Views.Charts;
using Alvolio.ERP.Views.Common;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Etc;

/// <summary>
/// 주문배송집계 페이지 (1-D 안정화 + 집계차트 가로/세로 + 우측 도킹 + 툴바 차트/인쇄/종료).
/// - 요약 행 1건 + 선택 담당자 행 → TrendWindow Column 차트 (% 기준)
/// - 인쇄 = 미리보기(OrderStatsPrintRenderer → FixedDocument→PrintPreviewWindow).
/// </summary>
public partial class OrderStatsPage : UserControl
{
    /// <summary>
    /// Set by StatsGrid_Loaded. While it is still null, Chart_Click sees an empty selection and
    /// asks the user to pick rows.
    /// </summary>
    private DataGrid? _statsGrid;

    private void StatsGrid_Loaded(object sender, RoutedEventArgs e)
    {
        _statsGrid = (DataGrid)sender;
    }

    public OrderStatsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private bool _initialized;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;
    }

    // === 등록/수정/포장 라디오 변경 ===
    private void OwnerKind_Checked(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OrderStatsViewModel vm) return;
        // Named buttons may still be null when Checked fires during InitializeComponent. Any state
        // where neither RbRegistered nor RbUpdated is checked falls through to Packed.
        if (RbRegistered?.IsChecked == true) vm.OwnerKind = OrderOwnerKind.Registered;
        else if (RbUpdated?.IsChecked == true) vm.OwnerKind = OrderOwnerKind.Updated;
        else vm.OwnerKind = OrderOwnerKind.Packed;
    }

    // === 차트 (요약 1건 + 선택 행) ===
    private void Chart_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OrderStatsViewModel vm) return;
        // The summary row is the denominator for every percentage, so without it there is nothing
        // to chart.
        var summary = vm.Rows.FirstOrDefault(r => r.IsSummary);
        if (summary == null)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "안내", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var selected = _statsGrid?.SelectedItems?.OfType<OrderStatsRow>() ?? System.Linq.Enumerable.Empty<OrderStatsRow>();
        // The summary row is dropped even when selected, so only staff rows become series.
        var sel = selected.Where(r => !r.IsSummary).ToList();
        if (sel.Count == 0)
        {
            MessageBox.Show("차트로 표시할 담당자 행을 선택하세요.", "안내", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The order of cats must match sumVals and rv below, index by index.
        string[] cats = new[] { "건수", "상품금액", "배송금액", "추가금액", "상품수", "수량" };
        decimal[] sumVals =
        {
            summary.Cn,
            summary.Tsg,
            summary.Tbg1,
            summary.Tbg2,
            summary.Scn,
            summary.Tsu,
        };
        // X = 카테고리, Y = 담당자별 % (요약값 대비)

        var series = new List<TrendSeries>();
        foreach (var r in sel)
        {
            decimal[] rv =
            {
                r.Cn,
                r.Tsg,
                r.Tbg1,
                r.Tbg2,
                r.Scn,
                r.Tsu,
            };
            var ys = new decimal[6];
            // Each value is the person's share of the summary total, rounded to two places. For
            // example, Cn 25 against a summary of 80 gives 31.25. A zero summary value yields 0
            // instead of dividing by zero.
            for (int i = 0; i < 6; i++) ys[i] = sumVals[i] != 0 ? Math.Round(rv[i] * 100m / sumVals[i], 2) : 0;
            series.Add(new TrendSeries
            {
                // 담당자는 항목(category/X축)이 아니라 '계열(series)'이어야
                // 막대가 담당자 수만큼 형성된다.
                Name = r.Name,
                Values = ys,
                AxisKind = TrendAxisKind.Primary,
                ChartType = TrendChartType.Column,  // 막대 그래프로 표시
            });
        }

        var ds = new TrendDataSource
        {
            Title = $"주문배송집계 비율 ({sel.Count}명 × 6개 카테고리, 100% 기준)",
            XAxisTitle = "구분",
            YAxisTitle = "비율 (%)",
            Y2AxisTitle = null,               // 모든 항목을 같은 단일 Y축에 표시 (이중 축 제거)
            Labels = cats,
            Series = series,
        };
        TrendWindow.ShowFor(Window.GetWindow(this), ds);
    }

    // === 차트 방향 가로/세로 토글 ===
    private void BtnOrient_Click(object sender, RoutedEventArgs e)
    {
        DockHost.ToggleOrient();
    }

    // === 우측 도킹 토글 ===
    private void BtnFloat_Click(object sender, RoutedEventArgs e)
    {
        DockHost.ToggleFloat();
    }

    // === 인쇄 (FixedDocument → 미리보기) ===
    private void PrintBtn_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OrderStatsViewModel vm) return;
        if (vm.Rows.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new OrderStatsPrintOptionDialog { Owner = Window.GetWindow(this) };
        // Cancelling the option dialog returns before anything is rendered.
        if (dlg.ShowDialog() != true) return;

        string ownerLabel = vm.OwnerKind switch
        {
            OrderOwnerKind.Registered => "등록자",
            OrderOwnerKind.Updated => "수정자",
            _ => "포장자",
        };
        // A filter label is passed only when its filter is enabled and a value is selected;
        // otherwise the renderer gets null.
        string? shopCode = vm.UseShopFilter && vm.SelectedShop != null ? vm.SelectedShop.Display : null;
        string? statusCode = vm.UseStatusFilter && vm.SelectedStatus != null ? vm.SelectedStatus.Display : null;

        // The document is rendered first, but it is shown only when the dialog's result is
        // Print.
        var doc = OrderStatsPrintRenderer.Render(vm.Rows, ownerLabel, vm.StartDate, vm.EndDate, dlg.Vm, shopCode, statusCode);
        if (dlg.UserResult == OrderStatsPrintOptionDialog.Result.Print)
        {
            var pvw = new PrintPreviewWindow(doc, "주문배송집계") { Owner = Window.GetWindow(this) };
            pvw.ShowDialog();
        }
    }

    // === Excel 내보내기 (Phase 2b) ===
    private void ExcelBtn_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Excel 내보내기는 다음 Phase에서 구현됩니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // === 상세 더블클릭 → orderManage 이동 (xkey 기준) ===
    private async void DetailGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is OrderStatsViewModel vm &&
            sender is DataGrid grid &&
            grid.SelectedItem is OrderDetailRow row)
        {
            // The order opened is the grid's selected row, not the element under the pointer, so a
            // double-click with no selected OrderDetailRow does nothing.
            await vm.OpenOrderManageAsync(row.Xkey);
        }
    }

    // === 종료: 도킹패널 닫기(있으면) + orderStats 탭 닫기 ===
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // 도킹패널을 먼저 닫은 뒤 탭 닫기
        DockHost.CloseFloat();

        // This closes MainViewModel's currently selected tab rather than a tab looked up for this
        // page. Nothing happens if the window's DataContext is not a MainViewModel or no tab is
        // selected.
        if (Window.GetWindow(this)?.DataContext is MainViewModel mainVm)
        {
            var tab = mainVm.SelectedTab;
            if (tab != null)
                mainVm.CloseTabCommand.Execute(tab);
        }
    }
}
