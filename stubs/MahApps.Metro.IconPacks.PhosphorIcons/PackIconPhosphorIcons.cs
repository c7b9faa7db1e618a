// Stand-in for MahApps.Metro.IconPacks.PhosphorIcons (PackIconPhosphorIcons), which the NuGet registry here does not serve.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MahApps.Metro.IconPacks;

/// <summary>The icons the ERP names.</summary>
public enum PackIconPhosphorIconsKind
{
    /// <summary>
    /// This stub defines only ChartLine, unlike the real pack, which has one member per Phosphor
    /// icon.
    /// </summary>
    ChartLine
}

/// <summary>Draws the chosen icon as strokes in Foreground, scaled to the control's size.</summary>
public class PackIconPhosphorIcons : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconPhosphorIconsKind), typeof(PackIconPhosphorIcons),
        new FrameworkPropertyMetadata(PackIconPhosphorIconsKind.ChartLine, FrameworkPropertyMetadataOptions.AffectsRender));

    static PackIconPhosphorIcons()
    {
        ForegroundProperty.OverrideMetadata(typeof(PackIconPhosphorIcons),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
    }

    public PackIconPhosphorIconsKind Kind
    {
        get => (PackIconPhosphorIconsKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    // Icon outlines on a 16 x 16 grid.
    private static Geometry GlyphOf(PackIconPhosphorIconsKind kind) => kind switch
    {
        // axes and a rising zig-zag line
        PackIconPhosphorIconsKind.ChartLine => Geometry.Parse("M2,2 L2,14 L14,14 M4,11 L7,7 L9,9 L13,4"),
        _ => Geometry.Empty,
    };

    protected override Size MeasureOverride(Size constraint) =>
        new(double.IsInfinity(constraint.Width) ? 16 : constraint.Width, double.IsInfinity(constraint.Height) ? 16 : constraint.Height);

    protected override void OnRender(DrawingContext dc)
    {
        double side = Math.Min(ActualWidth, ActualHeight);
        if (side <= 0) return;
        var geo = GlyphOf(Kind).Clone();
        double scale = side / 16;
        geo.Transform = new TransformGroup
        {
            Children = { new ScaleTransform(scale, scale), new TranslateTransform((ActualWidth - side) / 2, (ActualHeight - side) / 2) }
        };
        var pen = new Pen(Foreground, 1.5 * scale) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        dc.DrawGeometry(null, pen, geo);
    }
}
