/*
 * Hosts the service request list and its edit pane, and moves the pane between a docked layout and
 * a separate owned window. BodyGrid is rebuilt on each change: ApplyDockState places the list,
 * splitter and pane side by side, stacked, or as the list alone, from ShowDetail and the
 * orientation flag. While _floatWindow is set, the pane lives in that window and BodyGrid shows
 * only the list. The editor's CloseRequested event triggers a fresh search. It is subscribed per
 * DataContext and dropped again on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 서비스 현황 페이지 — 목록(MasterHost)과 편집 화면(DetailHost)을 나란히/위아래로 나누어 두거나,
/// 편집 화면을 별도 창으로 띄운다.
/// </summary>
public partial class VserSearchPage : UserControl
{
    /// <summary>
    /// Non-null exactly while the detail pane is floating. Every layout routine checks this field
    /// before touching BodyGrid.
    /// </summary>
    private Window? _floatWindow;

    // 편집기 CloseRequested 구독을 해제하기 위해 구독한 ViewModel을 기억한다
    private VserSearchViewModel? _subscribedVm;
    /// <summary>
    /// True means list and pane sit side by side in columns, false means they are stacked in rows.
    /// It starts true, so the first ApplyDockState replaces the XAML's stacked rows with columns.
    /// </summary>
    private bool _isHorizontalSplit = true;
    /// <summary>
    /// Makes the initial load run once, because Loaded fires again each time the page is
    /// re-attached.
    /// </summary>
    private bool _initialized;

    public VserSearchPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach from the previous view model first, so switching DataContext never leaves two
        // subscriptions or a handler on a stale editor.
        if (_subscribedVm is not null)
        {
            _subscribedVm.Editor.CloseRequested -= OnEditorCompleted;
            _subscribedVm = null;
        }

        if (DataContext is VserSearchViewModel vm)
        {
            _subscribedVm = vm;
            vm.Editor.CloseRequested += OnEditorCompleted;
        }
    }

    private void OnEditorCompleted()
    {
        // Refreshes the list after the editor closes, so saved or deleted rows show up. The search
        // runs only when the command allows it.
        if (DataContext is VserSearchViewModel vm &&
            vm.SearchCommand.CanExecute(null))
            vm.SearchCommand.Execute(null);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Queued at Loaded priority so that the layout is rebuilt after bindings such as
        // ShowDetail have settled. It runs on every load, unlike the data load below.
        Dispatcher.BeginInvoke(ApplyDockState, System.Windows.Threading.DispatcherPriority.Loaded);

        // Restores the editor subscription that Unloaded dropped when the page is re-attached.
        if (_subscribedVm is null && DataContext is VserSearchViewModel loadedVm)
        {
            _subscribedVm = loadedVm;
            loadedVm.Editor.CloseRequested += OnEditorCompleted;
        }

        if (_initialized) return;
        _initialized = true;

        if (DataContext is VserSearchViewModel vm)
        {
            // A failed load is swallowed on purpose, leaving the grid empty instead of breaking
            // the page.
            try { await vm.LoadAsync(); }
            catch { /* 빈 그리드 유지 */ }
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribedVm is not null)
        {
            _subscribedVm.Editor.CloseRequested -= OnEditorCompleted;
            _subscribedVm = null;
        }
    }

    /// <summary>
    /// 신규 서비스 입력을 시작하고, 코드가 있으면 조회한 뒤 접수자 이름·전화를 채운다.
    /// </summary>
    public async Task ApplyNewWithContactAsync(string? code, string tel, string name)
    {
        object? dc = DataContext;
        if (dc is not VserSearchViewModel vm)
            return;

        // Held true for the whole sequence and always reset in finally, even if the wait or a
        // lookup throws.
        vm.SuppressSelectionLoad = true;
        try
        {
            // Waits for the view model's startup work before the selection and editor are reset.
            await vm.ReadyTask;
            vm.SelectedRow = null;
            await vm.Editor.NewAsync();

            // The lookup runs only for a positive integer. For example, "42" looks up 42, while
            // null, "0" or "abc" skip it.
            if (int.TryParse(code, out int suCode) && suCode > 0)
                await vm.Editor.LookupGereAsync(suCode);

            // Name and phone are written after the lookup, so they overwrite any caller details
            // the lookup filled in. IsDirty then marks the new record as unsaved.
            vm.Editor.SvName = name;
            vm.Editor.SvTel = tel;
            vm.Editor.IsDirty = true;
        }
        finally
        {
            vm.SuppressSelectionLoad = false;
        }
    }

    private void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the keyword box runs the search directly, without a CanExecute check. Handled
        // stops the key from going any further.
        if (e.Key == Key.Enter && DataContext is VserSearchViewModel vm)
        {
            (vm.SearchCommand).Execute(null);
            e.Handled = true;
        }
    }

    private void ChkDetail_Changed(object sender, RoutedEventArgs e) => ApplyDockState();
    private void BtnOrient_Click(object sender, RoutedEventArgs e)
    {
        _isHorizontalSplit = !_isHorizontalSplit;
        ApplyDockState();
    }

    private void BtnFloat_Click(object sender, RoutedEventArgs e)
    {
        // The same button toggles: it floats the pane when docked and docks it when floating.
        if (_floatWindow == null)
            FloatDetail();
        else
            DockDetail();
    }

    private void FloatDetail()
    {
        if (_floatWindow != null) return;
        if (DataContext is not VserSearchViewModel vm) return;
        // Forces ShowDetail on, so the pane is still visible when it is later docked again.
        vm.ShowDetail = true;

        // A WPF element can have only one parent, so the host must leave BodyGrid before it can go
        // into the window.
        if (VisualTreeHelper.GetParent(DetailHost) is Panel parent)
            parent.Children.Remove(DetailHost);

        // Clears the row, column and size settings left over from BodyGrid. Otherwise it could be
        // placed in, for example, column 2 of a one-cell grid.
        Grid.SetRow(DetailHost, 0);
        Grid.SetColumn(DetailHost, 0);
        Grid.SetRowSpan(DetailHost, 1);
        Grid.SetColumnSpan(DetailHost, 1);
        DetailHost.Margin = new Thickness(0);
        DetailHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        DetailHost.VerticalAlignment = VerticalAlignment.Stretch;
        DetailHost.Width = double.NaN;
        DetailHost.Height = double.NaN;
        DetailHost.MinWidth = 0;
        DetailHost.MinHeight = 0;
        DetailHost.Visibility = Visibility.Visible;
        // Set explicitly because outside the page the host no longer inherits the view model. The
        // inner VserPage still binds to Editor relative to it.
        DetailHost.DataContext = vm;

        var grid = new Grid();
        grid.Children.Add(DetailHost);
        // The window takes 65% of the owner's size, with a minimum of 800 by 500. For example, a
        // 1600×900 owner gives 1040×585, and a 1000×600 owner gives 800×500. With no owner window,
        // the fallback 800×500 applies.
        _floatWindow = new Window
        {
            Title = "서비스 — 입력/수정",
            Content = grid,
            Width = Math.Max(800, (Window.GetWindow(this)?.ActualWidth ?? 800) * 0.65),
            Height = Math.Max(500, (Window.GetWindow(this)?.ActualHeight ?? 500) * 0.65),
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        _floatWindow.Closed += OnFloatWindowClosed;
        _floatWindow.Show();
        ApplyMasterOnly();
    }

    private void DockDetail()
    {
        // Closed 처리기가 DockDetail을 다시 부르지 않도록 창을 닫기 전에 _floatWindow를 먼저 비운다.
        if (_floatWindow != null)
        {
            // Takes the host out of the window's grid before closing, so it survives and can be
            // re-parented.
            if (_floatWindow.Content is Grid g)
                g.Children.Remove(DetailHost);

            Window wFloat = _floatWindow;
            _floatWindow = null;
            try { wFloat.Close(); } catch { }
        }

        // Detaches the host from any panel other than BodyGrid, in case it is still parented
        // somewhere.
        if (VisualTreeHelper.GetParent(DetailHost) is Panel parent && parent != BodyGrid)
            parent.Children.Remove(DetailHost);

        // Restores the XAML margin and the inherited DataContext that FloatDetail overrode.
        DetailHost.Margin = new Thickness(0, 4, 0, 0);
        DetailHost.ClearValue(DataContextProperty);
        // Added only when parentless, because adding a child that already has a parent throws.
        if (VisualTreeHelper.GetParent(DetailHost) == null)
            BodyGrid.Children.Add(DetailHost);
        ApplyDockState();
    }

    /// <summary>
    /// Used while floating. BodyGrid keeps a single star row for the list, and the splitter is
    /// hidden. The detail host is not touched because it is in the other window.
    /// </summary>
    private void ApplyMasterOnly()
    {
        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();
        BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(MasterHost, 0);
        Grid.SetColumn(MasterHost, 0);
        BodySplitter.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds BodyGrid from scratch each call. Old rows and columns are cleared so that switching
    /// orientation leaves no stale definitions. The list and detail get equal star shares around a
    /// 4-pixel Auto splitter.
    /// </summary>
    private void ApplyDockState()
    {
        if (_floatWindow != null)
        {
            ApplyMasterOnly();
            return;
        }

        // Nothing is laid out until a VserSearchViewModel is the DataContext.
        if (DataContext is not VserSearchViewModel vm) return;
        bool show = vm.ShowDetail;
        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();

        if (!show)
        {
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0);
            Grid.SetColumn(MasterHost, 0);
            BodySplitter.Visibility = Visibility.Collapsed;
            DetailHost.Visibility = Visibility.Collapsed;
            return;
        }

        DetailHost.Visibility = Visibility.Visible;
        BodySplitter.Visibility = Visibility.Visible;

        if (_isHorizontalSplit)
        {
            // With only column definitions, the grid has one implicit row, so every element uses
            // row 0.
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 0); Grid.SetColumn(BodySplitter, 1);
            Grid.SetRow(DetailHost, 0); Grid.SetColumn(DetailHost, 2);
            BodySplitter.Width = 4; BodySplitter.Height = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Columns;
        }
        else
        {
            // With only row definitions, the grid has one implicit column, so every element uses
            // column 0.
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 1); Grid.SetColumn(BodySplitter, 0);
            Grid.SetRow(DetailHost, 2); Grid.SetColumn(DetailHost, 0);
            BodySplitter.Height = 4; BodySplitter.Width = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Rows;
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // 편집기의 NewCommand에 위임합니다.
        if (DataContext is not VserSearchViewModel tabVm) return;
        tabVm.Editor.NewCommand.Execute(null);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not VserSearchViewModel tabVm) return;
        // Deleting needs both a selected row and an editor whose DeleteCommand can run. Each
        // missing condition shows its own message.
        if (tabVm.SelectedRow == null)
        {
            MessageBox.Show("삭제할 서비스 내역을 선택하세요.", "서비스",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // 편집기의 DeleteCommand에 위임합니다.
        if (tabVm.Editor.DeleteCommand.CanExecute(null))
        {
            tabVm.Editor.DeleteCommand.Execute(null);
        }
        else
        {
            MessageBox.Show("삭제할 수 있는 상태가 아닙니다.\n편집기에 서비스 내역이 로드되어 있는지 확인하세요.",
                "서비스", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    // 프로그램 탭의 닫기(✕)와 동일하게 ViewModel.CloseTabCommand를 통해 탭 제거
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // The field is cleared before closing, so OnFloatWindowClosed does not dock the pane back
        // into a page that is being removed.
        if (_floatWindow != null)
        {
            Window close = _floatWindow;
            _floatWindow = null;
            try { close.Close(); } catch { }
        }

        // Closes whatever tab MainViewModel currently has selected, found through the hosting
        // window's DataContext.
        if (Window.GetWindow(this)?.DataContext is MainViewModel mainVm)
        {
            var tabVm = mainVm.SelectedTab;
            if (tabVm != null)
                mainVm.CloseTabCommand.Execute(tabVm);
        }
    }

    private void OnFloatWindowClosed(object? sender, EventArgs e)
    {
        // Docks back only when the user closed the window. Closes started in code clear the field
        // first, so this handler does nothing for them.
        if (_floatWindow != null)
        {
            _floatWindow = null;
            DockDetail();
        }
    }
}
