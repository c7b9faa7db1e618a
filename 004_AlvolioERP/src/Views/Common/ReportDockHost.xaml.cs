/*
 * Hosts a master view and a detail view in one grid, rebuilding the grid's rows or columns
 * whenever the detail is shown, hidden, reoriented, floated or docked. ShowDetail, the orientation
 * flag and whether a floating window exists together decide the layout. ApplyDockState is the
 * single place that turns them into row or column definitions. Floating moves the DetailContainer
 * itself into a new owned window, and docking moves it back, so the same detail controls and their
 * state survive both moves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Alvolio.ERP.Views.Common;

/// <summary>
/// 마스터 보고서 화면 공용 도킹 컨테이너.
/// MasterContent(조회화면)와 DetailContent(내역조회) 영역을 표시합니다.
///
/// ⇋(ToggleOrient): 하나의 컨테이너 안에서 상하/좌우 배치만 전환
///                  (예: 일별출고 마스터 ⇄ 일자별출고 내역조회)
/// ⛶/🗗(ToggleFloat): 내역조회 컨텐츠를 별도 창으로 분리
///                    (예: 거래처원장 본화면 + 상세현황을 별도 창으로)
///
/// 사용 예:
/// <common:ReportDockHost ShowDetail="{Binding HasDetail}">
///   <common:ReportDockHost.MasterContent>본화면 컨트롤</common:ReportDockHost.MasterContent>
///   <common:ReportDockHost.DetailContent>상세 컨트롤</common:ReportDockHost.DetailContent>
/// </common:ReportDockHost>
/// </summary>
public partial class ReportDockHost : UserControl
{
    /// <summary>
    /// Two-way by default, so when FloatDetail forces it on, a bound view-model value becomes true
    /// as well; every change re-runs the layout.
    /// </summary>
    public static readonly DependencyProperty ShowDetailProperty =
        DependencyProperty.Register(nameof(ShowDetail), typeof(bool), typeof(ReportDockHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnShowDetailChanged));

    public static readonly DependencyProperty MasterContentProperty =
        DependencyProperty.Register(nameof(MasterContent), typeof(UIElement), typeof(ReportDockHost),
            new PropertyMetadata(null, OnMasterContentChanged));

    public static readonly DependencyProperty DetailContentProperty =
        DependencyProperty.Register(nameof(DetailContent), typeof(UIElement), typeof(ReportDockHost),
            new PropertyMetadata(null, OnDetailContentChanged));

    /// <summary>
    /// Read only when the floating window is created, so changing it later does not retitle an open
    /// window.
    /// </summary>
    public static readonly DependencyProperty FloatTitleProperty =
        DependencyProperty.Register(nameof(FloatTitle), typeof(string), typeof(ReportDockHost),
            new PropertyMetadata("내역조회"));

    public bool ShowDetail
    {
        get => (bool)GetValue(ShowDetailProperty);
        set => SetValue(ShowDetailProperty, value);
    }

    public UIElement? MasterContent
    {
        get => (UIElement?)GetValue(MasterContentProperty);
        set => SetValue(MasterContentProperty, value);
    }

    public UIElement? DetailContent
    {
        get => (UIElement?)GetValue(DetailContentProperty);
        set => SetValue(DetailContentProperty, value);
    }

    public string FloatTitle
    {
        get => (string)GetValue(FloatTitleProperty);
        set => SetValue(FloatTitleProperty, value);
    }

    private static void OnShowDetailChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ReportDockHost)d).ApplyDockState();

    private static void OnMasterContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var host = (ReportDockHost)d;
        // Each container holds at most one child, so a new element replaces the old one and null
        // leaves the container empty.
        host.MasterContainer.Children.Clear();
        if (e.NewValue is UIElement content)
            host.MasterContainer.Children.Add(content);
    }

    private static void OnDetailContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var host = (ReportDockHost)d;
        host.DetailContainer.Children.Clear();
        if (e.NewValue is UIElement content)
            host.DetailContainer.Children.Add(content);
    }

    /// <summary>
    /// A non-null value is the floating state; it is cleared before every close made by this class
    /// so the Closed handler can tell those apart from a user closing the window.
    /// </summary>
    private Window? _floatWindow;
    /// <summary>
    /// True means side by side; the flag is kept while floating, so redocking returns to the last
    /// orientation.
    /// </summary>
    private bool _isHorizontalSplit;

    public ReportDockHost()
    {
        InitializeComponent();
        // ShowDetail may never leave its default, and then its callback would never run, so the
        // layout is applied once the control is loaded.
        Loaded += (_, _) => ApplyDockState();
    }

    public bool IsFloating => _floatWindow is not null;

    /// <summary>상하/좌우 배치 전환 (디테일 창은 그대로)</summary>
    public void ToggleOrient()
    {
        // While floating this only records the choice; the master-only layout stays until the
        // detail is docked.
        _isHorizontalSplit = !_isHorizontalSplit;
        ApplyDockState();
    }

    /// <summary>디테일을 별도 창으로 분리/복귀</summary>
    public void ToggleFloat()
    {
        if (_floatWindow is null)
            FloatDetail();
        else
            DockDetail();
    }

    public void CloseFloat()
    {
        if (_floatWindow is null) return;
        var w = _floatWindow;
        _floatWindow = null;
        // Clearing the field first makes the Closed handler skip redocking; exceptions from Close
        // are ignored.
        try { w.Close(); } catch { }
    }

    private void FloatDetail()
    {
        if (_floatWindow is not null) return;

        // SetCurrentValue forces the detail on without replacing a binding on ShowDetail.
        SetCurrentValue(ShowDetailProperty, true);

        // An element can have only one visual parent, so the container must leave BodyGrid before
        // it can enter the floating window's grid.
        var parent = VisualTreeHelper.GetParent(DetailContainer) as Panel;
        parent?.Children.Remove(DetailContainer);

        // Drops the placement it had in BodyGrid so it fills the single cell of the new host grid.
        Grid.SetRow(DetailContainer, 0);
        Grid.SetColumn(DetailContainer, 0);
        Grid.SetRowSpan(DetailContainer, 1);
        Grid.SetColumnSpan(DetailContainer, 1);
        DetailContainer.Margin = new Thickness(0);
        DetailContainer.HorizontalAlignment = HorizontalAlignment.Stretch;
        DetailContainer.VerticalAlignment = VerticalAlignment.Stretch;
        DetailContainer.Width = double.NaN;
        DetailContainer.Height = double.NaN;
        DetailContainer.Visibility = Visibility.Visible;
        // The floating window is a separate tree that would not inherit this control's
        // DataContext, so it is copied; DockDetail clears it again.
        DetailContainer.DataContext = DataContext;

        var host = new Grid();
        host.Children.Add(DetailContainer);

        var owner = Window.GetWindow(this);
        // Size is a share of the owner with a floor: an owner of 1400×900 gives 980×540, while no
        // owner gives 700×420, raised to 800×500.
        _floatWindow = new Window
        {
            Title = FloatTitle,
            Content = host,
            Width = Math.Max(800, (owner?.ActualWidth ?? 1000) * 0.7),
            Height = Math.Max(500, (owner?.ActualHeight ?? 700) * 0.6),
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Only a user close reaches the inner branch and redocks the detail, because this class
        // clears the field before its own Close calls.
        _floatWindow.Closed += (_, _) =>
        {
            if (_floatWindow is not null)
            {
                _floatWindow = null;
                DockDetail();
            }
        };
        _floatWindow.Show();

        ApplyMasterOnly();
    }

    private void DockDetail()
    {
        if (_floatWindow is not null)
        {
            // Detached before closing so the container is free to rejoin BodyGrid.
            if (_floatWindow.Content is Grid hostGrid)
                hostGrid.Children.Remove(DetailContainer);
            var w = _floatWindow;
            _floatWindow = null;
            w.Close();
        }

        DetailContainer.Margin = new Thickness(0, 4, 0, 0);
        // 별도창에서 자체 DataContext를 설정했을 수 있으므로 상위 상속으로 복구
        DetailContainer.ClearValue(DataContextProperty);

        var curParent = VisualTreeHelper.GetParent(DetailContainer) as Panel;
        // Removes the container from any other panel and adds it only if it then has no parent, so
        // docking an already docked container adds no duplicate.
        if (curParent is not null && curParent != BodyGrid)
            curParent.Children.Remove(DetailContainer);
        if (VisualTreeHelper.GetParent(DetailContainer) is null)
            BodyGrid.Children.Add(DetailContainer);

        ApplyDockState();
    }

    private void ApplyMasterOnly()
    {
        // The detail is outside BodyGrid while floating, so only the master and the collapsed
        // splitter need placing.
        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();
        BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        Grid.SetRow(MasterContainer, 0);
        Grid.SetColumn(MasterContainer, 0);
        BodySplitter.Visibility = Visibility.Collapsed;
    }

    private void ApplyDockState()
    {
        if (_floatWindow is not null)
        {
            ApplyMasterOnly();
            return;
        }

        bool show = ShowDetail;

        // Sizes are read from the layout being replaced and reused as star weights, so a splitter
        // drag keeps its proportion: a 600 px master and a 200 px detail become rows 600* and
        // 200*, a 3:1 split. If either size is 0, as when the detail was collapsed, both fall back
        // to 1*. After ToggleOrient the weights come from the previous arrangement.
        double curH = MasterContainer.ActualHeight;
        double curW = MasterContainer.ActualWidth;
        double detH = DetailContainer.ActualHeight;
        double detW = DetailContainer.ActualWidth;

        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();

        if (!show)
        {
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterContainer, 0);
            Grid.SetColumn(MasterContainer, 0);
            BodySplitter.Visibility = Visibility.Collapsed;
            // The splitter and detail stay in BodyGrid, collapsed, so showing them again needs no
            // reparenting.
            DetailContainer.Visibility = Visibility.Collapsed;
            return;
        }

        DetailContainer.Visibility = Visibility.Visible;
        BodySplitter.Visibility = Visibility.Visible;

        // 같은 창 안에서 상하/좌우 배치 전환
        if (_isHorizontalSplit)
        {
            var mGrid = curW > 0 && detW > 0
                ? new GridLength(curW, GridUnitType.Star)
                : new GridLength(1, GridUnitType.Star);
            var dGrid = curW > 0 && detW > 0
                ? new GridLength(detW, GridUnitType.Star)
                : new GridLength(1, GridUnitType.Star);

            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = mGrid });
            // The Auto middle column sizes to the 4 px splitter, which resizes the star columns on
            // either side.
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = dGrid });

            Grid.SetRow(MasterContainer, 0);
            Grid.SetColumn(MasterContainer, 0);

            Grid.SetRow(BodySplitter, 0);
            Grid.SetColumn(BodySplitter, 1);
            BodySplitter.Width = 4;
            BodySplitter.Height = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Columns;

            Grid.SetRow(DetailContainer, 0);
            Grid.SetColumn(DetailContainer, 2);
        }
        else
        {
            var mGrid = curH > 0 && detH > 0
                ? new GridLength(curH, GridUnitType.Star)
                : new GridLength(1, GridUnitType.Star);
            var dGrid = curH > 0 && detH > 0
                ? new GridLength(detH, GridUnitType.Star)
                : new GridLength(1, GridUnitType.Star);

            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = mGrid });
            // The same three-part scheme for a stacked layout: the splitter in the Auto row
            // resizes the rows above and below it.
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = dGrid });

            Grid.SetRow(MasterContainer, 0);
            Grid.SetColumn(MasterContainer, 0);

            Grid.SetRow(BodySplitter, 1);
            Grid.SetColumn(BodySplitter, 0);
            BodySplitter.Height = 4;
            BodySplitter.Width = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Rows;

            Grid.SetRow(DetailContainer, 2);
            Grid.SetColumn(DetailContainer, 0);
        }
    }
}
