// Stand-in for DotNetProjects.DataVisualization.Toolkit's Chart: draws its line, column and pie series, axes and legend in plain WPF.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Shapes;

namespace System.Windows.Controls.DataVisualization.Charting;

/// <summary>
/// A chart: the plot (element named "PlotArea") on the left, the legend on the right. Line and column series share
/// one category scale; a pie series, when present, is drawn alone.
/// </summary>
public class Chart : Control
{
    /// <summary>
    /// A fixed set of eight brushes, shared by every chart and picked by series index or wedge
    /// index; the toolkit's Chart instead has a settable Palette property of resource dictionaries.
    /// </summary>
    internal static readonly Brush[] Palette =
    {
        Brushes.SteelBlue, Brushes.IndianRed, Brushes.SeaGreen, Brushes.Goldenrod,
        Brushes.MediumPurple, Brushes.DarkCyan, Brushes.Orchid, Brushes.OliveDrab
    };

    private readonly DockPanel _root = new();
    private readonly StackPanel _legend = new() { Margin = new Thickness(8), VerticalAlignment = VerticalAlignment.Center };
    private readonly PlotArea _plot;

    public Chart()
    {
        _plot = new PlotArea(this) { Name = "PlotArea" };
        DockPanel.SetDock(_legend, Dock.Right);
        _root.Children.Add(_legend);
        _root.Children.Add(_plot);
        // The visual tree is built here in code, and the overrides below expose it as the only
        // visual child, so a control template set on this Chart is not shown, unlike the toolkit,
        // whose Chart is drawn from its template.
        AddVisualChild(_root);
        Series = new Owned<Series>(this, (s, c) => s.Owner = c);
        Axes = new Owned<Axis>(this, (a, c) => a.Owner = c);
    }

    public ObservableCollection<Series> Series { get; }

    public ObservableCollection<Axis> Axes { get; }

    // A collection that tells its items which chart they belong to and redraws the chart on every change.
    private sealed class Owned<T>(Chart chart, Action<T, Chart?> setOwner) : ObservableCollection<T>
    {
        protected override void InsertItem(int index, T item) { setOwner(item, chart); base.InsertItem(index, item); chart.Refresh(); }
        protected override void SetItem(int index, T item) { setOwner(this[index], null); setOwner(item, chart); base.SetItem(index, item); chart.Refresh(); }
        protected override void RemoveItem(int index) { setOwner(this[index], null); base.RemoveItem(index); chart.Refresh(); }
        protected override void ClearItems() { foreach (var item in this) setOwner(item, null); base.ClearItems(); chart.Refresh(); }
    }

    /// <summary>Redraws the plot and rebuilds the legend.</summary>
    internal void Refresh()
    {
        _plot.InvalidateVisual();
        _legend.Children.Clear();
        foreach (var (text, brush) in LegendEntries())
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new Rectangle { Width = 12, Height = 12, Fill = brush, Margin = new Thickness(0, 0, 6, 0) });
            row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            _legend.Children.Add(row);
        }
    }

    private IEnumerable<(string, Brush)> LegendEntries()
    {
        if (Series.OfType<PieSeries>().FirstOrDefault() is { } pie)
            return pie.Points().Where(p => p.Value > 0).Select((p, i) => (p.Category, Palette[i % Palette.Length]));
        return Series.OfType<AxisSeries>().Select(s => (s.Title?.ToString() ?? "", BrushOf(s)));
    }

    internal Brush BrushOf(DataPointSeries s) => s.StyledBrush() ?? Palette[Math.Max(0, Series.IndexOf(s)) % Palette.Length];

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => index == 0 ? _root : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size constraint)
    {
        _root.Measure(constraint);
        return _root.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _root.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Background != null) dc.DrawRectangle(Background, null, new Rect(RenderSize));
    }
}

/// <summary>The drawing surface of a Chart: axes, grid lines, columns, lines and pie wedges.</summary>
internal sealed class PlotArea : FrameworkElement
{
    private readonly Chart _chart;

    public PlotArea(Chart chart) => _chart = chart;

    protected override Size MeasureOverride(Size availableSize) => new(
        double.IsInfinity(availableSize.Width) ? 300 : availableSize.Width,
        double.IsInfinity(availableSize.Height) ? 200 : availableSize.Height);

    private FormattedText Text(string s) => new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface(_chart.FontFamily, _chart.FontStyle, _chart.FontWeight, _chart.FontStretch),
        _chart.FontSize, _chart.Foreground ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_chart.Series.OfType<PieSeries>().FirstOrDefault() is { } pie) DrawPie(dc, pie);
        else DrawAxisSeries(dc, _chart.Series.OfType<AxisSeries>().ToList());
    }

    private void DrawPie(DrawingContext dc, PieSeries pie)
    {
        var slices = pie.Points().Where(p => p.Value > 0).ToList();
        double total = slices.Sum(p => p.Value);
        double r = Math.Min(ActualWidth, ActualHeight) / 2 - 8;
        if (total <= 0 || r <= 0) return;
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        var pen = new Pen(Brushes.White, 1);
        double angle = -90;
        for (int i = 0; i < slices.Count; i++)
        {
            var brush = Chart.Palette[i % Chart.Palette.Length];
            double sweep = slices[i].Value / total * 360;
            if (sweep >= 359.999) { dc.DrawEllipse(brush, pen, c, r, r); break; }
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(c, true, true);
                ctx.LineTo(OnCircle(c, r, angle), true, false);
                ctx.ArcTo(OnCircle(c, r, angle + sweep), new Size(r, r), 0, sweep > 180, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(brush, pen, g);
            angle += sweep;
        }
    }

    private static Point OnCircle(Point c, double r, double deg) =>
        new(c.X + r * Math.Cos(deg * Math.PI / 180), c.Y + r * Math.Sin(deg * Math.PI / 180));

    private void DrawAxisSeries(DrawingContext dc, List<AxisSeries> series)
    {
        var points = series.Select(s => s.Points()).ToList();
        var cats = points.SelectMany(p => p.Select(x => x.Category)).Distinct().ToList();
        if (cats.Count == 0) return;

        // Each series is scaled on its own value axis when it names one on the right, else on the primary (left) one.
        var primary = _chart.Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Orientation == AxisOrientation.Y && a.Location == AxisLocation.Left);
        Axis? SideOf(AxisSeries s) => s.DependentRangeAxis is { Location: AxisLocation.Right } a ? a : null;
        var secondary = series.Select(SideOf).FirstOrDefault(a => a != null);
        var left = Range(series.Where(s => SideOf(s) == null).SelectMany(s => points[series.IndexOf(s)]));
        var right = secondary == null ? left : Range(series.Where(s => SideOf(s) != null).SelectMany(s => points[series.IndexOf(s)]));

        var catAxis = series.Select(s => s.IndependentAxis).OfType<CategoryAxis>().FirstOrDefault()
                      ?? _chart.Axes.OfType<CategoryAxis>().FirstOrDefault();
        double angle = LabelAngle(catAxis?.AxisLabelStyle);
        var labels = cats.Select(Text).ToList();
        double rad = angle * Math.PI / 180;
        double labelH = labels.Max(t => Math.Abs(t.Width * Math.Sin(rad)) + t.Height * Math.Cos(rad));

        double marginL = 8 + TickWidth(left) + (primary?.Title != null ? 20 : 0);
        double marginR = secondary == null ? 12 : 8 + TickWidth(right) + (secondary.Title != null ? 20 : 0);
        var plot = new Rect(marginL, 8, Math.Max(1, ActualWidth - marginL - marginR), Math.Max(1, ActualHeight - 16 - labelH));
        var fg = _chart.Foreground ?? Brushes.Black;
        var gridPen = new Pen(Brushes.LightGray, 1);
        var axisPen = new Pen(fg, 1);

        // value scales with grid lines from the primary one
        double Y((double Min, double Max, double Step) rg, double v) => plot.Bottom - (v - rg.Min) / (rg.Max - rg.Min) * plot.Height;
        for (double v = left.Min; v <= left.Max + left.Step / 2; v += left.Step)
        {
            dc.DrawLine(gridPen, new Point(plot.Left, Y(left, v)), new Point(plot.Right, Y(left, v)));
            var t = Text(v.ToString("#,##0.##", CultureInfo.CurrentCulture));
            dc.DrawText(t, new Point(plot.Left - 4 - t.Width, Y(left, v) - t.Height / 2));
        }
        if (secondary != null)
            for (double v = right.Min; v <= right.Max + right.Step / 2; v += right.Step)
            {
                var t = Text(v.ToString("#,##0.##", CultureInfo.CurrentCulture));
                dc.DrawText(t, new Point(plot.Right + 4, Y(right, v) - t.Height / 2));
            }
        DrawTitle(dc, primary?.Title, new Point(2, plot.Top + plot.Height / 2), -90);
        DrawTitle(dc, secondary?.Title, new Point(ActualWidth - 2, plot.Top + plot.Height / 2), 90);
        dc.DrawLine(axisPen, plot.BottomLeft, plot.TopLeft);
        dc.DrawLine(axisPen, plot.BottomLeft, plot.BottomRight);
        if (secondary != null) dc.DrawLine(axisPen, plot.BottomRight, plot.TopRight);

        // category labels: every k-th one when unrotated labels would overlap
        double band = plot.Width / cats.Count;
        int every = angle == 0 ? Math.Max(1, (int)Math.Ceiling((labels.Max(t => t.Width) + 4) / band)) : 1;
        for (int i = 0; i < cats.Count; i += every)
        {
            var t = labels[i];
            var at = new Point(plot.Left + band * (i + 0.5), plot.Bottom + 4);
            if (angle == 0) { dc.DrawText(t, new Point(at.X - t.Width / 2, at.Y)); continue; }
            dc.PushTransform(new RotateTransform(angle, at.X, at.Y));
            dc.DrawText(t, new Point(angle < 0 ? at.X - t.Width : at.X, at.Y));
            dc.Pop();
        }

        // columns side by side within each category, then lines over them
        var columns = series.OfType<ColumnSeries>().ToList();
        double colW = band * 0.8 / Math.Max(1, columns.Count);
        for (int k = 0; k < columns.Count; k++)
        {
            var s = columns[k];
            var rg = SideOf(s) == null ? left : right;
            var brush = _chart.BrushOf(s);
            foreach (var (cat, v) in points[series.IndexOf(s)])
            {
                double x = plot.Left + band * cats.IndexOf(cat) + band * 0.1 + colW * k;
                double y0 = Y(rg, Math.Clamp(0, rg.Min, rg.Max)), y1 = Y(rg, v);
                dc.DrawRectangle(brush, null, new Rect(x, Math.Min(y0, y1), Math.Max(1, colW - 1), Math.Abs(y1 - y0)));
            }
        }
        foreach (var s in series.OfType<LineSeries>())
        {
            var rg = SideOf(s) == null ? left : right;
            var brush = _chart.BrushOf(s);
            var pen = new Pen(brush, 2);
            var pts = points[series.IndexOf(s)]
                .Select(p => new Point(plot.Left + band * (cats.IndexOf(p.Category) + 0.5), Y(rg, p.Value))).ToList();
            for (int i = 1; i < pts.Count; i++) dc.DrawLine(pen, pts[i - 1], pts[i]);
            foreach (var p in pts) dc.DrawEllipse(brush, null, p, 3.5, 3.5);
        }
    }

    private void DrawTitle(DrawingContext dc, object? title, Point at, double angle)
    {
        if (title == null) return;
        var t = Text(title.ToString() ?? "");
        dc.PushTransform(new RotateTransform(angle, at.X, at.Y));
        dc.DrawText(t, new Point(at.X - t.Width / 2, at.Y));
        dc.Pop();
    }

    private double TickWidth((double Min, double Max, double Step) rg) =>
        Math.Max(Text(rg.Min.ToString("#,##0.##", CultureInfo.CurrentCulture)).Width,
                 Text(rg.Max.ToString("#,##0.##", CultureInfo.CurrentCulture)).Width) + 4;

    /// <summary>A scale from zero or below to the largest value or above, in about five round steps.</summary>
    private static (double Min, double Max, double Step) Range(IEnumerable<(string Category, double Value)> pts)
    {
        var values = pts.Select(p => p.Value).ToList();
        double min = Math.Min(0, values.DefaultIfEmpty(0).Min()), max = Math.Max(0, values.DefaultIfEmpty(0).Max());
        if (max - min <= 0) max = min + 1;
        double rough = (max - min) / 5, mag = Math.Pow(10, Math.Floor(Math.Log10(rough))), norm = rough / mag;
        double step = (norm <= 1 ? 1 : norm <= 2 ? 2 : norm <= 5 ? 5 : 10) * mag;
        return (Math.Floor(min / step) * step, Math.Ceiling(max / step) * step, step);
    }

    /// <summary>The angle of a RotateTransform that the label style sets as RenderTransform or LayoutTransform.</summary>
    private static double LabelAngle(Style? style)
    {
        for (; style != null; style = style.BasedOn)
            foreach (var setter in style.Setters.OfType<Setter>())
                if (setter.Property?.Name is "RenderTransform" or "LayoutTransform" && setter.Value is RotateTransform rt)
                    return rt.Angle;
        return 0;
    }
}
