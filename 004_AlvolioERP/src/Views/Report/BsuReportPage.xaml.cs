/*
 * Drives the product sales/purchase summary screen over a BsuReportViewModel taken from
 * DataContext. The grid's quantity and sum column headers follow the view model's QtyColName and
 * SumColName. They are updated when the data context changes, when either name property changes
 * and when the grid loads, because either the grid or the view model may arrive first. Print,
 * Excel and Chart all start from vm.RowsView: Print renders a document from options picked in a
 * dialog, Excel writes a renamed copy of the underlying table, and Chart plots the quantity of the
 * selected rows. F9 and F12 route to Print and Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ClosedXML.Excel;
using Microsoft.Win32;
using Alvolio.ERP.Models.Charts;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Charts;
using Alvolio.ERP.Views.Common;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.ERP.Views.Doc;
using System.Data;
using System.ComponentModel;

namespace Alvolio.ERP.Views.Report;

public partial class BsuReportPage : UserControl
{
    /// <summary>
    /// Set in MainGrid_Loaded and null until the grid has loaded, which is why the handlers use
    /// null-safe access on it.
    /// </summary>
    private DataGrid? _mainGrid;
    /// <summary>
    /// Columns 3 and 4 of the grid, picked by position in MainGrid_Loaded; reordering the grid's
    /// columns in markup changes which headers get renamed.
    /// </summary>
    private DataGridTextColumn? _colQty;
    private DataGridTextColumn? _colSum;

    public BsuReportPage()
    {
        InitializeComponent();

        // Handled in the preview phase so the keys reach this page before focused children such as
        // the grid; F9 and F12 call the click handlers directly with a blank event.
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
    /// Moves the PropertyChanged subscription from the old view model to the new one, so a replaced
    /// view model no longer updates this page's headers.
    /// </summary>
    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is BsuReportViewModel oldVm)
            oldVm.PropertyChanged -= Vm_PropertyChanged;
        if (e.NewValue is BsuReportViewModel newVm)
        {
            newVm.PropertyChanged += Vm_PropertyChanged;
            // Covers a view model assigned after the grid has loaded; the opposite order is
            // handled in MainGrid_Loaded.
            UpdateColHeaders(newVm);
        }
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the two header-name properties matter; every other property change is ignored.
        if (e.PropertyName == nameof(BsuReportViewModel.QtyColName)
            || e.PropertyName == nameof(BsuReportViewModel.SumColName))
        {
            if (sender is BsuReportViewModel vm)
                UpdateColHeaders(vm);
        }
    }

    private void MainGrid_Loaded(object sender, RoutedEventArgs e)
    {
        _mainGrid = (DataGrid)sender;

        // The count checks keep a grid with fewer columns from throwing; a column at that position
        // that is not a text column leaves the field null and its header is never renamed.
        if (_mainGrid.Columns.Count > 3)
            _colQty = _mainGrid.Columns[3] as DataGridTextColumn;
        if (_mainGrid.Columns.Count > 4)
            _colSum = _mainGrid.Columns[4] as DataGridTextColumn;

        if (DataContext is BsuReportViewModel vm)
            UpdateColHeaders(vm);
    }

    // 행 더블클릭 시 상세 표시
    private void MainGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_mainGrid?.SelectedItem is not DataRowView) return;
        if (DataContext is not BsuReportViewModel vm) return;
        vm.ShowDetail = true;
    }

    private void BtnOrient_Click(object sender, RoutedEventArgs e)
        => DockHost.ToggleOrient();

    private void BtnFloat_Click(object sender, RoutedEventArgs e)
        => DockHost.ToggleFloat();

    //-------------------------------------------------------------------
    // 매출|매입 → QtyColName/SumColName 으로 헤더 갱신
    //-------------------------------------------------------------------
    private void UpdateColHeaders(BsuReportViewModel vm)
    {
        if (_colQty != null) _colQty.Header = vm.QtyColName;
        if (_colSum != null) _colSum.Header = vm.SumColName;
    }

    //-------------------------------------------------------------------
    // Print
    //-------------------------------------------------------------------
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BsuReportViewModel vm) return;
        // Printing needs at least one row; an unqueried view (null) and an empty result get the
        // same prompt.
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string rangeText = $"{vm.StartDate:yyyy-MM-dd} ~ {vm.EndDate:yyyy-MM-dd}";
        // The dialog receives the range text and returns both the chosen options (dlg.Vm) and how
        // the user closed it (UserResult).
        var dlg = new Alvolio.ERP.Views.Dialogs.BsuPrintOptionDialog(rangeText) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;

        string printTitle = vm.ReportTitle;
        
        var doc = BsuPrintRenderer.Render(vm.RowsView,
            dlg.Vm,
            printTitle, vm.QtyColName, vm.SumColName, rangeText);

        // The document is rendered for any confirmed dialog, but only the Preview result opens a
        // window, titled with a purchase or sales suffix chosen by IsPurchase.
        if (dlg.UserResult == BsuPrintOptionDialog.Result.Print)
        {
            var win = new PrintPreviewWindow(
                doc,
                printTitle + (vm.IsPurchase ? " (매입)" : " (매출)"),
                null, null, null)
            { Owner = Window.GetWindow(this) };
            win.Show();
        }
    }

    //-------------------------------------------------------------------
    // Excel
    //-------------------------------------------------------------------
    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BsuReportViewModel vm) return;
        // Unlike Print, this checks only that a table exists, so a queried but empty result is
        // still exported.
        if (vm.RowsView == null || vm.RowsView.Table == null)
        {
            MessageBox.Show("먼저 조회 후 저장하세요.", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Compact yyyyMMdd dates and the purchase or sales word chosen by IsPurchase form the
        // suggested file name.
        string sDate = vm.StartDate.ToString("yyyyMMdd");
        string eDate = vm.EndDate.ToString("yyyyMMdd");

        var dlg = new SaveFileDialog
        {
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"반품합계_{(vm.IsPurchase ? "매입" : "매출")}_{sDate}_{eDate}.xlsx"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // Works on a copy of the whole table, so removing scode and renaming columns never
            // touches the grid's table; the copy holds every table row, regardless of the view's
            // filter or sort.
            var dt = vm.RowsView.Table.Copy();
            if (dt.Columns.Contains("scode")) dt.Columns.Remove("scode");
            if (dt.Columns.Contains("sname")) dt.Columns["sname"]!.ColumnName = "상품명";
            if (dt.Columns.Contains("kug")) dt.Columns["kug"]!.ColumnName = "규격";
            if (dt.Columns.Contains("unit")) dt.Columns["unit"]!.ColumnName = "단위";
            // Quantity and sum columns take the same purchase/sales names that the grid headers
            // show.
            if (dt.Columns.Contains("tsu")) dt.Columns["tsu"]!.ColumnName = vm.QtyColName;
            if (dt.Columns.Contains("tgem")) dt.Columns["tgem"]!.ColumnName = vm.SumColName;
            if (dt.Columns.Contains("avg")) dt.Columns["avg"]!.ColumnName = "평균단가";

            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("반품합계");
            // Places the table at A1 as an Excel table named T, with the column names as its
            // header row.
            ws.Cell(1, 1).InsertTable(dt, "T", true);
            wb.SaveAs(dlg.FileName);
            MessageBox.Show($"저장되었습니다.\n{dlg.FileName}", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure while building or saving the workbook is reported in a message box
            // instead of propagating.
            MessageBox.Show("Excel 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    //-------------------------------------------------------------------
    // 파생 차트 — 선택한 상품별 수량
    //-------------------------------------------------------------------
    private void Chart_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BsuReportViewModel vm) return;

        // A grid that has not loaded yet yields an empty list, which leads to the selection prompt
        // below.
        var selected = (_mainGrid?.SelectedItems ?? new System.Collections.ArrayList())
            .OfType<DataRowView>().ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("차트로 표시할 상품 행을 선택하세요.", "안내", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Labels and values both come from the same list in the same order, so each bar lines up
        // with its product name.
        string[] names = selected.Select(r => r["sname"]?.ToString() ?? "").ToArray();
        var series = new List<TrendSeries>
        {
            new()
            {
                // A single column series on the primary axis; a tsu value that cannot be
                // converted, such as DBNull, plots as 0 rather than aborting the chart.
                Name = vm.QtyColName,
                Values = selected.Select(r => { try { return Convert.ToDecimal(r["tsu"]); } catch { return 0m; } }).ToArray(),
                AxisKind = TrendAxisKind.Primary,
                ChartType = TrendChartType.Column
            }
        };

        var src = new TrendDataSource
        {
            Title = $"{vm.ReportTitle} 차트 ({selected.Count}개 상품)",
            XAxisTitle = "",
            YAxisTitle = $"수량",
            Labels = names,
            Series = series,
        };

        TrendWindow.ShowFor(Window.GetWindow(this), src);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes the main view model's currently selected tab; nothing happens if the window's
        // DataContext is not a MainViewModel or no tab is selected.
        var mainVm = (Window.GetWindow(this) as FrameworkElement)?.DataContext as MainViewModel;
        var tab    = mainVm?.SelectedTab;
        if (tab != null && mainVm != null)
            mainVm.CloseTabCommand.Execute(tab);
    }
}
