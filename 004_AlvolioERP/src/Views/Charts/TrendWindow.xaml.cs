/*
 * Shows a TrendDataSource as a line or column chart with one series per data series, or as a
 * single pie or doughnut of per-series totals, and can save the chart as PNG or the data as an
 * Excel table. Load stores the data, and BuildSeries then rebuilds every series and axis from
 * scratch; the radio buttons and label checkbox call it again on each change. The pie path removes
 * the axes, and the line and column path adds them back. Doughnut mode draws a white ellipse over
 * the pie's centre after layout and moves it when the grid is resized.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows.Media;
using Microsoft.Win32;
using Alvolio.ERP.Models.Charts;
using System.Linq;

namespace Alvolio.ERP.Views.Charts;

/// <summary>
/// 다중 시리즈 추이 차트 창 (Line / Column / Pie / Doughnut)
/// </summary>
public partial class TrendWindow : Window
{
    /// <summary>
    /// Series colours are picked by series index modulo 8, so the ninth series reuses the first
    /// brush.
    /// </summary>
    private static readonly Brush[] _palette =
    {
        new SolidColorBrush(Color.FromRgb(66, 122, 199)),
        new SolidColorBrush(Color.FromRgb(224, 90, 58)),
        new SolidColorBrush(Color.FromRgb(77, 168, 110)),
        new SolidColorBrush(Color.FromRgb(240, 165, 32)),
        new SolidColorBrush(Color.FromRgb(139, 92, 184)),
        new SolidColorBrush(Color.FromRgb(43, 156, 196)),
        new SolidColorBrush(Color.FromRgb(196, 110, 168)),
        new SolidColorBrush(Color.FromRgb(122, 140, 58))
    };
    /// <summary>
    /// Stays null until Load runs, so BuildSeries and SaveExcel_Click do nothing when called before
    /// then.
    /// </summary>
    private TrendDataSource? _data;
    /// <summary>
    /// This axis exists only while the chart has more than 12 labels. ManageXAxis removes it and
    /// creates it again on every rebuild.
    /// </summary>
    private CategoryAxis? _xAxis;
    public TrendWindow() => InitializeComponent();

    /// <summary>
    /// Owner is set before Show so that CenterOwner can place the window, and the data is loaded
    /// before the window appears. Show does not block the owner.
    /// </summary>
    public static void ShowFor(Window owner, TrendDataSource data)
    {
        var win = new TrendWindow { Owner = owner, Title = data.Title };
        win.Load(data);
        win.Show();
    }

    private void Load(TrendDataSource data)
    {
        // Series that all ask for columns start in column mode (before _data is set, so the
        // Checked handler does not build twice).
        if (data.Series.Count > 0 && data.Series.All(s => s.ChartType == TrendChartType.Column))
            RbColumn.IsChecked = true;
        _data = data;
        // The title stays on PrimaryYAxis while pie mode removes the axis, so it returns when the
        // axis is added back.
        PrimaryYAxis.Title = _data.YAxisTitle;
        BuildSeries();
    }

    private void BuildSeries()
    {
        if (_data == null) return;
        // Old series and any doughnut hole are cleared first, so each chart type always starts
        // from an empty chart.
        MainChart.Series.Clear();
        HideDoughnutHole();
        bool pie = RbPie.IsChecked == true;
        bool isDoughnut = RbDoughnut.IsChecked == true;
        bool showLabel = ChkLabel.IsChecked == true;
        bool line = RbLine.IsChecked == true;

        if (pie || isDoughnut)
        {
            // ── 파이용 축 제거 ────────────────────────────────
            ManageXAxis(false);
            // 파이차트에서는 축 제거
            if (MainChart.Axes.Contains(PrimaryYAxis))
                MainChart.Axes.Remove(PrimaryYAxis);
            BuildPieSeries(isDoughnut, showLabel);
            return;
        }

        // ── 축 초기화 ─────────────────────────────────────────
        if (!MainChart.Axes.Contains(PrimaryYAxis))
            MainChart.Axes.Add(PrimaryYAxis);

        // The pie path replaces the window title, so the line and column path sets it back to the
        // data title.
        Title = _data.Title;
        // For example, 24 monthly labels get a rotated category axis, while 12 or fewer use the
        // chart's default axis.
        ManageXAxis(_data.Labels.Length > 12);

        // 보조 Y 축
        LinearAxis? y2Axis = null;
        // A right-hand axis is created only when some series is Secondary and Y2AxisTitle is
        // non-empty. Otherwise Secondary series are plotted against the primary axis.
        if (_data.Series.Any(s => s.AxisKind == TrendAxisKind.Secondary) && !string.IsNullOrEmpty(_data.Y2AxisTitle))
            y2Axis = new LinearAxis
            {
                Orientation = AxisOrientation.Y,
                Location = AxisLocation.Right,
                Title = _data.Y2AxisTitle
            };

        // ── 시리즈 생성 ───────────────────────────────────────
        for (int idx = 0; idx < _data.Series.Count; idx++)
        {
            var s = _data.Series[idx];
            var brush = _palette[idx % _palette.Length];

            // Values are read by label position, so each series needs at least Labels.Length
            // values. Any extra values are ignored.
            var points = _data.Labels.Select((lbl, i) => new TrendPoint
            {
                Label = lbl,
                Value = s.Values[i]
            }).ToList();

            // The pie and doughnut cases returned earlier, so an unchecked line button here means
            // column.
            if (line)
            {
                var ls = new LineSeries
                {
                    Title = s.Name,
                    IndependentValuePath = nameof(TrendPoint.Label),
                    DependentValuePath = nameof(TrendPoint.Value),
                    ItemsSource = points,
                    DataPointStyle = MakeLineStyle(brush, showLabel)
                };
                if (s.AxisKind == TrendAxisKind.Secondary && y2Axis != null)
                    ls.DependentRangeAxis = y2Axis;
                // Every series is attached to the same rotated axis, so they all share one
                // category scale.
                if (_xAxis != null)
                    ls.IndependentAxis = _xAxis;
                MainChart.Series.Add(ls);
            }
            else
            {
                var cs = new ColumnSeries
                {
                    Title = s.Name,
                    IndependentValuePath = nameof(TrendPoint.Label),
                    DependentValuePath = nameof(TrendPoint.Value),
                    ItemsSource = points,
                    DataPointStyle = MakeColumnStyle(brush, showLabel)
                };
                if (s.AxisKind == TrendAxisKind.Secondary && y2Axis != null)
                    cs.DependentRangeAxis = y2Axis;
                if (_xAxis != null)
                    cs.IndependentAxis = _xAxis;
                MainChart.Series.Add(cs);
            }
        }
    }

    /// <summary>
    /// Always removes the previous custom axis. When the RotatedAxisLabel resource is missing, the
    /// new axis gets a null label style.
    /// </summary>
    private void ManageXAxis(bool rotate)
    {
        if (_xAxis != null)
        {
            MainChart.Axes.Remove(_xAxis);
            _xAxis = null;
        }
        if (!rotate) return;
        _xAxis = new CategoryAxis
        {
            Orientation = AxisOrientation.X,
            AxisLabelStyle = TryFindResource("RotatedAxisLabel") as Style
        };
        MainChart.Axes.Add(_xAxis);
    }

    // 파이차트: _data.Series 중 출고 시리즈 우선, 없으면 전체 시리즈 사용
    private void BuildPieSeries(bool isDoughnut, bool showLabel)
    {
        // The null-forgiving operator holds because the only caller, BuildSeries, already returned
        // when _data was null.
        if (_data!.Series.Count == 0) return;

        var outboundSeries = _data.Series
            .Where(s => s.Name.StartsWith("[출고]"))
            .ToList();

        // outbound 우선, 없으면 전체 시리즈
        bool hasOutbound = outboundSeries.Count > 0;
        // When no name starts with "[출고]", every series is used and the pie is titled with "입고".
        var targetSeries = hasOutbound ? outboundSeries : _data.Series;
        string typeName = hasOutbound ? "출고" : "입고";

        // 대상 시리즈 전체 합계
        decimal totalSpan = targetSeries.Sum(s => s.Values.Sum(v => Math.Max(0, v)));

        // 시리즈별 합산 (하나의 파이에 상품별 비중으로 표시)
        var slices = new List<TrendPoint>();
        foreach (var s in targetSeries)
        {
            decimal total = s.Values.Sum(v => Math.Max(0, v)); // 음수 제외
            // Series with no positive total get no slice, so there can be fewer slices than
            // series.
            if (total <= 0) continue;
            decimal pct = totalSpan > 0 ? total / totalSpan : 0;
            // [출고][입고] 태그 제거하고 상품명만 표시
            string productName = s.Name.StartsWith("[출고] ") ? s.Name.Substring("[출고] ".Length)
                               : s.Name.StartsWith("[입고] ") ? s.Name.Substring("[입고] ".Length)
                               : s.Name;
            // With labels on, the numbers become part of the category text, for example "Name ·
            // 1,500 · 25.0%".
            slices.Add(new TrendPoint
            {
                Label = showLabel ? $"{productName} · {total:#,##0} · {pct:0.0%}" : productName,
                Value = total
            });
        }

        // When nothing is drawn, the window title is left as it was.
        if (slices.Count == 0) return;

        // 파이는 하나로 통합
        var singlePie = new PieSeries
        {
            Title = $"상품별 {typeName} 구성비",
            IndependentValuePath = nameof(TrendPoint.Label),
            DependentValuePath = nameof(TrendPoint.Value),
            ItemsSource = slices
        };

        MainChart.Series.Add(singlePie);
        Title = $"상품별 {typeName} 구성비";

        // 렌더 후 도넛 구멍 표시
        if (isDoughnut)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                new Action(ShowDoughnutHole));
    }

    private void HideDoughnutHole()
    {
        DoughnutHole.Visibility = Visibility.Collapsed;
    }

    private void ShowDoughnutHole()
    {
        // PlotArea = 실제 파이가 그려지는 영역 (레이블·범례 제외)
        var plotArea = FindVisualChild<FrameworkElement>(MainChart, "PlotArea");

        double plotW, plotH, offsetX, offsetY;
        // The plot area's origin is converted into ChartGrid coordinates because the hole's canvas
        // lies over the whole grid.
        if (plotArea != null && plotArea.IsLoaded && plotArea.ActualWidth > 0)
        {
            plotW = plotArea.ActualWidth;
            plotH = plotArea.ActualHeight;
            var pt = plotArea.TranslatePoint(new Point(0, 0), ChartGrid);
            offsetX = pt.X;
            offsetY = pt.Y;
        }
        else
        {
            // PlotArea를 못 찾으면 차트 크기에서 범례·여백을 뺀 영역 사용
            plotW = MainChart.ActualWidth - 170; // 범례+여백 예상
            plotH = MainChart.ActualHeight - 70;
            offsetX = 8;
            offsetY = 8;
        }

        // For example, a 400×300 area at (10,20) gives d = 105, so the hole goes at left 157.5 and
        // top 117.5.
        double d = Math.Min(plotW, plotH) * 0.35;  // 영역의 35% = 구멍 지름
        Canvas.SetLeft(DoughnutHole, offsetX + plotW / 2d - d / 2);
        Canvas.SetTop(DoughnutHole, offsetY + plotH / 2d - d / 2);
        DoughnutHole.Width = d;
        DoughnutHole.Height = d;
        DoughnutHole.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The hole is recalculated only while it is shown, so resizing in other chart modes does
    /// nothing here.
    /// </summary>
    private void ChartGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DoughnutHole.Visibility == Visibility.Visible)
            ShowDoughnutHole();
    }

    private Style MakeLineStyle(Brush brush, bool showLabel)
    {
        var keyName = showLabel ? "LinePointWithLabel" : "LinePointNoLabel";
        var baseStyle = TryFindResource(keyName) as Style;
        // The resource style, or null when the key is missing, is used as the base, and only
        // Background is set on top of it for the series colour.
        var style = new Style(typeof(LineDataPoint), baseStyle);
        style.Setters.Add(new Setter(BackgroundProperty, brush));
        return style;
    }

    private Style MakeColumnStyle(Brush brush, bool showLabel)
    {
        // The base style follows showLabel, as it does for line points.
        var keyName = showLabel ? "ColPointWithLabel" : "ColPointNoLabel";
        var baseStyle = TryFindResource(keyName) as Style;
        var style = new Style(typeof(ColumnDataPoint), baseStyle);
        style.Setters.Add(new Setter(BackgroundProperty, brush));
        return style;
    }

    // ── 이미지 저장 ──────────────────────────────────────────
    private void SaveImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "PNG 이미지 (*.png)|*.png",
            FileName = $"chart_{DateTime.Now:yyyyMMdd_HHmmss}.png"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // Only MainChart is rendered, at its current size truncated to whole pixels and 96
            // DPI. The doughnut hole is on a sibling canvas, so it is not in the image.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)MainChart.ActualWidth, (int)MainChart.ActualHeight,
                96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(MainChart);
            using var fs = System.IO.File.Create(dlg.FileName);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            encoder.Save(fs);
            MessageBox.Show($"저장:\n{dlg.FileName}", "이미지 저장", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show($"저장 실패: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // ── Excel 저장 ───────────────────────────────────────────
    private void SaveExcel_Click(object sender, RoutedEventArgs e)
    {
        if (_data == null) return;
        var dlg = new SaveFileDialog
        {
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"chart_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var dt = new DataTable();
            // Column 0 holds the labels and each series adds one column named after it. Series
            // with duplicate names make DataTable throw, which the catch below reports.
            dt.Columns.Add("구분");
            foreach (var s in _data.Series) dt.Columns.Add(s.Name);
            for (int i = 0; i < _data.Labels.Length; i++)
            {
                var row = dt.NewRow();
                row[0] = _data.Labels[i];
                for (int j = 0; j < _data.Series.Count; j++)
                    row[j + 1] = _data.Series[j].Values[i];
                dt.Rows.Add(row);
            }
            using var wb = new ClosedXML.Excel.XLWorkbook();
            wb.AddWorksheet("차트 데이터").Cell(1, 1).InsertTable(dt, "T", true);
            wb.SaveAs(dlg.FileName);
            MessageBox.Show($"저장:\n{dlg.FileName}", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show($"Excel 저장 실패: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Only the newly checked radio button raises Checked, so each type switch rebuilds once.
    /// </summary>
    private void ChartType_Changed(object sender, RoutedEventArgs e) => BuildSeries();
    private void Label_Changed(object sender, RoutedEventArgs e) => BuildSeries();

    // ── VisualTreeHelper 재귀 탐색 ────────────────────────────
    private static T? FindVisualChild<T>(DependencyObject parent, string name)
        where T : FrameworkElement
    {
        // Searches depth-first and returns the first element with a matching name, or null when
        // none is found, as happens before the template is applied.
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T fe && fe.Name == name) return fe;
            var found = FindVisualChild<T>(child, name);
            if (found != null) return found;
        }
        return null;
    }

    // ── 추이 차트 데이터 모델 ─────────────────────────────────
    private sealed class TrendPoint
    {
        /// <summary>
        /// The chart series bind to these properties through nameof paths, so renaming a property
        /// keeps the bindings in step.
        /// </summary>
        public string Label { get; init; } = "";
        public decimal Value { get; init; }
    }
}
