// Stand-in for WPF-UI's Button: a standard WPF button whose Appearance picks its colours.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Secondary,
    Primary
}

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, (d, e) => ((Button)d).ApplyAppearance((ControlAppearance)e.NewValue)));

    /// <summary>Primary draws the button in the system accent (highlight) colours; Secondary keeps the standard look.</summary>
    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    private void ApplyAppearance(ControlAppearance appearance)
    {
        if (appearance == ControlAppearance.Primary)
        {
            SetValue(BackgroundProperty, SystemColors.HighlightBrush);
            SetValue(BorderBrushProperty, SystemColors.HighlightBrush);
            SetValue(ForegroundProperty, SystemColors.HighlightTextBrush);
        }
        else
        {
            ClearValue(BackgroundProperty);
            ClearValue(BorderBrushProperty);
            ClearValue(ForegroundProperty);
        }
    }
}
