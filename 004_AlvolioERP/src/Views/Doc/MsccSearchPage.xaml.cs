/*
 * Runs a master/detail screen: a grid of rows from the view model, plus a detail border that shows
 * the view model's Editor. The body layout is rebuilt in code rather than kept from the markup.
 * ApplyDockState rewrites BodyGrid's rows or columns for a side-by-side split, a stacked split, or
 * the list alone. FloatDetail moves the detail border into its own owned window, and DockDetail
 * moves it back; the window's Closed handler also calls DockDetail. _floatWindow is the shared
 * state: null means docked, and every layout path checks it first.
 */
using System;
using ClosedXML.Excel;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

/// <summary>창고이동 조회 — master(조회) + detail(입력)</summary>
public partial class MsccSearchPage : UserControl
{
    /// <summary>
    /// True puts the list and detail side by side in columns, with the detail on the right; false
    /// stacks them in rows. The markup starts stacked, but OnLoaded's ApplyDockState replaces that
    /// layout.
    /// </summary>
    private bool _isHorizontalSplit = true;
    /// <summary>
    /// Non-null only while the detail panel sits in a separate window.
    /// </summary>
    private Window? _floatWindow;

    public MsccSearchPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// WPF raises Loaded again each time the control re-enters the visual tree, so this flag keeps
    /// the layout setup and the initial load to the first time.
    /// </summary>
    private bool _initialized;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;
        // The first two columns (checkbox and number) stay visible while the grid scrolls
        // sideways.
        ListGrid.FrozenColumnCount = 2;   // ☑ + No 고정
        ApplyDockState();
        if (DataContext is MsccSearchViewModel vm)
        {
            try
            {
                // Any exception from the first load is discarded, because an exception escaping an
                // async void handler would reach the dispatcher.
                await vm.LoadInitialAsync();
            }
            catch { }
        }
    }

    // TextBox TextChanged 없이 Enter로만 검색.
    private void SearchText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not MsccSearchViewModel vm) return;
        // A TextBox Text binding updates its source only on lost focus by default, so the typed
        // text is pushed to SearchText here before the search reads it.
        e.Handled = true;
        if (sender is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (vm.SearchCommand.CanExecute(null)) vm.SearchCommand.Execute(null);
    }

    private void ChkDetail_Changed(object sender, RoutedEventArgs e) => ApplyDockState();
    private void BtnOrient_Click(object sender, RoutedEventArgs e) { _isHorizontalSplit = !_isHorizontalSplit; ApplyDockState(); }

    private void BtnFloat_Click(object sender, RoutedEventArgs e)
    {
        if (_floatWindow is null) FloatDetail(); else DockDetail();
    }

    private void FloatDetail()
    {
        // Calling this while already floating would try to re-parent the border a second time.
        if (_floatWindow is not null) return;
        if (DataContext is not MsccSearchViewModel vm) return;
        // Forcing ShowDetail on means the panel is still visible when it is docked back.
        vm.ShowDetail = true;

        (VisualTreeHelper.GetParent(DetailHost) as Panel)?.Children.Remove(DetailHost);
        // Clears the row, column and size values left by the docked layout (for example column 2
        // in side-by-side mode) so the border fills the single cell of the new host.
        Grid.SetRow(DetailHost, 0); Grid.SetColumn(DetailHost, 0);
        Grid.SetRowSpan(DetailHost, 1); Grid.SetColumnSpan(DetailHost, 1);
        DetailHost.Margin = new Thickness(0);
        DetailHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        DetailHost.VerticalAlignment = VerticalAlignment.Stretch;
        DetailHost.Width = double.NaN; DetailHost.Height = double.NaN;
        DetailHost.MinWidth = 0; DetailHost.MinHeight = 0;
        DetailHost.Visibility = Visibility.Visible;
        // The new window does not inherit the page's DataContext, so it is set locally here;
        // DockDetail clears it again.
        DetailHost.DataContext = vm;

        var host = new Grid();
        host.Children.Add(DetailHost);
        // Example: an owner of 1600×900 gives max(1000, 1200) = 1200 by max(650, 675) = 675. With
        // no owner window, the size is 1000×650.
        _floatWindow = new Window
        {
            Title = "창고이동 — 입력/수정",
            Content = host,
            Width  = Math.Max(1000, (Window.GetWindow(this)?.ActualWidth  ?? 1000) * 0.75),
            Height = Math.Max(650,  (Window.GetWindow(this)?.ActualHeight ?? 650)  * 0.75),
            Owner  = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // This runs when the user closes the window. The field is cleared before DockDetail runs,
        // so DockDetail does not close the window again. When DockDetail itself closes the window,
        // the field is already null and this handler does nothing.
        _floatWindow.Closed += (_, __) =>
        {
            if (_floatWindow is not null) { _floatWindow = null; DockDetail(); }
        };
        _floatWindow.Show();
        ApplyMasterOnly();
    }

    private void DockDetail()
    {
        if (_floatWindow is not null)
        {
            // The border is detached before the window closes so that BodyGrid can take it back.
            if (_floatWindow.Content is Grid hostGrid)
                hostGrid.Children.Remove(DetailHost);
            // The field is cleared before Close so the Closed handler sees null and does not
            // re-enter DockDetail.
            var w = _floatWindow; _floatWindow = null;
            try { w.Close(); } catch { }
        }
        var parent = VisualTreeHelper.GetParent(DetailHost) as Panel;
        if (parent is not null && parent != BodyGrid)
            parent.Children.Remove(DetailHost);
        DetailHost.Margin = new Thickness(0, 4, 0, 0);
        // Removing the local value lets the border inherit the page's DataContext again.
        DetailHost.ClearValue(FrameworkElement.DataContextProperty);
        // The border is added only when it has no parent, because adding it to BodyGrid twice
        // would throw.
        if (VisualTreeHelper.GetParent(DetailHost) is null)
            BodyGrid.Children.Add(DetailHost);
        ApplyDockState();
    }

    /// <summary>
    /// Used while floating: one star row holds the list, and the splitter is hidden.
    /// </summary>
    private void ApplyMasterOnly()
    {
        BodyGrid.RowDefinitions.Clear(); BodyGrid.ColumnDefinitions.Clear();
        BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
        BodySplitter.Visibility = Visibility.Collapsed;
    }

    private void ApplyDockState()
    {
        if (_floatWindow is not null) { ApplyMasterOnly(); return; }
        if (DataContext is not MsccSearchViewModel vm) return;
        bool visible = vm.ShowDetail;

        // Clearing the definitions leaves each child's old Grid.Row and Grid.Column values in
        // place. Grid clamps out-of-range indices to its last row or column, so every branch below
        // sets each child's position explicitly.
        BodyGrid.RowDefinitions.Clear(); BodyGrid.ColumnDefinitions.Clear();
        if (!visible)
        {
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            BodySplitter.Visibility = Visibility.Collapsed;
            DetailHost.Visibility = Visibility.Collapsed;
            return;
        }
        DetailHost.Visibility = Visibility.Visible;
        BodySplitter.Visibility = Visibility.Visible;
        // Side by side, the columns are 1* : Auto : 1.4*. For example, 1004 px wide minus the 4 px
        // splitter leaves 1000 px, split into about 417 px for the list and 583 px for the detail.
        if (_isHorizontalSplit)
        {
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0);   Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 0); Grid.SetColumn(BodySplitter, 1);
            Grid.SetRow(DetailHost, 0);   Grid.SetColumn(DetailHost, 2);
            // Auto height lets the splitter span the full column, and Columns makes a drag resize
            // the columns on either side.
            BodySplitter.Width = 4; BodySplitter.Height = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Columns;
        }
        else
        {
            // Stacked, the rows are 1* : Auto : 1.5*. For example, 604 px high gives 240 px for
            // the list and 360 px for the detail.
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1,   GridUnitType.Star) });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0);   Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 1); Grid.SetColumn(BodySplitter, 0);
            Grid.SetRow(DetailHost, 2);   Grid.SetColumn(DetailHost, 0);
            BodySplitter.Height = 4; BodySplitter.Width = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Rows;
        }
    }

    private void ListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MsccSearchViewModel vm) return;
        // Selecting a row only reveals the panel; the record itself is loaded by a double-click or
        // by Edit.
        if (!vm.ShowDetail) { vm.ShowDetail = true; ApplyDockState(); }
    }

    // 마스터 행 더블클릭 → 해당 아이템 자동 로드
    private async void ListGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MsccSearchViewModel vm) return;
        if (vm.SelectedRow is null) return;
        // The record is looked up by its date and number pair. The editor's status is copied to
        // the page status bar only when it is not empty.
        await vm.Editor.LoadRecordAsync(vm.SelectedRow.Mday, vm.SelectedRow.No1);
        if (!string.IsNullOrEmpty(vm.Editor.StatusText))
            vm.StatusText = vm.Editor.StatusText;
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MsccSearchViewModel vm) return;
        // The blank record is prepared before the panel is shown.
        await vm.Editor.NewAsync();
        if (!vm.ShowDetail) { vm.ShowDetail = true; ApplyDockState(); }
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MsccSearchViewModel vm) return;
        if (vm.SelectedRow is null)
        { MessageBox.Show("수정할 창고이동 자료를 선택하세요.", "창고이동", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        await vm.Editor.LoadRecordAsync(vm.SelectedRow.Mday, vm.SelectedRow.No1);
        if (!vm.ShowDetail) { vm.ShowDetail = true; ApplyDockState(); }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MsccSearchViewModel vm) return;
        if (vm.SelectedRow is null)
        { MessageBox.Show("삭제할 창고이동 자료를 선택하세요.", "창고이동", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // The editor deletes its own loaded record; the selection check above only gates the
        // button.
        await vm.Editor.DeleteAsync();
        // The list is reloaded after the delete unless the view model still reports itself busy.
        if (!vm.IsBusy) await vm.LoadInitialAsync();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var vm = (MsccSearchViewModel)DataContext;
        // A slip number of zero counts as no slip loaded.
        if (vm.Editor is null || vm.Editor.No1 == 0)
        {
            MessageBox.Show("인쇄할 전표를 먼저 선택하세요.", "창고이동",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var win = new MsccPrintWindow(vm.Editor)
        {
            Owner = Window.GetWindow(this),
        };
        // The dialog is modal and owned by this page's window.
        win.ShowDialog();
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MsccSearchViewModel vm) return;
        if (vm.Rows.Count == 0)
        {
            MessageBox.Show("엑셀 출력할 자료가 없습니다.", "엑셀 출력",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var sfd = new SaveFileDialog
        {
            Title = "엑셀 파일로 저장",
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"창고이동조회_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
        };
        if (sfd.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // The rows are copied into a DataTable because Export reads data rows by column name.
            // These names must match the keys used by the selectors in cols.
            var dt = new DataTable();
            dt.Columns.Add("mday", typeof(string));
            dt.Columns.Add("no1",  typeof(long));
            dt.Columns.Add("cna",  typeof(string));
            dt.Columns.Add("bigo", typeof(string));
            foreach (var r in vm.Rows)
                dt.Rows.Add(r.Mday, r.No1, r.Cna, r.Bigo);

            // The order of this array sets the spreadsheet column order (date first, then number),
            // independent of the DataTable's column order.
            var cols = new[]
            {
                new ExcelExportService.XlCol("일자",     12, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["mday"])),
                new ExcelExportService.XlCol("번호",      7, XLAlignmentHorizontalValues.Right, r => Calriren.CalrirenNull(r["no1"])),
                new ExcelExportService.XlCol("이동내용",  45, XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["cna"])),
                new ExcelExportService.XlCol("비고",      20, XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["bigo"])),
            };
            var subtitle = $"{DateTime.Now:yyyy-MM-dd}  출력";
            // For example, 37 rows give "총 37건".
            var footer   = $"총 {vm.Rows.Count}건";
            ExcelExportService.Export(sfd.FileName, "창 고 이 동 조 회", subtitle, footer,
                                      dt, cols);

            if (MessageBox.Show("저장 완료:\n" + sfd.FileName + "\n\n지금 열까요?",
                "엑셀 출력", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                ExcelExportService.OpenFile(sfd.FileName);
        }
        catch (Exception ex)
        {
            // Any failure while building, saving or opening the file is reported in a message box
            // instead of propagating.
            MessageBox.Show("엑셀 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RowCheck_Changed(object sender, RoutedEventArgs e)
    {
        // The checked count is recomputed after every single row tick.
        if (DataContext is MsccSearchViewModel vm) vm.RefreshCheckedCount();
    }

    private void HeaderCheck_Click(object sender, RoutedEventArgs e)
    {
        // All rows take the header box's state; an indeterminate (null) state counts as unticked.
        if (sender is CheckBox cb && DataContext is MsccSearchViewModel vm)
            vm.ToggleAllSelected(cb.IsChecked == true);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Any floating window is closed first, with the field cleared beforehand, so its Closed
        // handler does not dock the panel back into a page that is closing.
        if (_floatWindow is not null)
        {
            var w = _floatWindow; _floatWindow = null;
            try { w.Close(); } catch { }
        }
        // Closes the main window's selected tab through its command.
        if (Window.GetWindow(this)?.DataContext is MainViewModel main && main.SelectedTab is { } tab)
            main.CloseTabCommand.Execute(tab);
    }
}
