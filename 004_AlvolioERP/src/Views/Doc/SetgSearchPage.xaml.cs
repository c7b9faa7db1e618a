/*
 * Wires a tax invoice search page to a SetgSearchViewModel taken from DataContext, and every
 * handler returns quietly when DataContext is not that type. The list grid, the splitter and the
 * detail panel (DetailHost) are laid out again in code by ApplyDockState. It shows the grid alone,
 * grid and detail side by side, or grid and detail stacked, depending on vm.ShowDetail and
 * _isHorizontalSplit. FloatDetail moves DetailHost into a separate owned window and DockDetail
 * moves it back, and _floatWindow is the shared state that decides which layout applies. Add,
 * edit, delete and print go through vm.Editor, and the Excel export copies vm.Rows into a
 * DataTable for ExcelExportService.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.ERP.Services;
using XlCol = Alvolio.ERP.Services.ExcelExportService.XlCol;

namespace Alvolio.ERP.Views.Doc
{
    /// <summary>
    /// 세금계산서 조회 — 필터/그리드/상세 패널.
    /// </summary>
    public partial class SetgSearchPage : UserControl
    {
        /// <summary>
        /// Non-null exactly while DetailHost lives in the popup window; every path clears it before
        /// calling Close so the window's Closed handler does not dock a second time.
        /// </summary>
        private Window? _floatWindow;
        /// <summary>
        /// True puts the detail panel to the right of the grid in columns, false puts it below in
        /// rows; starting true means the first layout is side by side even though the markup
        /// declares rows.
        /// </summary>
        private bool _isHorizontalSplit = true;

        public SetgSearchPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Loaded fires again each time the control re-enters the visual tree, for example on tab
        /// switches, so this flag makes layout setup and the initial load run once.
        /// </summary>
        private bool _initialized = false;

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;
            _initialized = true;
            // Freezes the check box column and the 구분 column so they stay in view during
            // horizontal scrolling.
            ListGrid.FrozenColumnCount = 2;
            // Replaces the markup's three-row layout with the one matching ShowDetail and the
            // split direction before any data arrives.
            ApplyDockState();
            if (DataContext is SetgSearchViewModel vm)
            {
                try
                {
                    // An exception escaping an async void handler would be raised on the
                    // dispatcher, so the initial load is wrapped here.
                    await vm.LoadInitialAsync();
                }
                catch { /* 로드 실패는 VM StatusText로 처리 */ }
            }
        }

        // 조회문자: Enter → 검색
        private void SearchText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (DataContext is not SetgSearchViewModel vm) return;
            // Marking the key handled stops Enter from travelling further; any Text binding is
            // then pushed to its source because TextBox bindings update on focus loss by default,
            // and with no binding the null-conditional makes it a no-op.
            e.Handled = true;
            if (sender is TextBox tb)
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // The command runs only when it reports it can execute.
            if (vm.SearchCommand.CanExecute(null)) vm.SearchCommand.Execute(null);
        }

        // 구분 라디오: MguFilter 갱신 후 다시 조회
        private async void RbIssue_Checked(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SetgSearchViewModel vm) return;
            // Checked fires only when this radio becomes checked, so clicking the already selected
            // one does not reload; the filter is set before LoadInitialAsync so the reload uses
            // it.
            vm.MguFilter = 21;
            await vm.LoadInitialAsync();
        }

        private async void RbReceive_Checked(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SetgSearchViewModel vm) return;
            vm.MguFilter = 11;
            await vm.LoadInitialAsync();
        }

        private void ChkDetail_Changed(object sender, RoutedEventArgs e)
        {
            // Rebuilds the layout from vm.ShowDetail, which the check box is bound to.
            ApplyDockState();
        }

        private void BtnOrient_Click(object sender, RoutedEventArgs e)
        {
            // While floating, ApplyDockState keeps the grid alone, so the new direction shows up
            // only after docking.
            _isHorizontalSplit = !_isHorizontalSplit;
            ApplyDockState();
        }

        private void BtnFloat_Click(object sender, RoutedEventArgs e)
        {
            if (_floatWindow == null) FloatDetail(); else DockDetail();
        }

        private void FloatDetail()
        {
            // Prevents a second popup if called while one is open.
            if (_floatWindow != null) return;
            if (DataContext is not SetgSearchViewModel vm) return;

            // Set true so the panel is visible once it is docked again.
            vm.ShowDetail = true;

            // 그리드에서 부모 분리
            if (VisualTreeHelper.GetParent(DetailHost) is Panel p1)
                p1.Children.Remove(DetailHost);

            // Placement and size left over from the split layout are reset so the panel fills the
            // popup grid's single cell.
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

            // 팝업 DataContext 명시 (시각적 트리 밖으로 나가면 상속이 끊김)
            DetailHost.DataContext = vm;

            // The element must already be detached from BodyGrid, since a WPF element can have
            // only one parent and adding it here while attached would throw.
            var content = new Grid();
            content.Children.Add(DetailHost);

            var win = new Window
            {
                Title = "세금계산서 — 입력/수정",
                Content = content,
                Width = Math.Max(1100, (Window.GetWindow(this)?.ActualWidth ?? 0) * 0.75),
                Height = Math.Max(700, (Window.GetWindow(this)?.ActualHeight ?? 0) * 0.75),
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            _floatWindow = win;
            // Closing the popup from its title bar leaves the field set, so this clears it and
            // docks; DockDetail and CloseBtn_Click null it first, so their own Close calls skip
            // this and cannot recurse.
            _floatWindow.Closed += (_, __) =>
            {
                if (_floatWindow != null) { _floatWindow = null; DockDetail(); }
            };
            // Show is modeless, so the page stays usable while the popup is open.
            _floatWindow.Show();
            ApplyMasterOnly();
        }

        private void DockDetail()
        {
            if (_floatWindow != null)
            {
                // 팝업 content에서 분리 후 닫기
                if (_floatWindow.Content is Grid g)
                {
                    // Detaching before Close lets DetailHost be added back to BodyGrid.
                    g.Children.Remove(DetailHost);
                }
                // Nulled before Close so the Closed handler skips DockDetail; errors from Close
                // are ignored.
                var w = _floatWindow; _floatWindow = null;
                try { w.Close(); } catch { }
            }

            // 팝업 DataContext 해제
            DetailHost.ClearValue(FrameworkElement.DataContextProperty);

            // 분리 상태면 다시 부착
            if (VisualTreeHelper.GetParent(DetailHost) is Panel panel && !ReferenceEquals(panel, BodyGrid))
                panel.Children.Remove(DetailHost);

            DetailHost.Margin = new Thickness(0, 4, 0, 0);

            // Re-added only when parentless, so if the panel never left BodyGrid it is not added
            // twice, which would throw.
            if (VisualTreeHelper.GetParent(DetailHost) == null)
                BodyGrid.Children.Add(DetailHost);

            // With _floatWindow now null this restores the split, and ShowDetail was set true when
            // floating began.
            ApplyDockState();
        }

        /// <summary>
        /// Gives the grid the whole body as one star row and hides the splitter; DetailHost is not
        /// touched because it sits in the popup.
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

        private void ApplyDockState()
        {
            // While floating the grid always takes the whole body, whatever ShowDetail says.
            if (_floatWindow != null) { ApplyMasterOnly(); return; }
            if (DataContext is not SetgSearchViewModel vm) return;

            bool showDetail = vm.ShowDetail;

            // Definitions are cleared on every call and built again, so repeated calls never pile
            // up rows or columns.
            BodyGrid.RowDefinitions.Clear();
            BodyGrid.ColumnDefinitions.Clear();

            if (!showDetail)
            {
                // Collapsed splitter and panel take no space, so their stale Grid.Row and
                // Grid.Column values do no harm.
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
                // Star, Auto, Star splits the body evenly, with the 4-pixel splitter in the Auto
                // column resizing the two star columns.
                BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Row indexes are reset to 0 because an earlier stacked layout left the splitter
                // and panel in rows 1 and 2.
                Grid.SetRow(MasterHost, 0);
                Grid.SetColumn(MasterHost, 0);

                Grid.SetRow(BodySplitter, 0);
                Grid.SetColumn(BodySplitter, 1);

                Grid.SetRow(DetailHost, 0);
                Grid.SetColumn(DetailHost, 2);

                BodySplitter.Width = 4;
                // NaN means auto height, so the splitter stretches the full height; the stacked
                // branch swaps this to NaN width and a height of 4.
                BodySplitter.Height = double.NaN;
                BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
                BodySplitter.ResizeDirection = GridResizeDirection.Columns;
            }
            else
            {
                // Star, Auto, Star rows put the grid on top, the splitter in between and the
                // detail below, each half of the space at first.
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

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

        // 항목 선택 → 상세 표시(독) 자동 전환
        private void ListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not SetgSearchViewModel vm) return;
            // Selecting a row only opens the panel if it is hidden; loading the record happens on
            // double-click or Edit.
            if (!vm.ShowDetail)
            {
                vm.ShowDetail = true;
                ApplyDockState();   // 자식 상세 표시
            }
        }

        // 항목 더블클릭: 선택된 행의 mgu/mday/kno/sno로 상세 로드
        private async void ListGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not SetgSearchViewModel vm) return;
            if (vm.SelectedRow == null) return;
            // Mgu is copied only when nonzero, so a zero row keeps the editor's current Mgu; the
            // record is then keyed by Mday, Kno and Sno.
            if (vm.SelectedRow.Mgu != 0) vm.Editor.Mgu = vm.SelectedRow.Mgu;
            await vm.Editor.LoadRecordAsync(vm.SelectedRow.Mday, vm.SelectedRow.Kno, vm.SelectedRow.Sno);
            // The editor's status reaches the page status bar only when it is non-empty.
            if (!string.IsNullOrEmpty(vm.Editor.StatusText))
                vm.StatusText = vm.Editor.StatusText;
        }

        private void Sum_Click(object sender, RoutedEventArgs e)
        {
            // Modal window given only its owner and start position.
            var win = new SetgSumWindow
            {
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            win.ShowDialog();
        }

        private void HometaxImport_Click(object sender, RoutedEventArgs e)
        {
            // HometaxImportWindow exists nowhere in the code (no window, model or file format), so
            // this handler's body stays out of the build and the button does nothing.
#if HOMETAX_IMPORT
            if (DataContext is not SetgSearchViewModel wvm) return;
            var win = new HometaxImportWindow
            {
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                RefreshCallback = async () => { try { await wvm.LoadInitialAsync(); } catch { } }
            };
            win.ShowDialog();
#endif
        }

        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SetgSearchViewModel wvm) return;
            // A new record needs no row selection.
            await wvm.Editor.NewAsync();
        }

        private async void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SetgSearchViewModel wvm) return;
            if (wvm.SelectedRow == null)
            {
                MessageBox.Show("수정할 세금계산서를 선택하세요.", "세금계산서", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Same load as the double-click path, but the editor's status text is not copied to
            // the page.
            if (wvm.SelectedRow.Mgu != 0) wvm.Editor.Mgu = wvm.SelectedRow.Mgu;
            await wvm.Editor.LoadRecordAsync(wvm.SelectedRow.Mday, wvm.SelectedRow.Kno, wvm.SelectedRow.Sno);
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SetgSearchViewModel wvm) return;
            if (wvm.SelectedRow == null)
            {
                MessageBox.Show("삭제할 세금계산서를 선택하세요.", "세금계산서", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The selected row is only checked to exist; DeleteAsync runs only when the editor's
            // DeleteCommand allows it.
            if (wvm.Editor.DeleteCommand.CanExecute(null))
                await wvm.Editor.DeleteAsync();
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SetgSearchViewModel wvm) return;
            if (wvm.SelectedRow == null)
            {
                MessageBox.Show("인쇄할 세금계산서를 선택하세요.", "세금계산서", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Preview comes from the editor's state rather than from the selected row directly.
            wvm.Editor.PrintPreview();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // The popup is closed first with its field nulled, so its Closed handler does not dock
            // into a page that is being closed.
            if (_floatWindow != null)
            {
                var w = _floatWindow;
                _floatWindow = null;
                try { w.Close(); } catch { }
            }

            // Closes the main window's selected tab, and does nothing if that window's DataContext
            // is not a MainViewModel or no tab is selected.
            if (Window.GetWindow(this)?.DataContext is MainViewModel mainVm &&
                mainVm.SelectedTab is TabItemModel currentTab)
            {
                mainVm.CloseTabCommand.Execute(currentTab);
            }
        }

        private void MguFilter_Changed(object sender, RoutedEventArgs e)
        {
        }

        // 엑셀 출력 — 현재 조회 결과 표(vm.Rows)를 엑셀로 저장한다.
        private void Excel_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SetgSearchViewModel vm) return;
            // An empty list stops the export before the save dialog opens.
            if (vm.Rows.Count == 0)
            {
                MessageBox.Show("엑셀 출력할 자료가 없습니다.", "엑셀 출력", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The default name carries a timestamp in year, month, day, hour, minute, second order
            // on a 24-hour clock.
            var dlg = new SaveFileDialog
            {
                Title      = "엑셀 파일로 저장",
                Filter     = "Excel 통합 문서 (*.xlsx)|*.xlsx",
                FileName   = $"세금계산서조회_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
            };
            // ShowDialog returns a nullable bool, and only true continues, so a cancelled dialog
            // ends here.
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

            try
            {
                // Rows.Add fills columns by position, so this column order must match its argument
                // order, and the names must match the keys the XlCol lambdas read, because a
                // DataRow lookup by an unknown name throws.
                var dt = new DataTable();
                dt.Columns.Add("mgu_label", typeof(string));
                dt.Columns.Add("mday",      typeof(string));
                dt.Columns.Add("kno",       typeof(string));
                dt.Columns.Add("sno",       typeof(int));
                dt.Columns.Add("tbcy_label", typeof(string));
                dt.Columns.Add("tbgu_label", typeof(string));
                dt.Columns.Add("cname",     typeof(string));
                dt.Columns.Add("bname",     typeof(string));
                dt.Columns.Add("bsaup",     typeof(string));
                dt.Columns.Add("gem",       typeof(decimal));
                dt.Columns.Add("vat",       typeof(decimal));
                dt.Columns.Add("total",     typeof(decimal));
                dt.Columns.Add("gu_label", typeof(string));
                dt.Columns.Add("bg",        typeof(string));

                foreach (var r in vm.Rows)
                    dt.Rows.Add(r.MguLabel, r.Mday, r.Kno, r.Sno, r.TbcyLabel, r.TbguLabel, r.Cname, r.Bname, r.Bsaup, r.Gem, r.Vat, r.Total, r.GuLabel, r.Bg);

                // Each XlCol takes a header, a width, an alignment and a function from a DataRow
                // to its text; amounts use "#,##0", so 1234567.8 becomes "1,234,568".
                var cols = new[]
                {
                    new XlCol("구분",      6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  d => Calriren.CalrirenNull(d["mgu_label"])),
                    new XlCol("작성일",    12, ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  d => Calriren.CalrirenNull(d["mday"])),
                    new XlCol("기간",      10, ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  d => Calriren.CalrirenNull(d["kno"])),
                    new XlCol("순번",      5,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  d => Calriren.CalrirenNull(d["sno"])),
                    new XlCol("유형",      8,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  d => Calriren.CalrirenNull(d["tbcy_label"])),
                    new XlCol("전송결과",  8,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  d => Calriren.CalrirenNull(d["tbgu_label"])),
                    new XlCol("거래처명",  22, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,    d => Calriren.CalrirenNull(d["cname"])),
                    new XlCol("인쇄상호",  22, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,    d => Calriren.CalrirenNull(d["bname"])),
                    new XlCol("사업자번호",16, ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  d => Calriren.CalrirenNull(d["bsaup"])),
                    new XlCol("공급가액",  14, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,   d => Calriren.CalrirenDec(d["gem"]).ToString("#,##0")),
                    new XlCol("부가세",    11, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,   d => Calriren.CalrirenDec(d["vat"]).ToString("#,##0")),
                    new XlCol("합계",      14, ClosedXML.Excel.XLAlignmentHorizontalValues.Right,   d => Calriren.CalrirenDec(d["total"]).ToString("#,##0")),
                    new XlCol("영수/청구",   7,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center,  d => Calriren.CalrirenNull(d["gu_label"])),
                    new XlCol("비고",      20, ClosedXML.Excel.XLAlignmentHorizontalValues.Left,    d => Calriren.CalrirenNull(d["bg"])),
                };

                // The title, a dated output line and a row-count line such as "총 25건" are passed
                // along with the table and columns.
                Services.ExcelExportService.Export(
                    dlg.FileName,
                    "세 금 계 산 서 조 회",
                    $"{DateTime.Now:yyyy-MM-dd}  출력",
                    $"총 {vm.Rows.Count}건",
                    dt,
                    cols,
                    false,
                    120,
                    "Sheet1"
                );

                // The file is opened only when the user answers Yes.
                if (MessageBox.Show($"저장 완료:\n{dlg.FileName}\n\n지금 열까요?",
                        "엑셀 출력", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    Services.ExcelExportService.OpenFile(dlg.FileName);
            }
            catch (Exception ex)
            {
                // Any failure while building or saving the sheet is shown here instead of escaping
                // the click handler.
                MessageBox.Show($"엑셀 저장 실패: {ex.Message}",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 행별 체크박스 변경시 → ViewModel.CheckedCount 재계산
        private void RowCheck_Changed(object sender, RoutedEventArgs e)
        {
            // The checked count is recomputed after each row check box change.
            if (DataContext is SetgSearchViewModel vm)
                vm.RefreshCheckedCount();
        }

        // 헤더 체크박스 클릭시 → 현재 행 전체 On/Off
        private void HeaderCheck_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SetgSearchViewModel vm) return;
            // An indeterminate header state counts as false, so every row is unchecked.
            if (sender is CheckBox cb)
                vm.ToggleAllSelected(cb.IsChecked == true);
        }
    }
}
