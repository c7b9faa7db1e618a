/*
 * Runs a voucher list page whose state lives in MtigSearchViewModel (Rows, SelectedRow,
 * ShowDetail, Editor) plus two layout fields here. ApplyDockState rebuilds BodyGrid from
 * ShowDetail, _isHorizontalSplit and _floatWindow, so any handler that changes one of them calls
 * it afterwards. FloatDetail and DockDetail move the DetailHost element between BodyGrid and a
 * popup window and keep _floatWindow in step. Toolbar handlers send work to the shared Editor.
 * Printing loads each checked voucher into its own view model, joins them in one FixedDocument and
 * opens one preview. Excel export copies Rows into a DataTable for ExcelExportService.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Dialogs;
using Microsoft.Win32;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 매출/입금 업무 — 목록 + 입력/수정 패널을 하나의 페이지에서 처리.
/// 입력 패널은 우/하단 도킹 또는 팝업(Float)으로 표시된다.
/// </summary>
public partial class MtigSearchPage
{
    // ── 팝업(Float) 상태 ────────────────────────────────────────────────
    private Window? _floatWindow;
    /// <summary>
    /// Loaded can fire again when the page is re-added to a visual tree, so this flag keeps
    /// handlers from being attached twice and the initial load from running twice.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Only BtnOrient_Click flips this value. It survives a float and re-dock, so the panel returns
    /// to the last chosen side.
    /// </summary>
    private bool _isHorizontalSplit = true; // 우/하 분할 상태(true=우)

    public MtigSearchPage()
    {
        InitializeComponent();
        // Setup that needs DataContext and the owning window waits for Loaded.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;

        // 일자·번호(인덱스 0·1) 2열을 동결한다.
        ListGrid.FrozenColumnCount = 2;

        // 체크 열: 전부 선택은 헤더 명령으로, 개별 변경은 이벤트로 연결한다.
        CheckCol.RowChanged += RowCheck_Changed;

        // 초기 도킹 상태 적용.
        ApplyDockState();

        // Without this view model the header command stays unbound and nothing loads.
        // ApplyDockState has already returned early and left the XAML's row layout in place.
        if (DataContext is MtigSearchViewModel vm)
        {
            // The header checkbox of the check column runs the view model's toggle-all command.
            // Single rows report through RowCheck_Changed.
            CheckCol.HeaderCommand = vm.ToggleAllCommand;
            try { await vm.LoadInitialAsync(); }
            catch { /* 초기 로드 예외는 무시 */ }
        }
    }

    // ── 검색 ────────────────────────────────────────────────────────────

    private void SearchText_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter is handled; other keys reach the TextBox as usual.
        if (e.Key != Key.Enter || DataContext is not MtigSearchViewModel vm) return;
        e.Handled = true;
        // 명령 실행 전 입력값을 즉시 Source 에 반영
        if (sender is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // The same CanExecute gate as the 조회 button, so Enter does nothing when the button would
        // be disabled.
        if (vm.SearchCommand.CanExecute(null))
            vm.SearchCommand.Execute(null);
    }

    // ── 입력 패널 도킹/팝업 토글 ────────────────────────────────────────

    private void ChkDetail_Changed(object sender, RoutedEventArgs e) => ApplyDockState();

    /// <summary>
    /// The orientation change shows only while the panel is docked and visible. When floating or
    /// hidden, ApplyDockState shows the list alone.
    /// </summary>
    private void BtnOrient_Click(object sender, RoutedEventArgs e)
    {
        _isHorizontalSplit = !_isHorizontalSplit;
        ApplyDockState();
    }

    /// <summary>
    /// A null _floatWindow means the panel is docked, so the same button alternates between
    /// floating and docking.
    /// </summary>
    private void BtnFloat_Click(object sender, RoutedEventArgs e)
    {
        if (_floatWindow is null) FloatDetail();
        else DockDetail();
    }

    /// <summary>
    /// 입력 패널을 팝업 창으로 분리. 패널이 다른 부모(BodyGrid)에 붙어 있을 수 있으므로
    /// 반드시 이전 부모에서 분리한 뒤 팝업의 Content 로 재부착한다.
    /// </summary>
    private void FloatDetail()
    {
        // Guards against a second popup when the panel already floats.
        if (_floatWindow is not null) return;
        if (DataContext is not MtigSearchViewModel vm) return;

        // ShowDetail is forced on so that a later DockDetail, which ends in ApplyDockState, shows
        // the panel instead of collapsing it.
        vm.ShowDetail = true;

        // 이전 부모(BodyGrid)에서 분리
        if (VisualTreeHelper.GetParent(DetailHost) is Panel oldParent)
            oldParent.Children.Remove(DetailHost);

        // 팝업 전용 배치(BodyGrid 의 Row/Column 지정 해제)
        Grid.SetRow(DetailHost, 0);
        // Clears the Row or Column 2 placement that ApplyDockState gave the panel in BodyGrid, so
        // it sits in the popup grid's single cell.
        Grid.SetColumn(DetailHost, 0);
        Grid.SetRowSpan(DetailHost, 1);
        Grid.SetColumnSpan(DetailHost, 1);
        DetailHost.Margin = new Thickness(0);
        DetailHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        DetailHost.VerticalAlignment = VerticalAlignment.Stretch;
        // NaN means automatic size, so the panel stretches with the popup window.
        DetailHost.Width = double.NaN;
        DetailHost.Height = double.NaN;
        DetailHost.MinWidth = 0;
        DetailHost.MinHeight = 0;
        // ApplyDockState may have collapsed the panel while ShowDetail was false.
        DetailHost.Visibility = Visibility.Visible;
        // The popup is outside the page's tree and would not inherit DataContext. Without this
        // local value the ContentControl's Editor binding would have no source.
        DetailHost.DataContext = vm; // MtigSearchViewModel 는 Editor 프록시 보유

        // DockDetail expects the window content to be a Grid when it detaches the panel.
        var popupContent = new Grid { Background = Brushes.White };
        popupContent.Children.Add(DetailHost);

        // The popup is 75% of the owner window with a floor of 1100×700. An 1920×1040 owner gives
        // 1440×780. With no owner the 1400×900 fallback gives 1050×675, raised to 1100×700.
        var w = new Window
        {
            Title = "매출/입금 — 입력/수정",
            Width = Math.Max(1100, (Window.GetWindow(this)?.ActualWidth ?? 1400) * 0.75),
            Height = Math.Max(700, (Window.GetWindow(this)?.ActualHeight ?? 900) * 0.75),
            Content = popupContent,
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Set before Show so the Closed handler below can compare identities.
        _floatWindow = w;
        w.Closed += (_, __) =>
        {
            // DockDetail and CloseBtn_Click clear _floatWindow before calling Close, so the check
            // fails for them and this handler does nothing. Only a user close of this same window
            // docks the panel again.
            if (_floatWindow == w)
            {
                // 창을 X 버튼으로 닫은 경우: 다시 도킹하여 화면에서 사라지지 않도록 한다.
                _floatWindow = null;
                DockDetail();
            }
        };
        // Show is modeless, so the list stays usable while the popup is open.
        w.Show();

        // The panel is no longer a child of BodyGrid, so the list takes the whole body.
        ApplyMasterOnly();
    }

    /// <summary>팝업을 닫고 입력 패널을 BodyGrid 의 도킹 위치로 되돌린다.
    ///  부모 분리 후 ClearValue 로 DataContext 상속을 복원한다.</summary>
    private void DockDetail()
    {
        // True only when docking from the button while the popup is still open. After a user close
        // the field is already null.
        if (_floatWindow is not null)
        {
            // 팝업 콘텐츠 Grid 에서 먼저 분리한다.
            if (_floatWindow.Content is Grid oldHostGrid)
                oldHostGrid.Children.Remove(DetailHost);

            var w = _floatWindow;
            // Cleared before Close so the Closed handler sees a different window and does not call
            // DockDetail again.
            _floatWindow = null;

            try { w.Close(); }
            catch { /* 팝업이 Owner 에 의해 이미 닫히고 있는 경우 */ }
        }

        // BodyGrid 가 아닌 부모에 붙어 있으면 분리
        var currentParent = VisualTreeHelper.GetParent(DetailHost) as Panel;
        // On the user-close path the panel is still inside the popup's Grid because the branch
        // above was skipped. It is detached here.
        if (currentParent is not null && currentParent != BodyGrid)
            currentParent.Children.Remove(DetailHost);

        // Restores the top gap the XAML gives the panel.
        DetailHost.Margin = new Thickness(0, 4, 0, 0);

        // 팝업에서 되돌아왔을 때 DataContext 를 로컬 값으로 두지 않고 페이지 상속으로 복원한다.
        DetailHost.ClearValue(FrameworkElement.DataContextProperty);

        // 재부착(이미 BodyGrid 의 자식이면 보류)
        if (VisualTreeHelper.GetParent(DetailHost) is null)
            BodyGrid.Children.Add(DetailHost);

        // Gives the panel its row or column for the current orientation, or collapses it when
        // ShowDetail is false.
        ApplyDockState();
    }

    /// <summary>BodyGrid 를 목록만 표시하는 구성으로 바꾼다.</summary>
    private void ApplyMasterOnly()
    {
        // One star row holding MasterHost at cell 0,0. DetailHost is not touched because it lives
        // in the popup.
        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();
        BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(MasterHost, 0);
        Grid.SetColumn(MasterHost, 0);
        // A splitter with nothing beside it would be meaningless, so it is hidden.
        BodySplitter.Visibility = Visibility.Collapsed;
    }

    /// <summary>도킹 상태에 따라 BodyGrid 의 행/열 구성을 변경한다(목록만 / 우 분할 / 하 분할).</summary>
    private void ApplyDockState()
    {
        // 팝업(Float) 상태에서는 BodyGrid 에 DetailHost 가 자식으로 없으므로 목록만 표시한다.
        if (_floatWindow is not null)
        {
            // Floating always wins over ShowDetail and orientation.
            ApplyMasterOnly();
            return;
        }

        if (DataContext is not MtigSearchViewModel vm) return;

        // The panel's visibility follows only the view model's ShowDetail. ChkDetail's binding,
        // selection changes and FloatDetail all set it.
        bool detail = vm.ShowDetail;

        // Both collections are cleared each time, so switching orientation never leaves stale rows
        // or columns. A right split ends with three columns and one implied row.
        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();

        if (!detail)
        {
            // 목록만 표시
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0);
            Grid.SetColumn(MasterHost, 0);
            BodySplitter.Visibility = Visibility.Collapsed;
            // Collapsed but still a child of BodyGrid, so showing it again needs no re-parenting.
            DetailHost.Visibility = Visibility.Collapsed;
            return;
        }

        DetailHost.Visibility = Visibility.Visible;
        BodySplitter.Visibility = Visibility.Visible;

        if (_isHorizontalSplit)
        {
            // 우(Right) 분할: [좌=목록][스플리터][우=입력]
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // This Auto column is as wide as the splitter (4), between two equal star columns.
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Row is reset to 0 because a bottom split placed the panel and the splitter in rows 1
            // and 2.
            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 0); Grid.SetColumn(BodySplitter, 1);
            Grid.SetRow(DetailHost, 0); Grid.SetColumn(DetailHost, 2);
            // Width fixed and height automatic, so the splitter runs the full body height and
            // drags columns.
            BodySplitter.Width = 4; BodySplitter.Height = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Columns;
        }
        else
        {
            // 하(Bottom) 분할: [상=목록][스플리터][하=입력]
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Mirror of the right split: two equal star rows around an Auto row 4 high.
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Column is reset to 0 because a right split placed the panel in column 2.
            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 1); Grid.SetColumn(BodySplitter, 0);
            Grid.SetRow(DetailHost, 2); Grid.SetColumn(DetailHost, 0);
            BodySplitter.Height = 4; BodySplitter.Width = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Rows;
        }
    }

    // ── 목록 이벤트 ─────────────────────────────────────────────────────

    /// <summary>체크 열의 개별 변경 통지(ErpCheckColumn.RowChanged).
    /// 체크박스의 DataContext 는 해당 행의 MtigSearchRow 이므로 그대로 전달한다.</summary>
    private void RowCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Events from any other sender or row type are ignored.
        if (sender is not CheckBox cb || cb.DataContext is not MtigSearchRow row) return;
        if (DataContext is not MtigSearchViewModel vm) return;
        // The view model decides what a single row check changes.
        vm.OnRowChecked(row);
    }

    private void ListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MtigSearchViewModel vm) return;
        // Selecting a row only opens the panel. The record loads on double-click or 매출수정.
        if (!vm.ShowDetail)
        {
            vm.ShowDetail = true;
            // Rebuilds the layout directly, whether or not the bound checkbox also raises its
            // Checked event. While floating, the list still shows alone.
            ApplyDockState();
        }
    }

    private async void ListGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MtigSearchViewModel vm) return;
        if (vm.SelectedRow is null) return;
        // The list's 일자 and 번호 pair (Mday, No1) identifies the voucher to load.
        await vm.Editor.LoadRecordAsync(vm.SelectedRow.Mday, vm.SelectedRow.No1);
        // An empty Editor status leaves the page status unchanged.
        if (!string.IsNullOrEmpty(vm.Editor.StatusText))
            vm.StatusText = vm.Editor.StatusText;
    }

    // 매입▷매출
    private async void MitgToMtig_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MtigSearchViewModel vm) return;
        // Copying from a purchase is only allowed while the Editor is filling in a new voucher.
        if (vm.Editor.Mode != EditMode.New)
        {
            MessageBox.Show("자료 추가 상태에서만 [매입▷매출] 이동이 가능합니다.", "매입▷매출",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The picker gets Calriren.CalrirenInt of the Editor's CodeText and the value 11.
        var picker = new MitgPickerWindow(Calriren.CalrirenInt(vm.Editor.CodeText), 11)
        {
            Owner = Window.GetWindow(this)
        };
        // Cancelling, or confirming without a selection, leaves the Editor untouched.
        if (picker.ShowDialog() != true || picker.Selected is null) return;
        await vm.Editor.InitFromMitgAsync(picker.Selected.Mday, picker.Selected.No1);
    }

    // 견적▷매출
    private async void KenfToMtig_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MtigSearchViewModel vm) return;
        // Same New-mode rule as 매입▷매출.
        if (vm.Editor.Mode != EditMode.New)
        {
            MessageBox.Show("자료 추가 상태에서만 [견적▷매출] 이동이 가능합니다.", "견적▷매출",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var picker = new KenfPickerWindow(Calriren.CalrirenInt(vm.Editor.CodeText))
        {
            Owner = Window.GetWindow(this)
        };
        if (picker.ShowDialog() != true || picker.Selected is null) return;
        // The quote is identified by Kcode alone.
        await vm.Editor.InitFromKenfAsync(picker.Selected.Kcode);
    }

    // ── 버튼바 ──────────────────────────────────────────────────────────

    // 매출추가 → 새 전표 폼
    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MtigSearchViewModel vm) return;
        // Always starts a blank voucher in the shared Editor, whatever row is selected.
        await vm.Editor.NewAsync();
    }

    // 매출수정
    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MtigSearchViewModel vm) return;
        if (vm.SelectedRow is null)
        {
            MessageBox.Show("수정할 매출 전표를 선택하세요.", "매출/입금",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Reloads the selected voucher into the Editor, as a double-click does.
        await vm.Editor.LoadRecordAsync(vm.SelectedRow.Mday, vm.SelectedRow.No1);
    }

    // 매출삭제
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MtigSearchViewModel vm) return;
        if (vm.SelectedRow is null)
        {
            MessageBox.Show("삭제할 매출 전표를 선택하세요.", "매출/입금",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // DeleteAsync takes no row argument. It runs only when the Editor's DeleteCommand can
        // execute.
        if (vm.Editor.DeleteCommand.CanExecute(null))
            await vm.Editor.DeleteAsync();
    }

    // 매출인쇄(선택된 항목 일괄 인쇄)
    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MtigSearchViewModel vm) return;
        await PrintMultiAsync(vm);
    }

    /// <summary>선택된 항목을 하나의 인쇄 문서에 이어붙인 뒤
    /// 미리보기 창을 한 번만 띄운다.</summary>
    private async Task PrintMultiAsync(MtigSearchViewModel vm)
    {
        // The rows come from the view model's GetSelectedItems, not from the grid's single
        // SelectedRow.
        var checkedItems = vm.GetSelectedItems();
        if (checkedItems.Count == 0)
        {
            MessageBox.Show("인쇄할 매출 전표를 선택하세요.", "매출/입금",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Services are fetched once and shared by every view model created in the loop.
        var tcp = App.GetService<TcpClientService>();
        var connection = App.GetService<ConnectionService>();
        var appState = App.GetService<AppState>();
        var perm = App.GetService<PermissionService>();

        var combinedDoc = new FixedDocument();
        var vmList = new List<MtigViewModel>();

        try
        {
            foreach (var item in checkedItems)
            {
                // Each voucher gets its own embedded MtigViewModel, so the page's Editor and its
                // unsaved input are not disturbed.
                var eVm = new MtigViewModel(tcp, connection, appState, perm) { IsEmbeddedEditor = true };
                await eVm.LoadRecordAsync(item.Mday, item.No1);
                await eVm.ApplySavedPrintSettingsAsync();
                // Pages are appended in the order GetSelectedItems returned the vouchers.
                MtigPrintRenderer.AppendItemToDoc(combinedDoc, eVm);
                vmList.Add(eVm);
            }
        }
        catch (Exception ex)
        {
            // Any failure stops the whole batch. Pages already appended are dropped and no preview
            // opens.
            MessageBox.Show(
                $"전표 로드 오류: {ex.Message}",
                "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Vouchers can load and still produce no pages, so an empty document is reported instead
        // of previewed.
        if (combinedDoc.Pages.Count == 0)
        {
            MessageBox.Show("인쇄할 내용이 없습니다.", "매출/입금",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The preview window receives a callback that marks every loaded voucher as printed.
        Func<Task>? printedCallback = vmList.Count > 0
            ? async () => { foreach (var v in vmList) await v.MarkPrintedAsync(); }
            : null;
        var previewWin = new PrintPreviewWindow(combinedDoc, "매출/입금", null, printedCallback, null)
        {
            Owner = Window.GetWindow(this)
        };
        // The preview is modeless and keeps the view models alive through the callback.
        previewWin.Show();
    }

    // 엑셀출력 — 검색결과 목록을 ExcelExportService 로 직접 Export
    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MtigSearchViewModel vm) return;
        // Exports the whole loaded list, not only the checked rows.
        if (vm.Rows.Count == 0)
        {
            MessageBox.Show("엑셀 출력할 자료가 없습니다.", "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The default name carries a yyyyMMdd_HHmmss timestamp, so repeated exports do not
        // collide.
        var dlg = new SaveFileDialog
        {
            Title = "엑셀 파일로 저장",
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"매출조회_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };

        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            // Table column names here must match the keys the MtigExcelCols lambdas read.
            var dt = BuildMtigDataTable(vm.Rows);
            ExcelExportService.Export(dlg.FileName, "매 출 / 입 금 조 회",
                $"{DateTime.Now:yyyy-MM-dd}  출력", $"총 {vm.Rows.Count}건",
                dt, MtigExcelCols(), false, 120, "Sheet1");
            // The save already succeeded. The question only decides whether to open the file.
            if (MessageBox.Show($"저장 완료:\n{dlg.FileName}\n\n지금 열까요?", "엑셀 출력",
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                ExcelExportService.OpenFile(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("엑셀 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>MtigSearchRow 컬렉션 → DataTable (엑셀 출력용)</summary>
    private static DataTable BuildMtigDataTable(
        System.Collections.ObjectModel.ObservableCollection<MtigSearchRow> rows)
    {
        // no1 is long and the amounts are decimal, so the typed values survive until MtigExcelCols
        // formats them.
        var dt = new DataTable();
        dt.Columns.Add("mday", typeof(string));
        dt.Columns.Add("no1",  typeof(long));
        dt.Columns.Add("cname", typeof(string));
        dt.Columns.Add("tel",   typeof(string));
        dt.Columns.Add("gs",    typeof(decimal));
        dt.Columns.Add("vat",   typeof(decimal));
        dt.Columns.Add("total", typeof(decimal));
        dt.Columns.Add("ig",    typeof(decimal));
        dt.Columns.Add("hms",   typeof(decimal));
        dt.Columns.Add("bigo",  typeof(string));
        foreach (var r in rows)
            dt.Rows.Add(r.Mday, r.No1, r.Cname, r.Tel, r.Gs, r.Vat, r.Total, r.Ig, r.Hms, r.Bigo);
        return dt;
    }

    /// <summary>엑셀 출력 열 정의</summary>
    private static ExcelExportService.XlCol[] MtigExcelCols() => new[]
    {
        new ExcelExportService.XlCol("일자",     12, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["mday"])),
        new ExcelExportService.XlCol("번호",      7, XLAlignmentHorizontalValues.Right,  r => Calriren.CalrirenNull(r["no1"])),
        new ExcelExportService.XlCol("거래처명",  24, XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["cname"])),
        new ExcelExportService.XlCol("전화",      15, XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["tel"])),
        new ExcelExportService.XlCol("공급가",    12, XLAlignmentHorizontalValues.Right,  r => Calriren.CalrirenDec(r["gs"]).ToString("#,##0")),
        new ExcelExportService.XlCol("부가세",     9, XLAlignmentHorizontalValues.Right,  r => Calriren.CalrirenDec(r["vat"]).ToString("#,##0")),
        new ExcelExportService.XlCol("합계",      12, XLAlignmentHorizontalValues.Right,  r => Calriren.CalrirenDec(r["total"]).ToString("#,##0")),
        new ExcelExportService.XlCol("입금",      12, XLAlignmentHorizontalValues.Right,  r => Calriren.CalrirenDec(r["ig"]).ToString("#,##0")),
        new ExcelExportService.XlCol("미수",      12, XLAlignmentHorizontalValues.Right,  r => Calriren.CalrirenDec(r["hms"]).ToString("#,##0")),
        new ExcelExportService.XlCol("비고",      20, XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["bigo"])),
    };

    // 닫기 — 팝업(Float) 창이 있으면 먼저 닫은 뒤 활성 탭 닫기
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_floatWindow is not null)
        {
            var w = _floatWindow;
            // Cleared before Close so the Closed handler does not dock the panel into a page that
            // is closing.
            _floatWindow = null;
            try { w.Close(); } catch { }
        }

        // Closes whatever tab MainViewModel has selected through its CloseTabCommand.
        if (Window.GetWindow(this)?.DataContext is MainViewModel main && main.SelectedTab is not null)
            main.CloseTabCommand.Execute(main.SelectedTab);
    }
}
