/*
 * Turns clicks, keys and grid selection changes on a slip lookup page into calls on a
 * LookupMainViewModel, which holds the Gere list, four slip lists and the detail items. A mode
 * number from 0 to 3 picks the active grid (GridMatip, GridMatsul, GridKenf, GridJumu). The same
 * number drives detail loading, the slip editor, multi-slip printing and Excel export, each of
 * which switches on it. The detail panel DetailHost is a single element that moves between
 * BodyGrid and a floating window. BodyGrid's rows and columns are rebuilt from _detailFloatWindow,
 * Vm.ShowDetail and _isHorizontalSplit whenever any of them changes. The editor and print paths
 * build their own per-slip view models from services resolved through App.
 */
using System;
using System.Data;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

public partial class LookupMainPage : UserControl
{
    /// <summary>
    /// Set on the first Loaded so the wiring and InitializeAsync run once, because Loaded fires
    /// again each time the page is re-attached to a visual tree.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Non-null exactly while the detail panel lives in its own window; ApplyDockState and
    /// BtnFloat_Click test this field to choose between the floating and docked layouts.
    /// </summary>
    private Window? _detailFloatWindow;
    /// <summary>
    /// The single open slip editor; while it is set, further edit requests only bring it to the
    /// front. It is cleared in the window's Closed handler.
    /// </summary>
    private Window? _editorWindow;
    /// <summary>
    /// True while a slip editor's record is being loaded, before its window exists.
    /// </summary>
    private bool _editorOpening;
    /// <summary>
    /// Kept across float and dock: false stacks master over detail in rows, true puts them side by
    /// side in columns. It is only read when the panel is docked and visible.
    /// </summary>
    private bool _isHorizontalSplit = false;

    public LookupMainPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Null until DataContext is a LookupMainViewModel, which is why nearly every handler starts
    /// with a null check; every access re-reads DataContext, so a replaced context is picked up at
    /// once.
    /// </summary>
    private LookupMainViewModel? Vm => DataContext as LookupMainViewModel;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;

        // Each check column gets the view model's toggle-all command for its header and this
        // page's handler for row clicks; if Vm is still null here, the headers get a null command.
        GereCheckCol.HeaderCommand = Vm?.ToggleAllGereCommand;
        GereCheckCol.RowChanged += GereRowCheck_Changed;

        MatipCheckCol.HeaderCommand = Vm?.ToggleAllMatipCommand;
        MatipCheckCol.RowChanged += MatipRowCheck_Changed;

        MatsulCheckCol.HeaderCommand = Vm?.ToggleAllMatsulCommand;
        MatsulCheckCol.RowChanged += MatsulRowCheck_Changed;

        KenfCheckCol.HeaderCommand = Vm?.ToggleAllKenfCommand;
        KenfCheckCol.RowChanged += KenfRowCheck_Changed;

        JumuCheckCol.HeaderCommand = Vm?.ToggleAllJumuCommand;
        JumuCheckCol.RowChanged += JumuRowCheck_Changed;

        // Layout is applied before the awaited initialization so BodyGrid already matches the
        // ShowDetail value the view model starts with before any data arrives.
        ApplyDockState();
        if (Vm != null)
            await Vm.InitializeAsync();
    }

    // ── Mode radio ────────────────────────────────────────────────────────────

    private void RbMode_Checked(object sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // Modes 0 to 3 match the 매입/지급, 매출/입금, 견적서 and 주문서 grids; the same numbers are the first
        // argument of LoadDetailAsync and the cases of the edit, print and export switches.
        if (sender == RbMode0) Vm.SelectedMode = 0;
        else if (sender == RbMode1) Vm.SelectedMode = 1;
        else if (sender == RbMode2) Vm.SelectedMode = 2;
        else if (sender == RbMode3) Vm.SelectedMode = 3;
        // Clearing every slip grid's selection fires their SelectionChanged handlers, which empty
        // DetailItems while detail is shown, so no row from the previous mode is left for the
        // detail pane, the editor or printing.
        GridMatip.UnselectAll(); GridMatsul.UnselectAll();
        GridKenf.UnselectAll(); GridJumu.UnselectAll();
    }

    // ── Period radio ──────────────────────────────────────────────────────────

    private void RbPeriod_Checked(object sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // Only the button that raised the event matches, so exactly one of the values 0 to 3 is
        // written; any reaction to SelectedOption2 happens in the view model's setter.
        if (sender == RbPeriod0) Vm.SelectedOption2 = 0;
        if (sender == RbPeriod1) Vm.SelectedOption2 = 1;
        if (sender == RbPeriod2) Vm.SelectedOption2 = 2;
        if (sender == RbPeriod3) Vm.SelectedOption2 = 3;
    }

    // ── Gere keyword (Enter) ──────────────────────────────────────────────────

    private void GereKeyword_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter reloads the Gere list; the task is discarded rather than awaited so the key
        // handler returns at once, and other keys pass through untouched.
        if (e.Key == Key.Return && Vm != null)
            _ = Vm.LoadGereAsync();
    }

    // ── 전체 clear ────────────────────────────────────────────────────────────

    private void BtnAll_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // The checks and the selected Gere row are both cleared before SearchAsync starts, so the
        // search runs with no Gere row checked or selected.
        Vm.ClearAllGereChecks();
        Vm.SelectedGere = null;
        _ = Vm.SearchAsync();
    }

    // ── Gere checkbox ─────────────────────────────────────────────────────────

    private void GereRowCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Unlike the slip row check handlers further down, a Gere check change starts a new
        // SearchAsync right after the view model records it, so every tick or untick searches
        // again.
        if (sender is CheckBox cb && cb.DataContext is GereRow row && Vm != null)
        { Vm.OnGereRowChecked(row); _ = Vm.SearchAsync(); }
    }

    // ── Grid row selection and Double Click ────────────────────────────────────

    private void GridMatip_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While the detail pane is off, selection changes load nothing; ChkDetail_Changed catches
        // up for the current row when the pane is turned on.
        if (Vm?.ShowDetail != true) return;
        // Slip rows are keyed by Mday and No1 in the second and third arguments, and the Kcode and
        // Jcode arguments stay empty; when nothing of the row type is selected, the old detail
        // items are removed.
        if (GridMatip.SelectedItem is MtigRow r)
            _ = Vm.LoadDetailAsync(0, r.Mday, r.No1, "", "");
        else
            Vm?.DetailItems.Clear();
    }

    /// <summary>
    /// Same as GridMatip but with kind 1, because GridMatsul rows share the MtigRow type and only
    /// the first argument tells the two apart.
    /// </summary>
    private void GridMatsul_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Vm?.ShowDetail != true) return;
        if (GridMatsul.SelectedItem is MtigRow r)
            _ = Vm.LoadDetailAsync(1, r.Mday, r.No1, "", "");
        else
            Vm?.DetailItems.Clear();
    }

    /// <summary>
    /// GridKenf rows are keyed by Kcode alone, so the date and number arguments are empty strings
    /// and the kind is 2.
    /// </summary>
    private void GridKenf_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Vm?.ShowDetail != true) return;
        if (GridKenf.SelectedItem is KenfRow r)
            _ = Vm.LoadDetailAsync(2, "", "", r.Kcode, "");
        else
            Vm?.DetailItems.Clear();
    }

    /// <summary>
    /// GridJumu rows are keyed by Jcode in the last argument, with kind 3.
    /// </summary>
    private void GridJumu_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Vm?.ShowDetail != true) return;
        if (GridJumu.SelectedItem is JumuRow r)
            _ = Vm.LoadDetailAsync(3, "", "", "", r.Jcode);
        else
            Vm?.DetailItems.Clear();
    }

    // ── Keyboard shortcuts ────────────────────────────────────────────────────

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (Vm is null) return;
        // Handled is set for every recognised key so it is not routed further up the tree; F3 and
        // F4 write SelectedMode directly, without the UnselectAll that RbMode_Checked does.
        switch (e.Key)
        {
            case Key.F3: Vm.SelectedMode = 0; e.Handled = true; break;
            case Key.F4: Vm.SelectedMode = 1; e.Handled = true; break;
            case Key.F8: ExportCurrentGrid(); e.Handled = true; break;
            // Print and editor tasks are discarded so the handler returns at once; each reports
            // its own load errors in a message box.
            case Key.F9: _ = PrintMultiAsync(); e.Handled = true; break;
            case Key.F11: _ = OpenFloatingEditorAsync(); e.Handled = true; break;
            case Key.F12: CloseTab(); e.Handled = true; break;
        }
    }

    // ── Detail toggle & Orienting ─────────────────────────────────────────────

    private void ChkDetail_Changed(object sender, RoutedEventArgs e)
    {
        // Layout comes first, then detail: the selection handlers skipped loading while the pane
        // was hidden, so the current row's items are fetched now for the newly shown pane.
        ApplyDockState();

        if (Vm?.ShowDetail == true)
            _ = LoadDetailForCurrentSelectionAsync();
    }

    private void BtnOrient_Click(object sender, RoutedEventArgs e)
    {
        // The change shows at once only when docked and shown; while floating, ApplyDockState
        // keeps the master-only layout, and the new orientation applies after docking back.
        _isHorizontalSplit = !_isHorizontalSplit;
        ApplyDockState();
    }

    private void BtnFloat_Click(object sender, RoutedEventArgs e)
    {
        // The window field doubles as the floating flag, so one button both floats and docks.
        if (_detailFloatWindow == null) FloatDetail();
        else DockDetail();
    }

    private void FloatDetail()
    {
        // A second call while floating returns here instead of moving DetailHost again.
        if (_detailFloatWindow != null) return;
        if (Vm == null) return;

        // ShowDetail is forced on so the selection handlers keep loading items into the floating
        // panel.
        Vm.ShowDetail = true;

        // 1. Extract and move DetailHost
        if (VisualTreeHelper.GetParent(DetailHost) is Panel parent)
        {
            // A WPF element can have only one parent, so adding DetailHost to the new grid while
            // it is still a child of BodyGrid would throw InvalidOperationException.
            parent.Children.Remove(DetailHost);
        }

        // Row, column and margin set for the BodyGrid layout travel with the element; resetting
        // them places it in the single cell of the floating grid with no offset.
        Grid.SetRow(DetailHost, 0);
        Grid.SetColumn(DetailHost, 0);
        DetailHost.Margin = new Thickness(0);
        DetailHost.Visibility = Visibility.Visible;
        // The floating window does not inherit the page's DataContext, so the view model is set
        // locally; DockDetail clears it again so the docked panel inherits as before.
        DetailHost.DataContext = Vm;

        // 2. Host in a window
        var floatGrid = new Grid();
        floatGrid.Children.Add(DetailHost);

        // With Owner set, the window stays above the main window and closes together with it, and
        // it opens centred on it.
        _detailFloatWindow = new Window
        {
            Title = "품목내역",
            Content = floatGrid,
            Width = 640,
            Height = 420,
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // A user close docks the panel back; the field is cleared first so the DockDetail call
        // below finds no window to close and only moves DetailHost back into BodyGrid.
        _detailFloatWindow.Closed += (_, __) =>
        {
            _detailFloatWindow = null;
            DockDetail();
        };

        // Show is modeless, so the master grid stays usable while the detail floats.
        _detailFloatWindow.Show();

        // 3. Expand master grid to full window
        ApplyMasterOnly();
    }

    private void DockDetail()
    {
        // When docking from the button, DetailHost is detached from the floating grid before Close
        // so it is free to rejoin BodyGrid. The field is nulled before Close, so the Closed
        // handler's nested DockDetail call closes nothing. Every later step checks DetailHost's
        // current parent, so running them twice adds nothing twice.
        if (_detailFloatWindow != null)
        {
            // Remove DetailHost from the float window's Grid before closing
            if (_detailFloatWindow.Content is Grid floatGrid)
                floatGrid.Children.Remove(DetailHost);

            var w = _detailFloatWindow;
            _detailFloatWindow = null;
            try { w.Close(); } catch { /* ignore */ }
        }

        // This covers a user close: DetailHost is then still inside the floating grid, a Panel
        // other than BodyGrid, and must leave it before being re-added.
        if (VisualTreeHelper.GetParent(DetailHost) is Panel parent && parent != BodyGrid)
        {
            parent.Children.Remove(DetailHost);
        }

        DetailHost.Margin = new Thickness(0);
        // Removing the local value set in FloatDetail lets DataContext inherit from the page
        // again.
        DetailHost.ClearValue(FrameworkElement.DataContextProperty);

        // DetailHost is only re-added when it has no parent, so calling DockDetail while already
        // docked never adds a second child.
        if (VisualTreeHelper.GetParent(DetailHost) == null)
            BodyGrid.Children.Add(DetailHost);

        // ApplyDockState then overwrites the Row and Column 0 set while floating and restores the
        // splitter and visibility from ShowDetail and the orientation.
        ApplyDockState();
    }

    /// <summary>
    /// Shared by FloatDetail and the floating branch of ApplyDockState: one star row holds
    /// MasterHost and the splitter is collapsed. DetailHost's visibility is left alone because it
    /// lives in the other window.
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
    /// Rebuilds BodyGrid from scratch on every call: definitions are cleared and the positions of
    /// MasterHost, BodySplitter and DetailHost are reassigned. It can therefore follow any change
    /// of floating state, ShowDetail or orientation, in any order.
    /// </summary>
    private void ApplyDockState()
    {
        if (_detailFloatWindow != null)
        {
            ApplyMasterOnly();
            return;
        }

        // Without a view model ShowDetail is unknown, and the definitions are left as they are.
        if (Vm == null) return;
        bool dockVisible = Vm.ShowDetail;

        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();

        // Hidden detail gives a single row with the splitter and DetailHost collapsed; both stay
        // children of BodyGrid but take no space.
        if (!dockVisible)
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

        // Side by side uses two equal star columns around an Auto splitter column, so an
        // 804-unit-wide body splits 400, 4 and 400 before any dragging.
        if (_isHorizontalSplit)
        {
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetRow(MasterHost, 0);
            Grid.SetColumn(MasterHost, 0);

            Grid.SetRow(BodySplitter, 0);
            Grid.SetColumn(BodySplitter, 1);

            Grid.SetRow(DetailHost, 0);
            Grid.SetColumn(DetailHost, 2);

            BodySplitter.Width = 4;
            // NaN clears the fixed height left from the stacked layout so the splitter stretches
            // over the full height.
            BodySplitter.Height = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            // Resizing by columns makes a drag move the boundary between columns 0 and 2.
            BodySplitter.ResizeDirection = GridResizeDirection.Columns;
        }
        else
        {
            // Stacked uses rows of 2* and 1* around an Auto splitter row, so a 604-unit-high body
            // gives 400 to the master, 4 to the splitter and 200 to the detail.
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid.SetRow(MasterHost, 0);
            Grid.SetColumn(MasterHost, 0);

            Grid.SetRow(BodySplitter, 1);
            Grid.SetColumn(BodySplitter, 0);

            Grid.SetRow(DetailHost, 2);
            Grid.SetColumn(DetailHost, 0);

            // This mirrors the column case: a fixed height of 4, width reset to automatic, and
            // resizing by rows.
            BodySplitter.Height = 4;
            BodySplitter.Width = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Rows;
        }
    }

    /// <summary>
    /// Called when the pane is turned on; it uses the same arguments as the SelectionChanged
    /// handlers. It returns a completed task when the mode's grid has no suitable selection,
    /// leaving DetailItems as it was.
    /// </summary>
    private Task LoadDetailForCurrentSelectionAsync()
    {
        if (Vm == null) return Task.CompletedTask;

        // Each when clause checks the type and captures the row at once, so only the grid that
        // belongs to the current mode is consulted.
        return Vm.SelectedMode switch
        {
            0 when GridMatip.SelectedItem is MtigRow r => Vm.LoadDetailAsync(0, r.Mday, r.No1, "", ""),
            1 when GridMatsul.SelectedItem is MtigRow r => Vm.LoadDetailAsync(1, r.Mday, r.No1, "", ""),
            2 when GridKenf.SelectedItem is KenfRow r => Vm.LoadDetailAsync(2, "", "", r.Kcode, ""),
            3 when GridJumu.SelectedItem is JumuRow r => Vm.LoadDetailAsync(3, "", "", "", r.Jcode),
            _ => Task.CompletedTask
        };
    }

    // ── 수정 = edit dialog ────────────────────────────────────────────────────

    private void Edit_Click(object sender, RoutedEventArgs e) => _ = OpenFloatingEditorAsync();

    /// <summary>
    /// Double-clicks with no selected row of the right type are ignored; OpenFloatingEditorAsync
    /// then picks the grid from SelectedMode, not from the grid that was clicked.
    /// </summary>
    private async void GridMatsul_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridMatsul.SelectedItem is not MtigRow) return;
        await OpenFloatingEditorAsync();
    }

    private async void GridMatip_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridMatip.SelectedItem is not MtigRow) return;
        await OpenFloatingEditorAsync();
    }

    private async void GridKenf_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridKenf.SelectedItem is not KenfRow) return;
        await OpenFloatingEditorAsync();
    }

    private async void GridJumu_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridJumu.SelectedItem is not JumuRow) return;
        await OpenFloatingEditorAsync();
    }

    /// <summary>
    /// Builds a fresh view model and page for the selected slip, loading the record before the page
    /// exists, and shows it in a modeless owned window.
    /// </summary>
    private async Task OpenFloatingEditorAsync()
    {
        if (Vm is null) return;
        // A second request while an editor is open brings that window forward instead of opening
        // another, even when a different row is now selected.
        if (_editorWindow is not null) { _editorWindow.Activate(); return; }
        if (_editorOpening) return;

        // Editor view models are built directly from services resolved through App, with
        // IsEmbeddedEditor set before any load.
        var tcp = App.GetService<TcpClientService>();
        var conn = App.GetService<ConnectionService>();
        var state = App.GetService<AppState>();
        var perm = App.GetService<PermissionService>();

        UserControl? page = null;
        string winTitle = "";

        _editorOpening = true;
        try
        {
            switch (Vm.SelectedMode)
            {
                case 0: // 매입/지급
                    if (GridMatip.SelectedItem is MtigRow mipRow) {
                        var vm = new MitgViewModel(tcp, conn, state, perm);
                        vm.IsEmbeddedEditor = true;
                        // No1 must parse as a long; otherwise LoadRecordAsync is skipped and the
                        // page still opens on a view model with no record loaded.
                        if (long.TryParse(mipRow.No1, out long mipNo)) await vm.LoadRecordAsync(mipRow.Mday, mipNo);
                        page = new MitgPage { DataContext = vm };
                        winTitle = "매입/지급 — 입력/수정";
                    }
                    break;
                
                case 1: // 매출/입금
                    if (GridMatsul.SelectedItem is MtigRow mtigRow) {
                        var vm = new MtigViewModel(tcp, conn, state, perm);
                        vm.IsEmbeddedEditor = true;
                        if (long.TryParse(mtigRow.No1, out long mtigNo)) await vm.LoadRecordAsync(mtigRow.Mday, mtigNo);
                        page = new MtigPage { DataContext = vm };
                        winTitle = "매출/입금 — 입력/수정";
                    }
                    break;

                case 2: // 견적서
                    if (GridKenf.SelectedItem is KenfRow kenfRow) {
                        var vm = new KenfViewModel(tcp, conn, state, perm);
                        vm.IsEmbeddedEditor = true;
                        await vm.LoadPrintTemplatesAsync(); // fill variables BEFORE creating page → no flash
                        // Here the record is looked up by the number parsed from Kcode alone, with
                        // no date, after the print templates are in place.
                        if (long.TryParse(kenfRow.Kcode, out long kenfNo)) await vm.LoadRecordAsync(kenfNo);
                        page = new KenfPage { DataContext = vm };
                        winTitle = "견적서 — 입력/수정";
                    }
                    break;

                case 3: // 주문서
                    if (GridJumu.SelectedItem is JumuRow jumuRow) {
                        var vm = new JumuViewModel(tcp, conn, state, perm);
                        vm.IsEmbeddedEditor = true;
                        await vm.LoadPrintTemplatesAsync(); // fill variables BEFORE creating page → no flash
                        // Same order as the GridKenf case: templates first, then the record by the
                        // number parsed from Jcode.
                        if (long.TryParse(jumuRow.Jcode, out long jumuNo)) await vm.LoadRecordAsync(jumuNo);
                        page = new JumuPage { DataContext = vm };
                        winTitle = "주문서 — 입력/수정";
                    }
                    break;
            }

            // page stays null when the current mode's grid has no row of the expected type, and
            // also for any mode outside 0 to 3.
            if (page is null)
            {
                MessageBox.Show("수정할 전표를 선택하세요.", "메인조회", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        catch (Exception ex)
        {
            // Any failure while building or loading leaves no window open and shows only the
            // exception message.
            MessageBox.Show("전표 로드 오류: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        finally
        {
            _editorOpening = false;
        }

        // The size is 75% of the owner but never less than 1100 by 700: an owner of 1920 by 1040
        // gives 1440 by 780, while 1280 by 800 gives 1100 by 700. With no owner, the minimums are
        // used.
        var owner = Window.GetWindow(this);
        Window win = new()
        {
            Title = winTitle,
            Content = page,
            Width = Math.Max(1100.0, owner != null ? owner.ActualWidth * 0.75 : 1100.0),
            Height = Math.Max(700.0, owner != null ? owner.ActualHeight * 0.75 : 700.0),
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        _editorWindow = win;
        // On close the field is cleared so the next edit opens a new window, and SearchAsync runs
        // again so the lists reflect what was saved.
        _editorWindow.Closed += (_, __) =>
        {
            _editorWindow = null;
            if (Vm != null) _ = Vm.SearchAsync();
        };
        _editorWindow.Show();
    }

    // ── 닫기 ─────────────────────────────────────────────────────────────────

    private void BtnClose_Click(object sender, RoutedEventArgs e) => CloseTab();

    private void CloseTab()
    {
        // Closing is delegated to the main window's view model; if the page is in no window, or
        // that window's DataContext is not a MainViewModel, nothing happens.
        var main = (Window.GetWindow(this)?.DataContext as MainViewModel);
        main?.CloseTabCommand.Execute(null);
    }

    private void MatipRowCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Slip row checks are only passed to the view model; no search starts, unlike
        // GereRowCheck_Changed.
        if (sender is CheckBox cb && cb.DataContext is MtigRow row && Vm != null)
            Vm.OnMatipRowChecked(row);
    }

    private void MatsulRowCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && cb.DataContext is MtigRow row && Vm != null)
            Vm.OnMatsulRowChecked(row);
    }

    private void KenfRowCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && cb.DataContext is KenfRow row && Vm != null)
            Vm.OnKenfRowChecked(row);
    }

    private void JumuRowCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && cb.DataContext is JumuRow row && Vm != null)
            Vm.OnJumuRowChecked(row);
    }

    // ── 프린트 ──────────────────────────────────────────────────
    private void Print_Click(object sender, RoutedEventArgs e) => _ = PrintMultiAsync();

    /// <summary>
    /// Renders every chosen slip of the current mode into one FixedDocument and shows them together
    /// in a single preview window.
    /// </summary>
    private async Task PrintMultiAsync()
    {
        if (Vm is null) return;

        var tcp = App.GetService<TcpClientService>();
        var conn = App.GetService<ConnectionService>();
        var state = App.GetService<AppState>();
        var perm = App.GetService<PermissionService>();

        // Modes 0 and 1 load all rows inside one try and attach a callback that marks the loaded
        // slips printed; modes 2 and 3 guard each row separately and attach no callback.
        switch (Vm.SelectedMode)
        {
            case 1: // 매출/입금 — 체크 항목 또는 선택한 행 1건
            {
                // The grid's current row, or null, is handed to the view model, which returns the
                // rows to print; an empty list opens nothing.
                var rows = Vm.GetSelectedMatsulItems(GridMatsul.SelectedItem as MtigRow);
                if (rows.Count == 0) return;

                var combinedDoc = new System.Windows.Documents.FixedDocument();
                var vmList = new System.Collections.Generic.List<MtigViewModel>();
                try
                {
                    // Each slip gets its own view model: record first, then its saved print
                    // settings, then its pages are appended to the shared document, so pages
                    // follow the order of the rows.
                    foreach (var r in rows)
                    {
                        var eVm = new MtigViewModel(tcp, conn, state, perm);
                        eVm.IsEmbeddedEditor = true;
                        if (long.TryParse(r.No1, out long no)) await eVm.LoadRecordAsync(r.Mday, no);
                        await eVm.ApplySavedPrintSettingsAsync();
                        MtigPrintRenderer.AppendItemToDoc(combinedDoc, eVm);
                        vmList.Add(eVm);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on any row breaks out of the switch, so no preview appears, even
                    // for rows that were already rendered.
                    MessageBox.Show("전표 로드 오류: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                }
                // An empty document is never previewed.
                if (combinedDoc.Pages.Count == 0) return;
                // The callback captures vmList, so those view models stay alive as long as the
                // preview holds the callback; when run, it awaits MarkPrintedAsync on each in
                // turn.
                Func<Task>? onAfter = vmList.Count > 0 ? async () => { foreach (var v in vmList) await v.MarkPrintedAsync(); } : null;
                var w = new PrintPreviewWindow(combinedDoc, "매출/입금", null, onAfter) { Owner = Window.GetWindow(this) };
                w.Show(); break;
            }
            case 0: // 매입/지급 — 체크 항목 또는 선택한 행 1건
            {
                // Same flow as mode 1, but with MitgViewModel and MitgPrintRenderer for GridMatip
                // rows.
                var rows = Vm.GetSelectedMatipItems(GridMatip.SelectedItem as MtigRow);
                if (rows.Count == 0) return;

                var combinedDoc = new System.Windows.Documents.FixedDocument();
                var vmList = new System.Collections.Generic.List<MitgViewModel>();
                try
                {
                    foreach (var r in rows)
                    {
                        var eVm = new MitgViewModel(tcp, conn, state, perm);
                        eVm.IsEmbeddedEditor = true;
                        if (long.TryParse(r.No1, out long no)) await eVm.LoadRecordAsync(r.Mday, no);
                        await eVm.ApplySavedPrintSettingsAsync();
                        MitgPrintRenderer.AppendItemToDoc(combinedDoc, eVm);
                        vmList.Add(eVm);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("전표 로드 오류: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                }
                if (combinedDoc.Pages.Count == 0) return;
                Func<Task>? onAfter = vmList.Count > 0 ? async () => { foreach (var v in vmList) await v.MarkPrintedAsync(); } : null;
                var w = new PrintPreviewWindow(combinedDoc, "매입/지급", null, onAfter) { Owner = Window.GetWindow(this) };
                w.Show(); break;
            }
            case 2: // 견적서 — 체크/선택 항목
            {
                var rows = Vm.GetSelectedKenfItems(GridKenf.SelectedItem as KenfRow);
                if (rows.Count == 0) return;

                var combinedDoc = new System.Windows.Documents.FixedDocument();
                foreach (var row in rows)
                {
                    // Each row has its own try here; the first failure shows the error and
                    // returns, and the pages already appended are dropped with the document.
                    try
                    {
                        var eVm = new KenfViewModel(tcp, conn, state, perm);
                        eVm.IsEmbeddedEditor = true;
                        await eVm.LoadPrintTemplatesAsync(); // load templates BEFORE render
                        if (long.TryParse(row.Kcode, out long rn)) await eVm.LoadRecordAsync(rn);
                        // The view model appends its own pages asynchronously, rather than through
                        // a separate renderer as in modes 0 and 1.
                        await eVm.AppendToDocAsync(combinedDoc);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("견적서 로드 오류: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                if (combinedDoc.Pages.Count == 0) return;
                // No mark-printed callback is passed for mode 2.
                var w = new PrintPreviewWindow(combinedDoc, "견적서") { Owner = Window.GetWindow(this) };
                w.Show(); break;
            }
            case 3: // 주문서 — 체크/선택 항목
            {
                // Mode 3 mirrors mode 2, with JumuViewModel, Jcode and no mark-printed callback.
                var rows = Vm.GetSelectedJumuItems(GridJumu.SelectedItem as JumuRow);
                if (rows.Count == 0) return;

                var combinedDoc = new System.Windows.Documents.FixedDocument();
                foreach (var row in rows)
                {
                    try
                    {
                        var eVm = new JumuViewModel(tcp, conn, state, perm);
                        eVm.IsEmbeddedEditor = true;
                        await eVm.LoadPrintTemplatesAsync(); // load templates BEFORE render
                        if (long.TryParse(row.Jcode, out long rn)) await eVm.LoadRecordAsync(rn);
                        await eVm.AppendToDocAsync(combinedDoc);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("주문서 로드 오류: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                if (combinedDoc.Pages.Count == 0) return;
                var w = new PrintPreviewWindow(combinedDoc, "주문서") { Owner = Window.GetWindow(this) };
                w.Show(); break;
            }
        }
    }

    // ── 엑셀 ───────────────────────────────────────────────────
    private void Excel_Click(object sender, RoutedEventArgs e) => ExportCurrentGrid();

    /// <summary>
    /// Exports the whole list of the current mode, not only checked or selected rows: the
    /// collection becomes a DataTable, is paired with column definitions that read the same names,
    /// and is written to a file the user picks.
    /// </summary>
    private void ExportCurrentGrid()
    {
        if (Vm is null) return;

        string title, defaultFile;
        DataTable dt;
        ExcelExportService.XlCol[] cols;

        switch (Vm.SelectedMode)
        {
            case 0:
                // An empty list shows a notice and stops before the save dialog opens.
                if (Vm.MatipList.Count == 0) { MessageBox.Show("내보낼 자료가 없습니다.", "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                title = "매 입 조 회";
                // The suggested file name ends in a yyyyMMdd stamp of the local date.
                defaultFile = $"매입조회_{DateTime.Now:yyyyMMdd}.xlsx";
                dt = BuildMtigDataTable(Vm.MatipList, isSales: false);
                cols = MtigExcelCols(isSales: false);
                break;

            case 1:
                if (Vm.MatsulList.Count == 0) { MessageBox.Show("내보낼 자료가 없습니다.", "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                title = "매 출 조 회";
                defaultFile = $"매출조회_{DateTime.Now:yyyyMMdd}.xlsx";
                dt = BuildMtigDataTable(Vm.MatsulList, isSales: true);
                cols = MtigExcelCols(isSales: true);
                break;

            case 2:
                if (Vm.KenfList.Count == 0) { MessageBox.Show("내보낼 자료가 없습니다.", "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                title = "견 적 조 회";
                defaultFile = $"견적조회_{DateTime.Now:yyyyMMdd}.xlsx";
                dt = BuildKenfDataTable(Vm.KenfList);
                cols = KenfExcelCols();
                break;

            case 3:
                if (Vm.JumuList.Count == 0) { MessageBox.Show("내보낼 자료가 없습니다.", "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                title = "주 문 조 회";
                defaultFile = $"주문조회_{DateTime.Now:yyyyMMdd}.xlsx";
                dt = BuildJumuDataTable(Vm.JumuList);
                cols = JumuExcelCols();
                break;

            // Any other mode exports nothing and shows no message.
            default: return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "엑셀 파일로 저장",
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = defaultFile
        };

        // Cancelling or closing the dialog returns without writing anything.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            // The two header lines carry the local date and the row count, for example "총 25건" for
            // 25 rows; an export failure goes to the catch, so the open prompt is skipped.
            ExcelExportService.Export(dlg.FileName, title,
                $"{DateTime.Now:yyyy-MM-dd}  출력",
                $"총 {dt.Rows.Count}건",
                dt, cols);

            if (MessageBox.Show(
                "저장 완료:\n" + dlg.FileName + "\n\n지금 열까요?",
                "엑셀 출력",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information) == MessageBoxResult.Yes)
                ExcelExportService.OpenFile(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("엑셀 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── Excel DataTable builders ─────────────────────────────────────────────

    private static DataTable BuildMtigDataTable(ObservableCollection<MtigRow> rows, bool isSales)
    {
        // Column order must match the positional values given to dt.Rows.Add below; the two names
        // that depend on isSales are the same strings MtigExcelCols reads, and reading a missing
        // column name from a DataRow throws.
        var dt = new DataTable();
        dt.Columns.Add("일자", typeof(string));
        dt.Columns.Add("전표번호", typeof(string));
        dt.Columns.Add("거래처", typeof(string));
        dt.Columns.Add("전화", typeof(string));
        dt.Columns.Add("핸드폰", typeof(string));
        // Money columns are typed decimal so the Excel formatters can unbox them with a direct
        // cast.
        dt.Columns.Add("공급가액", typeof(decimal));
        dt.Columns.Add("부가세", typeof(decimal));
        dt.Columns.Add("구분", typeof(string));
        dt.Columns.Add("합계", typeof(decimal));
        dt.Columns.Add(isSales ? "입금액" : "지급액", typeof(decimal));
        dt.Columns.Add(isSales ? "입금구분" : "지급구분", typeof(string));
        dt.Columns.Add("할인", typeof(decimal));
        dt.Columns.Add("현잔액", typeof(decimal));
        dt.Columns.Add("전표", typeof(string));
        dt.Columns.Add("부가세구분", typeof(string));
        dt.Columns.Add("적요", typeof(string));
        dt.Columns.Add("팩스", typeof(string));
        dt.Columns.Add("주소", typeof(string));

        // Values are matched by position, 18 values for 18 columns; for example, Ck1Label lands in
        // 전표 and Ck2Label in 부가세구분.
        foreach (var r in rows)
            dt.Rows.Add(
                r.Mday, r.No1, r.GereName, r.Tel, r.Htel,
                r.Gs, r.Vat, r.VxLabel, r.Tgs,
                r.Ig, r.IgubLabel, r.Hg, r.Hms,
                r.Ck1Label, r.Ck2Label, r.Bigo, r.Fax, r.Juso);

        return dt;
    }

    /// <summary>
    /// Fourteen columns filled by position: 담당자, 견적제목, 수신담당 and 비고 take Bigo2, Bg2, Bg1 and Bg in
    /// that order, and the date comes from Kday.
    /// </summary>
    private static DataTable BuildKenfDataTable(ObservableCollection<KenfRow> rows)
    {
        var dt = new DataTable();
        dt.Columns.Add("코드", typeof(string));
        dt.Columns.Add("거래처", typeof(string));
        dt.Columns.Add("전화", typeof(string));
        dt.Columns.Add("핸드폰", typeof(string));
        dt.Columns.Add("공급가액", typeof(decimal));
        dt.Columns.Add("부가세", typeof(decimal));
        dt.Columns.Add("구분", typeof(string));
        dt.Columns.Add("합계", typeof(decimal));
        dt.Columns.Add("상태", typeof(string));
        dt.Columns.Add("일자", typeof(string));
        dt.Columns.Add("담당자", typeof(string));
        dt.Columns.Add("견적제목", typeof(string));
        dt.Columns.Add("수신담당", typeof(string));
        dt.Columns.Add("비고", typeof(string));

        foreach (var r in rows)
            dt.Rows.Add(r.Kcode, r.GereName, r.Tel, r.Htel,
                r.Gs, r.Vat, r.VxLabel, r.Tgs,
                r.GubuLabel, r.Kday, r.Bigo2, r.Bg2, r.Bg1, r.Bg);

        return dt;
    }

    /// <summary>
    /// Same shape as the GridKenf table, except the key comes from Jcode, the date from Jday, and
    /// the title header is 주문제목, which JumuExcelCols reads.
    /// </summary>
    private static DataTable BuildJumuDataTable(ObservableCollection<JumuRow> rows)
    {
        var dt = new DataTable();
        dt.Columns.Add("코드", typeof(string));
        dt.Columns.Add("거래처", typeof(string));
        dt.Columns.Add("전화", typeof(string));
        dt.Columns.Add("핸드폰", typeof(string));
        dt.Columns.Add("공급가액", typeof(decimal));
        dt.Columns.Add("부가세", typeof(decimal));
        dt.Columns.Add("구분", typeof(string));
        dt.Columns.Add("합계", typeof(decimal));
        dt.Columns.Add("상태", typeof(string));
        dt.Columns.Add("일자", typeof(string));
        dt.Columns.Add("담당자", typeof(string));
        dt.Columns.Add("주문제목", typeof(string));
        dt.Columns.Add("수신담당", typeof(string));
        dt.Columns.Add("비고", typeof(string));

        foreach (var r in rows)
            dt.Rows.Add(r.Jcode, r.GereName, r.Tel, r.Htel,
                r.Gs, r.Vat, r.VxLabel, r.Tgs,
                r.GubuLabel, r.Jday, r.Bigo2, r.Bg2, r.Bg1, r.Bg);

        return dt;
    }

    /// <summary>
    /// Each XlCol holds a header, a width, an alignment and a function that formats one DataRow;
    /// the header and the looked-up name are the DataTable column name, so a rename must change
    /// both places.
    /// </summary>
    private static ExcelExportService.XlCol[] MtigExcelCols(bool isSales)
    {
        // Both variants share one table shape; only two headers differ, and each is used for both
        // the header and the row lookup, so the two stay in step.
        string igColName = isSales ? "입금액" : "지급액";
        string igubColName = isSales ? "입금구분" : "지급구분";
        // Money columns use "#,##0": current-culture grouping with no decimals, so 1234567.8 shows
        // as 1,234,568 where the culture groups with commas. Text columns fall back to "" for a
        // null value.
        return new[]
        {
            new ExcelExportService.XlCol("일자",       8,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  r => r["일자"]?.ToString()       ?? ""),
            new ExcelExportService.XlCol("전표번호",   6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  r => r["전표번호"]?.ToString()   ?? ""),
            new ExcelExportService.XlCol("거래처",     14, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,    r => r["거래처"]?.ToString()     ?? ""),
            new ExcelExportService.XlCol("전화",       10, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,    r => r["전화"]?.ToString()       ?? ""),
            new ExcelExportService.XlCol("핸드폰",     10, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,    r => r["핸드폰"]?.ToString()    ?? ""),
            new ExcelExportService.XlCol("공급가액",   10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,   r => ((decimal)r["공급가액"]).ToString("#,##0")),
            new ExcelExportService.XlCol("부가세",     8,  ClosedXML.Excel.XLAlignmentHorizontalValues.Right,   r => ((decimal)r["부가세"]).ToString("#,##0")),
            new ExcelExportService.XlCol("구분",       5,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  r => r["구분"]?.ToString()      ?? ""),
            new ExcelExportService.XlCol("합계",       10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,   r => ((decimal)r["합계"]).ToString("#,##0")),
            new ExcelExportService.XlCol(igColName,    10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,   r => ((decimal)r[igColName]).ToString("#,##0")),
            new ExcelExportService.XlCol(igubColName,  6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  r => r[igubColName]?.ToString()  ?? ""),
            new ExcelExportService.XlCol("할인",       8,  ClosedXML.Excel.XLAlignmentHorizontalValues.Right,   r => ((decimal)r["할인"]).ToString("#,##0")),
            new ExcelExportService.XlCol("현잔액",     10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,   r => ((decimal)r["현잔액"]).ToString("#,##0")),
            new ExcelExportService.XlCol("전표",       5,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  r => r["전표"]?.ToString()       ?? ""),
            new ExcelExportService.XlCol("부가세구분", 6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  r => r["부가세구분"]?.ToString() ?? ""),
            new ExcelExportService.XlCol("적요",       18, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,    r => r["적요"]?.ToString()       ?? ""),
            new ExcelExportService.XlCol("팩스",       10, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,    r => r["팩스"]?.ToString()       ?? ""),
            new ExcelExportService.XlCol("주소",       20, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,    r => r["주소"]?.ToString()       ?? ""),
        };
    }

    /// <summary>
    /// Same formatting rules over the 14 GridKenf columns, in the order BuildKenfDataTable creates
    /// them.
    /// </summary>
    private static ExcelExportService.XlCol[] KenfExcelCols() => new[]
    {
        new ExcelExportService.XlCol("코드",     6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => r["코드"]?.ToString()     ?? ""),
        new ExcelExportService.XlCol("거래처",   14, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["거래처"]?.ToString()   ?? ""),
        new ExcelExportService.XlCol("전화",     10, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["전화"]?.ToString()     ?? ""),
        new ExcelExportService.XlCol("핸드폰",   10, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["핸드폰"]?.ToString()  ?? ""),
        new ExcelExportService.XlCol("공급가액", 10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,  r => ((decimal)r["공급가액"]).ToString("#,##0")),
        new ExcelExportService.XlCol("부가세",   8,  ClosedXML.Excel.XLAlignmentHorizontalValues.Right,  r => ((decimal)r["부가세"]).ToString("#,##0")),
        new ExcelExportService.XlCol("구분",     5,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => r["구분"]?.ToString()     ?? ""),
        new ExcelExportService.XlCol("합계",     10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,  r => ((decimal)r["합계"]).ToString("#,##0")),
        new ExcelExportService.XlCol("상태",     6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => r["상태"]?.ToString()     ?? ""),
        new ExcelExportService.XlCol("일자",     8,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => r["일자"]?.ToString()     ?? ""),
        new ExcelExportService.XlCol("담당자",   7,  ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["담당자"]?.ToString()   ?? ""),
        new ExcelExportService.XlCol("견적제목", 18, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["견적제목"]?.ToString() ?? ""),
        new ExcelExportService.XlCol("수신담당", 10, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["수신담당"]?.ToString() ?? ""),
        new ExcelExportService.XlCol("비고",     16, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["비고"]?.ToString()     ?? ""),
    };

    /// <summary>
    /// Same as KenfExcelCols, apart from the 주문제목 column that BuildJumuDataTable creates.
    /// </summary>
    private static ExcelExportService.XlCol[] JumuExcelCols() => new[]
    {
        new ExcelExportService.XlCol("코드",     6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => r["코드"]?.ToString()     ?? ""),
        new ExcelExportService.XlCol("거래처",   14, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["거래처"]?.ToString()   ?? ""),
        new ExcelExportService.XlCol("전화",     10, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["전화"]?.ToString()     ?? ""),
        new ExcelExportService.XlCol("핸드폰",   10, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["핸드폰"]?.ToString()  ?? ""),
        new ExcelExportService.XlCol("공급가액", 10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,  r => ((decimal)r["공급가액"]).ToString("#,##0")),
        new ExcelExportService.XlCol("부가세",   8,  ClosedXML.Excel.XLAlignmentHorizontalValues.Right,  r => ((decimal)r["부가세"]).ToString("#,##0")),
        new ExcelExportService.XlCol("구분",     5,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => r["구분"]?.ToString()     ?? ""),
        new ExcelExportService.XlCol("합계",     10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,  r => ((decimal)r["합계"]).ToString("#,##0")),
        new ExcelExportService.XlCol("상태",     6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => r["상태"]?.ToString()     ?? ""),
        new ExcelExportService.XlCol("일자",     8,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => r["일자"]?.ToString()     ?? ""),
        new ExcelExportService.XlCol("담당자",   7,  ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["담당자"]?.ToString()   ?? ""),
        new ExcelExportService.XlCol("주문제목", 18, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["주문제목"]?.ToString() ?? ""),
        new ExcelExportService.XlCol("수신담당", 10, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["수신담당"]?.ToString() ?? ""),
        new ExcelExportService.XlCol("비고",     16, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => r["비고"]?.ToString()     ?? ""),
    };
}
