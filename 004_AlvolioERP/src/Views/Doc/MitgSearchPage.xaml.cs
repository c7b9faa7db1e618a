/*
 * Drives the purchase slip search list and decides where its editor pane appears: docked to the
 * right of the list, docked below it, hidden, or moved into a separate owned window. The single
 * DetailHost border is moved between the body grid and that window, and the body grid's rows and
 * columns are rebuilt each time the layout changes. Buttons hand their work to the view model's
 * Editor, which is loaded with the selected row's Mday and No1 keys. Printing loads a separate
 * editor view model for each checked row and joins their pages into one preview, and the Excel
 * export copies the current Rows into a table first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Dialogs;
using static Alvolio.ERP.Services.ExcelExportService;
using XlAlign = ClosedXML.Excel.XLAlignmentHorizontalValues;

namespace Alvolio.ERP.Views.Doc;

/// <summary>매입/지급 — 좌/우·상/하 split dock + 플로팅 윈도우.</summary>
public partial class MitgSearchPage : UserControl
{
    /// <summary>
    /// Non-null exactly while the editor pane is floated; every path that closes this window clears
    /// the field first.
    /// </summary>
    private Window? _floatWindow;
    /// <summary>
    /// Loaded fires again each time the control re-enters the visual tree, so this stops handlers
    /// from being attached twice and the initial load from running twice.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// True places the list and editor side by side in columns; false stacks them in rows.
    /// </summary>
    private bool _isHorizontalSplit = true;

    public MitgSearchPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;
        // Two frozen columns keep the check column and the date column in view during horizontal
        // scrolling.
        ListGrid.FrozenColumnCount = 2;
        // The check column raises RowChanged for each row box; the header command toggles every
        // row through the view model.
        CheckCol.RowChanged += RowCheck_Changed;
        ApplyDockState();
        if (DataContext is MitgSearchViewModel vm)
        {
            CheckCol.HeaderCommand = vm.ToggleAllCommand;
            // A failed initial load is swallowed so that the page and its layout still come up
            // empty instead of failing.
            try { await vm.LoadInitialAsync(); } catch { /* 화면 로드는 계속 */ }
        }
    }

    private void SearchText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not MitgSearchViewModel vm) return;
        e.Handled = true;
        // The binding is pushed first so that the search runs on the typed text and not on the
        // last committed value; if the box has no binding, the null-conditional call skips it.
        if (sender is TextBox tb) tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (vm.SearchCommand.CanExecute(null)) vm.SearchCommand.Execute(null);
    }

    private void ChkDetail_Changed(object sender, RoutedEventArgs e) => ApplyDockState();

    private void BtnOrient_Click(object sender, RoutedEventArgs e)
    {
        // Toggling has no visible effect while the pane is floated, because ApplyDockState then
        // only lays out the list; the new direction is applied when the pane docks again.
        _isHorizontalSplit = !_isHorizontalSplit;
        ApplyDockState();
    }

    private void BtnFloat_Click(object sender, RoutedEventArgs e)
    {
        // The same button floats and re-docks, depending on whether a float window exists.
        if (_floatWindow is null) FloatDetail();
        else DockDetail();
    }

    private void FloatDetail()
    {
        if (_floatWindow is not null) return;
        if (DataContext is not MitgSearchViewModel vm) return;
        // Turning ShowDetail on keeps the pane counted as open, so it comes back visible when it
        // is re-docked.
        vm.ShowDetail = true;

        (VisualTreeHelper.GetParent(DetailHost) as Panel)?.Children.Remove(DetailHost);
        // The grid attachments and sizes left over from the docked layout are reset so that the
        // pane fills the new container.
        Grid.SetRow(DetailHost, 0); Grid.SetColumn(DetailHost, 0);
        Grid.SetRowSpan(DetailHost, 1); Grid.SetColumnSpan(DetailHost, 1);
        DetailHost.Margin = new Thickness(0);
        DetailHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        DetailHost.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        DetailHost.Width = double.NaN; DetailHost.Height = double.NaN;
        DetailHost.MinWidth = 0; DetailHost.MinHeight = 0;
        DetailHost.Visibility = Visibility.Visible;
        // The window does not inherit the page's DataContext, so the view model is set on the host
        // directly; DockDetail clears it again.
        DetailHost.DataContext = vm;

        var container = new Grid();
        container.Children.Add(DetailHost);

        // The window size is 75% of the main window, but never less than 1100×700; for example, a
        // 1920×1080 main window gives a 1440×810 editor window.
        _floatWindow = new Window
        {
            Title = "매입/지급 — 입력/수정",
            Content = container,
            Width = Math.Max(1100, (Application.Current.MainWindow?.ActualWidth ?? 1100) * 0.75),
            Height = Math.Max(700, (Application.Current.MainWindow?.ActualHeight ?? 700) * 0.75),
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // When the user closes the window, the field is still set, so the pane re-docks. When
        // DockDetail or CloseBtn_Click closes the window, they clear the field first, so this
        // handler does nothing and no recursive re-dock occurs.
        _floatWindow.Closed += (_, __) => { if (_floatWindow is not null) { _floatWindow = null; DockDetail(); } };
        _floatWindow.Show();
        // Once the host has left BodyGrid, the list takes the whole body.
        ApplyMasterOnly();
    }

    private void DockDetail()
    {
        if (_floatWindow is not null)
        {
            // The host must be detached from the window's container before it can be added back to
            // BodyGrid, because an element can have only one visual parent.
            if (_floatWindow.Content is Grid g) g.Children.Remove(DetailHost);
            var owned = _floatWindow;
            _floatWindow = null;
            try { owned.Close(); } catch { }
        }

        if (VisualTreeHelper.GetParent(DetailHost) is Panel parent && parent != BodyGrid)
            parent.Children.Remove(DetailHost);

        DetailHost.Margin = new Thickness(0, 4, 0, 0);
        // Clearing the local value lets the host inherit the page's DataContext again inside the
        // page.
        DetailHost.ClearValue(FrameworkElement.DataContextProperty);

        // This covers both cases: the host was just detached from the window, or it never left
        // BodyGrid.
        if (VisualTreeHelper.GetParent(DetailHost) is null)
            BodyGrid.Children.Add(DetailHost);

        ApplyDockState();
    }

    private void ApplyMasterOnly()
    {
        // Used while the pane is floated or hidden: one star row holds the list and the splitter
        // is hidden.
        BodyGrid.RowDefinitions.Clear(); BodyGrid.ColumnDefinitions.Clear();
        BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
        BodySplitter.Visibility = Visibility.Collapsed;
    }

    private void ApplyDockState()
    {
        // A floated pane is unaffected by ShowDetail or the split direction, so the list alone
        // fills the body.
        if (_floatWindow is not null) { ApplyMasterOnly(); return; }
        if (DataContext is not MitgSearchViewModel vm) return;
        bool open = vm.ShowDetail;

        // Both definition collections are rebuilt from scratch, which replaces the three rows
        // declared in XAML on the first call. With columns only, the grid has one implicit row,
        // and with rows only it has one implicit column.
        BodyGrid.RowDefinitions.Clear(); BodyGrid.ColumnDefinitions.Clear();

        if (!open)
        {
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            BodySplitter.Visibility = Visibility.Collapsed;
            DetailHost.Visibility = Visibility.Collapsed;
            return;
        }

        DetailHost.Visibility = Visibility.Visible;
        BodySplitter.Visibility = Visibility.Visible;

        // Both branches use equal star sizes on either side of a 4-pixel Auto splitter, so each
        // layout starts as a half-and-half split that the user can drag.
        if (_isHorizontalSplit)
        {
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 0); Grid.SetColumn(BodySplitter, 1);
            Grid.SetRow(DetailHost, 0); Grid.SetColumn(DetailHost, 2);
            BodySplitter.Width = 4; BodySplitter.Height = double.NaN;
            BodySplitter.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Columns;
        }
        else
        {
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 1); Grid.SetColumn(BodySplitter, 0);
            Grid.SetRow(DetailHost, 2); Grid.SetColumn(DetailHost, 0);
            BodySplitter.Height = 4; BodySplitter.Width = double.NaN;
            BodySplitter.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Rows;
        }
    }

    // ---------------------------------------------------------------- 더블클릭/버튼
    private void ListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any selection while the pane is hidden opens it. Selecting a row only shows the pane;
        // the record is loaded on double-click or Edit.
        if (DataContext is MitgSearchViewModel vm && !vm.ShowDetail)
        {
            vm.ShowDetail = true;
            ApplyDockState();
        }
    }

    private async void ListGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MitgSearchViewModel vm) return;
        if (vm.SelectedRow is null) return;
        await vm.Editor.LoadRecordAsync(vm.SelectedRow.Mday, vm.SelectedRow.No1);
        // The editor's status is copied up only when it is non-empty, so a silent load leaves the
        // page's current status in place.
        if (!string.IsNullOrEmpty(vm.Editor.StatusText))
            vm.StatusText = vm.Editor.StatusText;
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MitgSearchViewModel vm) return;
        await vm.Editor.NewAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MitgSearchViewModel vm) return;
        if (vm.SelectedRow is null)
        {
            MessageBox.Show("수정할 매입 전표를 선택하세요.", "매입/지급",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await vm.Editor.LoadRecordAsync(vm.SelectedRow.Mday, vm.SelectedRow.No1);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MitgSearchViewModel vm) return;
        if (vm.SelectedRow is null)
        {
            MessageBox.Show("삭제할 매입 전표를 선택하세요.", "매입/지급",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The selected-row check only blocks an empty selection. The deletion itself belongs to
        // the editor and is gated by its command's CanExecute.
        if (vm.Editor.DeleteCommand.CanExecute(null))
            await vm.Editor.DeleteAsync();
    }

    private async void MtigToMitg_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MitgSearchViewModel vm) return;
        // Copying from sales fills a new slip, so the editor must already be in New mode.
        if (vm.Editor.Mode != EditMode.New)
        {
            MessageBox.Show("자료 추가 상태에서만 [매출▷매입] 이동이 가능합니다.", "매출▷매입",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The picker is filtered by the editor's CodeText, converted with Calriren.CalrirenInt. The chosen
        // row's Mday and No1 then seed the new slip.
        var window = new MitgPickerWindow(Calriren.CalrirenInt(vm.Editor.CodeText), 21) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true || window.Selected is null) return;
        // Cancelling the dialog or choosing nothing leaves the editor unchanged.
        await vm.Editor.InitFromMtigAsync(window.Selected.Mday, window.Selected.No1);
    }

    private async void JumuToMitg_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MitgSearchViewModel vm) return;
        if (vm.Editor.Mode != EditMode.New)
        {
            MessageBox.Show("자료 추가 상태에서만 [주문▷매입] 이동이 가능합니다.", "주문▷매입",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var window = new JumuPickerWindow(Calriren.CalrirenInt(vm.Editor.CodeText)) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true || window.Selected is null) return;
        // Orders are identified by Jcode alone, unlike sales slips, which use Mday and No1.
        await vm.Editor.InitFromJumuAsync(window.Selected.Jcode);
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MitgSearchViewModel vm) return;
        await PrintMultiAsync(vm);
    }

    private async Task PrintMultiAsync(MitgSearchViewModel vm)
    {
        // Only the checked rows are printed, not the highlighted row.
        var items = vm.GetSelectedItems();
        if (items.Count == 0)
        {
            MessageBox.Show("인쇄할 매입 전표를 선택하세요.", "매입/지급",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var tcp = App.GetService<TcpClientService>();
        var conn = App.GetService<Alvolio.ERP.Services.ConnectionService>();
        var state = App.GetService<Alvolio.ERP.Services.AppState>();
        var perm = App.GetService<Alvolio.ERP.Services.PermissionService>();
        var combinedDoc = new System.Windows.Documents.FixedDocument();
        var vmList = new List<MitgViewModel>();
        try
        {
            foreach (var item in items)
            {
                // Each slip gets its own embedded editor view model, so the page's own editor and
                // its unsaved state stay untouched while rows are loaded one after another.
                var eVm = new MitgViewModel(tcp, conn, state, perm);
                eVm.IsEmbeddedEditor = true;
                await eVm.LoadRecordAsync(item.Mday, item.No1);
                // Each slip's saved print settings are applied before rendering, so that its pages
                // follow those settings.
                await eVm.ApplySavedPrintSettingsAsync();
                MitgPrintRenderer.AppendItemToDoc(combinedDoc, eVm);
                vmList.Add(eVm);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("전표 로드 오류: " + ex.Message, "오류",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (combinedDoc.Pages.Count == 0)
        {
            MessageBox.Show("인쇄할 내용이 없습니다.", "매입/지급",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The view models are captured so that slips are marked as printed only through the
        // preview's post-print callback, and not just for being previewed.
        Func<Task>? onPostPrint = vmList.Count > 0
            ? async () => { foreach (var v in vmList) await v.MarkPrintedAsync(); }
            : null;
        var printWindow = new PrintPreviewWindow(combinedDoc, "매입/지급", onPrinted: onPostPrint)
        {
            Owner = Window.GetWindow(this)
        };
        // The preview opens without blocking, so the method returns while it is still open.
        printWindow.Show();
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MitgSearchViewModel vm) return;
        if (vm.Rows.Count == 0)
        {
            MessageBox.Show("엑셀 출력할 자료가 없습니다.", "엑셀 출력",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = "엑셀 파일로 저장",
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"매입조회_{System.DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // The column names here must match the keys read by the XlCol lambdas below; a
            // mismatch fails at export time and lands in the catch.
            var t = new DataTable();
            t.Columns.Add("mday", typeof(string));
            t.Columns.Add("no1", typeof(long));
            t.Columns.Add("cname", typeof(string));
            t.Columns.Add("tel", typeof(string));
            t.Columns.Add("gs", typeof(decimal));
            t.Columns.Add("vat", typeof(decimal));
            t.Columns.Add("total", typeof(decimal));
            t.Columns.Add("ig", typeof(decimal));
            t.Columns.Add("hms", typeof(decimal));
            t.Columns.Add("bigo", typeof(string));
            foreach (var r in vm.Rows)
                t.Rows.Add(r.Mday, r.No1, r.Cname, r.Tel, r.Gs, r.Vat, r.Total, r.Ig, r.Hms, r.Bigo);

            // Each entry gives the header, the width and the alignment. Amounts are written as
            // text in #,##0 format with the decimals rounded off, so 1234567.40 becomes
            // "1,234,567".
            var cols = new[]
            {
                new XlCol("일자",    12, XlAlign.Center, r => Calriren.CalrirenNull(r["mday"])),
                new XlCol("번호",     7, XlAlign.Right,  r => Calriren.CalrirenNull(r["no1"])),
                new XlCol("거래처명", 24, XlAlign.Left,   r => Calriren.CalrirenNull(r["cname"])),
                new XlCol("전화",    15, XlAlign.Center, r => Calriren.CalrirenNull(r["tel"])),
                new XlCol("공급가",  12, XlAlign.Right,  r => Calriren.CalrirenDec(r["gs"]).ToString("#,##0")),
                new XlCol("부가세",   9, XlAlign.Right,  r => Calriren.CalrirenDec(r["vat"]).ToString("#,##0")),
                new XlCol("합계",    12, XlAlign.Right,  r => Calriren.CalrirenDec(r["total"]).ToString("#,##0")),
                new XlCol("지급",    12, XlAlign.Right,  r => Calriren.CalrirenDec(r["ig"]).ToString("#,##0")),
                new XlCol("미지급",  12, XlAlign.Right,  r => Calriren.CalrirenDec(r["hms"]).ToString("#,##0")),
                new XlCol("비고",    20, XlAlign.Left,   r => Calriren.CalrirenNull(r["bigo"])),
            };
            // The title row, the date line and the row count sit above the table; the count is
            // taken from Rows, the same collection that filled the table.
            ExcelExportService.Export(dlg.FileName, "매 입 / 지 급 조 회",
                $"{System.DateTime.Now:yyyy-MM-dd}  출력", $"총 {vm.Rows.Count}건",
                t, cols);
            if (MessageBox.Show($"저장 완료:\n{dlg.FileName}\n\n지금 열까요?", "엑셀 출력",
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                ExcelExportService.OpenFile(dlg.FileName);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show("엑셀 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RowCheck_Changed(object sender, RoutedEventArgs e)
    {
        // The sender is the row's check box, and its DataContext is the grid row item. Events from
        // anything else are ignored.
        if (sender is CheckBox cb && cb.DataContext is MitgSearchRow row &&
            DataContext is MitgSearchViewModel vm)
            vm.OnRowChecked(row);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_floatWindow is not null)
        {
            // The field is cleared before closing, so the Closed handler does not re-dock into a
            // page that is being closed.
            var owned = _floatWindow;
            _floatWindow = null;
            try { owned.Close(); } catch { }
        }
        // The page closes whichever tab is selected in the main view model, which is this page's
        // tab when its own button is clicked.
        if (Window.GetWindow(this)?.DataContext is MainViewModel main &&
            main.SelectedTab is { } tab)
            main.CloseTabCommand.Execute(tab);
    }
}
