/*
 * Drives a quote list grid and an editor panel, both bound to a KenfSearchViewModel taken from
 * DataContext. The page listens for the editor's CloseRequested and re-runs the search, keeping
 * the subscription tied to one view model across DataContext changes and unload. ApplyDockState
 * rebuilds BodyGrid's rows and columns from ShowDetail, _isHorizontalSplit and whether
 * _floatWindow exists, while FloatDetail and DockDetail move DetailHost between BodyGrid and a
 * separate owned window. Button handlers hand their work to the view model's Editor, or build a
 * combined FixedDocument or a DataTable for printing and export. ApplyNewWithContactAsync and
 * ApplyAddItemAsync are public entry points that wait on ReadyTask and hold SuppressSelectionLoad
 * while they run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Alvolio.Windows.WPF.Controls;
using ClosedXML.Excel;
using Microsoft.Win32;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;

using DataRow = System.Data.DataRow;
using DataTable = System.Data.DataTable;

namespace Alvolio.ERP.Views.Doc;

public partial class KenfSearchPage : UserControl
{
    /// <summary>
    /// Only lifecycle handlers are wired here. The view model is read later, because DataContext
    /// can be set or replaced after construction.
    /// </summary>
    public KenfSearchPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Non-null exactly while DetailHost sits in a separate window. FloatDetail, DockDetail,
    /// ApplyDockState and the close button all branch on it, and code that closes the window clears
    /// the field first so the Closed handler does not dock a second time.
    /// </summary>
    private Window? _floatWindow;

    /// <summary>
    /// The view model whose Editor.CloseRequested currently points at OnEditorCompleted. It is kept
    /// so the handler can be removed from that same instance after DataContext has already changed.
    /// </summary>
    private KenfSearchViewModel? _subscribedVm;

    /// <summary>
    /// Detaches from the old view model before attaching to the new one, so each view model holds
    /// at most one subscription from this page. A context that is not a KenfSearchViewModel leaves
    /// the page unsubscribed.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_subscribedVm != null)
        {
            _subscribedVm.Editor.CloseRequested -= OnEditorCompleted;
            _subscribedVm = null;
        }

        if (DataContext is KenfSearchViewModel vm)
        {
            _subscribedVm = vm;
            vm.Editor.CloseRequested += OnEditorCompleted;
        }
    }

    /// <summary>
    /// Runs when the editor raises CloseRequested and refreshes the list through SearchCommand. It
    /// does nothing while the command cannot execute.
    /// </summary>
    private void OnEditorCompleted()
    {
        if (DataContext is KenfSearchViewModel vm && vm.SearchCommand.CanExecute(null))
        {
            vm.SearchCommand.Execute(null);
        }
    }

    // ───────── 로드/언로드 ─────────
    private bool _initialized;

    /// <summary>
    /// Loaded fires each time the page re-enters the visual tree. The _initialized flag keeps the
    /// frozen columns, the RowChanged subscription, the header command and the initial load to the
    /// first time only.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_subscribedVm == null && DataContext is KenfSearchViewModel cur)
        {
            _subscribedVm = cur;
            cur.Editor.CloseRequested += OnEditorCompleted;
        }
        if (_initialized) return;
        _initialized = true;

        // 첫 2열 좌측 고정.
        ListGrid.FrozenColumnCount = 2;

        CheckCol.RowChanged += RowCheck_Changed;
        ApplyDockState();
        if (DataContext is KenfSearchViewModel vm)
        {
            // The check column's header is bound to ToggleAllCommand, so toggling every row goes
            // through the view model.
            CheckCol.HeaderCommand = vm.ToggleAllCommand;
            try { await vm.LoadInitialAsync(); } catch { /* 서버 미연결 시 무시 */ }
        }
    }

    /// <summary>
    /// Opens a blank quote prefilled from a contact. It waits on ReadyTask, clears SelectedRow
    /// while SuppressSelectionLoad is set, starts a new record and looks up the customer only when
    /// gcode is not blank. It then puts tel into Bigo2 and name into Bg1 and marks the editor
    /// dirty. SuppressSelectionLoad is reset in finally, even when a step throws.
    /// </summary>
    public async Task ApplyNewWithContactAsync(string gcode, string tel, string name)
    {
        if (DataContext is not KenfSearchViewModel vm) return;
        vm.SuppressSelectionLoad = true;
        try
        {
            await vm.ReadyTask;
            vm.SelectedRow = null;
            await vm.Editor.NewAsync();
            if (!string.IsNullOrWhiteSpace(gcode))
            {
                vm.Editor.CodeText = gcode;
                await vm.Editor.LookupCustomerAsync();
            }
            vm.Editor.Bigo2 = tel;
            vm.Editor.Bg1 = name;
            vm.Editor.IsDirty = true;
        }
        finally { vm.SuppressSelectionLoad = false; }
    }

    /// <summary>
    /// Adds one item line, in a fresh quote when isNewTab is true and in the current one otherwise.
    /// It reuses the last blank line (Scode &lt;= 0 with no Sname or MasterSname) and appends a
    /// line only when none exists. For example, with three filled lines the new one gets No1 = 4
    /// and Prt = 1.
    /// </summary>
    public async Task ApplyAddItemAsync(string scode, string su, bool isNewTab)
    {
        if (DataContext is not KenfSearchViewModel vm) return;
        vm.SuppressSelectionLoad = true;
        try
        {
            await vm.ReadyTask;
            if (isNewTab)
            {
                vm.SelectedRow = null;
                await vm.Editor.NewAsync();
            }
            var target = vm.Editor.Items.LastOrDefault(it =>
                it.Scode <= 0 && string.IsNullOrWhiteSpace(it.Sname) && string.IsNullOrWhiteSpace(it.MasterSname));
            if (target == null)
            {
                target = new KsanItem { No1 = vm.Editor.Items.Count + 1, Prt = 1 };
                vm.Editor.Items.Add(target);
            }
            target.Scode = Calriren.CalrirenInt(scode);
            // The item lookup runs only for a positive code, so a result of zero or less from
            // Calriren.CalrirenInt skips it.
            if (target.Scode > 0) await vm.Editor.LookupSangAsync(target);
            decimal q = Calriren.CalrirenDec(su);
            // Quantity falls back to 1 whenever Calriren.CalrirenDec(su) is zero or negative. A result of 0
            // or -2 stores 1, while a result of 3 stores 3.
            target.Su = q > 0 ? q : 1;
            vm.Editor.IsDirty = true;
        }
        finally { vm.SuppressSelectionLoad = false; }
    }

    /// <summary>검색창 포커스 → IME 모드를 한글로 강제.</summary>
    private void SearchText_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            // The preferred values apply on later focus; the Current assignments switch the active
            // IME for this focus, which has already happened.
            InputMethod.SetPreferredImeState(tb, InputMethodState.On);
            InputMethod.SetPreferredImeConversionMode(tb, ImeConversionModeValues.Native);
            InputMethod.Current.ImeState = InputMethodState.On;
            InputMethod.Current.ImeConversionMode = ImeConversionModeValues.Native;
        }
    }

    /// <summary>검색창 Enter → 즉시 조회.</summary>
    private void SearchText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not KenfSearchViewModel vm) return;
        // Handled is set only for Enter with a view model present, so every other key still
        // reaches the TextBox.
        e.Handled = true;
        // 바인딩 즉시 반영 후 검색.
        if (sender is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (vm.SearchCommand.CanExecute(null)) vm.SearchCommand.Execute(null);
    }

    /// <summary>
    /// Drops the CloseRequested subscription so the editor keeps no handler pointing at this page.
    /// OnDataContextChanged and OnLoaded attach it.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribedVm != null)
        {
            _subscribedVm.Editor.CloseRequested -= OnEditorCompleted;
            _subscribedVm = null;
        }
    }

    /// <summary>
    /// Raised by the check column's RowChanged. The checkbox's DataContext is the row, which is
    /// passed to OnRowChecked so the view model tracks check state.
    /// </summary>
    private void RowCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && cb.DataContext is KenfSearchRow row && DataContext is KenfSearchViewModel vm)
        {
            vm.OnRowChecked(row);
        }
    }

    /// <summary>
    /// The IsChecked binding has already written ShowDetail by the time Checked or Unchecked fires,
    /// and ApplyDockState reads that value.
    /// </summary>
    private void ChkDetail_Changed(object sender, RoutedEventArgs e) => ApplyDockState();

    /// <summary>
    /// Flips between side-by-side (true, the default) and stacked layouts. While the panel floats
    /// this shows no change until it is docked, because ApplyDockState then shows only the list.
    /// </summary>
    private void BtnOrient_Click(object sender, RoutedEventArgs e)
    {
        _isHorizontalSplit = !_isHorizontalSplit;
        ApplyDockState();
    }

    private void BtnFloat_Click(object sender, RoutedEventArgs e)
    {
        if (_floatWindow == null) FloatDetail();
        else DockDetail();
    }

    /// <summary>
    /// Moves DetailHost out of BodyGrid into a new owned window. ShowDetail is forced true, and
    /// every layout value ApplyDockState may have set (cell, span, margin, size, visibility) is
    /// reset so the panel fills the window's one-cell grid. DataContext is set explicitly because
    /// the window is not under this page and would not inherit it.
    /// </summary>
    private void FloatDetail()
    {
        if (_floatWindow != null) return;
        if (DataContext is not KenfSearchViewModel vm) return;

        vm.ShowDetail = true;

        // An element can have only one parent, so it must leave BodyGrid before another panel can
        // take it.
        if (VisualTreeHelper.GetParent(DetailHost) is Panel oldParent)
            oldParent.Children.Remove(DetailHost);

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
        DetailHost.DataContext = vm;

        var floatGrid = new Grid();
        floatGrid.Children.Add(DetailHost);

        // The window is three quarters of the owner's size but never smaller than 1100×700. With
        // no owner it assumes 1366×768, so the width is max(1100, 1024.5) = 1100 and the height is
        // max(700, 576) = 700.
        _floatWindow = new Window
        {
            Title = "견적서 — 입력/수정",
            Width = Math.Max(1100, (Window.GetWindow(this)?.ActualWidth ?? 1366) * 0.75),
            Height = Math.Max(700, (Window.GetWindow(this)?.ActualHeight ?? 768) * 0.75),
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = floatGrid
        };
        // When the user closes the window, the field is still set, so this handler clears it and
        // docks the panel back. DockDetail and the close button clear the field before calling
        // Close, so docking is skipped in those cases.
        _floatWindow.Closed += (_, __) =>
        {
            if (_floatWindow != null)
            {
                _floatWindow = null;
                DockDetail();
            }
        };
        _floatWindow.Show();
        // Called after Show so the list takes the whole body while the panel lives in the window.
        ApplyMasterOnly();
    }

    /// <summary>
    /// Reverses FloatDetail: it detaches DetailHost from the window's grid, closes the window,
    /// returns the panel to BodyGrid and restores the docked margin. Clearing the local DataContext
    /// lets it inherit the page's view model again. When nothing floats, it only re-adds a
    /// parentless panel and reapplies the layout.
    /// </summary>
    private void DockDetail()
    {
        if (_floatWindow != null)
        {
            var floatContent = _floatWindow.Content as Grid;
            floatContent?.Children.Remove(DetailHost);
            // Cleared before Close so the Closed handler sees null and does not call DockDetail
            // again.
            var tmp = _floatWindow;
            _floatWindow = null;
            try { tmp.Close(); } catch { }
        }

        var currentParent = VisualTreeHelper.GetParent(DetailHost) as Panel;
        if (currentParent != null && currentParent != BodyGrid)
            currentParent.Children.Remove(DetailHost);

        DetailHost.Margin = new Thickness(0, 4, 0, 0);
        DetailHost.ClearValue(FrameworkElement.DataContextProperty);

        // Added only when it has no parent, so a panel already in BodyGrid is not added twice.
        if (VisualTreeHelper.GetParent(DetailHost) == null) BodyGrid.Children.Add(DetailHost);

        ApplyDockState();
    }

    /// <summary>
    /// Collapses the body to one star row holding MasterHost. DetailHost is left alone here because
    /// at this point it lives in the floating window.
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
    /// True puts list and editor side by side in columns; false stacks them in rows.
    /// </summary>
    private bool _isHorizontalSplit = true;

    /// <summary>
    /// Rebuilds BodyGrid's definitions on every call, so the XAML row layout applies only until the
    /// first call. A floating window wins over everything; with ShowDetail off only the list shows.
    /// Otherwise the grid gets three tracks, chosen by _isHorizontalSplit: equal star tracks for
    /// the two panels and an Auto middle track for the 4-pixel splitter.
    /// </summary>
    private void ApplyDockState()
    {
        if (_floatWindow != null)
        {
            ApplyMasterOnly();
            return;
        }
        if (DataContext is not KenfSearchViewModel vm) return;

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

        DetailHost.Visibility = Visibility.Visible; BodySplitter.Visibility = Visibility.Visible;

        if (_isHorizontalSplit)
        {
            // No rows are defined in this branch, so every element sits in the implicit single row
            // 0.
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetRow(MasterHost, 0);  Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 0); Grid.SetColumn(BodySplitter, 1);
            Grid.SetRow(DetailHost, 0);  Grid.SetColumn(DetailHost, 2);

            // Width and Height swap between 4 and NaN (auto) on each switch so the splitter
            // stretches along the other axis. ResizeDirection is set to match so dragging resizes
            // columns.
            BodySplitter.Width = 4;
            BodySplitter.Height = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Columns;
        }
        else
        {
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid.SetRow(MasterHost, 0);  Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 1); Grid.SetColumn(BodySplitter, 0);
            Grid.SetRow(DetailHost, 2);  Grid.SetColumn(DetailHost, 0);

            BodySplitter.Height = 4;
            BodySplitter.Width = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Rows;
        }
    }

    private void ListGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // 더블클릭은 선택 변경 시 트리거되는 LoadRecord로 대체 — no-op 유지(호환).
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not KenfSearchViewModel vm) return;
        // Starts a blank quote in the editor; no row selection is needed.
        await vm.Editor.NewAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not KenfSearchViewModel vm) return;
        if (vm.SelectedRow == null)
        {
            MessageBox.Show("수정할 견적을 선택하세요.", "견적서", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await vm.Editor.LoadRecordAsync(vm.SelectedRow.Kcode);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not KenfSearchViewModel vm) return;
        if (vm.SelectedRow == null)
        {
            MessageBox.Show("삭제할 견적을 선택하세요.", "견적서", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Deletion depends on the editor's DeleteCommand rather than the grid selection, since
        // DeleteAsync takes no key and works on what the editor holds.
        if (vm.Editor.DeleteCommand.CanExecute(null))
            await vm.Editor.DeleteAsync();
        else
            MessageBox.Show("삭제할 수 있는 상태가 아닙니다. 편집기에 견적이 로드되어 있는지 확인하세요.",
                "견적서", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void JumuToKenf_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not KenfSearchViewModel vm) return;
        // The picker is seeded with Calriren.CalrirenInt of the editor's current customer code. Cancelling
        // or picking nothing leaves the editor untouched.
        var dlg = new Dialogs.JumuPickerWindow(Calriren.CalrirenInt(vm.Editor.CodeText))
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() != true || dlg.Selected == null) return;
        await vm.Editor.InitFromJumuAsync(dlg.Selected.Jcode);
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not KenfSearchViewModel vm) return;
        // 그리드 선택(SelectedRow)만으로 원본 견적 지정 — 하단 편집기 로드와 독립적.
        if (vm.SelectedRow == null)
        {
            MessageBox.Show("복사할 견적을 선택하세요.", "견적서", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await vm.Editor.CopyFromKcodeAsync(vm.SelectedRow.Kcode);
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not KenfSearchViewModel vm) return;
        await PrintMultiAsync(vm);
    }

    /// <summary>
    /// Prints every checked row from GetSelectedItems, not just SelectedRow. Each quote gets its
    /// own embedded KenfViewModel built from App services, which loads templates and the record and
    /// appends pages to one FixedDocument, so the page's editor is not touched. The first failure
    /// shows its message and stops, dropping the pages already built.
    /// </summary>
    private async Task PrintMultiAsync(KenfSearchViewModel vm)
    {
        var selected = vm.GetSelectedItems();
        if (selected.Count == 0)
        {
            MessageBox.Show("인쇄할 견적서를 선택하세요.", "견적서", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var tcp = App.GetService<TcpClientService>();
        var connection = App.GetService<ConnectionService>();
        var appState = App.GetService<AppState>();
        var perm = App.GetService<PermissionService>();

        var combinedDoc = new System.Windows.Documents.FixedDocument();
        foreach (var row in selected)
        {
            try
            {
                var eVm = new KenfViewModel(tcp, connection, appState, perm);
                eVm.IsEmbeddedEditor = true;
                await eVm.LoadPrintTemplatesAsync();
                await eVm.LoadRecordAsync(row.Kcode);
                await eVm.AppendToDocAsync(combinedDoc);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"견적서 로드 오류: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        // Covers a loop that finishes without appending any page; no preview opens then.
        if (combinedDoc.Pages.Count == 0)
        {
            MessageBox.Show("인쇄할 내용이 없습니다.", "견적서", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var w = new PrintPreviewWindow(combinedDoc, "견적서")
        {
            Owner = Window.GetWindow(this)
        };
        // Show rather than ShowDialog keeps the preview open alongside the page.
        w.Show();
    }

    /// <summary>
    /// Exports every row now in the list, checked or not, by copying the rows into a DataTable that
    /// the XlCol getters read by column name. Amounts are written as text with thousands
    /// separators, so 1234567 becomes "1,234,567". The other columns go through Calriren.CalrirenNull.
    /// </summary>
    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not KenfSearchViewModel vm) return;
        if (vm.Rows.Count == 0)
        {
            MessageBox.Show("엑셀 출력할 자료가 없습니다.", "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = "엑셀 파일로 저장",
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"견적조회_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };
        // Cancelling the dialog ends the export before any file is written.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            var dt = new System.Data.DataTable();
            dt.Columns.Add("kcode", typeof(long));
            dt.Columns.Add("cname", typeof(string));
            dt.Columns.Add("tel", typeof(string));
            dt.Columns.Add("hp", typeof(string));
            dt.Columns.Add("gs", typeof(decimal));
            dt.Columns.Add("vat", typeof(decimal));
            dt.Columns.Add("total", typeof(decimal));
            dt.Columns.Add("kday", typeof(string));
            dt.Columns.Add("title", typeof(string));
            foreach (var r in vm.Rows)
            {
                dt.Rows.Add(r.Kcode, r.Cname, r.Tel, r.Hp, r.Gs, r.Vat, r.Total, r.Kday, r.Title);
            }

            // Each getter reads a DataTable column by the name added above, so renaming one side
            // means renaming the other.
            ExcelExportService.XlCol[] columns = {
                new("코드", 7, XLAlignmentHorizontalValues.Right, row => Calriren.CalrirenNull(row["kcode"])),
                new("거래처명", 24, XLAlignmentHorizontalValues.Left, row => Calriren.CalrirenNull(row["cname"])),
                new("전화", 16, XLAlignmentHorizontalValues.Center, row => Calriren.CalrirenNull(row["tel"])),
                new("핸드폰", 16, XLAlignmentHorizontalValues.Center, row => Calriren.CalrirenNull(row["hp"])),
                new("공급가액", 12, XLAlignmentHorizontalValues.Right, row => Calriren.CalrirenDec(row["gs"]).ToString("#,##0")),
                new("부가세", 9, XLAlignmentHorizontalValues.Right, row => Calriren.CalrirenDec(row["vat"]).ToString("#,##0")),
                new("합계", 12, XLAlignmentHorizontalValues.Right, row => Calriren.CalrirenDec(row["total"]).ToString("#,##0")),
                new("견적일자", 12, XLAlignmentHorizontalValues.Center, row => Calriren.CalrirenNull(row["kday"])),
                new("견적제목", 28, XLAlignmentHorizontalValues.Left, row => Calriren.CalrirenNull(row["title"]))
            };
            ExcelExportService.Export(dlg.FileName, "견 적 서 조 회", $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {vm.Rows.Count}건", dt, columns);
            // The file opens only on Yes. A failure while building, saving or opening it goes to
            // the catch below.
            if (MessageBox.Show($"저장 완료:\n{dlg.FileName}\n\n지금 열까요?", "엑셀 출력", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                ExcelExportService.OpenFile(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"엑셀 저장 실패: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Exports the quote the editor already holds rather than loading it again, so the editor's
    /// KcodeText must match the selected row. Selection and editor loading are separate, so right
    /// after a selection change the two can differ and the user is asked to retry.
    /// </summary>
    private void KenfDocExcel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not KenfSearchViewModel vm) return;
        if (vm.SelectedRow == null)
        {
            MessageBox.Show("엑셀로 저장할 견적서를 선택하세요.", "견적서 Excel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Editor가 선택된 kcode로 로드됐는지 확인
        if (Calriren.CalrirenInt(vm.Editor.KcodeText) != vm.SelectedRow.Kcode)
        {
            MessageBox.Show("편집기에 선택한 견적서가 로드되지 않았습니다.\n잠시 후 다시 시도하세요.",
                "견적서 Excel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The "견적서" folder under the application base directory is passed to the window's view
        // model together with the editor.
        var sampleDir = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "견적서");
        var w = new XKenfWindow();
        w.ViewModel.Initialize(vm.Editor, sampleDir);
        w.Owner = Window.GetWindow(this);
        w.ShowDialog();
    }

    /// <summary>
    /// Closes any floating editor window first, clearing the field before Close so its Closed
    /// handler does not dock the panel. It then closes whichever tab is currently selected in
    /// MainViewModel.
    /// </summary>
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_floatWindow != null)
        {
            var tmp = _floatWindow;
            _floatWindow = null;
            try { tmp.Close(); } catch { }
        }
        var mainVm = Window.GetWindow(this)?.DataContext as MainViewModel;
        var tab = mainVm?.SelectedTab;
        if (tab != null) mainVm!.CloseTabCommand.Execute(tab);
    }
}
