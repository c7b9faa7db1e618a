/*
 * Attached property that turns a plain Enter press into moving focus to the next element. Setting
 * it true subscribes the element's PreviewKeyDown; setting it false unsubscribes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Behaviors;

public static class EnterAsTabBehavior {

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(EnterAsTabBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject o) => (bool)o.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject o, bool v) => o.SetValue(IsEnabledProperty, v);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is not UIElement el) return;
        if ((bool)e.NewValue) el.PreviewKeyDown += OnPreviewKeyDown;
        else el.PreviewKeyDown -= OnPreviewKeyDown;
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e) {
        if (e.Key is not (Key.Enter)) return;
        // Enter combined with Shift, Ctrl, Alt or any other modifier passes through unchanged.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        // AcceptsReturn = true 이면 Enter = 줄바꿈 (표준)
        if (sender is TextBox tb && tb.AcceptsReturn) return;

        if (sender is UIElement el) {
            el.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            // Marking the key handled keeps the Enter from also reaching the element's own key
            // handling after focus has moved.
            e.Handled = true;
        }
    }
}
