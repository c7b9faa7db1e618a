/*
 * Code-behind for the tax check grid. When the grid loads, it appends a pair of amount and tax
 * columns for each of the twelve months ending at the view model's base date, bound to tgs1 to
 * tgs12 and tvat1 to tvat12. Chart builds two line series per selected partner and opens a trend
 * window. Print runs the view model's PrintCommand, and Close asks the main view model to close
 * its selected tab. F9 and F12 reach the same handlers through a preview key handler, and handlers
 * that need the view model return quietly when DataContext is of another type.
 */
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Report
{
    public partial class VatReportPage : UserControl
    {
        public VatReportPage()
        {
            InitializeComponent();
            // 단축키: F9=Print, F12=CloseBtn
            PreviewKeyDown += (_, e) =>
            {
                // PreviewKeyDown tunnels from the root, so the keys are caught even while the grid
                // has focus, and Handled stops further processing.
                if (e.Key == Key.F9) { Print_Click(this, new RoutedEventArgs()); e.Handled = true; }
                else if (e.Key == Key.F12) { CloseBtn_Click(this, new RoutedEventArgs()); e.Handled = true; }
            };
        }

        /// <summary>
        /// The grid has no x:Name, so its reference is captured from the Loaded sender.
        /// </summary>
        private DataGrid _mainGrid = null!;

        private void MainGrid_Loaded(object sender, RoutedEventArgs e)
        {
            _mainGrid = (DataGrid)sender;
            // Month columns are added on load, once DataContext is available. Freezing two columns
            // keeps code and name in view while the 24 month columns scroll.
            RebuildMonthColumns();
            _mainGrid.FrozenColumnCount = 2;
        }

        private void MainGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click turns on the detail view only when a data row is selected.
            if (_mainGrid?.SelectedItem is not DataRowView) return;
            if (DataContext is not VatReportViewModel vm) return;
            vm.ShowDetail = true;
        }

        private void BtnOrient_Click(object sender, RoutedEventArgs e) => DockHost.ToggleOrient();
        private void BtnFloat_Click(object sender, RoutedEventArgs e) => DockHost.ToggleFloat();

        // ═══════ 12개월 열 동적 생성 ═══════
        private void RebuildMonthColumns()
        {
            // The first two columns come from XAML and are kept; everything after them is removed
            // before rebuilding, so repeated calls do not duplicate columns.
            if (_mainGrid == null) return;
            if (DataContext is not VatReportViewModel vm) return;
            while (_mainGrid.Columns.Count > 2) _mainGrid.Columns.RemoveAt(_mainGrid.Columns.Count - 1);

            var baseDate = vm.BaseDate;
            string mgoaduLabel = vm.IsPurchase ? "매입액" : "매출액";
            for (int i = 1; i <= 12; i++)
            {
                // Column i shows month baseDate + (i − 12), so column 12 is the base month and
                // column 1 is eleven months earlier. The newline splits the header into month and
                // label lines.
                DateTime m = baseDate.AddMonths(i - 12);
                string mName = m.ToString("yyyy-MM");
                _mainGrid.Columns.Add(NumCol(mName + "\n" + mgoaduLabel, $"tgs{i}", 80));
                _mainGrid.Columns.Add(NumCol(mName + "\n부가세", $"tvat{i}", 80));
            }
        }

        private static DataGridTextColumn NumCol(string header, string path, double width)
        {
            // StringFormat groups thousands with no decimals. The converter turns DBNull into an
            // empty string first, so months without data show blank.
            return new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path) { StringFormat = "#,##0", Converter = DbNullConverter.Instance },
                Width = new DataGridLength(width),
                ElementStyle = new Style(typeof(TextBlock))
                {
                    Setters = { new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right) }
                }
            };
        }

        private class DbNullConverter : System.Windows.Data.IValueConverter
        {
            public static readonly DbNullConverter Instance = new();
            public object Convert(object v, System.Type t, object p, System.Globalization.CultureInfo c)
                => v == null || v is System.DBNull ? "" : v;
            /// <summary>
            /// The grid is read-only, so values are never written back.
            /// </summary>
            public object ConvertBack(object v, System.Type t, object p, System.Globalization.CultureInfo c)
                => System.Windows.Data.Binding.DoNothing;
        }
        // ─── 차트 버튼: 선택 거래처의 매출/세금 12개월 추이 ───
        private void Chart_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not VatReportViewModel vm) return;

            var grid = _mainGrid;
            var selected = new List<DataRowView>();
            foreach (var item in grid?.SelectedItems ?? new System.Collections.ArrayList())
            {
                if (item is DataRowView drv)
                {
                    var nm = Calriren.CalrirenNull(drv["name"]);
                    // Rows named exactly "[합계]" are left out of the chart.
                    if (nm != "[합계]") selected.Add(drv);
                }
            }
            if (selected.Count == 0)
            {
                System.Windows.MessageBox.Show("차트로 표시할 거래처 행을 선택하세요.",
                    "안내", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // BaseDate로 12개월 레이블 (M-11 ~ M)
            var baseDate = vm.BaseDate;
            // Labels use the same month formula as the grid columns, so label i − 1 matches tgs i
            // and tvat i.
            var months = new string[12];
            for (int i = 1; i <= 12; i++)
                months[i - 1] = baseDate.AddMonths(i - 12).ToString("yyyy-MM");

            string mgoa = vm.IsPurchase ? "매입" : "매출";
            string title = (vm.IsPurchase ? "매입세금확인" : "매출세금확인") + " 추이";

            var series = new System.Collections.Generic.List<Alvolio.ERP.Models.Charts.TrendSeries>();
            foreach (var drv in selected)
            {
                string name = "";
                try { name = Calriren.CalrirenNull(drv["name"]); } catch { }

                // 매출/매입 컬럼 (tgs1~12)
                var tgs = new decimal[12];
                for (int i = 1; i <= 12; i++)
                    try { tgs[i - 1] = System.Convert.ToDecimal(drv[$"tgs{i}"]); } catch { }
                // Both series go on the primary axis, which is why Y2AxisTitle is left null.
                series.Add(new Alvolio.ERP.Models.Charts.TrendSeries
                {
                    Name = $"[{mgoa}] {name}",
                    Values = tgs,
                    AxisKind = Alvolio.ERP.Models.Charts.TrendAxisKind.Primary,
                    ChartType = Alvolio.ERP.Models.Charts.TrendChartType.Line
                });

                // 세금 컬럼 (tvat1~12)
                var tvat = new decimal[12];
                for (int i = 1; i <= 12; i++)
                    try { tvat[i - 1] = System.Convert.ToDecimal(drv[$"tvat{i}"]); } catch { }
                series.Add(new Alvolio.ERP.Models.Charts.TrendSeries
                {
                    Name = $"[세금] {name}",
                    Values = tvat,
                    AxisKind = Alvolio.ERP.Models.Charts.TrendAxisKind.Primary,
                    ChartType = Alvolio.ERP.Models.Charts.TrendChartType.Line
                });
            }

            if (series.Count == 0)
            {
                System.Windows.MessageBox.Show("선택한 거래처의 데이터를 가져오지 못했습니다.",
                    "안내", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var ds = new Alvolio.ERP.Models.Charts.TrendDataSource
            {
                Title = $"{title} ({selected.Count}개 거래처 × 12개월)",
                XAxisTitle = "",
                YAxisTitle = "금액",
                Y2AxisTitle = null,
                Labels = months,
                Series = series
            };

            // The hosting window becomes the owner passed to the trend window.
            var win = Window.GetWindow(this);
            Alvolio.ERP.Views.Charts.TrendWindow.ShowFor(win, ds);
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is VatReportViewModel vm)
            {
                vm.PrintCommand.Execute(null);
            }
        }
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            var win = Window.GetWindow(this);
            // Closes whichever tab the main view model has selected, and does nothing if the
            // window's DataContext is not a MainViewModel or no tab is selected.
            if (win?.DataContext is ViewModels.MainViewModel mainVm
                && mainVm.SelectedTab is { } selectedTab)
            {
                mainVm.CloseTabCommand.Execute(selectedTab);
            }
        }
    }
}
