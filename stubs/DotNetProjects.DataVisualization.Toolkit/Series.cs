// Stand-in for DotNetProjects.DataVisualization.Toolkit: the series and data point types the ERP's charts use.
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Media;

namespace System.Windows.Controls.DataVisualization.Charting;

/// <summary>One data series of a Chart: the items of ItemsSource, read through the two value paths.</summary>
public abstract class Series : Control
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(object), typeof(Series), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(IEnumerable), typeof(Series), new PropertyMetadata(null, ItemsSourceChanged));
    public static readonly DependencyProperty IndependentValuePathProperty = DependencyProperty.Register(
        nameof(IndependentValuePath), typeof(string), typeof(Series), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty DependentValuePathProperty = DependencyProperty.Register(
        nameof(DependentValuePath), typeof(string), typeof(Series), new PropertyMetadata(null, Changed));

    /// <summary>Name shown in the legend.</summary>
    public object? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    /// <summary>Property path (dotted) of the category of an item; empty means the item itself.</summary>
    public string? IndependentValuePath { get => (string?)GetValue(IndependentValuePathProperty); set => SetValue(IndependentValuePathProperty, value); }
    /// <summary>Property path (dotted) of the numeric value of an item; empty means the item itself.</summary>
    public string? DependentValuePath { get => (string?)GetValue(DependentValuePathProperty); set => SetValue(DependentValuePathProperty, value); }

    internal Chart? Owner { get; set; }

    protected static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((Series)d).Owner?.Refresh();

    private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var s = (Series)d;
        if (e.OldValue is INotifyCollectionChanged o) o.CollectionChanged -= s.ItemsChanged;
        if (e.NewValue is INotifyCollectionChanged n) n.CollectionChanged += s.ItemsChanged;
        s.Owner?.Refresh();
    }

    private void ItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Owner?.Refresh();

    /// <summary>(category text, value) of every item; items whose value is not a number are left out.</summary>
    internal List<(string Category, double Value)> Points()
    {
        var list = new List<(string, double)>();
        if (ItemsSource == null) return list;
        foreach (var item in ItemsSource)
        {
            var v = Read(item, DependentValuePath);
            if (v == null || v is DBNull) continue;
            double value;
            try { value = Convert.ToDouble(v, Globalization.CultureInfo.CurrentCulture); }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { continue; }
            if (double.IsNaN(value) || double.IsInfinity(value)) continue;
            list.Add((Read(item, IndependentValuePath)?.ToString() ?? "", value));
        }
        return list;
    }

    private static object? Read(object? item, string? path)
    {
        if (string.IsNullOrEmpty(path)) return item;
        foreach (var name in path.Split('.'))
        {
            if (item == null) return null;
            item = item.GetType().GetProperty(name)?.GetValue(item);
        }
        return item;
    }
}

/// <summary>A series whose points can be styled; the Background a DataPointStyle sets is the series colour.</summary>
public abstract class DataPointSeries : Series
{
    public static readonly DependencyProperty DataPointStyleProperty = DependencyProperty.Register(
        nameof(DataPointStyle), typeof(Style), typeof(DataPointSeries), new PropertyMetadata(null, Changed));

    public Style? DataPointStyle { get => (Style?)GetValue(DataPointStyleProperty); set => SetValue(DataPointStyleProperty, value); }

    /// <summary>The kind of point this series draws, which its DataPointStyle targets.</summary>
    internal abstract DataPoint CreatePoint();

    /// <summary>The Background that DataPointStyle gives a point, or null when it gives none.</summary>
    internal Brush? StyledBrush()
    {
        if (DataPointStyle == null) return null;
        var point = CreatePoint();
        try { point.Style = DataPointStyle; }
        catch (InvalidOperationException) { return null; }
        return point.Background;
    }
}

/// <summary>A series drawn against a value axis and a category axis.</summary>
public abstract class AxisSeries : DataPointSeries
{
    public static readonly DependencyProperty DependentRangeAxisProperty = DependencyProperty.Register(
        nameof(DependentRangeAxis), typeof(Axis), typeof(AxisSeries), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty IndependentAxisProperty = DependencyProperty.Register(
        nameof(IndependentAxis), typeof(Axis), typeof(AxisSeries), new PropertyMetadata(null, Changed));

    /// <summary>The value axis this series is scaled on; null means the chart's primary one.</summary>
    public Axis? DependentRangeAxis { get => (Axis?)GetValue(DependentRangeAxisProperty); set => SetValue(DependentRangeAxisProperty, value); }
    /// <summary>The category axis whose label style this series' categories use.</summary>
    public Axis? IndependentAxis { get => (Axis?)GetValue(IndependentAxisProperty); set => SetValue(IndependentAxisProperty, value); }
}

/// <summary>Points joined by a line, one per category.</summary>
public class LineSeries : AxisSeries
{
    internal override DataPoint CreatePoint() => new LineDataPoint();
}

/// <summary>One column per category, side by side with the other column series.</summary>
public class ColumnSeries : AxisSeries
{
    internal override DataPoint CreatePoint() => new ColumnDataPoint();
}

/// <summary>One wedge per item, sized by its share of the total of the positive values.</summary>
public class PieSeries : DataPointSeries
{
    internal override DataPoint CreatePoint() => new PieDataPoint();
}

/// <summary>A point of a series; only its style's Background is used, as the series colour.</summary>
public abstract class DataPoint : Control
{
}

public class LineDataPoint : DataPoint
{
}

public class ColumnDataPoint : DataPoint
{
}

internal sealed class PieDataPoint : DataPoint
{
}
