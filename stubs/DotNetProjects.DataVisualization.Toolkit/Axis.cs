// Stand-in for DotNetProjects.DataVisualization.Toolkit: the axis types the ERP's charts use.
namespace System.Windows.Controls.DataVisualization.Charting;

public enum AxisOrientation { X, Y }

public enum AxisLocation { Left, Right }

/// <summary>An axis of a Chart; a Chart draws it, it is not a visual of its own.</summary>
public abstract class Axis : Control
{
    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
        nameof(Orientation), typeof(AxisOrientation), typeof(Axis), new PropertyMetadata(AxisOrientation.X, Changed));
    public static readonly DependencyProperty LocationProperty = DependencyProperty.Register(
        nameof(Location), typeof(AxisLocation), typeof(Axis), new PropertyMetadata(AxisLocation.Left, Changed));
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(object), typeof(Axis), new PropertyMetadata(null, Changed));

    public AxisOrientation Orientation { get => (AxisOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }

    /// <summary>For a value (Y) axis: the side of the plot its scale is drawn on.</summary>
    public AxisLocation Location { get => (AxisLocation)GetValue(LocationProperty); set => SetValue(LocationProperty, value); }

    /// <summary>Text drawn along the axis.</summary>
    public object? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    internal Chart? Owner { get; set; }

    protected static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((Axis)d).Owner?.Refresh();
}

/// <summary>A numeric value scale, fitted to the values of the series drawn against it.</summary>
public class LinearAxis : Axis
{
}

/// <summary>The category (X) scale: one slot per independent value.</summary>
public class CategoryAxis : Axis
{
    public static readonly DependencyProperty AxisLabelStyleProperty = DependencyProperty.Register(
        nameof(AxisLabelStyle), typeof(Style), typeof(CategoryAxis), new PropertyMetadata(null, Changed));

    /// <summary>Style of the category labels; a RotateTransform it sets (RenderTransform or LayoutTransform) turns the labels.</summary>
    public Style? AxisLabelStyle { get => (Style?)GetValue(AxisLabelStyleProperty); set => SetValue(AxisLabelStyleProperty, value); }
}
