/*
 * Builds the pivot grid's columns in code each time the bound view model publishes a RowsView, and
 * sends grid selection, double-click and toolbar clicks on to the view model, dialogs and helper
 * windows. The grid reference is only captured in the grid's Loaded event, so column rebuilds are
 * queued on the dispatcher, and a rebuild that runs before the grid exists returns without doing
 * anything. Detail loading, charting, printing and export all read the same row columns by name:
 * scode, sname, kug, unit, ss, gg and s1..s12 / g1..g12. Month labels come from MonthHeaders, and
 * the first row of the underlying table is treated as the grand total row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ClosedXML.Excel;
using Alvolio.ERP.Models.Charts;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Charts;
using Alvolio.ERP.Views.Doc;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.Views.Report
{
    /// <summary>
    /// 상품별실적현황 월별 피벗 화면.
    /// 상단: 기준일자 + 상세보기 옵션
    /// 하단: 고정 컬럼 + 월별(수량/금액) 피벗
    /// </summary>
    public partial class SgemReportPage : UserControl
    {
        /// <summary>
        /// Set only by PivotGrid_Loaded. Every handler that touches the grid returns early while
        /// this is still null.
        /// </summary>
        private DataGrid? _pivotGrid;
        /// <summary>
        /// Key "scode|ym" of the last detail load started by the selection handler. For example,
        /// product 1001 in a month with header "H" gives "1001|H", a total-row month cell gives
        /// "0|H", and a product cell outside the month columns gives "1001|". The double-click
        /// handler neither reads nor updates it.
        /// </summary>
        private string? _lastDetailKey;

        public SgemReportPage()
        {
            InitializeComponent();
            // DataContextChanged moves the PropertyChanged subscription to the new view model.
            // Loaded covers a DataContext whose RowsView was already present before the grid
            // existed.
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Background priority lets the rebuild run after PivotGrid_Loaded has stored the grid.
            if (DataContext is SgemReportViewModel vm && vm.RowsView != null)
                Dispatcher.BeginInvoke(RebuildPivotColumns, DispatcherPriority.Background);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the old view model stops a replaced view model from still triggering
            // rebuilds on this page.
            if (e.OldValue is System.ComponentModel.INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= Vm_PropertyChanged;
            if (e.NewValue is System.ComponentModel.INotifyPropertyChanged newVm)
                newVm.PropertyChanged += Vm_PropertyChanged;

            // If the grid has not loaded yet, this queued rebuild returns early, and OnLoaded
            // queues another one later.
            if (e.NewValue is SgemReportViewModel vm && vm.RowsView != null)
                Dispatcher.BeginInvoke(RebuildPivotColumns, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Any RowsView notification queues a rebuild, including one that sets it to null; in that
        /// case the columns are cleared and none are added.
        /// </summary>
        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // RowsView 가 변경되면 컬럼 동적 빌드
            if (e.PropertyName == nameof(SgemReportViewModel.RowsView))
                Dispatcher.BeginInvoke(RebuildPivotColumns, DispatcherPriority.DataBind);
        }

        private void PivotGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // The cast holds because this handler is attached only to the DataGrid in the XAML.
            _pivotGrid = (System.Windows.Controls.DataGrid)sender;
        }

        /// <summary>
        /// 고정 6개 + MonthDataGridColumn 12개 재생성.
        /// MonthDataGridColumn: ym 문자열 + 수량/금액 바인딩, 배경색은 CellStyle 에서 처리.
        /// </summary>
        private void RebuildPivotColumns()
        {
            if (DataContext is not SgemReportViewModel vm) return;
            if (_pivotGrid == null) return;
            // Columns are cleared before the null check, so a null RowsView leaves the grid with
            // no columns rather than with stale ones.
            _pivotGrid.Columns.Clear();
            if (vm.RowsView == null) return;

            string suRaw = "수량";
            // Only the amount label depends on IsPurchase; the quantity label is the same for
            // purchases and sales.
            string ggRaw = vm.IsPurchase ? "매입액" : "매출액";

            // ① 고정 컬럼 + 합계 컬럼
            _pivotGrid.Columns.Add(SgemReportPage.NumCol("코드", "scode", 60, false, centerText: true, altBg: false));
            _pivotGrid.Columns.Add(SgemReportPage.TextCol("품명", "sname", 200));
            _pivotGrid.Columns.Add(SgemReportPage.TextCol("규격", "kug", 120));
            _pivotGrid.Columns.Add(SgemReportPage.TextCol("단위", "unit", 50, centerText: true));
            // The total columns use isNum true, so they are right-aligned, formatted with "#,##0",
            // and show a blank cell for DBNull. The code column above uses isNum false, so it is
            // shown centred and unformatted.
            _pivotGrid.Columns.Add(SgemReportPage.NumCol("합계수량", "ss", 100, true, centerText: false, altBg: false));
            _pivotGrid.Columns.Add(SgemReportPage.NumCol("합계금액", "gg", 120, true, centerText: false, altBg: false));
            // ② 월별 MonthDataGridColumn 12개
            for (int month = 1; month <= 12; month++)
            {
                // MonthHeaders may hold fewer than 12 entries. A missing month gets an empty
                // header text, but its column is still added and bound to s{month} and g{month}.
                // For example, month 1 reads index 0.
                string ym = month - 1 < vm.MonthHeaders.Length ? vm.MonthHeaders[month - 1] : "";
                // month % 2 == 1 shades months 1, 3, 5 and so on, which gives alternating stripes
                // across the month columns.
                _pivotGrid.Columns.Add(SgemReportPage.MonthGroupCol(ym, month, suRaw, ggRaw, 160, altBg: month % 2 == 1));
            }

            // FrozenColumnCount = 3 (코드/품명/규격 고정)
            _pivotGrid.FrozenColumnCount = 3;
        }

        /// <summary>
        /// The plain binding shows the raw value. Only centerText attaches an element style;
        /// otherwise the column keeps the grid's default alignment.
        /// </summary>
        private static DataGridTextColumn TextCol(string hdr, string path, double w, bool centerText = false)
        {
            var col = new DataGridTextColumn { Header = hdr, Binding = new Binding(path), Width = new DataGridLength(w) };
            if (centerText)
            {
                var s = new Style(typeof(TextBlock));
                s.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                col.ElementStyle = s;
            }
            return col;
        }

        /// <summary>
        /// With isNum true, the converter turns null or DBNull into an empty string, and "#,##0"
        /// then leaves that string blank. Non-null numbers pass through unchanged and are formatted
        /// with thousands separators.
        /// </summary>
        private static DataGridTextColumn NumCol(string hdr, string path, double w, bool isNum = true, bool centerText = false, bool altBg = false)
        {
            var col = new DataGridTextColumn { Header = hdr };
            col.Binding = isNum
                ? (BindingBase)new Binding(path) { StringFormat = "#,##0", Converter = NumberDbNullConverter.Instance }
                : (BindingBase)new Binding(path);
            col.Width = new DataGridLength(w);
            var s = new Style(typeof(TextBlock));
            // Alignment rule: numbers go right, and other text goes centre or left depending on
            // centerText.
            s.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty,
                isNum ? HorizontalAlignment.Right
                      : centerText ? HorizontalAlignment.Center
                      : HorizontalAlignment.Left));
            col.ElementStyle = s;
            if (altBg)
            {
                // Basing the style on the ErpGridCell resource keeps the shared cell look and only
                // overrides the background. The fixed colour is used when the theme brush key is
                // not found.
                var cellStyle = new Style(typeof(DataGridCell), Application.Current.TryFindResource("ErpGridCell") as Style);
                cellStyle.Setters.Add(new Setter(Control.BackgroundProperty,
                    Application.Current.TryFindResource("ErpTheme.SpecialAltBg") as SolidColorBrush
                    ?? new SolidColorBrush(Color.FromRgb(255, 242, 224))));
                col.CellStyle = cellStyle;
            }
            return col;
        }

        /// <summary>
        /// 월별 DataGridTemplateColumn 1개 생성.
        /// 헤더: "2025-08" + "수량|금액" 두 줄 / 셀: 수량 | 금액 좌우 분할.
        /// </summary>
        private static MonthDataGridColumn MonthGroupCol(string ym, int month, string suLabel, string ggLabel, double width, bool altBg)
        {
            // MonthIndex is stored so the selection, double-click and chart code can map a column
            // back to its MonthHeaders entry.
            var col = new MonthDataGridColumn
            {
                Width = new DataGridLength(width),
                MonthIndex = month,
            };

            // 헤더: Grid 2행 + 구분선 + 볼드 12px
            var headerGrid = new Grid();
            // The header is a 2x2 grid: the year-month text spans both columns of row 0, and the
            // quantity and amount labels sit in row 1.
            headerGrid.RowDefinitions.Add(new RowDefinition());
            headerGrid.RowDefinitions.Add(new RowDefinition());
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition());

            var ymTb = new TextBlock
            {
                Text = ym,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            };
            Grid.SetRow(ymTb, 0);
            Grid.SetColumnSpan(ymTb, 2);

            // 가로 구분선 (ym 하단)
            var sep = new Border
            {
                Height = 1,
                Background = Application.Current.TryFindResource("ErpTheme.SeparatorLight") as SolidColorBrush
                    ?? new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(2, 0, 2, 2)
            };
            // The separator shares row 0 with the year-month text and is bottom-aligned, so it
            // draws under that text; the text's 2-pixel bottom margin keeps the two apart.
            Grid.SetRow(sep, 0);
            Grid.SetColumnSpan(sep, 2);

            var suTb = new TextBlock
            {
                Text = suLabel,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The right-hand border on the quantity label lines up with the divider drawn between
            // the two halves of each cell in the cell template.
            var suBorder = new Border
            {
                Child = suTb,
                BorderBrush = Application.Current.TryFindResource("ErpTheme.SeparatorBorder") as SolidColorBrush
                    ?? new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)),
                BorderThickness = new Thickness(0, 0, 1, 0)
            };
            Grid.SetRow(suBorder, 1);
            Grid.SetColumn(suBorder, 0);

            var ggTb = new TextBlock
            {
                Text = ggLabel,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(ggTb, 1);
            Grid.SetColumn(ggTb, 1);

            headerGrid.Children.Add(ymTb);
            headerGrid.Children.Add(sep);
            headerGrid.Children.Add(suBorder);
            headerGrid.Children.Add(ggTb);
            col.Header = headerGrid;

            // 셀 템플릿 직접 Parse (배경색은 DataGridCell 스타일로 처리)
            string cellXaml =
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                "                <Grid>" +
                "                    <Grid.ColumnDefinitions>" +
                "                        <ColumnDefinition/>" +
                "                        <ColumnDefinition/>" +
                "                    </Grid.ColumnDefinitions>" +
                $"                    <Border Grid.Column='0' BorderBrush='#44888888' BorderThickness='0,0,1,0'>" +
                $"                        <TextBlock Text=\"{{Binding s{month}, StringFormat=\\{{0:N0\\}}}}\"" +
                "                                   HorizontalAlignment='Right' VerticalAlignment='Center'" +
                "                                   Margin='2,0,4,0'/>" +
                "                    </Border>" +
                $"                    <TextBlock Grid.Column='1' Text=\"{{Binding g{month}, StringFormat=\\{{0:N0\\}}}}\"" +
                "                               HorizontalAlignment='Right' VerticalAlignment='Center'" +
                "                               Margin='2,0,4,0'/>" +
                "                </Grid>" +
                "            </DataTemplate>";
            // The template is parsed at run time because its binding paths depend on the month.
            // For example, month 3 yields bindings to s3 and g3, each with StringFormat {0:N0},
            // since the doubled and escaped braces in the interpolated strings collapse to single
            // braces in the XAML.
            col.CellTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(cellXaml);

            // This uses the same striping and fallback colour as NumCol, so month columns and
            // numeric columns shade alike.
            if (altBg)
            {
                var cellStyle = new Style(typeof(DataGridCell), Application.Current.TryFindResource("ErpGridCell") as Style);
                cellStyle.Setters.Add(new Setter(Control.BackgroundProperty,
                    Application.Current.TryFindResource("ErpTheme.SpecialAltBg") as SolidColorBrush
                    ?? new SolidColorBrush(Color.FromRgb(255, 242, 224))));
                col.CellStyle = cellStyle;
            }

            return col;
        }

        /// <summary>
        /// Orientation and floating are handled entirely by DockHost; this page only forwards the
        /// clicks.
        /// </summary>
        private void BtnOrient_Click(object sender, RoutedEventArgs e) => DockHost.ToggleOrient();
        private void BtnFloat_Click(object sender, RoutedEventArgs e) => DockHost.ToggleFloat();

        /// <summary>
        /// Runs only while ShowDetail is on. It reads the grid's CurrentCell rather than the
        /// event's added cells, so an extended selection loads the detail for the focused cell
        /// only.
        /// </summary>
        private async void PivotGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (DataContext is not SgemReportViewModel vm) return;
            if (!vm.ShowDetail) return;
            if (_pivotGrid == null) return;

            // 현재 셀의 행 식별 (첫 행은 총합계 행)
            if (_pivotGrid.CurrentCell.Item is not DataRowView drv) return;

            var currentRow = drv.Row;
            // The index is taken in the underlying DataTable, not in view order, so sorting the
            // grid does not change which row counts as the total row.
            bool isTotalRow = currentRow.Table.Rows.IndexOf(currentRow) == 0;

            // 셀이 총합계 행이고 월별 컬럼이 아니면 무시
            var col = _pivotGrid.CurrentCell.Column;
            bool isMonthCol = col is MonthDataGridColumn;
            // Outside the month columns, the total row has no product and no month to load a
            // detail for.
            if (isTotalRow && !isMonthCol) return;

            long scode = 0; string sname = "";
            if (!isTotalRow)
            {
                // Convert.ToInt64 throws on DBNull. That leaves scode at 0, and the check below
                // then drops the row.
                try { scode = Convert.ToInt64(drv["scode"]); } catch { /* DBNull */ }
                try { sname = drv["sname"]?.ToString() ?? ""; } catch { /* ignore */ }
                if (scode <= 0) return;
            }

            // 월 식별 (MonthDataGridColumn 에만 MonthIndex 있음)
            string? ym = null;
            // The range check keeps a bad MonthIndex from indexing MonthHeaders. Fixed columns
            // leave ym null, and it is passed on as null.
            if (col is MonthDataGridColumn mc && mc.MonthIndex >= 1 && mc.MonthIndex <= 12)
            {
                int idx = mc.MonthIndex - 1;
                if (idx < vm.MonthHeaders.Length) ym = vm.MonthHeaders[idx];
            }

            // 같은 행+월이면 재로드 생략
            var key = $"{scode}|{ym}";
            // The key is stored before the await, so repeated selection events for the same cell
            // are skipped even while the first load is still running.
            if (key == _lastDetailKey) return;
            _lastDetailKey = key;

            await vm.LoadDetailAsync(scode, sname, ym);
        }

        private async void PivotGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not SgemReportViewModel vm) return;
            // Double-click turns detail mode on, which also enables the selection handler for
            // later clicks.
            if (!vm.ShowDetail) { vm.ShowDetail = true; }
            if (_pivotGrid == null) return;

            if (_pivotGrid.CurrentCell.Item is not DataRowView drv) return;

            var currentRow = drv.Row;
            bool isTotalRow = currentRow.Table.Rows.IndexOf(currentRow) == 0;

            var col = _pivotGrid.CurrentCell.Column;
            bool isMonthCol = col is MonthDataGridColumn;
            if (isTotalRow && !isMonthCol) return;

            long scode = 0; string sname = "";
            if (!isTotalRow)
            {
                try { scode = Convert.ToInt64(drv["scode"]); } catch { /* DBNull */ }
                try { sname = drv["sname"]?.ToString() ?? ""; } catch { /* ignore */ }
                if (scode <= 0) return;
            }

            string? ym = null;
            if (col is MonthDataGridColumn mc && mc.MonthIndex >= 1 && mc.MonthIndex <= 12)
            {
                int idx = mc.MonthIndex - 1;
                if (idx < vm.MonthHeaders.Length) ym = vm.MonthHeaders[idx];
            }

            // A product row always reaches here with scode > 0. The only case skipped is the total
            // row's month column when MonthHeaders has no entry for that month. There is no
            // _lastDetailKey check, so double-click always reloads.
            if (scode > 0 || ym != null)
                await vm.LoadDetailAsync(scode, sname, ym);
        }

        private void Chart_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SgemReportViewModel vm) return;
            if (vm.RowsView == null || vm.RowsView.Count == 0)
            {
                MessageBox.Show("먼저 조회를 실행하세요.", "차트", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_pivotGrid == null) return;

            // 다중 선택: 모든 선택 셀에서 상품 행(scode > 0)만 수집 (DataRow 기준 중복 제거)
            var selectedRows = _pivotGrid.SelectedCells
                .Select(c => c.Item as DataRowView)
                .Where(drv => drv != null)
                .Select(drv => drv!.Row)
                .DistinctBy(r => r)
                .Where(r =>
                {
                    // Rows whose scode is missing, unreadable or not positive are dropped; this
                    // also drops a total row that has no positive code. DistinctBy on the DataRow
                    // reference collapses several selected cells of one row into a single product.
                    try { return Convert.ToInt64(r["scode"]) > 0; } catch { return false; }
                })
                .ToList();

            if (selectedRows.Count == 0)
            {
                MessageBox.Show("차트로 표시할 상품 행을 선택하세요.\n(Ctrl+Click 으로 다중 선택 가능)",
                    "차트", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string[] monthLabels = vm.MonthHeaders;
            var series = new List<TrendSeries>();

            foreach (var drv in selectedRows)
            {
                string name = drv["sname"]?.ToString() ?? "";
                string kug = drv["kug"]?.ToString() ?? "";
                // Adds the spec to the series name only when it is present. For example, name "A"
                // with spec "10mm" gives "A 10mm", while a blank spec gives just "A".
                string displaySname = string.IsNullOrWhiteSpace(kug) ? name : $"{name} {kug}";
                var qty = Enumerable.Range(1, 12).Select(m =>
                {
                    // An unreadable month value becomes 0, so every series always has exactly 12
                    // points.
                    try { return Convert.ToDecimal(drv[$"s{m}"]); } catch { return 0m; }
                }).ToArray();
                var amt = Enumerable.Range(1, 12).Select(m =>
                {
                    try { return Convert.ToDecimal(drv[$"g{m}"]); } catch { return 0m; }
                }).ToArray();

                // Each product adds two series: quantities on the primary axis and amounts on the
                // secondary axis, titled by qtyLabel and amtLabel below.
                series.Add(new TrendSeries { Name = $"[수량] {displaySname}", Values = qty, AxisKind = TrendAxisKind.Primary });
                series.Add(new TrendSeries { Name = $"[금액] {displaySname}", Values = amt, AxisKind = TrendAxisKind.Secondary });
            }

            string amtLabel = vm.IsPurchase ? "매입액" : "매출액";
            string qtyLabel = vm.IsPurchase ? "매입 수량" : "매출 수량";

            var chartData = new TrendDataSource
            {
                Title = $"상품실적 차트 — {selectedRows.Count}개 상품 × 12개월",
                YAxisTitle = qtyLabel,
                Y2AxisTitle = amtLabel,
                Labels = monthLabels,
                Series = series
            };

            TrendWindow.ShowFor(Window.GetWindow(this), chartData);
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SgemReportViewModel vm) return;
            if (vm.RowsView == null || vm.RowsView.Count == 0)
            {
                MessageBox.Show("먼저 조회를 실행하세요.", "인쇄", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 기본 기간 표시
            string first = vm.MonthHeaders.Length > 9 ? vm.MonthHeaders[9] : "";
            // The default period joins the 10th and 12th month headers with " ~ ". When there are
            // fewer headers, the missing side stays empty.
            string last = vm.MonthHeaders.Length > 11 ? vm.MonthHeaders[11] : "";
            string periodDefault = first + " ~ " + last;

            var dlg = new SgemPrintOptionDialog(periodDefault) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;

            // The document is rendered for any accepted dialog result, but the preview window
            // opens only when the result is Print.
            var doc = SgemPrintRenderer.Render(vm.RowsView, vm.MonthHeaders, vm.IsPurchase, dlg.Vm, vm.BaseDate);

            if (dlg.UserResult == SgemPrintOptionDialog.Result.Print)
            {
                // The Quarter4 option replaces the default period text in the preview title with a
                // fixed label.
                string periodLabel = dlg.Vm.Period == ViewModels.Dialogs.SgemPrintOptionDialogViewModel.PeriodOption.Quarter4
                    ? "4분할 12개월" : periodDefault;
                string docTitle = "상품실적 [" + periodLabel + "] (" + (vm.IsPurchase ? "매입" : "매출") + ")";
                var previewWin = new PrintPreviewWindow(doc, docTitle) { Owner = Window.GetWindow(this) };
                previewWin.ShowDialog();
            }
        }

        private void Excel_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SgemReportViewModel vm) return;
            if (vm.RowsView == null || vm.RowsView.Table == null)
            {
                MessageBox.Show("먼저 조회 후 저장하세요.", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx"
            };
            // The suggested file name combines the purchase/sales kind with BaseDate formatted as
            // yyyyMMdd.
            dlg.FileName = $"상품실적_{(vm.IsPurchase ? "매입" : "매출")}_{vm.BaseDate:yyyyMMdd}.xlsx";

            if (dlg.ShowDialog() != true) return;

            try
            {
                // Renaming columns on a copy keeps the bound table's column names unchanged; the
                // grid bindings and the other handlers look columns up by those names.
                var copy = vm.RowsView.Table.Copy();
                string ggLabel = vm.IsPurchase ? "매입액" : "매출액";

                // 헤더 리네이밍 (DataColumn ColumnName 직접 변경)
                if (copy.Columns.Contains("scode")) copy.Columns["scode"]!.ColumnName = "코드";
                if (copy.Columns.Contains("sname")) copy.Columns["sname"]!.ColumnName = "품명";
                if (copy.Columns.Contains("kug")) copy.Columns["kug"]!.ColumnName = "규격";
                if (copy.Columns.Contains("unit")) copy.Columns["unit"]!.ColumnName = "단위";
                if (copy.Columns.Contains("ss")) copy.Columns["ss"]!.ColumnName = "합계수량";
                if (copy.Columns.Contains("gg")) copy.Columns["gg"]!.ColumnName = "합계금액";
                for (int i = 1; i <= 12; i++)
                {
                    string ym = i - 1 < vm.MonthHeaders.Length ? vm.MonthHeaders[i - 1] : "";
                    // Month column names are the header plus a suffix. If two months share a
                    // header, for example two empty ones, the second rename throws a DataTable
                    // duplicate-name exception, and the catch below reports it.
                    if (copy.Columns.Contains($"s{i}")) copy.Columns[$"s{i}"]!.ColumnName = ym + " 수량";
                    if (copy.Columns.Contains($"g{i}")) copy.Columns[$"g{i}"]!.ColumnName = ym + " " + ggLabel;
                }

                using var wb = new XLWorkbook();
                // Headers are written to row 1 from the renamed column names, and any column that
                // was not renamed is exported under its original name.
                wb.AddWorksheet("상품실적").Cell(1, 1).InsertTable(copy, "T", true);
                wb.SaveAs(dlg.FileName);
                MessageBox.Show("저장되었습니다.\n" + dlg.FileName, "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Excel 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // The floating part is closed first. The tab closed afterwards is the main view
            // model's currently selected tab, not one looked up from this page.
            DockHost.CloseFloat();
            if (Window.GetWindow(this)?.DataContext is MainViewModel main
                && main.SelectedTab is { } tab)
                main.CloseTabCommand.Execute(tab);
        }

        /// <summary>
        /// Lets the handlers tell month columns from the fixed columns and recover the month
        /// number.
        /// </summary>
        private class MonthDataGridColumn : DataGridTemplateColumn
        {
            public int MonthIndex { get; set; }
        }

        /// <summary>
        /// Display-only converter: null and DBNull become an empty string, and ConvertBack does
        /// nothing because the grid is read-only.
        /// </summary>
        private class NumberDbNullConverter : System.Windows.Data.IValueConverter
        {
            public static readonly NumberDbNullConverter Instance = new();
            public object Convert(object? v, Type t, object? p, System.Globalization.CultureInfo c)
                => v == null || v is DBNull ? "" : v;
            public object ConvertBack(object? v, Type t, object? p, System.Globalization.CultureInfo c)
                => System.Windows.Data.Binding.DoNothing;
        }
    }
}
