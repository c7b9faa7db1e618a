using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Alvolio.Windows.WPF.Controls;

/// <summary>
/// DataGrid 체크박스 컬럼 — 헤더 체크박스(전체선택/해제) + 행 체크박스 내장.
///
/// 사유: DataGridCheckBoxColumn 은 헤더 커스텀 UI(전체선택/해제)와
///       행 Checked/Unchecked ObservableProperty 반영이 불편함.
///
/// 사용법:
///   xmlns:ctrl="clr-namespace:Alvolio.Windows.WPF.Controls"
///   &lt;ctrl:ErpCheckColumn Header="선택"
///     HeaderCommand="{Binding ToggleAllCommand}" /&gt;
///
/// → HeaderCommand: 헤더 체크박스 클릭 → bool 파라미터 전달.
/// → 행 체크박스 → 행 데이터의 IsChecked 에 TwoWay 바인딩.
/// </summary>
public class ErpCheckColumn : DataGridTemplateColumn
{
    /// <summary>헤더 체크박스 클릭 시 실행할 Command (bool 파라미터 = 선택/해제 상태).</summary>
    public static readonly DependencyProperty HeaderCommandProperty =
        DependencyProperty.Register(
            nameof(HeaderCommand),
            typeof(ICommand),
            typeof(ErpCheckColumn),
            new PropertyMetadata(null, null));

    public ICommand? HeaderCommand
    {
        get => (ICommand?)GetValue(HeaderCommandProperty);
        set => SetValue(HeaderCommandProperty, value);
    }

    /// <summary>행 체크박스 Checked/Unchecked 시 발생.</summary>
    public event RoutedEventHandler? RowChanged;

    public ErpCheckColumn()
    {
        // The width is fixed at 56 DIP and sorting is turned off, because a checkbox value has no
        // meaningful sort order for this column.
        Width = new DataGridLength(56);
        MinWidth = 56;
        CanUserSort = false;
        ApplyHeaderStyle();
        BuildHeaderTemplate();
    }

    /// <summary>ErpGridHeader 리소스를 기반으로 한 헤더 스타일 적용 (Padding 0).</summary>
    private void ApplyHeaderStyle()
    {
        // This is null when there is no Application or the resource is missing. A Style with a
        // null basedOn then falls back to only the zero padding setter.
        var base_ = Application.Current?.TryFindResource("ErpGridHeader") as Style;
        var style = new Style(typeof(DataGridColumnHeader), basedOn: base_);
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        HeaderStyle = style;
    }

    /// <summary>헤더에 체크박스 하나 — 전체 선택/해제 토글.</summary>
    private void BuildHeaderTemplate()
    {
        var fe = new FrameworkElementFactory(typeof(CheckBox));
        fe.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        fe.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        fe.SetValue(FrameworkElement.ToolTipProperty, "전체 선택/해제");
        // The handler uses Click rather than Checked/Unchecked, so only user clicks run the
        // command. The header box is not bound to the rows, so its state can drift from them.
        fe.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnHeaderCheckClicked));

        HeaderTemplate = new DataTemplate { VisualTree = fe };
    }

    private void OnHeaderCheckClicked(object sender, RoutedEventArgs e)
    {
        // The header box can be three-state, so a null (indeterminate) state is sent as false,
        // which clears all rows.
        if (sender is CheckBox cb)
        {
            // 헤더 체크상태(true/false)를 파라미터로 Command 실행
            HeaderCommand?.Execute(cb.IsChecked ?? false);
        }
    }

    /// <summary>행 체크박스 — 데이터 바인딩 IsChecked.</summary>
    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var cb = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The binding is by name to an "IsChecked" property on each row item. Rows without that
        // property show an unchecked box and write nothing back.
        cb.SetBinding(
            CheckBox.IsCheckedProperty,
            new System.Windows.Data.Binding("IsChecked")
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
            });
        // The same handler serves both events. Listeners read the new state from the sender
        // CheckBox.
        cb.Checked += OnCellChecked;
        cb.Unchecked += OnCellChecked;
        return cb;
    }

    /// <summary>셀 편집 모드 — 표시 요소와 동일한 체크박스.</summary>
    protected override FrameworkElement? GenerateEditingElement(DataGridCell cell, object dataItem)
    {
        // A fresh checkbox is built for edit mode, so the Checked/Unchecked handlers are attached
        // to it as well, and RowChanged fires from either mode.
        return GenerateElement(cell, dataItem);
    }

    /// <summary>행 체크박스 Checked/Unchecked — 외부 이벤트 전파.</summary>
    private void OnCellChecked(object sender, RoutedEventArgs e)
    {
        RowChanged?.Invoke(sender, e);
    }
}
