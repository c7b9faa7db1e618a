/*
 * Shows the sales, purchase and payment status grid and handles its buttons and keys. When the
 * view model arrives or its ReportType changes, and after the grid has loaded, UpdateGridColumns
 * shows or hides column ranges by position in the saved column list. Print, Excel and Chart each
 * read the view model's RowsView, so they do nothing useful before a search fills it. Close asks
 * the main window's view model to close its selected tab.
 */
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ClosedXML.Excel;
using Alvolio.ERP.Models.Charts;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Dialogs;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Charts;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Report;

public partial class SitReportPage : UserControl
{
    /// <summary>
    /// Set in MainGrid_Loaded; null until the grid has loaded.
    /// </summary>
    private DataGrid?             _mainGrid;
    /// <summary>
    /// Snapshot of the grid's columns in XAML order; UpdateGridColumns addresses columns by their
    /// index in this array.
    /// </summary>
    private DataGridColumn[]?     _cols;

    public SitReportPage()
    {
        InitializeComponent();
        // PreviewKeyDown runs before focused children such as the grid see the key, so F9 and F12
        // still work while a cell has focus; marking it handled stops further processing.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.F9: Print_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.F12: CloseBtn_Click(this, new RoutedEventArgs()); e.Handled = true; break;
            }
        };
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Detaches from the old view model so a replaced one no longer drives this page, then attaches
    /// to the new one.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is SitReportViewModel oldVm)
            oldVm.PropertyChanged -= Vm_PropertyChanged;
        if (e.NewValue is SitReportViewModel vm)
        {
            vm.PropertyChanged += Vm_PropertyChanged;
            // Columns are only applied once the grid has loaded; MainGrid_Loaded covers the case
            // where the DataContext arrives first.
            if (_cols != null) UpdateGridColumns(vm.ReportType);
        }
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SitReportViewModel.ReportType) &&
            sender is SitReportViewModel vm)
            UpdateGridColumns(vm.ReportType);
    }

    private void MainGrid_Loaded(object sender, RoutedEventArgs e)
    {
        _mainGrid = (DataGrid)sender;
        _cols     = _mainGrid.Columns.ToArray();
        if (DataContext is SitReportViewModel vm)
            UpdateGridColumns(vm.ReportType);
    }

    private void MainGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click on an empty area leaves SelectedItem null and is ignored.
        if (_mainGrid?.SelectedItem is not DataRowView) return;
        if (DataContext is not SitReportViewModel vm) return;
        // ShowDetail is two-way bound to the detail checkbox, so this also ticks it.
        vm.ShowDetail = true;
    }

    private void BtnOrient_Click(object sender, RoutedEventArgs e) => DockHost.ToggleOrient();
    private void BtnFloat_Click(object sender, RoutedEventArgs e)  => DockHost.ToggleFloat();

    // ── UpdateGridColumns ─────────────────────────────────────────────────
    private void UpdateGridColumns(SitReportType reportType)
    {
        // With fewer than 20 columns the index ranges below would run past the array, so nothing
        // changes.
        if (_cols == null || _cols.Length < 20) return;
        bool isSum = reportType == SitReportType.Sum;
        bool isPur = reportType == SitReportType.Purchase;

        // Sum shows columns 1–8 and hides 9–19; every other type does the reverse. Column 0 and
        // columns after 19 keep their visibility.
        for (int i = 1; i <= 8;  i++) SetCol(_cols[i], isSum);
        for (int i = 9; i <= 19; i++) SetCol(_cols[i], !isSum);

        // Only Purchase gets "지급액"; every other type, Sum included, gets "입금액".
        _cols[12].Header = isPur ? "지급액" : "입금액";
    }

    private static void SetCol(DataGridColumn col, bool visible)
    {
        if (col != null)
            col.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Print ─────────────────────────────────────────────────────────────
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SitReportViewModel vm) return;
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string period = $"{vm.StartDate:yyyy-MM-dd} ~ {vm.EndDate:yyyy-MM-dd}";
        // The options are built with their defaults plus the period text; no dialog is shown
        // before rendering.
        var opts = new SitPrintOptionDialogViewModel { PeriodText = period };
        var doc = SitPrintRenderer.Render(vm.RowsView, opts,
                                          vm.ReportType, vm.PeriodType,
                                          vm.ReportTitle, period);
        // Setting Owner keeps the preview tied to the window that hosts this page.
        var preview = new PrintPreviewWindow(doc, vm.ReportTitle)
        {
            Owner = Window.GetWindow(this)
        };
        preview.Show();
    }

    // ── Excel ─────────────────────────────────────────────────────────────
    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SitReportViewModel vm) return;
        // Unlike Print and Chart, an empty table still passes this check and is exported with
        // headers only.
        if (vm.RowsView == null || vm.RowsView.Table == null)
        {
            MessageBox.Show("먼저 조회 후 저장하세요.", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string sdate = vm.StartDate.ToString("yyyyMMdd");
        string edate = vm.EndDate.ToString("yyyyMMdd");

        // The suggested name is the title plus both dates as yyyyMMdd, joined by underscores.
        var dlg = new SaveFileDialog
        {
            Filter   = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"{vm.ReportTitle}_{sdate}_{edate}.xlsx"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The table is copied so renaming the column for export leaves the grid's bound table
            // untouched.
            DataTable dtExport = vm.RowsView.Table.Copy();
            if (dtExport.Columns.Contains("mday"))
                dtExport.Columns["mday"].ColumnName = "일자";

            using var wb = new XLWorkbook();
            var sheet = wb.AddWorksheet(vm.ReportTitle);
            // The last argument makes ClosedXML write the data as a named Excel table with a
            // header row.
            sheet.Cell(1, 1).InsertTable(dtExport, "T", true);
            wb.SaveAs(dlg.FileName);
            MessageBox.Show("저장되었습니다.\n" + dlg.FileName, "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any exception from building or saving the workbook, such as a locked target file, is
            // reported here.
            MessageBox.Show("Excel 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── Chart ─────────────────────────────────────────────────────────────
    private void Chart_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SitReportViewModel vm) return;
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "차트", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Rows follow the view's current sort and filter, so the chart matches what the grid
        // shows.
        var rows   = vm.RowsView.OfType<DataRowView>().ToList();
        // Each row's mday becomes its axis label; a null value becomes an empty label.
        var labels = rows.Select(r => r["mday"]?.ToString() ?? "").ToArray();
        var src    = new TrendDataSource
        {
            Title        = vm.ReportTitle + " 차트",
            XAxisTitle   = "",
            YAxisTitle   = "금액",
            Labels       = labels,
            Series       = new List<TrendSeries>()
        };

        if (vm.ReportType == SitReportType.Sum)
        {
            // A DBNull or non-numeric cell makes Convert.ToDecimal throw and is charted as 0, so
            // every series keeps one value per label.
            src.Series.Add(new TrendSeries { Name = "매출액",
                Values = rows.Select(r => { try { return Convert.ToDecimal(r["tgs"]); } catch { return 0m; } }).ToArray(),
                AxisKind = TrendAxisKind.Primary, ChartType = TrendChartType.Line });
            src.Series.Add(new TrendSeries { Name = "매입액",
                Values = rows.Select(r => { try { return Convert.ToDecimal(r["igs"]); } catch { return 0m; } }).ToArray(),
                AxisKind = TrendAxisKind.Primary, ChartType = TrendChartType.Line });
        }
        else
        {
            bool isPur = vm.ReportType == SitReportType.Purchase;
            string label = isPur ? "매입액" : "매출액";
            // Non-Sum types chart sgs under a name that depends on whether the type is Purchase.
            src.Series.Add(new TrendSeries { Name = label,
                Values = rows.Select(r => { try { return Convert.ToDecimal(r["sgs"]); } catch { return 0m; } }).ToArray(),
                AxisKind = TrendAxisKind.Primary, ChartType = TrendChartType.Line });
        }

        TrendWindow.ShowFor(Window.GetWindow(this), src);
    }

    // ── Close ─────────────────────────────────────────────────────────────
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        var mainWin = Window.GetWindow(this) as System.Windows.Window;
        // Nothing happens unless the hosting window's DataContext is the MainViewModel.
        if (mainWin?.DataContext is MainViewModel mainVm)
        {
            var tab = mainVm.SelectedTab;
            // The selected tab is closed, whichever tab that is.
            if (tab != null) mainVm.CloseTabCommand.Execute(tab);
        }
    }
}
