/*
 * A Freezable whose only state is the Data dependency property. XAML can bind Data once and then
 * read the value back through the proxy instance.
 */
using System.Windows;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// WPF Binding이 Freezable(CollectionViewSource 등)의 상속 DataContext 전파에서
/// 누락되는 문제를 우회하는 Proxy 패턴.
/// DataContext는 null, Data 프로퍼티로만 바인딩.
/// </summary>
public class BindingProxy : System.Windows.Freezable
{
    /// <summary>
    /// Freezable requires this override. WPF calls it to create the new instance when the proxy is
    /// cloned.
    /// </summary>
    protected override System.Windows.Freezable CreateInstanceCore()
        => new BindingProxy();

    public object? Data
    {
        get => (object?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy),
            new PropertyMetadata(null));
}
