/*
 * Code-behind for the order search page. It routes toolbar clicks, Enter in the search box and row
 * check changes to the JumuSearchViewModel and its Editor, and it rebuilds BodyGrid at runtime so
 * the detail host sits beside or below the list, is hidden, or is moved into a separate owned
 * window. _floatWindow is the shared state: while it is non-null the detail lives in that window
 * and every layout call reduces the body to the list alone, and DockDetail is the single path
 * back. After the editor raises CloseRequested, the page runs the search again. Printing fills one
 * FixedDocument from a fresh editor view model per selected row, and Excel export copies the
 * listed rows into a DataTable for ExcelExportService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.Views.Doc;

public partial class JumuSearchPage : UserControl
{
    /// <summary>
    /// Loaded can fire again when the control is re-attached, so this flag keeps the one-time setup
    /// (event hookups, command wiring, initial load) from running twice.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// True lays out the list and the detail in columns side by side; false stacks them in rows.
    /// Only the orient button changes it, and the value is kept only for the lifetime of this page
    /// instance.
    /// </summary>
    private bool _isHorizontalSplit = true;
    /// <summary>
    /// Non-null exactly while the detail host is popped out. It also serves as a reentrancy guard
    /// between DockDetail and the window's Closed handler.
    /// </summary>
    private Window? _floatWindow;
    /// <summary>
    /// Holds the view model whose Editor.CloseRequested carries our handler, so the handler is
    /// removed from that same instance even after DataContext has moved on.
    /// </summary>
    private JumuSearchViewModel? _subscribedVm;

    public JumuSearchPage()
    {
        InitializeComponent();
        // Setup that depends on the view model waits for Loaded, because DataContext may not be
        // set yet when the constructor runs.
        Loaded       += OnLoaded;
        Unloaded     += OnUnloaded;
        DataContextChanged += OnDataContextChanged;
    }

    // DataContext 변경 시 Editor.CloseRequested 구독/해제
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach from the previous view model first, so an old editor can no longer trigger
        // searches on this page.
        if (_subscribedVm is not null)
        {
            _subscribedVm.Editor.CloseRequested -= OnEditorCompleted;
            _subscribedVm = null;
        }
        // If the new DataContext is not a JumuSearchViewModel, the page stays without a
        // subscription.
        if (DataContext is JumuSearchViewModel vm)
        {
            _subscribedVm = vm;
            vm.Editor.CloseRequested += OnEditorCompleted;
        }
    }

    /// <summary>저장/삭제 성공 후 자동 재조회.</summary>
    private void OnEditorCompleted()
    {
        // Goes through CanExecute, so when the command reports it cannot run, no refresh happens
        // and none is retried later.
        if (DataContext is JumuSearchViewModel vm
            && vm.SearchCommand.CanExecute(null))
            vm.SearchCommand.Execute(null);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_subscribedVm is null && DataContext is JumuSearchViewModel loadedVm)
        {
            _subscribedVm = loadedVm;
            loadedVm.Editor.CloseRequested += OnEditorCompleted;
        }
        if (_initialized) return;  // 탭 재붙임 시 재실행 방지
        _initialized = true;

        // 고정 컬럼 수 설정
        ListGrid.FrozenColumnCount = 2;
        // Together with _initialized, this hookup happens only once per page instance.
        CheckCol.RowChanged   += RowCheck_Changed;
        // Runs before the load; if DataContext is not yet the view model, it returns and the XAML
        // layout stays as it is.
        ApplyDockState();

        if (DataContext is JumuSearchViewModel vm)
        {
            // The check column's header control toggles every row through the view model.
            CheckCol.HeaderCommand = vm.ToggleAllCommand;
            try
            {
                // The initial load is awaited inside a try, so no exception can escape this async
                // void handler.
                await vm.LoadInitialAsync();
            }
            catch { }
        }
    }

    /// <summary>
    /// After this, the auto re-search resumes when DataContextChanged fires again or when OnLoaded
    /// runs on re-attach and subscribes again.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribedVm is not null)
        {
            _subscribedVm.Editor.CloseRequested -= OnEditorCompleted;
            _subscribedVm = null;
        }
    }

    // ── 검색 텍스트박스 ───────────────────────────────
    private void SearchText_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            // Sets the box's preferred IME state and also switches the current IME right away, so
            // typing starts in native-language conversion from the first key.
            InputMethod.SetPreferredImeState(tb, InputMethodState.On);
            InputMethod.SetPreferredImeConversionMode(tb, ImeConversionModeValues.Native);
            InputMethod.Current.ImeState = InputMethodState.On;
            InputMethod.Current.ImeConversionMode = ImeConversionModeValues.Native;
        }
    }

    private void SearchText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not JumuSearchViewModel vm) return;

        // Marked handled so the Enter key goes no further.
        e.Handled = true;
        // The Text binding on a TextBox normally updates its source only on focus loss. Without
        // this push, SearchCommand would run with the previous SearchText.
        if (sender is TextBox tb) tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (vm.SearchCommand.CanExecute(null))
            vm.SearchCommand.Execute(null);
    }

    // ── 체크박스 (ErpCheckColumn.RowChanged 에서 위임 수신) ─────────────────
    private void RowCheck_Changed(object sender, RoutedEventArgs e)
    {
        // The checkbox belongs to a grid row, and its DataContext is that row's JumuSearchRow.
        if (sender is not CheckBox cb) return;
        if (cb.DataContext is not JumuSearchRow row) return;
        if (DataContext is JumuSearchViewModel vm) vm.OnRowChecked(row);
    }

    // ── 상세 패널 토글 ────────────────────────────────
    private void ChkDetail_Changed(object sender, RoutedEventArgs e)
    {
        ApplyDockState();
    }

    // ── 레이아웃 방향 전환 (↕↔) ──────────────────────
    private void BtnOrient_Click(object sender, RoutedEventArgs e)
    {
        _isHorizontalSplit = !_isHorizontalSplit;
        ApplyDockState();
    }

    // ── 팝업 / 되돌리기 토글 (⧉) ──────────────────────
    private void BtnFloat_Click(object sender, RoutedEventArgs e)
    {
        // One button both pops the detail out and docks it back, depending on whether the window
        // exists.
        if (_floatWindow is null) FloatDetail();
        else                      DockDetail();
    }

    private void FloatDetail()
    {
        if (_floatWindow is not null) return;
        var vm = DataContext as JumuSearchViewModel;
        if (vm is null) return;
        // Forces ShowDetail on, so the detail is visible again when it later docks back.
        vm.ShowDetail = true;

        // BodyGrid -> Window 로 DetailHost 재부모화
        if (VisualTreeHelper.GetParent(DetailHost) is Panel p) p.Children.Remove(DetailHost);

        // 팝업에서는 Grid.Row/Column 없이 단일 컨테이너에 배치
        Grid.SetRow(DetailHost, 0);
        // Resets the attached grid position left over from BodyGrid, so the host fills the popup's
        // single-cell Grid. ApplyDockState assigns it again after docking.
        Grid.SetColumn(DetailHost, 0);
        Grid.SetRowSpan(DetailHost, 1);
        Grid.SetColumnSpan(DetailHost, 1);
        // Clears margin and size limits so the host stretches to the window's full size.
        DetailHost.Margin = new Thickness(0);
        DetailHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        DetailHost.VerticalAlignment   = VerticalAlignment.Stretch;
        DetailHost.Width               = double.NaN;
        DetailHost.Height              = double.NaN;
        DetailHost.MinWidth            = 0;
        DetailHost.MinHeight           = 0;
        // Needed because ApplyDockState collapses the host whenever ShowDetail was false.
        DetailHost.Visibility          = Visibility.Visible;

        // 창 트리의 DataContext 상속이 끊기므로 명시적으로 주입
        DetailHost.DataContext = vm;

        var root = new Grid();
        // The host was removed from BodyGrid above; an element can have only one parent, so adding
        // it here without that removal would throw.
        root.Children.Add(DetailHost);

        // The size is 75% of the owner window, with a floor of 1100x700. For example, an owner of
        // 1600x1000 gives 1200x750, and an owner 1200 wide gives 900, which is raised to 1100.
        _floatWindow = new Window
        {
            Title  = "주문서 — 입력/수정",
            Content = root,
            Width  = Math.Max(1100, (Window.GetWindow(this)?.ActualWidth  ?? 1100) * 0.75),
            Height = Math.Max(700, (Window.GetWindow(this)?.ActualHeight ?? 700) * 0.75),
            Owner  = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Closing the popup from its title bar docks the detail back through this handler.
        _floatWindow.Closed += FloatWindow_Closed;
        _floatWindow.Show();

        // With the detail gone, the body shows only the list.
        ApplyMasterOnly();   // 상세 자리만 Master 단독 배치
    }

    private void FloatWindow_Closed(object? sender, EventArgs e)
    {
        // This check only passes when the user closed the window directly. DockDetail and
        // CloseBtn_Click clear the field before calling Close, so docking does not run twice.
        if (_floatWindow is not null)
        {
            _floatWindow = null;
            DockDetail();
        }
    }

    private void DockDetail()
    {
        if (_floatWindow is not null)
        {
            // The host is detached before the window closes so that it can be given back to
            // BodyGrid.
            if (_floatWindow.Content is Grid root) root.Children.Remove(DetailHost);
            var w = _floatWindow;
            _floatWindow = null;       // Closed 핸들러 재진입 방지를 위해 먼저 비움
            try { w.Close(); } catch { }
        }

        // 팝업에서 돌아오거나 최초 진입 시 항상 BodyGrid에 붙인다
        var parent = VisualTreeHelper.GetParent(DetailHost) as Panel;
        // If the host is already in BodyGrid it stays there; any other parent gives it up.
        if (parent is not null && parent != BodyGrid) parent.Children.Remove(DetailHost);

        DetailHost.Margin = new Thickness(0, 4, 0, 0);   // 팝업에서 되돌아올 때 복원
        // Removes the explicit value set for the popup, so the host again inherits the page's
        // DataContext.
        DetailHost.ClearValue(FrameworkElement.DataContextProperty);  // 팝업에서 주입된 명시값 제거 → 상속 복원
        // Adds the host only when it has no parent, which avoids adding it twice when it never
        // left BodyGrid.
        if (VisualTreeHelper.GetParent(DetailHost) is null)
            BodyGrid.Children.Add(DetailHost);

        ApplyDockState();
    }

    private void ApplyMasterOnly()
    {
        // Column definitions are cleared as well, so nothing remains of a side-by-side layout.
        // DetailHost is not touched here.
        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();
        BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(MasterHost, 0);
        Grid.SetColumn(MasterHost, 0);
        BodySplitter.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds BodyGrid from scratch on every call; it runs on Loaded, on the detail checkbox, on
    /// the orient button and after docking.
    /// </summary>
    private void ApplyDockState()
    {
        if (_floatWindow is not null)
        {
            ApplyMasterOnly();
            return;
        }

        var vm = DataContext as JumuSearchViewModel;
        if (vm is null) return;

        bool showDetail = vm.ShowDetail;

        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();

        // When the detail is hidden, the host and splitter stay children of BodyGrid but are
        // collapsed, and a single star row gives the list all the space.
        if (!showDetail)
        {
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0);
            Grid.SetColumn(MasterHost, 0);
            BodySplitter.Visibility = Visibility.Collapsed;
            DetailHost.Visibility   = Visibility.Collapsed;
            return;
        }

        DetailHost.Visibility   = Visibility.Visible;
        BodySplitter.Visibility = Visibility.Visible;
        // Star, Auto and Star give the list and the detail equal halves, with the 4-pixel splitter
        // between them in the Auto column.
        if (_isHorizontalSplit)
        {
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost,     0); Grid.SetColumn(MasterHost,     0);
            Grid.SetRow(BodySplitter,   0); Grid.SetColumn(BodySplitter,   1);
            Grid.SetRow(DetailHost,     0); Grid.SetColumn(DetailHost,     2);
            BodySplitter.Width  = 4;
            // NaN clears the fixed height left by the stacked layout, so the splitter stretches
            // over the full column.
            BodySplitter.Height = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment   = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection      = GridResizeDirection.Columns;
        }
        else
        {
            // Stacked version of the same three-part split, using rows. Row and column are set for
            // each element, because the previous layout may have left other values.
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost,     0); Grid.SetColumn(MasterHost,     0);
            Grid.SetRow(BodySplitter,   1); Grid.SetColumn(BodySplitter,   0);
            Grid.SetRow(DetailHost,     2); Grid.SetColumn(DetailHost,     0);
            BodySplitter.Height = 4;
            BodySplitter.Width  = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment   = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection      = GridResizeDirection.Rows;
        }
    }

    // ── 목록 더블클릭 ─────────────────────────
    private void ListGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
    }

    // ── 버튼: 신규 / 수정 / 삭제  →  편집기 내 New/Load/Delete 위임 ──
    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JumuSearchViewModel vm) return;
        // Adding a record is left entirely to the editor.
        await vm.Editor.NewAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JumuSearchViewModel vm) return;
        if (vm.SelectedRow is null)
        {
            MessageBox.Show("수정할 주문을 선택하세요.", "주문서", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The editor loads the selected row by its Jcode, so the list and the editor show the same
        // order.
        await vm.Editor.LoadRecordAsync(vm.SelectedRow.Jcode);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JumuSearchViewModel vm) return;
        if (vm.SelectedRow is null)
        {
            MessageBox.Show("삭제할 주문을 선택하세요.", "주문서", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The selected row is only checked for presence and is not passed in. What gets deleted is
        // up to the editor, and its DeleteCommand decides whether deletion is allowed right now.
        if (vm.Editor.DeleteCommand.CanExecute(null))
            await vm.Editor.DeleteAsync();
        else
            MessageBox.Show("삭제할 수 있는 상태가 아닙니다. 편집기에 주문이 로드되어 있는지 확인하세요.",
                            "주문서", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ── 견적→주문 : KenfPicker → Editor.InitFromKenfAsync ─────
    private async void KenfToJumu_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JumuSearchViewModel vm) return;
        // Quote-to-order conversion runs only while the editor is in New mode.
        if (vm.Editor.Mode != EditMode.New)
        {
            MessageBox.Show("자료 추가 상태에서만 [견적▷주문] 이동이 가능합니다.",
                "견적▷주문", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The editor's CodeText, passed through Calriren.CalrirenInt, goes to the picker as its starting
        // value.
        var dlg = new KenfPickerWindow(Calriren.CalrirenInt(vm.Editor.CodeText)) { Owner = Window.GetWindow(this) };
        // If the picker is cancelled or nothing is chosen, the editor is left unchanged.
        if (dlg.ShowDialog() != true || dlg.Selected is null) return;

        await vm.Editor.InitFromKenfAsync(dlg.Selected.Kcode);
    }

    // ── 인쇄 ─────────────────────────────────────────
    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JumuSearchViewModel vm) return;
        await PrintMultiAsync(vm);
    }

    // 1건씩 불러와 하나의 문서로 합친 뒤 미리보기
    private async System.Threading.Tasks.Task PrintMultiAsync(JumuSearchViewModel vm)
    {
        var items = vm.GetSelectedItems();
        if (items.Count == 0)
        {
            MessageBox.Show("인쇄할 주문서를 선택하세요.", "주문서", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Services are resolved once and shared by every per-order view model below.
        var tcp = App.GetService<TcpClientService>();
        var conn = App.GetService<ConnectionService>();
        var appstate = App.GetService<AppState>();
        var perm = App.GetService<PermissionService>();

        var combinedDoc = new System.Windows.Documents.FixedDocument();

        foreach (var row in items)
        {
            try
            {
                // Each order gets its own view model, so the editor on screen keeps its loaded
                // record and state while printing.
                var eVm = new JumuViewModel(tcp, conn, appstate, perm);
                eVm.IsEmbeddedEditor = true;
                await eVm.LoadPrintTemplatesAsync();
                await eVm.LoadRecordAsync(row.Jcode);
                // Pages are appended to the same document in the order the items were returned.
                await eVm.AppendToDocAsync(combinedDoc);
            }
            catch (Exception ex)
            {
                // The first failure stops the whole run, and no preview appears, even for pages
                // already built.
                MessageBox.Show($"주문서 로드 오류: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        if (combinedDoc.Pages.Count == 0)
        {
            MessageBox.Show("인쇄할 내용이 없습니다.", "주문서", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The preview is modeless, so the page stays usable while it is open.
        var preview = new PrintPreviewWindow(combinedDoc, "주문서");
        preview.Owner = Window.GetWindow(this);
        preview.Show();
    }

    // ── 엑셀 출력 ────────────────────────────────────
    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not JumuSearchViewModel vm) return;

        // Export covers every row in the list, not only the checked ones.
        if (vm.Rows.Count == 0)
        {
            MessageBox.Show("엑셀 출력할 자료가 없습니다.", "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title    = "엑셀 파일로 저장",
            Filter   = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"주문조회_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            // The DataTable's column names are the keys the XlCol lambdas below read back.
            var dt = new System.Data.DataTable();
            dt.Columns.Add("jcode",  typeof(long));
            dt.Columns.Add("cname",  typeof(string));
            dt.Columns.Add("tel",    typeof(string));
            dt.Columns.Add("hp",     typeof(string));
            dt.Columns.Add("gs",     typeof(decimal));
            dt.Columns.Add("vat",    typeof(decimal));
            dt.Columns.Add("total",  typeof(decimal));
            dt.Columns.Add("jday",   typeof(string));
            dt.Columns.Add("title",  typeof(string));

            foreach (var row in vm.Rows)
                dt.Rows.Add(row.Jcode, row.Cname, row.Tel, row.Hp,
                            row.Gs, row.Vat, row.Total, row.Jday, row.Title);

            // Each XlCol gives a header, a column width, an alignment and a formatter. Amounts are
            // formatted with #,##0, so 1234567 becomes "1,234,567".
            var cols = new[]
            {
                new ExcelExportService.XlCol("코드",      7,  ClosedXML.Excel.XLAlignmentHorizontalValues.Right,  r => Calriren.CalrirenNull(r["jcode"])),
                new ExcelExportService.XlCol("거래처명",  24, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["cname"])),
                new ExcelExportService.XlCol("전화",      16, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["tel"])),
                new ExcelExportService.XlCol("핸드폰",    16, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["hp"])),
                new ExcelExportService.XlCol("공급가액",  12, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,  r => Calriren.CalrirenDec(r["gs"]).ToString("#,##0")),
                new ExcelExportService.XlCol("부가세",    9,  ClosedXML.Excel.XLAlignmentHorizontalValues.Right,  r => Calriren.CalrirenDec(r["vat"]).ToString("#,##0")),
                new ExcelExportService.XlCol("합계",      12, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,  r => Calriren.CalrirenDec(r["total"]).ToString("#,##0")),
                new ExcelExportService.XlCol("주문일자",  12, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["jday"])),
                new ExcelExportService.XlCol("주문제목",  28, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["title"])),
            };

            // The footnote counts all exported rows.
            ExcelExportService.Export(
                dlg.FileName,
                title:    "주 문 서 조 회",
                subLeft:  $"{DateTime.Now:yyyy-MM-dd}  출력",
                subRight: $"총 {vm.Rows.Count}건",
                dt:       dt,
                cols:     cols);

            var result = MessageBox.Show(
                $"저장 완료:\n{dlg.FileName}\n\n지금 열까요?",
                "엑셀 출력", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
                ExcelExportService.OpenFile(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"엑셀 저장 실패: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── 닫기 ─────────────────────────────────────────
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // 팝업이 열려 있으면 먼저 닫기
        if (_floatWindow is not null)
        {
            // The field is cleared before Close, so FloatWindow_Closed does not dock the detail
            // into a page that is closing.
            var w = _floatWindow;
            _floatWindow = null;
            try { w.Close(); } catch { }
        }

        // Closes the tab that MainViewModel reports as selected. Nothing happens if the host
        // window's DataContext is not a MainViewModel.
        var main = Window.GetWindow(this)?.DataContext as MainViewModel;
        if (main?.SelectedTab is { } tab)
            main.CloseTabCommand.Execute(tab);
    }
}
