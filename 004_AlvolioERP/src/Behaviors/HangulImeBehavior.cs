/*
 * Attached property that asks for the Korean IME whenever the element gets keyboard focus.
 * Enabling sets the element's preferred IME state and conversion mode once and subscribes
 * GotKeyboardFocus; disabling only unsubscribes, leaving the preferred values as they were.
 */
using System.Windows;
using System.Windows.Input;

namespace Alvolio.ERP.Behaviors;

/// <summary>
/// 포커스 받는 요소에 대해 IME 상태를 한글로 강제.
/// </summary>
public static class HangulImeBehavior {

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(HangulImeBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject o) => (bool)o.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject o, bool v) => o.SetValue(IsEnabledProperty, v);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is not UIElement el) return;

        if ((bool)e.NewValue) {
            // 부착 시점에 즉시 한글 모드 고정 (focus 이전이라도 다음 focus 시 default가 한글로 잡히도록)
            InputMethod.SetPreferredImeState(d, InputMethodState.On);
            InputMethod.SetPreferredImeConversionMode(d, ImeConversionModeValues.Native);

            el.GotKeyboardFocus += OnGotKeyboardFocus;
        } else {
            el.GotKeyboardFocus -= OnGotKeyboardFocus;
        }
    }

    private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
        // InputMethod.Current is shared, so this setting stays in effect for later focus targets
        // that do not set their own.
        try {
            // 현재 전역 IME도 한글로 고정
            InputMethod.Current.ImeState = InputMethodState.On;
            InputMethod.Current.ImeConversionMode = ImeConversionModeValues.Native;
        } catch {
            // IME 컨텍스트가 활성화되지 않은 환경 무시
        }
    }
}
