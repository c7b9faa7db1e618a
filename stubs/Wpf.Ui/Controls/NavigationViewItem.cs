// Stand-in for WPF-UI's NavigationViewItem: a menu entry with a clickable header and, when expanded, its child items.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public class NavigationViewItem : ContentControl
{
    public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
        nameof(IsExpanded), typeof(bool), typeof(NavigationViewItem),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>Raised on the item itself (it does not bubble to a parent item) when its header is clicked.</summary>
    public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
        nameof(Click), RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(NavigationViewItem));

    private System.Windows.Controls.Button? _header;
    private FrameworkElement? _chevron;
    private bool _selected;


    public NavigationViewItem()
    {
        Template = Templates.Get<NavigationViewItem>();
        Focusable = false;
        ((INotifyCollectionChanged)MenuItems).CollectionChanged += (_, _) => UpdateChevron();
    }

    /// <summary>Child items, listed under the header while IsExpanded is true.</summary>
    public IList MenuItems { get; } = new ObservableCollection<object>();

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public event RoutedEventHandler Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (_header != null) _header.Click -= Header_Click;
        _header = GetTemplateChild("PART_Header") as System.Windows.Controls.Button;
        _chevron = GetTemplateChild("PART_Chevron") as FrameworkElement;
        if (_header != null) _header.Click += Header_Click;
        UpdateChevron();
        SetSelected(_selected);
    }

    // The header button's own click stops here; the item raises its Click, then tells its NavigationView
    // unless a handler marked the click handled.
    private void Header_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var args = new RoutedEventArgs(ClickEvent, this);
        RaiseEvent(args);
        if (!args.Handled)
            NavigationView.OwnerOf(this)?.OnItemClicked(this);
    }

    internal void SetSelected(bool selected)
    {
        _selected = selected;
        if (_header == null) return;
        if (selected) _header.SetValue(BackgroundProperty, SystemColors.HighlightBrush);
        else _header.ClearValue(BackgroundProperty);
        if (selected) _header.SetValue(ForegroundProperty, SystemColors.HighlightTextBrush);
        else _header.ClearValue(ForegroundProperty);
    }

    private void UpdateChevron()
    {
        if (_chevron != null) _chevron.Visibility = MenuItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
