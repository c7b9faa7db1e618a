/*
 * Shows a stock ledger grid and drives its toolbar actions from the page's JegoReportViewModel,
 * which supplies RowsView, BaseDate, ShowDetail and ReportTitle. The grid sits inside
 * ReportDockHost without a name, so its Loaded event captures it for the chart and double-click
 * handlers. Chart, print and spreadsheet export all read the same DataRowView rows by column name.
 * Chart uses only the selected rows, while print and export use every row. F9 and F12 reuse the
 * print and close handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Charts;
using Alvolio.ERP.Views.Common;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Report;

/// <summary>
/// 상품재고대장 — 기준일 기준 상품 재고를 조회.
/// </summary>
public partial class JegoReportPage : UserControl
{
    /// <summary>
    /// Stays null until the grid's Loaded event fires, so the handlers reach it through ?. and
    /// treat a missing grid as having no selection.
    /// </summary>
    private DataGrid? _mainGrid;
    public JegoReportPage()
    {
        InitializeComponent();
        // PreviewKeyDown tunnels, so these shortcuts run before the focused child sees the key.
        // Marking Enter handled keeps child controls from acting on it.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.F9: Print_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.F12: CloseBtn_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.Enter: e.Handled = true; break;
            }
        };
    }

    private void MainGrid_Loaded(object sender, RoutedEventArgs e) => _mainGrid = (DataGrid)sender;

    private void MainGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a real data row opens the detail panel. Setting ShowDetail also ticks ChkDetail
        // through its binding.
        if (_mainGrid?.SelectedItem is not System.Data.DataRowView) return;
        if (DataContext is not JegoReportViewModel vm) return;
        vm.ShowDetail = true;
    }

    private void BtnOrient_Click(object sender, RoutedEventArgs e) => DockHost.ToggleOrient();
    private void BtnFloat_Click(object sender, RoutedEventArgs e) => DockHost.ToggleFloat();

    private void Chart_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JegoReportViewModel vm) return;
        // Rows of any other item type are dropped. If the grid has not loaded yet, the list is
        // empty and the notice below is shown.
        var selected = _mainGrid?.SelectedItems.Cast<object>().OfType<System.Data.DataRowView>().ToList()
                       ?? new List<System.Data.DataRowView>();
        if (selected.Count == 0)
        {
            System.Windows.MessageBox.Show("차트로 표시할 상품 행을 선택하세요.", "안내",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        string[] labels = selected.Select(drv => drv["sname"]?.ToString() ?? "?").ToArray();
        // Quantity and amount use separate axes because their scales differ. Value i of each
        // series belongs to label i.
        var series = new List<Alvolio.ERP.Models.Charts.TrendSeries>
        {
            new() { Name = "재고수량", Values = selected.Select(drv => Conv(drv, "hjg")).ToArray(), AxisKind = Alvolio.ERP.Models.Charts.TrendAxisKind.Primary },
            new() { Name = "재고금액", Values = selected.Select(drv => Conv(drv, "jgem")).ToArray(), AxisKind = Alvolio.ERP.Models.Charts.TrendAxisKind.Secondary },
        };
        var ds = new Alvolio.ERP.Models.Charts.TrendDataSource
        {
            Title = $"상품재고 차트 ({selected.Count}개 상품)",
            XAxisTitle = "",
            YAxisTitle = "재고수량",
            Y2AxisTitle = "재고금액(원)",
            Labels = labels,
            Series = series
        };
        TrendWindow.ShowFor(Window.GetWindow(this), ds);
    }

    /// <summary>
    /// Any failed read or conversion yields 0. For example, a DBNull cell makes Convert.ToDecimal
    /// throw, and the catch returns 0 for that point.
    /// </summary>
    private static decimal Conv(System.Data.DataRowView drv, string col)
    { try { return Convert.ToDecimal(drv[col]); } catch { return 0; } }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JegoReportViewModel vm) return;
        if (vm.RowsView is null || vm.RowsView.Count == 0)
        { System.Windows.MessageBox.Show("해당되는 자료가 없습니다.", "인쇄", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
        var doc = JegoPrintRenderer.Render(vm.RowsView, vm);
        new PrintPreviewWindow(doc, vm.ReportTitle) { Owner = Window.GetWindow(this) }.Show();
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JegoReportViewModel vm) return;
        if (vm.RowsView is null || vm.RowsView.Count == 0)
        { System.Windows.MessageBox.Show("먼저 조회 후 저장하세요.", "Excel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
        // The suggested file name carries BaseDate formatted as yyyyMMdd.
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx", FileName = $"상품재고대장_{vm.BaseDate:yyyyMMdd}.xlsx" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            using var wb = new ClosedXML.Excel.XLWorkbook();
            // ClosedXML throws on an invalid worksheet name, and the catch below reports that as a
            // save failure.
            var ws = wb.AddWorksheet(vm.ReportTitle);
            string[] headers = ["코드", "상품명", "규격", "단위", "재고", "매입가", "재고금액"];
            // Must stay index-aligned with headers. Row 1 holds the headers and data starts at row
            // 2.
            string[] cols = ["scode", "sname", "kug", "unit", "hjg", "ig", "jgem"];
            for (int c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
            int r = 2;
            foreach (System.Data.DataRowView drv in vm.RowsView)
            {
                for (int c = 0; c < cols.Length; c++)
                {
                    // Every value is written as text via ToString, so numbers lose the N0 grid
                    // formatting. A cell that cannot be read becomes empty instead of aborting the
                    // export.
                    try { ws.Cell(r, c + 1).Value = drv[cols[c]]?.ToString() ?? ""; } catch { ws.Cell(r, c + 1).Value = ""; }
                }
                r++;
            }
            wb.SaveAs(dlg.FileName);
            System.Windows.MessageBox.Show("저장되었습니다.\n" + dlg.FileName, "Excel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex) { System.Windows.MessageBox.Show("Excel 저장 실패: " + ex.Message, "오류", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes whichever tab the main window has selected. Nothing happens if the window's
        // DataContext is not a MainViewModel or no tab is selected.
        if (Window.GetWindow(this)?.DataContext is Alvolio.ERP.ViewModels.MainViewModel m && m.SelectedTab is { } t)
            m.CloseTabCommand.Execute(t);
    }
}
