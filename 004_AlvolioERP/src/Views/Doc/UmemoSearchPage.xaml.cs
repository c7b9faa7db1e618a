/*
 * Runs the memo search screen: a list grid and a detail editor that this page rearranges in code
 * as a left/right split, a top/bottom split, the list alone, or the list with the editor moved
 * into a separate window. The view model supplies Rows, SelectedRow, ShowDetail and an Editor, and
 * the buttons forward new, load and delete calls to that editor. Layout depends on _floatWindow,
 * _isHorizontalSplit and ShowDetail, and every change goes through ApplyDockState, which rebuilds
 * the BodyGrid definitions from scratch. The Excel button copies Rows into a DataTable and passes
 * it to ExcelExportService with a formatter for each column.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;
using ClosedXML.Excel;
using Alvolio;

namespace Alvolio.ERP.Views.Doc;

public partial class UmemoSearchPage : UserControl
{
    /// <summary>
    /// Set only while the detail pane floats. FloatDetail, DockDetail, the window's Closed handler
    /// and CloseBtn_Click all change it, and ApplyDockState checks it before anything else.
    /// </summary>
    private Window? _floatWindow;
    /// <summary>
    /// Loaded fires again each time the control is put back into a visual tree, so this flag keeps
    /// the data load and layout setup to the first time.
    /// </summary>
    private bool _initialized;

    // true = 마스터↔디테일 좌우 분할(기본),  false = 세로 분할
    private bool _isHorizontalSplit = true;

    public UmemoSearchPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    #region 초기화

    /// <summary>
    /// async void handler: the empty catch keeps a failure in LoadInitialAsync from escaping to the
    /// dispatcher as an unhandled exception.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;
        // Keeps the first column, bound to No1, in view during horizontal scrolling.
        ListGrid.FrozenColumnCount = 1;
        // Replaces the three fixed XAML rows with the layout that the bound ShowDetail calls for;
        // without the view model as DataContext the XAML layout stays.
        ApplyDockState();
        if (DataContext is UmemoSearchViewModel vm)
            try { await vm.LoadInitialAsync(); } catch {}
    }

    private void SearchText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not UmemoSearchViewModel vm) return;
        e.Handled = true;
        // Pushes the typed text into SearchText now, because the TextBox binding normally updates
        // on lost focus and Enter would otherwise search with the previous text.
        if (sender is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
       if( vm.SearchCommand.CanExecute(null)) vm.SearchCommand.Execute(null);
    }
    #endregion

    #region Dock 상태 관리

    private void ChkDetail_Changed(object sender, RoutedEventArgs e) => ApplyDockState();

    private void BtnOrient_Click(object sender, RoutedEventArgs e)
    {
        _isHorizontalSplit = !_isHorizontalSplit;
        ApplyDockState();
    }

    private void BtnFloat_Click(object sender, RoutedEventArgs e)
    {
        // One button toggles between floating and docked, depending on whether a float window
        // exists.
        if (_floatWindow == null) FloatDetail();
        else DockDetail();
    }

    /// <summary>DetailHost를 독립된 Window로 꺼냅니다.</summary>
    private void FloatDetail()
    {
        if (_floatWindow != null) return;
        if (DataContext is not UmemoSearchViewModel vm) return;

        // Forces ShowDetail on so that ApplyDockState shows the pane, rather than collapsing it,
        // when the pane is later docked back.
        vm.ShowDetail = true;

        // DetailHost를 BodyGrid에서 분리
        (VisualTreeHelper.GetParent(DetailHost) as Panel)?.Children.Remove(DetailHost);

        // 단독 Grid 구성
        Grid.SetRow(DetailHost, 0);
        // Resets the attached grid position and sizing so the host fills the single cell of the
        // new hostGrid, whatever the split layout left on it.
        Grid.SetColumn(DetailHost, 0);
        Grid.SetRowSpan(DetailHost, 1);
        Grid.SetColumnSpan(DetailHost, 1);
        DetailHost.Margin = new Thickness(0);
        DetailHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        DetailHost.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        DetailHost.Width = double.NaN;
        DetailHost.Height = double.NaN;
        DetailHost.MinWidth = 0;
        DetailHost.MinHeight = 0;
        DetailHost.Visibility = Visibility.Visible;
        // DetailHost leaves the page's tree and would inherit no DataContext, so the search view
        // model is set here to keep the inner UmemoPage's Editor binding resolving; DockDetail
        // clears it again.
        DetailHost.DataContext = vm;

        var hostGrid = new Grid();
        hostGrid.Children.Add(DetailHost);

        // Sized to 60% of the main window's width and 65% of its height, never below 700 by 500. A
        // 1600 by 900 main window gives 960 by 585, and with no main window the size is 700 by
        // 500.
        var floatWin = new Window
        {
            Title = "사용자 메모 — 입력/수정",
            Width = Math.Max(700, (Application.Current.MainWindow?.ActualWidth ?? 700) * 0.60),
            Height = Math.Max(500, (Application.Current.MainWindow?.ActualHeight ?? 500) * 0.65),
            Owner = Application.Current.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = hostGrid
        };

        _floatWindow = floatWin;
        // Closing by the title bar leaves the field set, so this handler clears it and docks the
        // pane back. Closing from code nulls the field first, so that path skips the second
        // DockDetail call.
        _floatWindow.Closed += (_, _) =>
        {
            if (_floatWindow != null) { _floatWindow = null; DockDetail(); }
        };
        _floatWindow.Show();

        // While the pane floats, the body holds the list alone.
        ApplyMasterOnly();
    }

    /// <summary>DetailHost를 메인 BodyGrid로 복귀시킵니다.</summary>
    private void DockDetail()
    {
        // 1. Window 닫기
        if (_floatWindow is { } win)
        {
            // Window.Content에서 먼저 제거
            if (win.Content is Grid wg) wg.Children.Remove(DetailHost);
            // Removing DetailHost from the window grid beforehand leaves it parentless. The field
            // is nulled before Close so the Closed handler does not call DockDetail again.
            _floatWindow = null;
            try { win.Close(); } catch { }
        }

        // 2. BodyGrid 안으로 들여놓기
        if (VisualTreeHelper.GetParent(DetailHost) is Panel oldParent
            && oldParent != BodyGrid)
        {
            // When called from the Closed handler the field is already null, so the pane still
            // sits in the closed window's grid and is detached here.
            oldParent.Children.Remove(DetailHost);
        }

        // Restores the gap above the pane that the XAML gives it.
        DetailHost.Margin = new Thickness(0, 4, 0, 0);
        // Drops the view model that FloatDetail set explicitly, so DetailHost again inherits the
        // page's DataContext.
        DetailHost.ClearValue(FrameworkElement.DataContextProperty);

        // Adds only when parentless, because adding an element that already has a parent throws,
        // including a pane that is still in BodyGrid.
        if (VisualTreeHelper.GetParent(DetailHost) == null)
            BodyGrid.Children.Add(DetailHost);

        ApplyDockState();
    }

    /// <summary>Window 모드: 상단 전체만 표시.</summary>
    private void ApplyMasterOnly()
    {
        // Only the list's position is set. When this runs during floating, DetailHost is outside
        // BodyGrid, and the splitter is collapsed so it takes no space in the single star row.
        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();
        BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(MasterHost, 0);
        Grid.SetColumn(MasterHost, 0);
        BodySplitter.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// ChkDetail 상태와 방향에 따라 BodyGrid 행/열을 재배치합니다.
    /// </summary>
    private void ApplyDockState()
    {
        // Window로 분리 중이면 상단 전체만
        if (_floatWindow != null)
        {
            ApplyMasterOnly();
            return;
        }

        // The state checks read ShowDetail from the view model, so nothing changes without one.
        if (DataContext is not UmemoSearchViewModel vm) return;
        bool showDetail = vm.ShowDetail;

        // Definitions are cleared rather than edited, so each branch below must set the row and
        // column of every child it shows.
        BodyGrid.RowDefinitions.Clear();
        BodyGrid.ColumnDefinitions.Clear();

        if (!showDetail)
        {
            // Detail off: one star row holds the list, and the splitter and pane collapse while
            // staying in BodyGrid.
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
            // ── 좌우 분할 ──────────────────────────────────────
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // List and pane share the width 1 to 1.2 around the Auto splitter column. For example,
            // 1104 px minus the 4 px splitter leaves 1100, which gives about 500 for the list and
            // 600 for the pane.
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 0); Grid.SetColumn(BodySplitter, 1);
            Grid.SetRow(DetailHost, 0); Grid.SetColumn(DetailHost, 2);

            // A fixed width for column resizing; NaN clears the Height of 4 left over from the
            // XAML or from the vertical layout.
            BodySplitter.Width = 4;
            BodySplitter.Height = double.NaN;
            BodySplitter.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Columns;
        }
        else
        {
            // ── 세로 분할 ──────────────────────────────────────
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // List and pane share the height 1 to 1.5. For example, 604 px minus the 4 px splitter
            // leaves 600, which gives 240 for the list and 360 for the pane.
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });

            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            Grid.SetRow(BodySplitter, 1); Grid.SetColumn(BodySplitter, 0);
            Grid.SetRow(DetailHost, 2); Grid.SetColumn(DetailHost, 0);

            // A fixed height for row resizing; NaN clears the width of 4 left by the side-by-side
            // layout.
            BodySplitter.Height = 4;
            BodySplitter.Width = double.NaN;
            BodySplitter.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            BodySplitter.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            BodySplitter.ResizeDirection = GridResizeDirection.Rows;
        }
    }
    #endregion
    #region Grid 조작

    /// <summary>
    /// Selecting a row only reveals the pane. It never turns ShowDetail off and loads no record;
    /// loading happens on double-click or Edit.
    /// </summary>
    private void ListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 행 선택 시 상세 자동 표시 (마스터-디테일)
        if (DataContext is UmemoSearchViewModel vm && !vm.ShowDetail)
        {
            vm.ShowDetail = true;
            ApplyDockState();
        }
    }

    /// <summary>
    /// Loads the selected memo into the editor by its No1 key, using the editor's own AppUserCode.
    /// </summary>
    private async void ListGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not UmemoSearchViewModel vm) return;
        if (vm.SelectedRow is null) return;

        // 선택 행을 상세에 불러오기
        var ap = vm.Editor.AppUserCode;
        await vm.Editor.LoadRecordAsync(ap, vm.SelectedRow.No1);
        // Copies the editor's message to the page status only when it is non-empty, so a blank
        // message does not erase the current one.
        if (!string.IsNullOrEmpty(vm.Editor.StatusText))
            vm.StatusText = vm.Editor.StatusText;
    }

    #endregion
    #region 입력/수정/삭제

    /// <summary>
    /// Clears the editor for a new memo and reveals the pane if the detail view is off.
    /// </summary>
    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not UmemoSearchViewModel vm) return;
        await vm.Editor.NewAsync();
        if (!vm.ShowDetail) { vm.ShowDetail = true; ApplyDockState(); }
    }

    /// <summary>
    /// Loads the same way as a double-click, but asks for a selection first and also reveals the
    /// pane.
    /// </summary>
    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not UmemoSearchViewModel vm) return;
        if (vm.SelectedRow is null)
        {
            MessageBox.Show("수정할 메모를 선택하세요.",
                "사용자 메모", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var ap = vm.Editor.AppUserCode;
        await vm.Editor.LoadRecordAsync(ap, vm.SelectedRow.No1);
        if (!vm.ShowDetail) { vm.ShowDetail = true; ApplyDockState(); }
    }
    /// <summary>
    /// Checks only that a row is selected. DeleteAsync takes no key and acts on the editor's own
    /// state.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not UmemoSearchViewModel vm) return;
        if (vm.SelectedRow is null)
        {
            MessageBox.Show("삭제할 메모를 선택하세요.",
                "사용자 메모", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await vm.Editor.DeleteAsync();
    }

    #endregion
    #region 엑셀 출력 / 닫기

    /// <summary>
    /// Rows is copied into a DataTable because the export reads values through column lambdas
    /// indexed by name, so the names added below must match the keys used in the formatters.
    /// </summary>
    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not UmemoSearchViewModel vm) return;
        if (vm.Rows.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "엑셀 출력할 자료가 없습니다.",
                "엑셀 출력",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // The timestamp in the default file name, to the second, keeps repeated exports from
        // proposing the same name.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "엑셀 파일로 저장",
            Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"사용자메모_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };
        // ShowDialog returns false or null on cancel, and only true continues. The page's window
        // is the dialog owner.
        if (dlg.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;

        try
        {
            var dt = new System.Data.DataTable();
            dt.Columns.Add("no1", typeof(long));
            dt.Columns.Add("mday", typeof(string));
            dt.Columns.Add("jek", typeof(string));
            dt.Columns.Add("txt", typeof(string));
            dt.Columns.Add("gu", typeof(int));

            foreach (var r in vm.Rows)
                dt.Rows.Add(r.No1, r.Mday, r.Jek, r.Txt, r.Gu);

            // Each column has a header, a width, an alignment and a formatter over the DataRow, in
            // the grid's column order. A gu value that Calriren.CalrirenInt reads as 1 prints 개인, and every
            // other value prints 일반.
            var cols = new[]
            {
                new ExcelExportService.XlCol("순서", 7,   XLAlignmentHorizontalValues.Right,
                    DrR => Calriren.CalrirenNull(DrR["no1"])),
                new ExcelExportService.XlCol("처리일자", 12,  XLAlignmentHorizontalValues.Center,
                    DrR => Calriren.CalrirenNull(DrR["mday"])),
                new ExcelExportService.XlCol("구분", 8,   XLAlignmentHorizontalValues.Center,
                    DrR => Calriren.CalrirenInt(DrR["gu"]) == 1 ? "개인" : "일반"),
                new ExcelExportService.XlCol("적요", 28,  XLAlignmentHorizontalValues.Left,
                    DrR => Calriren.CalrirenNull(DrR["jek"])),
                new ExcelExportService.XlCol("메모", 40,  XLAlignmentHorizontalValues.Left,
                    DrR => Calriren.CalrirenNull(DrR["txt"])),
                };

            // The third header line reports the row count, for example 총 42건 for 42 rows.
            ExcelExportService.Export(
                filePath: dlg.FileName,
                title: "사 용 자 메 모",
                subLeft: $"{DateTime.Now:yyyy-MM-dd}  출력",
                subRight: $"총 {vm.Rows.Count}건",
                dt: dt,
                cols: cols);

            // Opening the saved file is offered only after a successful export, and OpenFile is
            // inside the same try.
            var rslt = System.Windows.MessageBox.Show(
                "저장 완료:\n" + dlg.FileName + "\n\n지금 열까요?",
                "엑셀 출력",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information);
            if (rslt == System.Windows.MessageBoxResult.Yes)
                ExcelExportService.OpenFile(dlg.FileName);
        }
        catch (System.Exception ex)
        {
            // A failure while building, writing or opening the file is shown in a box instead of
            // escaping the click handler.
            System.Windows.MessageBox.Show(
                "엑셀 저장 실패: " + ex.Message,
                "오류",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// First closes a floating pane, clearing the field beforehand so its Closed handler does not
    /// dock the pane back. Then it asks the main window's view model to close the selected tab.
    /// </summary>
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_floatWindow is { } win) { _floatWindow = null; try { win.Close(); } catch { } }
        var mainWin = System.Windows.Window.GetWindow(this);
        if (mainWin?.DataContext is MainViewModel mvm)
        {
            var tab = mvm.SelectedTab;
            if (tab != null) mvm.CloseTabCommand.Execute(tab);
        }
    }
    #endregion
}
