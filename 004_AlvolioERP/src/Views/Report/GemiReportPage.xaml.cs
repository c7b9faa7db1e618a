/*
 * Drives the balance report page in two ways. It rebuilds the body grid as a single master pane or
 * a master/detail split whenever the view model's ShowDetail changes, the checkbox toggles or the
 * orientation button flips. It also charts selected partners' balances by running one CalrirenDB query
 * per partner per point through GetHmsAsync and handing thirteen-point line series to TrendWindow.
 * Printing and F9 go to the view model's PrintCommand, while closing and F12 ask the window's
 * MainViewModel to close its selected tab. The layout and chart code do nothing unless DataContext
 * is a GemiReportViewModel.
 */
using System;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Report;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.Models.Charts;
using Alvolio.ERP.Views.Charts;
using System.Collections.Generic;
using System.Linq;

namespace Alvolio.ERP.Views.Report
{
    public partial class GemiReportPage : UserControl
    {
        public GemiReportPage()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
            // PreviewKeyDown tunnels from this control down to the focused child, so F9 and F12
            // are caught even while the DataGrid has focus, and marking them handled keeps the
            // grid from also acting on them.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.F9) { Print_Click(this, new RoutedEventArgs()); e.Handled = true; }
                else if (e.Key == Key.F12) { CloseBtn_Click(this, new RoutedEventArgs()); e.Handled = true; }
            };
        }

        /// <summary>
        /// The layout is applied here as well, because a ShowDetail value set before the page
        /// appears raises no change notification for Vm_PropertyChanged to react to.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 가로로 스크롤해도 왼쪽 2개 컬럼이 고정됨
            MainGrid.FrozenColumnCount = 2;
            ApplyDockState();
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one, so a
        /// replaced view model no longer drives this page's layout.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= Vm_PropertyChanged;
            if (e.NewValue is INotifyPropertyChanged newVm)
                newVm.PropertyChanged += Vm_PropertyChanged;
        }

        private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GemiReportViewModel.ShowDetail))
                ApplyDockState();
        }

        /// <summary>
        /// Reapplies the layout straight from the checkbox as well as through Vm_PropertyChanged,
        /// and because ApplyDockState rebuilds from scratch, running it twice for one toggle gives
        /// the same result.
        /// </summary>
        private void ChkDetail_Changed(object sender, RoutedEventArgs e) => ApplyDockState();

        // 분할 방향 토글 — 상하 ↔ 좌우
        private void BtnOrient_Click(object sender, RoutedEventArgs e)
        {
            _isHorizontalSplit = !_isHorizontalSplit;
            ApplyDockState();
        }

        /// <summary>
        /// True places master and detail side by side in columns, while false (the default) stacks
        /// them in rows; this is kept only on the page, not in the view model.
        /// </summary>
        private bool _isHorizontalSplit;

        /// <summary>
        /// Rebuilds the body grid's rows or columns from nothing each time, so every entry point
        /// yields the same layout for the same ShowDetail and orientation; it changes nothing while
        /// DataContext is not a GemiReportViewModel.
        /// </summary>
        private void ApplyDockState()
        {
            var vm = DataContext as GemiReportViewModel;
            if (vm is null) return;

            bool show = vm.ShowDetail;

            // Both collections are cleared because the previous orientation may have left either
            // one filled.
            BodyGrid.RowDefinitions.Clear();
            BodyGrid.ColumnDefinitions.Clear();

            // With detail hidden, one star row holds the master, and the splitter and detail pane
            // are collapsed rather than removed so they can be shown again later.
            if (!show)
            {
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
                BodySplitter.Visibility = Visibility.Collapsed;
                DetailHost.Visibility = Visibility.Collapsed;
                return;
            }

            DetailHost.Visibility = Visibility.Visible;
            BodySplitter.Visibility = Visibility.Visible;

            if (_isHorizontalSplit)
            {
                // Star, Auto, Star splits the width evenly around the splitter column, whose auto
                // width comes from the splitter's own Width of 4.
                BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
                Grid.SetRow(BodySplitter, 0); Grid.SetColumn(BodySplitter, 1);
                Grid.SetRow(DetailHost, 0); Grid.SetColumn(DetailHost, 2);

                // Height is reset to NaN (auto) so a fixed height of 4 left from the stacked
                // layout does not stop the splitter from stretching the full height.
                BodySplitter.Width = 4; BodySplitter.Height = double.NaN;
                BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
                BodySplitter.ResizeDirection = GridResizeDirection.Columns;
            }
            else
            {
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
                Grid.SetRow(BodySplitter, 1); Grid.SetColumn(BodySplitter, 0);
                Grid.SetRow(DetailHost, 2); Grid.SetColumn(DetailHost, 0);

                // Width is reset to NaN for the same reason, clearing the 4-wide setting left from
                // the side-by-side layout.
                BodySplitter.Height = 4; BodySplitter.Width = double.NaN;
                BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
                BodySplitter.ResizeDirection = GridResizeDirection.Rows;
            }
        }

        /// <summary>
        /// The queries run one after another, 13 awaits per selected partner, so charting five
        /// partners issues 65 queries before the window opens.
        /// </summary>
        private async void Chart_Click(object sender, RoutedEventArgs e)
        {
            GemiReportViewModel? vm = DataContext as GemiReportViewModel;
            if (vm == null) return;

            // Ctrl+클릭/Shift+클릭 다중선택된 행 (합계 행 제외)
            List<System.Data.DataRowView> selected = new List<System.Data.DataRowView>();
            foreach (var item in MainGrid.SelectedItems)
            {
                // Rows whose name is the total label are skipped because they are not a single
                // partner.
                if (item is System.Data.DataRowView drv && Calriren.CalrirenNull(drv["name"]) != "[합계]")
                    selected.Add(drv);
            }

            if (selected.Count == 0)
            {
                MessageBox.Show("차트로 표시할 거래처 행을 선택하세요.", "안내", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 기간: 11개월 전 ~ 기준일
            DateTime dd = vm.BaseDate;
            // For m = 1..12, slot m-1 holds dd.AddMonths(-12 + m) as yyyy-MM, so m = 1 gives
            // eleven months back and m = 12 the base month itself; slot 12 holds the full base
            // date.
            string[] labels = new string[13];     // 11~0개월전 + 기준일
            for (int m = 1; m <= 12; m++)
                labels[m - 1] = dd.AddMonths(-12 + m).ToString("yyyy-MM");
            labels[12] = dd.ToString("yyyy-MM-dd");

            string modeTitle = vm.IsPurchase ? "미지급금" : "미수금";
            // Purchase mode passes mgu 11 and sales mode passes mgu 21 to GetHmsAsync.
            int mguVal = vm.IsPurchase ? 11 : 21;

            List<TrendSeries> series = new List<TrendSeries>();

            // 선택한 거래처만 별도 DB 조회
            foreach (var drv in selected)
            {
                // Failures reading code or name are swallowed, and a row whose code is missing,
                // unconvertible, zero or negative is left out of the chart.
                long code = 0;
                string name = "";
                try { code = Convert.ToInt64(drv["code"]); } catch { }
                try { name = Calriren.CalrirenNull(drv["name"]); } catch { }
                if (code <= 0) continue;

                decimal[] hmsVals = new decimal[13];
                for (int m = 1; m <= 12; m++)
                    hmsVals[m - 1] = await GetHmsAsync(code, mguVal, labels[m - 1] + "-99");
                hmsVals[12] = await GetHmsAsync(code, mguVal, dd.ToString("yyyy-MM-dd"));

                series.Add(new TrendSeries
                {
                    Name = name,
                    Values = hmsVals,
                    AxisKind = TrendAxisKind.Primary,
                    ChartType = TrendChartType.Line,
                });
            }

            // This is reached when every selected row was skipped for lacking a usable code.
            if (series.Count == 0)
            {
                MessageBox.Show("선택한 거래처의 데이터를 가져오지 못했습니다.", "안내", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            TrendDataSource ds = new TrendDataSource
            {
                Title = $"{modeTitle} 추이 ({series.Count}개 거래처 × 13개월)",
                XAxisTitle = "",
                YAxisTitle = "잔액",
                Y2AxisTitle = null,
                Labels = labels,
                Series = series,
            };

            TrendWindow.ShowFor(Window.GetWindow(this), ds);
        }

        /// <summary>거래처 1개의 특정 시점 잔액(hms) 조회.</summary>
        private static async System.Threading.Tasks.Task<decimal> GetHmsAsync(long code, int mguVal, string mday)
        {
            // Picks the latest mtig row for the partner and mgu on or before mday, and ties on
            // mday go to the higher no1, so the last entry of that day wins.
            const string sql =
                "select hms from mtig" +
                " where code = @code and mgu = @mgu" +
                " and mday <= @mday order by mday desc, no1 desc limit 1";

            System.Data.DataTable dt = await CalrirenDB.DtAsync(sql, ("@code", code), ("@mgu", mguVal), ("@mday", mday));
            // No matching row is reported as 0, so the series still has a point for that month.
            return dt.Rows.Count == 0 ? 0 : Calriren.CalrirenDec(dt.Rows[0]["hms"]);
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is GemiReportViewModel vm)
                vm.PrintCommand.Execute(null);
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Closes whichever tab MainViewModel has selected, not a tab looked up for this page,
            // and does nothing when the window's DataContext is not a MainViewModel or no tab is
            // selected.
            var main = Window.GetWindow(this)?.DataContext as MainViewModel;
            if (main is null) return;
            var tab = main.SelectedTab;
            if (tab is null) return;
            main.CloseTabCommand.Execute(tab);
        }
    }
}
