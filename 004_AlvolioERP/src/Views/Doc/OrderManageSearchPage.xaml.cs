/*
 * Code-behind for the order search page: it forwards buttons, keys and double-clicks to the view
 * model's commands and controls where the detail editor sits. The detail host can be in one of
 * three places: hidden, docked beside or below the list inside BodyGrid, or moved into a separate
 * owned window. ApplyDockState rebuilds BodyGrid from ShowDetail, _isHorizontalSplit and
 * _floatWindow. FloatDetail and DockDetail move the same DetailHost element between BodyGrid and
 * that window, so it must leave one parent before joining the other. Printing collects several
 * orders into one FixedDocument for a single preview, and the Excel export copies every listed row
 * into a DataTable whose column names the column accessors read back.
 */
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.Windows.WPF.Controls;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Alvolio.ERP.Views.Doc;

/// <summary>
/// 주문배송 페이지 — 견적조회 패턴 (좌우 분할 / 분리창, 상세 비교조회 X).
/// </summary>
public partial class OrderManageSearchPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Non-null exactly while the detail editor is floated in its own window; ApplyDockState,
    /// BtnFloat_Click and the window's Closed handler all branch on it.
    /// </summary>
    private System.Windows.Window? _floatWindow;
    /// <summary>
    /// True puts list and detail side by side in columns, false stacks them in rows; it starts
    /// true, so the first ApplyDockState replaces the row layout declared in XAML.
    /// </summary>
    private bool _isHorizontalSplit = true;

    public OrderManageSearchPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;

        // 단축키
        this.PreviewKeyDown += async (_, e) =>
        {
            // The tunnelling Preview event lets the page see F3, Shift+F7 and F5 before a focused
            // TextBox or DataGrid takes them; each key runs its command only when CanExecute
            // allows.
            if (DataContext is not OrderManageSearchViewModel vm) return;
            if (e.Key == Key.F3)
            {
                if (vm.AddCommand.CanExecute(null)) await vm.AddCommand.ExecuteAsync(null);
                e.Handled = true;
            }
            else if (e.Key == Key.F7 && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                // The modifier test is an equality, so Shift alone matches while Ctrl+Shift+F7
                // does not.
                if (vm.EditCommand.CanExecute(null)) await vm.EditCommand.ExecuteAsync(null);
                e.Handled = true;
            }
            else if (e.Key == Key.F5)
            {
                if (vm.SearchCommand.CanExecute(null)) await vm.SearchCommand.ExecuteAsync(null);
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Loaded fires again whenever the control re-enters the visual tree, so this flag limits the
    /// event wiring and the auto search to the first load.
    /// </summary>
    private bool _initialized;
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;

        // Keeps the check column and the order number column fixed while the other columns scroll
        // sideways.
        ListGrid.FrozenColumnCount = 2;

        if (DataContext is not OrderManageSearchViewModel vm) return;

        // Row check boxes report through RowCheck_Changed, and the column header runs the view
        // model's toggle-all command.
        CheckCol.RowChanged += RowCheck_Changed;
        CheckCol.HeaderCommand = vm.ToggleAllCommand;

        // ShowDetail can change from the view model as well as from the check box, for example
        // when FloatDetail forces it on, so the layout follows the property and not only the
        // click.
        vm.PropertyChanged += (_, pe) =>
        {
            if (pe.PropertyName == nameof(OrderManageSearchViewModel.ShowDetail))
                ApplyDockState();
        };

        ApplyDockState();

        // 자동 조회
        if (vm.Rows.Count == 0)
            await vm.SearchCommand.ExecuteAsync(null);
    }

    private async void SearchText_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the search box runs the search directly, without a CanExecute check.
        if (e.Key == Key.Enter && DataContext is OrderManageSearchViewModel vm)
        {
            await vm.SearchCommand.ExecuteAsync(null);
            e.Handled = true;
        }
    }

    private async void ListGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is OrderManageSearchViewModel vm && vm.SelectedRow is not null)
            await vm.EditCommand.ExecuteAsync(null);
    }

    // ── 상단 버튼 핸들러 ──
    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OrderManageSearchViewModel vm) return;
        if (vm.AddCommand.CanExecute(null))
            await vm.AddCommand.ExecuteAsync(null);
    }

    private async void KenfToOrder_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OrderManageSearchViewModel vm) return;

        // Importing a quote fills the editor, so it is allowed only while the editor holds a new
        // order; an existing order gets a notice instead.
        if (!vm.Editor.IsNew)
        {
            MessageBox.Show("자료 추가 상태에서만 [견적 가져오기]가 가능합니다.", "견적 가져오기",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The picker is modal and owned by the page's window; cancelling it, or closing it without
        // a selection, leaves the editor unchanged.
        var win = new KenfPickerWindow(30) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() != true || win.Selected is null) return;

        await vm.Editor.InitFromKenfAsync(win.Selected.Kcode);
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OrderManageSearchViewModel vm) return;
        if (vm.EditCommand.CanExecute(null))
            await vm.EditCommand.ExecuteAsync(null);
    }

    private async void PrintMulti_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OrderManageSearchViewModel vm) return;
        await PrintMultiAsync(vm);
    }

    /// <summary>
    /// 체크된 행(없으면 선택행)들의 주문서를 한 인쇄 미리보기 창에 묶어 표시합니다.
    /// </summary>
    private async Task PrintMultiAsync(OrderManageSearchViewModel vm)
    {
        // Checked rows come first and the current row is the fallback; an empty result stops here
        // with a notice.
        var targets = vm.GetSelectedItems();
        if (targets.Count == 0)
        {
            MessageBox.Show("인쇄할 주문을 선택하세요. (체크박스 또는 현재 선택행)", "주문배송",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Settings are read once, so every order in the batch uses the same form, title index and
        // margins.
        var s = OrderManagePrintSettings.Load();
        var combinedDoc = new System.Windows.Documents.FixedDocument();

        foreach (var row in targets)
        {
            try
            {
                // Each order is rendered by its key and its pages are appended to the shared
                // document in list order, one after another.
                await OrderManagePrintRenderer.AppendToDocAsync(combinedDoc, row.Xkey, s.PrintForm, s.PrintTitleIndex, s.MarginLeft, s.MarginTop);
            }
            catch (System.Exception ex)
            {
                // The first order that fails to load stops the whole batch, so no partial preview
                // is shown.
                MessageBox.Show($"주문 로드 오류 [{row.Xkey}]: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        if (combinedDoc.Pages.Count == 0)
        {
            MessageBox.Show("인쇄할 내용이 없습니다.", "주문배송", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var win = new PrintPreviewWindow(combinedDoc, "주문배송")
        {
            Owner = Window.GetWindow(this)
        };
        // Show rather than ShowDialog keeps the preview modeless, so the page stays usable while
        // it is open.
        win.Show();
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OrderManageSearchViewModel vm) return;

        // The export covers every listed row, not only the checked ones, so an empty list stops
        // before the save dialog.
        if (vm.Rows.Count == 0)
        {
            MessageBox.Show("엑셀 출력할 자료가 없습니다.", "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "엑셀 파일로 저장",
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"주문배송조회_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };
        // Cancelling the dialog ends the export without writing any file.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            // These column names are the keys the XlCol accessors below read, so renaming one here
            // needs the same change in its lambda.
            var dt = new System.Data.DataTable();
            dt.Columns.Add("xkey", typeof(string));
            dt.Columns.Add("gname", typeof(string));
            dt.Columns.Add("mgu_label", typeof(string));
            dt.Columns.Add("igub_label", typeof(string));
            dt.Columns.Add("gu_label", typeof(string));
            dt.Columns.Add("jdate", typeof(string));
            dt.Columns.Add("jname", typeof(string));
            dt.Columns.Add("jtel", typeof(string));
            dt.Columns.Add("bname", typeof(string));
            dt.Columns.Add("btel", typeof(string));
            dt.Columns.Add("bzip", typeof(string));
            dt.Columns.Add("bjuso", typeof(string));
            // The two amounts stay decimal in the table and become thousands-separated text only
            // in their column accessors.
            dt.Columns.Add("osg", typeof(decimal));
            dt.Columns.Add("obg1", typeof(decimal));
            dt.Columns.Add("bmsg", typeof(string));
            dt.Columns.Add("bno", typeof(string));

            // Values are added by position, so this argument order must match the column order
            // declared above.
            foreach (var r in vm.Rows)
                dt.Rows.Add(r.Xkey, r.Gname, r.MguLabel, r.IgubLabel, r.GuLabel,
                    r.Jdate, r.Jname, r.Jtel, r.Bname, r.Btel, r.Bzip, r.Bjuso,
                    r.Osg, r.Obg1, r.Bmsg, r.Bno);

            // Each XlCol gives one spreadsheet column's header, width and alignment, plus how to
            // read its cell from a table row; amounts use "#,##0", so 1234567 becomes "1,234,567".
            var cols = new[]
            {
                new Alvolio.ERP.Services.ExcelExportService.XlCol("주문번호", 20, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["xkey"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("거래처",   16, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["gname"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("매출",      6, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["mgu_label"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("입금",      6, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["igub_label"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("주문상태",  10, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["gu_label"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("주문일시",  16, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["jdate"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("주문자",     9, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["jname"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("주문전화",  13, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["jtel"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("수령인",     9, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["bname"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("수령전화",  13, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["btel"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("우편번호",   7, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["bzip"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("수령주소",  28, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["bjuso"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("구매금액",  12, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,  r => Calriren.CalrirenDec(r["osg"]).ToString("#,##0")),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("배송비",    10, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,  r => Calriren.CalrirenDec(r["obg1"]).ToString("#,##0")),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("배송메모",  20, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,   r => Calriren.CalrirenNull(r["bmsg"])),
                new Alvolio.ERP.Services.ExcelExportService.XlCol("운송장",    16, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["bno"])),
            };
            Alvolio.ERP.Services.ExcelExportService.Export(
                dlg.FileName, "주 문 배 송 조 회", $"{DateTime.Now:yyyy-MM-dd}  출력",
                $"총 {vm.Rows.Count}건", dt, cols);

            // Opening the file happens only on Yes, and an error while opening is reported by the
            // same catch as a failed save.
            if (MessageBox.Show($"저장 완료:\n{dlg.FileName}\n\n지금 열까요?",
                "엑셀 출력", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Alvolio.ERP.Services.ExcelExportService.OpenFile(dlg.FileName);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show("엑셀 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is OrderManageSearchViewModel vm)
            vm.CloseCommand.Execute(null);
    }

    private void RowCheck_Changed(object sender, RoutedEventArgs e)
    {
        // The check box's DataContext is the row it sits in, which ties the click to its
        // OrdSearchRow before it goes to the view model.
        if (sender is System.Windows.Controls.CheckBox cb && cb.DataContext is Alvolio.ERP.Models.OrdSearchRow row
            && DataContext is OrderManageSearchViewModel vm)
            vm.OnRowChecked(row);
    }

    // ── 상세 패널 토글 ──
    private void ChkDetail_Changed(object sender, RoutedEventArgs e)
    {
        // ShowDetail is also bound to this check box and watched from OnLoaded, so the layout may
        // be rebuilt twice; rebuilding gives the same result each time.
        ApplyDockState();
    }

    private void BtnOrient_Click(object sender, RoutedEventArgs e)
    {
        // While the detail is hidden or floated nothing moves, but the new direction is used the
        // next time it docks.
        _isHorizontalSplit = !_isHorizontalSplit;
        ApplyDockState();
    }

    private void BtnFloat_Click(object sender, RoutedEventArgs e)
    {
        // One button switches between floating and docking, based only on whether a float window
        // exists.
        if (_floatWindow is null) FloatDetail();
        else DockDetail();
    }

    private void FloatDetail()
    {
        // A repeat call while already floating is ignored, so at most one float window exists.
        if (_floatWindow is not null) return;
        if (DataContext is not OrderManageSearchViewModel vm) return;

        // Forcing ShowDetail on makes the panel visible when it docks back; any relayout this
        // causes is replaced by ApplyMasterOnly at the end.
        vm.ShowDetail = true;

        // An element can have only one parent, so DetailHost must leave BodyGrid before the new
        // window's grid can take it.
        if (VisualTreeHelper.GetParent(DetailHost) is System.Windows.Controls.Panel panel)
            panel.Children.Remove(DetailHost);
        // Resets the cell, spans, margin, alignment and sizes left from docking so the host fills
        // the window's single-cell container.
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
        // The new window has no DataContext of its own, so the host gets the view model directly
        // to keep its Editor binding working.
        DetailHost.DataContext = vm;

        var container = new Grid();
        container.Children.Add(DetailHost);

        // The window is 80% of the owner's width and 85% of its height, with a minimum of 1200 by
        // 800; a 1920 by 1080 owner gives 1536 by 918, a 1280 by 720 owner gives 1200 by 800.
        var win = new Window
        {
            Title = "주문배송 — 입력/수정",
            Width = Math.Max(1200, Window.GetWindow(this)?.ActualWidth * 0.8 ?? 1200),
            Height = Math.Max(800, Window.GetWindow(this)?.ActualHeight * 0.85 ?? 800),
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = container
        };

        _floatWindow = win;
        // When the user closes the window the field is still set, so this handler clears it and
        // docks the panel; DockDetail clears the field before closing, so then this handler does
        // nothing.
        _floatWindow.Closed += (_, __) =>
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
            // Takes DetailHost out of the float window's container before the window closes, so it
            // can rejoin BodyGrid.
            if (_floatWindow.Content is Grid cg)
                cg.Children.Remove(DetailHost);
            var w = _floatWindow;
            _floatWindow = null;
            try { w.Close(); } catch { }
        }

        if (VisualTreeHelper.GetParent(DetailHost) is System.Windows.Controls.Panel p && p != BodyGrid)
            p.Children.Remove(DetailHost);

        // Restores the XAML top margin and drops the explicit DataContext so the host inherits the
        // page's view model again.
        DetailHost.Margin = new Thickness(0, 4, 0, 0);
        DetailHost.ClearValue(FrameworkElement.DataContextProperty);

        // The host is added back only when it has no parent, so one that was never floated is not
        // added twice.
        if (VisualTreeHelper.GetParent(DetailHost) == null)
            BodyGrid.Children.Add(DetailHost);

        ApplyDockState();
    }

    private void ApplyMasterOnly()
    {
        // The list alone fills a single star row with the splitter collapsed; DetailHost is left
        // alone because while floated it belongs to the window.
        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();
        BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(MasterHost, 0);
        Grid.SetColumn(MasterHost, 0);
        BodySplitter.Visibility = Visibility.Collapsed;
    }

    private void ApplyDockState()
    {
        // While floated, the body always shows only the list, whatever ShowDetail says.
        if (_floatWindow is not null) { ApplyMasterOnly(); return; }
        if (DataContext is not OrderManageSearchViewModel vm) return;

        var show = vm.ShowDetail;

        // Definitions are rebuilt from nothing on every call, so repeated calls give the same
        // layout and rows and columns can swap.
        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();

        if (!show)
        {
            // With the detail hidden, the list takes the whole body and both splitter and host are
            // collapsed.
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
            // Star, auto, star columns give the list and the detail equal halves around a 4-wide
            // splitter that resizes columns; with no rows defined, row 0 is the single implicit
            // row.
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 0); Grid.SetColumn(BodySplitter, 1);
            Grid.SetRow(DetailHost, 0); Grid.SetColumn(DetailHost, 2);
            BodySplitter.Width = 4;
            // NaN clears the fixed height left from the stacked layout so the splitter spans the
            // full height.
            BodySplitter.Height = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Columns;
        }
        else
        {
            // Star, auto, star rows put the list above and the detail below, with the splitter in
            // the auto row resizing row heights.
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 1); Grid.SetColumn(BodySplitter, 0);
            Grid.SetRow(DetailHost, 2); Grid.SetColumn(DetailHost, 0);
            BodySplitter.Height = 4;
            BodySplitter.Width = double.NaN;
            BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Rows;
        }
    }
}
