/*
 * Code-behind for the stock-level report page. Function keys and toolbar buttons route to search,
 * print preview, Excel export, a comparison chart and tab close. All of these act on the
 * JjgReportViewModel held in DataContext, and each handler returns silently if it is another type.
 * Print and Excel need RowsView filled by a search. The chart needs the grid reference captured on
 * Loaded, which is null before that.
 */
using Alvolio.ERP.Models.Charts;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Charts;
using Alvolio.ERP.Views.Doc;
using ClosedXML.Excel;
using Microsoft.Win32;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Report;

/// <summary>
/// 상품적정재고리스트 (상품적정재고 조회).
/// </summary>
public partial class JjgReportPage : UserControl
{
    /// <summary>
    /// Set by MainGrid_Loaded; while it is null, the chart sees no selection and double-click does
    /// nothing.
    /// </summary>
    private DataGrid? _mainGrid;

    public JjgReportPage()
    {
        InitializeComponent();
        // PreviewKeyDown tunnels down from the page, so these keys are caught before the grid or a
        // text box sees them; marking them Handled stops them reaching the focused control.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.F7:
                    if (DataContext is JjgReportViewModel vmF7) vmF7.SearchCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F2:
                    // Reuses the toolbar handler, so the same empty-data check applies.
                    Print_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.F5:
                    CloseBtn_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Delete:
                    // Delete is swallowed so the grid never removes a row from the report data.
                    e.Handled = true; // 행 없음
                    break;
            }
        };
    }

    #region 메인 그리드 이벤트

    private void MainGrid_Loaded(object sender, RoutedEventArgs e)
    {
        _mainGrid = (DataGrid)sender;
    }

    private void MainGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_mainGrid?.SelectedItem is not DataRowView drv) return;
        // Needs a selected row and the report view model; it only sets ShowDetail and passes no
        // row.
        if (DataContext is not JjgReportViewModel vm) return;

        // 상세 표시로 전환
        vm.ShowDetail = true;
    }

    #endregion

    #region 툴바 버튼

    private void BtnOrient_Click(object sender, RoutedEventArgs e) => DockHost.ToggleOrient();
    private void BtnFloat_Click(object sender, RoutedEventArgs e) => DockHost.ToggleFloat();

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JjgReportViewModel vm) return;
        // A null or empty RowsView means no search has produced rows, so a message is shown
        // instead of an empty preview.
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("해당되는 자료가 없습니다.", "인쇄",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new PrintPreviewWindow(JjgPrintRenderer.Render(vm.RowsView, vm), vm.ReportTitle)
        {
            Owner = Window.GetWindow(this)
        }.Show();
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JjgReportViewModel vm) return;
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("먼저 조회 후 저장하세요.", "Excel",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"상품적정재고_{vm.BaseDate:yyyyMMdd}.xlsx"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet(vm.ReportTitle);
            // headers and cols are parallel, header c labelling data column cols[c], so both
            // arrays must change together.
            var headers = new[] { "코드", "상품명", "규격", "단위", "보관위치", "적정재고", "현재고", "부족수량" };
            var cols = new[] { "scode", "sname", "kug", "unit", "cbo", "cjj", "cjg", "shortage" };

            // Row 1 holds the headers and data starts at row 2; cells are 1-based, so the 8
            // columns span A to H.
            for (int c = 0; c < headers.Length; c++)
                ws.Cell(1, c + 1).Value = headers[c];

            int r = 2;
            foreach (DataRowView row in vm.RowsView!)
            {
                for (int c = 0; c < cols.Length; c++)
                {
                    // Every value is written as text; a column missing from the row throws, and
                    // the inner catch leaves that cell empty instead of aborting the export.
                    try { ws.Cell(r, c + 1).Value = row[cols[c]]?.ToString() ?? ""; }
                    catch { ws.Cell(r, c + 1).Value = ""; }
                }
                r++;
            }

            wb.SaveAs(dlg.FileName);
            MessageBox.Show($"저장되었습니다.\n{dlg.FileName}", "Excel",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any other failure, including adding the sheet or saving the file, is reported here
            // instead of propagating.
            MessageBox.Show($"Excel 저장 실패: {ex.Message}", "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>차트 — 선택된 상품의 적정재고/현재고 비교 차트.</summary>
    private void Chart_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JjgReportViewModel vm) return;
        // Uses every selected row, not just the current one; a null grid yields an empty list.
        List<DataRowView> selected = _mainGrid?.SelectedItems.OfType<DataRowView>().ToList() ?? [];
        if (selected.Count == 0)
        {
            MessageBox.Show("차트로 표시할 상품 행을 선택하세요.", "안내",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        static decimal ToDec(object value)
        {
            // Values that cannot convert, such as DBNull for an empty cell, chart as 0 instead of
            // failing.
            try { return Convert.ToDecimal(value); }
            catch { return 0m; }
        }

        // Labels and both series come from the same list in the same order, so label i matches the
        // two columns at index i; for example, 3 selected rows give 3 labels and 3 values per
        // series.
        string[] labels = selected.Select(r => r["sname"]?.ToString() ?? "").ToArray();
        var seriesList = new List<TrendSeries>
        {
            new() { Name = "적정재고", AxisKind = TrendAxisKind.Primary, ChartType = TrendChartType.Column,
                     Values = selected.Select(r => ToDec(r["cjj"])).ToArray() },
            new() { Name = "현재고", AxisKind = TrendAxisKind.Primary, ChartType = TrendChartType.Column,
                     Values = selected.Select(r => ToDec(r["cjg"])).ToArray() },
        };

        var data = new TrendDataSource
        {
            Title = $"상품적정재고 차트 ({selected.Count}개 상품)",
            XAxisTitle = "",
            YAxisTitle = "수량",
            Labels = labels,
            Series = seriesList
        };
        TrendWindow.ShowFor(Window.GetWindow(this), data);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes whichever tab the main window has selected, found through its MainViewModel; with
        // no such window or no selected tab, nothing happens.
        var main = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (main?.SelectedTab is { } activeTab)
            main.CloseTabCommand.Execute(activeTab);
    }

    #endregion
}
