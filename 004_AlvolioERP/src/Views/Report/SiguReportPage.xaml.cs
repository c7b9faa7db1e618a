/*
 * Handles the category profit-and-loss screen: buttons and function keys act on the
 * SiguReportViewModel found in DataContext. The grid is captured on Loaded and later read for
 * double-click detail and for choosing chart rows. Printing passes every row of RowsView to
 * SiguPrintRenderer and opens a preview, while the chart uses the selected rows or, if none are
 * selected, all rows. Closing asks the hosting window's MainViewModel to close its selected tab.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Common;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Report;

/// <summary>
/// 상품구분손익 화면.
/// 그리드 표시 / 인쇄 (PrintDraw) / 차트 / 상세보기.
/// </summary>
public partial class SiguReportPage : UserControl
{

    public SiguReportPage()
    {
        InitializeComponent();

        // F9 인쇄 / F12 닫기 단축키: PreviewKeyDown에서 처리
        this.PreviewKeyDown += (_, e) =>
        {
            // Runs in the tunnelling preview phase, so F9, F12 and Enter are caught before the
            // focused grid or button sees them; marking Enter handled keeps it from reaching any
            // child control.
            switch (e.Key)
            {
                case Key.F9:
                    Print_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.F12:
                    CloseBtn_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Enter:
                    // Enter 키 차단
                    e.Handled = true;
                    break;
            }
        };
    }

    /// <summary>
    /// Remains null until the grid raises Loaded, which is why later uses go through ?.
    /// </summary>
    private DataGrid _mainGrid = null!;

    private void MainGrid_Loaded(object sender, RoutedEventArgs e)
    {
        _mainGrid = (DataGrid)sender;
    }

    private void MainGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Detail is requested only when a data row is selected; with no selection the double-click
        // does nothing.
        if (_mainGrid?.SelectedItem is not DataRowView) return;

        // ViewModel을 가져와서 상세정보창 띄우는 요청 신호(ShowDetail) 상승
        if (this.DataContext is Alvolio.ERP.ViewModels.Report.SiguReportViewModel vm)
        {
            vm.ShowDetail = true;
        }
    }

    private void BtnOrient_Click(object sender, RoutedEventArgs e) => DockHost.ToggleOrient();
    private void BtnFloat_Click(object sender, RoutedEventArgs e) => DockHost.ToggleFloat();

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is not SiguReportViewModel vm) return;

        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("해당되는 자료가 없습니다.", "인쇄",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The renderer gets the whole RowsView in its current order, not only the selected rows,
        // plus the view model's dates for the period line.
        var doc = SiguPrintRenderer.Render(vm.RowsView, vm.StartDate, vm.EndDate);
        new PrintPreviewWindow(doc, "구분손익")
        {
            Owner = Window.GetWindow(this)
        }.Show();
    }

    private void Chart_Click(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is not SiguReportViewModel vm) return;

        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "차트",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // 선택된 그리드 행 (없으면 전체)
        var checkedRows = (_mainGrid?.SelectedItems ?? new System.Collections.ArrayList())
                          .OfType<DataRowView>().ToList();

        // Any selected rows are charted on their own; with none selected, or before the grid has
        // loaded, every row of RowsView is used.
        var targetRows = checkedRows.Count > 0
            ? checkedRows
            : vm.RowsView.OfType<DataRowView>().ToList();

        var labels = targetRows.Select(r => r["gName"]?.ToString() ?? "").ToArray();

        var seriesList = new List<Alvolio.ERP.Models.Charts.TrendSeries>
        {
            new Alvolio.ERP.Models.Charts.TrendSeries
            {
                // A DBNull or unreadable Sgem makes Convert.ToDecimal throw, and the lambda turns
                // that into 0, so each label keeps a matching value.
                Name      = "손익금액",
                Values    = targetRows.Select(r => { try { return Convert.ToDecimal(r["Sgem"]); } catch { return 0m; } }).ToArray(),
                AxisKind  = Alvolio.ERP.Models.Charts.TrendAxisKind.Primary,
                ChartType = Alvolio.ERP.Models.Charts.TrendChartType.Column,  // 막대
            },
        };

        var data = new Alvolio.ERP.Models.Charts.TrendDataSource
        {
            Title        = "구분손익 차트",
            XAxisTitle   = "",
            YAxisTitle   = "금액",
            Labels       = labels,
            Series       = seriesList,
        };

        Alvolio.ERP.Views.Charts.TrendWindow.ShowFor(Window.GetWindow(this), data);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes whichever tab MainViewModel has selected; if the page has no window, or the
        // window's DataContext is not a MainViewModel, nothing happens.
        if (Window.GetWindow(this)?.DataContext is MainViewModel main)
        {
            var tabItem = main.SelectedTab;
            if (tabItem != null) main.CloseTabCommand.Execute(tabItem);
        }
    }
}
