// Stand-in for WPF-UI's NavigationView: a collapsible menu pane (MenuItems above, FooterMenuItems below) beside its Content.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);

public class NavigationView : ContentControl
{
    public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register(
        nameof(IsPaneOpen), typeof(bool), typeof(NavigationView),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));


    public NavigationView() => Template = Templates.Get<NavigationView>();

    /// <summary>Items of the upper list; NavigationViewItems are shown as they are.</summary>
    public IList MenuItems { get; } = new ObservableCollection<object>();

    /// <summary>Items of the lower list, under the upper one.</summary>
    public IList FooterMenuItems { get; } = new ObservableCollection<object>();

    /// <summary>True shows the full-width pane, false narrows it to a strip; the toggle button at its top flips it.</summary>
    public bool IsPaneOpen
    {
        get => (bool)GetValue(IsPaneOpenProperty);
        set => SetValue(IsPaneOpenProperty, value);
    }

    /// <summary>The item clicked last, at any depth.</summary>
    public object? SelectedItem { get; private set; }

    /// <summary>Raised when a click selects an item other than the selected one.</summary>
    public event TypedEventHandler<NavigationView, RoutedEventArgs>? SelectionChanged;

    /// <summary>Raised on every item click, after the selection is updated.</summary>
    public event TypedEventHandler<NavigationView, RoutedEventArgs>? ItemInvoked;

    // Called by an item after its own Click handlers ran and left the click unhandled.
    internal void OnItemClicked(NavigationViewItem item)
    {
        if (item.MenuItems.Count > 0)
            item.IsExpanded = !item.IsExpanded;
        if (!ReferenceEquals(SelectedItem, item))
        {
            (SelectedItem as NavigationViewItem)?.SetSelected(false);
            SelectedItem = item;
            item.SetSelected(true);
            SelectionChanged?.Invoke(this, new RoutedEventArgs());
        }
        ItemInvoked?.Invoke(this, new RoutedEventArgs());
    }

    internal static NavigationView? OwnerOf(DependencyObject item)
    {
        for (var p = VisualTreeHelper.GetParent(item); p != null; p = VisualTreeHelper.GetParent(p))
            if (p is NavigationView nav) return nav;
        return null;
    }
}
