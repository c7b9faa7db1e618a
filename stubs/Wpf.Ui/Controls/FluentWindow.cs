// Stand-in for WPF-UI's FluentWindow: a plain Window whose content can reach up into the title bar.
using System.Windows;
using System.Windows.Shell;

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
        new PropertyMetadata(false, (d, e) => ((FluentWindow)d).ApplyChrome((bool)e.NewValue)));

    /// <summary>
    /// True lays the content over the whole window, title bar included: the top 32 pixels still drag the window,
    /// and no caption buttons are drawn, so the content must offer its own way to close.
    /// </summary>
    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    private void ApplyChrome(bool extend) =>
        WindowChrome.SetWindowChrome(this, extend
            ? new WindowChrome
            {
                CaptionHeight = 32,
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                UseAeroCaptionButtons = false
            }
            : null);
}
