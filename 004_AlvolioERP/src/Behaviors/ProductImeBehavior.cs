/*
 * Attached Mode property that decides, per input field, whether gaining focus switches the IME to
 * Korean or to alphanumeric. Each focus reads the matching flag from CalrirenPgSet, so a changed
 * setting takes effect on the next focus without reattaching.
 */
using System.Windows;
using System.Windows.Input;

namespace Alvolio.ERP.Behaviors;

/// <summary>
/// None leaves the IME alone, because no focus handler is attached for it.
/// </summary>
public enum ProductImeMode { None, Sname, Kug, Unit }

/// <summary>
/// 상품 입력 칸에서 IME 상태(한글/영문)를 설정값에 따라 강제.
/// </summary>
public static class ProductImeBehavior {

    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.RegisterAttached(
            "Mode", typeof(ProductImeMode), typeof(ProductImeBehavior),
            new PropertyMetadata(ProductImeMode.None, OnModeChanged));

    public static ProductImeMode GetMode(DependencyObject o) => (ProductImeMode)o.GetValue(ModeProperty);
    public static void SetMode(DependencyObject o, ProductImeMode v) => o.SetValue(ModeProperty, v);

    private static void OnModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is not UIElement el) return;
        // Removing first keeps exactly one subscription when the mode changes between two non-None
        // values, e.g. Sname to Kug.
        el.GotKeyboardFocus -= OnGotKeyboardFocus;
        if ((ProductImeMode)e.NewValue != ProductImeMode.None) {
            el.GotKeyboardFocus += OnGotKeyboardFocus;
        }
    }

    private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
        if (sender is not DependencyObject d) return;
        ProductImeMode mode = GetMode(d);
        // Values outside the three listed modes fall to false and therefore switch the IME to
        // alphanumeric.
        bool hangulMode = mode switch {
            ProductImeMode.Sname => CalrirenPgSet.SnameHangul,
            ProductImeMode.Kug => CalrirenPgSet.KugHangul,
            ProductImeMode.Unit => CalrirenPgSet.UnitHangul,
            _ => false
        };
        // GotKeyboardFocus마다 강제
        try {
            if (hangulMode) {
                InputMethod.Current.ImeState = InputMethodState.On;
                InputMethod.Current.ImeConversionMode = ImeConversionModeValues.Native;
            } else {
                InputMethod.Current.ImeState = InputMethodState.Off;
                InputMethod.Current.ImeConversionMode = ImeConversionModeValues.Alphanumeric;
            }
        } catch { }
    }
}
