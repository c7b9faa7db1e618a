// Stand-in for WPF-UI: reads the control templates of Templates.xaml (embedded) once.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Wpf.Ui.Controls;

internal static class Templates
{
    private static readonly ResourceDictionary Dictionary = Load();

    private static ResourceDictionary Load()
    {
        using var stream = typeof(Templates).Assembly.GetManifestResourceStream("Wpf.Ui.Templates.xaml")!;
        return (ResourceDictionary)XamlReader.Load(stream);
    }

    /// <summary>The template keyed by the control's type name.</summary>
    public static ControlTemplate Get<T>() => (ControlTemplate)Dictionary[typeof(T).Name];
}
