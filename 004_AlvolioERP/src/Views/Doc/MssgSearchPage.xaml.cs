/*
 * Code-behind for the production/consumption search page, handling what the view model does not:
 * laying out the list (MasterHost) and detail pane (DetailHost) inside BodyGrid, moving the detail
 * pane into a floating owned window and back, and the add, edit, delete, print and Excel toolbar
 * actions. Every layout change goes through ApplyDockState, which rebuilds BodyGrid from
 * vm.ShowDetail, _isHorizontalSplit and whether _floatWindow exists. Record actions go to
 * vm.Editor, and handlers that open the editor also turn ShowDetail on so the pane appears. Most
 * handlers do nothing unless DataContext is a MssgSearchViewModel.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ClosedXML.Excel;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;

using Alvolio.ERP.Views;

namespace Alvolio.ERP.Views.Doc;

public partial class MssgSearchPage : UserControl
{
    /// <summary>
    /// Non-null exactly while the detail pane lives in a separate window; DockDetail and
    /// CloseBtn_Click null it before closing so the Closed handler does not dock a second time.
    /// </summary>
    private Window? _floatWindow;
    /// <summary>
    /// Loaded fires again whenever the page re-enters the visual tree, for example on a tab switch,
    /// so this flag keeps the grid setup and the initial data load to the first time only.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// True puts list and detail side by side in columns; false stacks them in rows.
    /// </summary>
    private bool _isHorizontalSplit = true;

    public MssgSearchPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;
        // Keeps the first two list columns fixed while the rest scroll horizontally.
        ListGrid.FrozenColumnCount = 2;
        ApplyDockState();
        if (DataContext is MssgSearchViewModel vm)
        {
            // An exception from the first load is swallowed here, so the page still appears with
            // an empty list.
            try { await vm.LoadInitialAsync(); } catch { }
        }
    }

    private void SearchText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not MssgSearchViewModel vm) return;

        e.Handled = true;
        // TextBox.Text bindings update on focus loss by default, so the typed text is pushed to
        // the view model here before the search runs.
        if (sender is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        if (vm.SearchCommand.CanExecute(null))
            vm.SearchCommand.Execute(null);
    }

    private void ChkDetail_Changed(object sender, RoutedEventArgs e) => ApplyDockState();

    private void BtnOrient_Click(object sender, RoutedEventArgs e)
    {
        _isHorizontalSplit = !_isHorizontalSplit;
        ApplyDockState();
    }

    private void BtnFloat_Click(object sender, RoutedEventArgs e)
    {
        if (_floatWindow is null)
            FloatDetail();
        else
            DockDetail();
    }

    /// <summary>
    /// Takes DetailHost out of BodyGrid, resets its grid placement and sizing so it fills a fresh
    /// Grid, and shows that Grid in a modeless window owned by the page's window.
    /// </summary>
    private void FloatDetail()
    {
        if (_floatWindow is not null) return;
        if (DataContext is not MssgSearchViewModel vm) return;

        vm.ShowDetail = true;

        // An element can have only one visual parent, so it must be removed before it can be added
        // to the floating grid.
        if (VisualTreeHelper.GetParent(DetailHost) is Panel oldParent) oldParent.Children.Remove(DetailHost);

        Grid.SetRow(DetailHost, 0);
        Grid.SetColumn(DetailHost, 0);
        Grid.SetRowSpan(DetailHost, 1);
        Grid.SetColumnSpan(DetailHost, 1);
        DetailHost.Margin = new Thickness(0);
        DetailHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        DetailHost.VerticalAlignment = VerticalAlignment.Stretch;
        // NaN is Auto size, undoing any fixed size left over from the docked layout.
        DetailHost.Width = double.NaN;
        DetailHost.Height = double.NaN;
        DetailHost.MinWidth = 0;
        DetailHost.MinHeight = 0;
        DetailHost.Visibility = Visibility.Visible;
        // Outside the page the pane no longer inherits the page's DataContext, so the view model
        // is set directly; DockDetail clears it again.
        DetailHost.DataContext = vm;

        var fgrid = new Grid();
        fgrid.Children.Add(DetailHost);

        // Size is three quarters of the owner's, but never below 1100×700; an owner 1600 wide
        // gives 1200, one 1200 wide gives 900, so 1100 is used.
        var win = new Window
        {
            Title = "생산/소모 — 입력/수정",
            Content = fgrid,
            Width = Math.Max(1100, Window.GetWindow(this) is Window ow ? ow.ActualWidth * 0.75 : 1100),
            Height = Math.Max(700, Window.GetWindow(this) is Window oh ? oh.ActualHeight * 0.75 : 700),
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        _floatWindow = win;
        // Handles the user closing the window. The field is still set then, so the pane is docked
        // back; when DockDetail does the closing it has already nulled the field, so nothing
        // happens here.
        win.Closed += (_, __) => { if (_floatWindow is not null) { _floatWindow = null; DockDetail(); } };
        win.Show();
        // The pane is now elsewhere, so the page shows only the list across the whole body.
        ApplyMasterOnly();
    }

    private void DockDetail()
    {
        if (_floatWindow is not null)
        {
            // Detaches the pane before closing so it survives the window and can be re-parented.
            if (_floatWindow.Content is Grid fgrid)
                fgrid.Children.Remove(DetailHost);
            var w = _floatWindow;
            _floatWindow = null;
            try { w.Close(); } catch { }
        }

        // Covers any parent other than BodyGrid; if the pane is already in BodyGrid it stays there
        // and is not added twice.
        if (VisualTreeHelper.GetParent(DetailHost) is Panel parent && parent != BodyGrid)
            parent.Children.Remove(DetailHost);

        DetailHost.Margin = new Thickness(0, 4, 0, 0);
        // Clearing the local value makes the pane inherit the page's DataContext again.
        DetailHost.ClearValue(FrameworkElement.DataContextProperty);

        if (VisualTreeHelper.GetParent(DetailHost) == null)
            BodyGrid.Children.Add(DetailHost);

        ApplyDockState();
    }

    /// <summary>
    /// One star row with the list in it and the splitter hidden; used while the detail pane is
    /// floating.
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
    /// Rebuilds BodyGrid's rows and columns from scratch on every call, so it can be called
    /// repeatedly after any toggle.
    /// </summary>
    private void ApplyDockState()
    {
        if (_floatWindow is not null)
        {
            ApplyMasterOnly();
            return;
        }

        if (DataContext is not MssgSearchViewModel vm) return;
        var show = vm.ShowDetail;

        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();

        // When the detail is hidden, the layout matches ApplyMasterOnly and the pane is collapsed
        // too.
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
            // List, 4-pixel splitter, detail in a 1 : 1.2 star ratio; in a 1104-wide body that
            // leaves 1100 to share, about 500 for the list and 600 for the detail.
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

            Grid.SetRow(MasterHost, 0);
            Grid.SetColumn(MasterHost, 0);

            Grid.SetRow(BodySplitter, 0);
            Grid.SetColumn(BodySplitter, 1);

            Grid.SetRow(DetailHost, 0);
            Grid.SetColumn(DetailHost, 2);

            BodySplitter.Width = 4;
            BodySplitter.Height = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Columns;
        }
        else
        {
            // Stacked layout: list, splitter, detail in a 1 : 1.5 star ratio of height.
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });

            Grid.SetRow(MasterHost, 0);
            Grid.SetColumn(MasterHost, 0);

            Grid.SetRow(BodySplitter, 1);
            Grid.SetColumn(BodySplitter, 0);

            Grid.SetRow(DetailHost, 2);
            Grid.SetColumn(DetailHost, 0);

            BodySplitter.Height = 4;
            BodySplitter.Width = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Rows;
        }
    }

    /// <summary>
    /// Selecting any row opens the detail pane if it is hidden; it does not load the record.
    /// </summary>
    private void ListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MssgSearchViewModel vm) return;
        if (!vm.ShowDetail)
        {
            vm.ShowDetail = true;
            ApplyDockState();
        }
    }

    private async void ListGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MssgSearchViewModel vm) return;
        if (vm.SelectedRow is null) return;
        // The selected row's Mday and No1 together identify the record that the editor loads.
        await vm.Editor.LoadRecordAsync(vm.SelectedRow.Mday, vm.SelectedRow.No1);
        // An editor message is copied to the page's status text so it shows even when the pane is
        // floated or hidden.
        if (!string.IsNullOrEmpty(vm.Editor.StatusText)) vm.StatusText = vm.Editor.StatusText;
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MssgSearchViewModel vm) return;
        // Prepares the editor for a new record, then makes sure the pane is visible to fill it in.
        await vm.Editor.NewAsync();
        if (!vm.ShowDetail)
        {
            vm.ShowDetail = true;
            ApplyDockState();
        }
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MssgSearchViewModel vm) return;
        if (vm.SelectedRow is null)
        {
            MessageBox.Show("수정할 생산/소모 자료를 선택하세요.", "생산/소모", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await vm.Editor.LoadRecordAsync(vm.SelectedRow.Mday, vm.SelectedRow.No1);
        if (!vm.ShowDetail)
        {
            vm.ShowDetail = true;
            ApplyDockState();
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MssgSearchViewModel vm) return;
        if (vm.SelectedRow is null)
        {
            MessageBox.Show("삭제할 생산/소모 자료를 선택하세요.", "생산/소모", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Deletes whatever record the editor holds, which is not necessarily the row selected in
        // the list.
        await vm.Editor.DeleteAsync();
        // The list is reloaded only when the view model is not busy after the delete.
        if (!vm.IsBusy) await vm.LoadInitialAsync(); // reload list
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var vm = (MssgSearchViewModel)DataContext;
        // An editor record number of 0 is treated as nothing loaded, so there is nothing to print.
        if (vm.Editor is null || vm.Editor.No1 == 0)
        {
            MessageBox.Show("인쇄할 전표를 먼저 선택하세요.", "생산/소모", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var w = new MssgPrintWindow(vm.Editor) { Owner = Window.GetWindow(this) };
        // Modal; the page waits until the print window closes.
        w.ShowDialog();
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MssgSearchViewModel vm) return;
        if (vm.Rows.Count == 0)
        {
            MessageBox.Show("엑셀 출력할 자료가 없습니다.", "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The default name carries a timestamp, so a save at 14:05:09 on a given day ends in
        // _YYYYMMDD_140509.xlsx.
        var sfd = new SaveFileDialog
        {
            Title = "엑셀 파일로 저장",
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"생산소모조회_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };
        if (sfd.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            // Copies the list rows into a DataTable whose column names the column selectors below
            // read back.
            var table = new System.Data.DataTable();
            table.Columns.Add("mday", typeof(string));
            table.Columns.Add("no1", typeof(long));
            table.Columns.Add("jna", typeof(string));
            table.Columns.Add("gss", typeof(decimal));
            table.Columns.Add("gsy", typeof(decimal));
            table.Columns.Add("bigo", typeof(string));

            foreach (var r in vm.Rows)
            {
                table.Rows.Add(
                    r.Mday, r.No1,
                    r.Jna, r.Gss, r.Gsy, r.Bigo);
            }

            // Each XlCol gives a header, a width, an alignment and a function turning one table
            // row into cell text.
            var cols = new[]
            {
                new ExcelExportService.XlCol("일자", 12, XLAlignmentHorizontalValues.Center, row => Calriren.CalrirenNull(row["mday"])),
                new ExcelExportService.XlCol("번호", 7, XLAlignmentHorizontalValues.Right, row => Calriren.CalrirenNull(row["no1"])),
                new ExcelExportService.XlCol("생산내용", 35, XLAlignmentHorizontalValues.Left, row => Calriren.CalrirenNull(row["jna"])),
                new ExcelExportService.XlCol("생산합계", 14, XLAlignmentHorizontalValues.Right, row => Calriren.CalrirenDec(row["gss"]).ToString("#,##0")),
                new ExcelExportService.XlCol("소모합계", 14, XLAlignmentHorizontalValues.Right, row => Calriren.CalrirenDec(row["gsy"]).ToString("#,##0")),
                new ExcelExportService.XlCol("비고", 20, XLAlignmentHorizontalValues.Left, row => Calriren.CalrirenNull(row["bigo"]))
            };

            ExcelExportService.Export(sfd.FileName, "생 산 / 소 모 조 회",
                                      $"{DateTime.Now:yyyy-MM-dd}  출력",
                                      $"총 {vm.Rows.Count}건", table, cols, false, 120, "Sheet1");

            if (MessageBox.Show($"저장 완료:\n{sfd.FileName}\n\n지금 열까요?", "엑셀 출력",
                                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                ExcelExportService.OpenFile(sfd.FileName);
        }
        catch (Exception ex)
        {
            // Any failure in building or writing the file ends here as one error message; the page
            // stays usable.
            MessageBox.Show("엑셀 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RowCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Lets the view model recount checked rows after a single row checkbox changes.
        if (DataContext is MssgSearchViewModel vm) vm.RefreshCheckedCount();
    }

    private void HeaderCheck_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && DataContext is MssgSearchViewModel vm)
            vm.ToggleAllSelected(cb.IsChecked == true);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closes a floating detail window first, nulling the field first so its Closed handler
        // does not try to dock the pane into a page that is closing.
        if (_floatWindow is not null)
        {
            var w = _floatWindow;
            _floatWindow = null;
            try { w.Close(); } catch { }
        }
        // Asks the host window's view model to close its currently selected tab; nothing happens
        // if the host is not a MainViewModel.
        var host = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (host is not null && host.SelectedTab is TabItemModel tab)
            host.CloseTabCommand.Execute(tab);
    }

}
