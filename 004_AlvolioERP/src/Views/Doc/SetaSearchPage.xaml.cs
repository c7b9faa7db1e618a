/*
 * Runs the invoice search screen. The view model holds the list rows, the selection, the filter
 * and an Editor object, and this code only passes UI events to it and rearranges the body grid.
 * The body has three layouts: list only, list and detail side by side, or list and detail stacked.
 * ShowDetail and _isHorizontalSplit choose the layout, and ApplyDockState rebuilds it on each
 * change. Floating moves the single DetailHost element out of BodyGrid into a new owned window and
 * back again. _floatWindow is the shared flag that every layout method checks first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
// 계산서 조회 — 목록 + 상세 (가로/세로 2단, 독립창 분리)

using System.Windows.Media;
using Microsoft.Win32;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.Views.Doc
{
    public partial class SetaSearchPage : UserControl
    {
        // 상세 독립창 — 열려 있으면 상세 영역(DetailHost)은 이 창으로 옮겨진다.
        private Window? _floatWindow;
        /// <summary>
        /// Only hooks Loaded, because the inherited DataContext is not yet available in the
        /// constructor, so all setup waits for OnLoaded.
        /// </summary>
        public SetaSearchPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// WPF raises Loaded again each time the page re-enters the visual tree, for example when
        /// its tab is shown again, and this flag keeps setup and the first query to one run.
        /// </summary>
        private bool _initialized;
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return; _initialized = true;
            // Keeps the first two columns, the check box column and 구분, fixed while the list
            // scrolls sideways.
            ListGrid.FrozenColumnCount = 2;
            // The XAML starts with the stacked three-row layout, but _isHorizontalSplit starts
            // true, so this first call replaces it with the side-by-side or list-only layout
            // according to ShowDetail.
            ApplyDockState();
            // 첫 로드 시 초기 조회
            if (DataContext is SetaSearchViewModel vm)
            {
                // Any exception from the first load is discarded, so the page still appears with
                // an empty list.
                try { await vm.LoadInitialAsync(); } catch { }
            }
        }

        // 검색어 입력 중 Enter = 조회
        private void SearchText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (DataContext is not SetaSearchViewModel vm) return;
            // Marked handled before searching so the Enter key does not travel on to other
            // handlers.
            e.Handled = true;
            // A TextBox Text binding pushes its value on focus loss by default, so the typed text
            // is pushed now for the search to read; with no binding the null-conditional call does
            // nothing.
            if (sender is TextBox tb)
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // Going through CanExecute keeps the command's own enable rule for the keyboard path
            // too.
            if (vm.SearchCommand.CanExecute(null))
                vm.SearchCommand.Execute(null);
        }

        private async void RbIssue_Checked(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SetaSearchViewModel vm) return;
            // The filter is set before the reload so LoadInitialAsync queries with the new value;
            // a RadioButton raises Checked only when it becomes checked, so each switch reloads
            // once.
            vm.MguFilter = 21;
            await vm.LoadInitialAsync();
        }

        private async void RbReceive_Checked(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SetaSearchViewModel vm) return;
            // Same order as RbIssue_Checked, with the other filter value.
            vm.MguFilter = 11;
            await vm.LoadInitialAsync();
        }

        // ── 가로/세로 2단 + 플로팅 ─────────────────────────

        private bool _isHorizontalSplit = true;

        /// <summary>
        /// The check box is bound to ShowDetail, so both check and uncheck re-read the layout from
        /// the view model.
        /// </summary>
        private void ChkDetail_Changed(object sender, RoutedEventArgs e) => ApplyDockState();

        private void BtnOrient_Click(object sender, RoutedEventArgs e)
        {
            // While floating, only the remembered orientation changes; ApplyDockState keeps the
            // list-only layout and the new orientation applies after docking.
            _isHorizontalSplit = !_isHorizontalSplit;
            ApplyDockState();
        }

        private void BtnFloat_Click(object sender, RoutedEventArgs e)
        {
            // Toggles, with a non-null _floatWindow meaning the detail is floating.
            if (_floatWindow == null) FloatDetail(); else DockDetail();
        }

        // 독립창(플로팅): 상세 영역을 본 화면에서 떼어 새 창으로 옮긴다.
        private void FloatDetail()
        {
            if (_floatWindow != null) return;
            if (DataContext is not SetaSearchViewModel vm) return;
            // Forced on so that when the window closes and ApplyDockState runs, the detail comes
            // back visible instead of collapsed.
            vm.ShowDetail = true;

            // 1) 상세(DetailHost)를 현재 부모 패널에서 분리
            if (VisualTreeHelper.GetParent(DetailHost) is System.Windows.Controls.Panel ownerPanel)
                ownerPanel.Children.Remove(DetailHost);
            // Grid 배치 속성과 여백/크기를 기본값으로 리셋
            Grid.SetRow(DetailHost, 0);
            // Values from BodyGrid, such as column 2 in the side-by-side layout or row 2 in the
            // stacked one, are reset because the new root grid has only one cell.
            Grid.SetColumn(DetailHost, 0);
            Grid.SetRowSpan(DetailHost, 1);
            Grid.SetColumnSpan(DetailHost, 1);
            // Drops the 4-pixel top gap used under the splitter; DockDetail puts it back.
            DetailHost.Margin = new Thickness(0);
            DetailHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            DetailHost.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            // NaN means automatic size, so the host stretches with the window.
            DetailHost.Width = double.NaN;
            DetailHost.Height = double.NaN;
            DetailHost.MinWidth = 0;
            DetailHost.MinHeight = 0;
            // ApplyDockState may have collapsed it while the detail was off.
            DetailHost.Visibility = Visibility.Visible;
            // 새 창에서도 페이지와 같은 vm을 사용
            DetailHost.DataContext = vm;

            // 2) 새 창 생성
            var root = new Grid();
            // This add works only because the host was removed from its panel above; an element
            // with a parent already would throw InvalidOperationException.
            root.Children.Add(DetailHost);
            // Three quarters of the owning window with a floor: an owner 1600 by 1000 gives 1200
            // by 750, while an owner 1200 by 800 gives 900 by 600, which is raised to 1000 by 640.
            _floatWindow = new Window
            {
                Title = "계산서 — 입력/수정",
                Content = root,
                Width = Math.Max(1000, (System.Windows.Window.GetWindow(this)?.ActualWidth ?? 1000) * 0.75),
                Height = Math.Max(640, (System.Windows.Window.GetWindow(this)?.ActualHeight ?? 640) * 0.75),
                Owner = System.Windows.Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Runs when the user closes the window directly; DockDetail and CloseBtn_Click null
            // the field before closing, so for them this handler does nothing and the detail is
            // not docked twice.
            _floatWindow.Closed += (_, __) =>
            {
                if (_floatWindow != null) { _floatWindow = null; DockDetail(); }
            };
            // Show rather than ShowDialog, so the list page stays usable while the detail window
            // is open.
            _floatWindow.Show();

            // 3) 본 화면은 목록만 표시
            ApplyMasterOnly();
        }

        // 독립창 닫기: 상세 영역을 본 화면으로 복귀
        private void DockDetail()
        {
            // When reached from the Closed handler the field is already null, so this block is
            // skipped and the host, still inside the closed window's grid, is detached by the
            // parent check below.
            if (_floatWindow != null)
            {
                // 독립창에서 상세 영역 분리 후 창 닫기
                if (_floatWindow.Content is System.Windows.Controls.Grid root)
                    root.Children.Remove(DetailHost);
                // Cleared before Close so the Closed handler sees null and does not call
                // DockDetail again.
                var w = _floatWindow;
                _floatWindow = null;
                try { w.Close(); } catch { }
            }
            // BodyGrid가 아닌 곳에 붙어 있으면 분리
            if (VisualTreeHelper.GetParent(DetailHost) is System.Windows.Controls.Panel p && p != BodyGrid)
                p.Children.Remove(DetailHost);
            // Restores the margin the XAML gives the host, which FloatDetail set to zero.
            DetailHost.Margin = new Thickness(0, 4, 0, 0);
            // DataContext는 다시 페이지에서 상속
            DetailHost.ClearValue(FrameworkElement.DataContextProperty);
            // Re-added only when it has no parent, so a host already in BodyGrid is not added
            // twice.
            if (VisualTreeHelper.GetParent(DetailHost) == null)
                ((System.Windows.Controls.Panel)BodyGrid).Children.Add(DetailHost);
            // Places the host in the right row or column for the current orientation and
            // ShowDetail.
            ApplyDockState();
        }

        // 독립창이 열린 동안: 본 화면은 목록만 전체로 표시
        private void ApplyMasterOnly()
        {
            // With the detail in the other window, BodyGrid holds only the list and the collapsed
            // splitter, and one star row gives the list the whole area.
            BodyGrid.RowDefinitions.Clear();
            BodyGrid.ColumnDefinitions.Clear();
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
            BodySplitter.Visibility = Visibility.Collapsed;
        }

        private void ApplyDockState()
        {
            // Checked first so that no caller, including the detail check box or orientation
            // button, brings back two panes while the detail floats.
            if (_floatWindow != null) { ApplyMasterOnly(); return; }
            if (DataContext is not SetaSearchViewModel vm) return;
            bool show = vm.ShowDetail;
            // Cleared and rebuilt on every call so rows from the stacked layout never mix with
            // columns from the side-by-side one.
            BodyGrid.RowDefinitions.Clear();
            BodyGrid.ColumnDefinitions.Clear();
            if (!show)
            {
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
                BodySplitter.Visibility = Visibility.Collapsed;
                // Collapsed elements keep their old row and column numbers, which Grid clamps to
                // the single row, and they take no space.
                DetailHost.Visibility = Visibility.Collapsed;
                return;
            }
            DetailHost.Visibility = Visibility.Visible;
            BodySplitter.Visibility = Visibility.Visible;
            if (_isHorizontalSplit)
            {
                // Star, Auto, Star splits the width equally between list and detail, with the
                // 4-pixel splitter in the middle column; with no row definitions there is one
                // implicit row.
                BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
                Grid.SetRow(BodySplitter, 0); Grid.SetColumn(BodySplitter, 1);
                Grid.SetRow(DetailHost, 0); Grid.SetColumn(DetailHost, 2);
                // NaN undoes the height of 4 set by the stacked layout, so the splitter spans the
                // full height.
                BodySplitter.Width = 4; BodySplitter.Height = double.NaN;
                BodySplitter.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                BodySplitter.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                BodySplitter.ResizeDirection = GridResizeDirection.Columns;
            }
            else
            {
                // Same split turned vertical: list on top, splitter in the Auto row, detail below.
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(MasterHost, 0); Grid.SetColumn(MasterHost, 0);
                Grid.SetRow(BodySplitter, 1); Grid.SetColumn(BodySplitter, 0);
                Grid.SetRow(DetailHost, 2); Grid.SetColumn(DetailHost, 0);
                // NaN undoes the width of 4 set by the side-by-side layout.
                BodySplitter.Height = 4; BodySplitter.Width = double.NaN;
                BodySplitter.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                BodySplitter.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                BodySplitter.ResizeDirection = GridResizeDirection.Rows;
            }
        }

        // 목록에서 행을 선택하면 상세 영역을 표시
        private void ListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not SetaSearchViewModel vm) return;

            // Only the first selection turns the detail on, and while floating ShowDetail is
            // already true; the selected invoice is not loaded here but on double-click or 수정.
            if (!vm.ShowDetail)
            {
                vm.ShowDetail = true;
                ApplyDockState();
            }
        }

        private async void ListGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var page = DataContext as SetaSearchViewModel;
            if (page == null) return;

            if (page.SelectedRow != null)
            {
                // 선택 행의 구분을 편집기에 넘긴 뒤 해당 자료 불러오기
                if (page.SelectedRow.Mgu != 0)
                {
                    // A row whose Mgu is 0 leaves the editor's current value unchanged.
                    page.Editor.Mgu = page.SelectedRow.Mgu;
                }
                // The record is keyed by the row's Mday, Kno and Sno, and the editor's status text
                // is then copied only when it is non-empty, so the page's status is not blanked.
                await page.Editor.LoadRecordAsync(page.SelectedRow.Mday, page.SelectedRow.Kno, page.SelectedRow.Sno);
                // 편집기의 상태 메시지를 조회 화면에도 표시
                if (!string.IsNullOrEmpty(page.Editor.StatusText))
                    page.StatusText = page.Editor.StatusText;
            }
        }

        // ── 툴바 버튼 ───────────────────────────────────────────────────

        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            var page = DataContext as SetaSearchViewModel;
            if (page == null) return;
            // Starts a new record in the editor whatever the list selection is.
            await page.Editor.NewAsync();
        }

        private async void Edit_Click(object sender, RoutedEventArgs e)
        {
            var page = DataContext as SetaSearchViewModel;
            if (page == null) return;
            if (page.SelectedRow == null)
            {
                System.Windows.MessageBox.Show("수정할 계산서를 선택하세요.", "계산서", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // 선택된 행의 구분정보를 반영
            if (page.SelectedRow.Mgu != 0)
            {
                // Same rule as the double-click path: Mgu 0 keeps the editor's value.
                page.Editor.Mgu = page.SelectedRow.Mgu;
            }
            // Same load as a double-click, but the editor's status text is not copied to the page.
            await page.Editor.LoadRecordAsync(page.SelectedRow.Mday, page.SelectedRow.Kno, page.SelectedRow.Sno);
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var page = DataContext as SetaSearchViewModel;
            if (page == null) return;
            if (page.SelectedRow == null)
            {
                System.Windows.MessageBox.Show("삭제할 계산서를 선택하세요.", "계산서", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // No key from the selected row is passed; the delete goes through the editor and is
            // gated by its DeleteCommand's CanExecute.
            if (page.Editor.DeleteCommand.CanExecute(null))
                await page.Editor.DeleteAsync();
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var page = DataContext as SetaSearchViewModel;
            if (page == null) return;
            if (page.SelectedRow == null)
            {
                System.Windows.MessageBox.Show("인쇄할 계산서를 선택하세요.", "계산서", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // As with delete, the preview comes from the editor, and the selected row itself is
            // not passed.
            page.Editor.PrintPreview();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_floatWindow != null)
            {
                // Cleared before Close so the Closed handler does not dock the detail back into a
                // page that is closing.
                var w = _floatWindow; _floatWindow = null;
                try { w.Close(); } catch { }
            }
            // The tab to close is the main window's SelectedTab; if the window's DataContext is
            // not a MainViewModel, nothing more happens.
            if (System.Windows.Window.GetWindow(this)?.DataContext is MainViewModel mainVM && mainVM.SelectedTab is { } tab)
                mainVM.CloseTabCommand.Execute(tab);
        }

        // 조회목록을 엑셀로 출력 — 화면(ListGrid)과 동일한 구분/작성일/기간/순번/거래처/인쇄상호/사업자/
        // 공급가액/영수청구/비고를 출력한다.
        private void Excel_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SetaSearchViewModel vm) return;
            // Checked before the dialog so an empty list never asks for a file name.
            if (vm.Rows.Count == 0)
            {
                System.Windows.MessageBox.Show("엑셀 출력할 자료가 없습니다.", "엑셀 출력", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "엑셀 파일로 저장",
                Filter = "Excel 통합 문서 (*.xlsx)|*.xlsx",
                FileName = $"계산서조회_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };
            // ShowDialog returns bool?, and anything other than true, either cancel or no result,
            // stops the export.
            if (dlg.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;
            try
            {
                // The rows are copied into a DataTable because the column definitions below read
                // fields by name, so each name added here must match the key used there.
                var dt = new System.Data.DataTable();
                dt.Columns.Add("mgu_label", typeof(string));
                dt.Columns.Add("mday", typeof(string));
                dt.Columns.Add("kno", typeof(string));
                dt.Columns.Add("sno", typeof(int));
                dt.Columns.Add("cname", typeof(string));
                dt.Columns.Add("bname", typeof(string));
                dt.Columns.Add("bsaup", typeof(string));
                dt.Columns.Add("gem", typeof(decimal));
                dt.Columns.Add("gu_label", typeof(string));
                dt.Columns.Add("bg", typeof(string));
                foreach (var r in vm.Rows)
                    dt.Rows.Add(r.MguLabel, r.Mday, r.Kno, r.Sno, r.Cname, r.Bname,
                                r.Bsaup, r.Gem, r.GuLabel, r.Bg);
                // Each entry gives a header, a width, an alignment and a row-to-text function, and
                // their order is the sheet's column order; the amount uses the grid's "#,##0"
                // format, so 1234567 becomes "1,234,567".
                var cols = new ExcelExportService.XlCol[]
                {
                    new("구분", 6,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["mgu_label"])),
                    new("작성일", 12, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["mday"])),
                    new("기간", 10, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["kno"])),
                    new("순번", 5,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["sno"])),
                    new("거래처명", 22, ClosedXML.Excel.XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["cname"])),
                    new("인쇄상호", 22, ClosedXML.Excel.XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["bname"])),
                    new("사업자번호", 16, ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["bsaup"])),
                    new("공급가액", 14, ClosedXML.Excel.XLAlignmentHorizontalValues.Right, r => Calriren.CalrirenDec(r["gem"]).ToString("#,##0")),
                    new("영수/청구", 7,  ClosedXML.Excel.XLAlignmentHorizontalValues.Center, r => Calriren.CalrirenNull(r["gu_label"])),
                    new("비고", 20, ClosedXML.Excel.XLAlignmentHorizontalValues.Left, r => Calriren.CalrirenNull(r["bg"]))
                };
                // Passes the title, a print-date line and a count line such as 총 42건 for 42 rows;
                // the remaining arguments are passed as they stand.
                ExcelExportService.Export(
                    dlg.FileName, "계 산 서 조 회",
                    $"{DateTime.Now:yyyy-MM-dd}  출력",
                    $"총 {vm.Rows.Count}건",
                    dt, cols, false, 120, "Sheet1");
                // Opening is offered only after Export returns, and a failure in either saving or
                // opening goes to the catch below.
                if (System.Windows.MessageBox.Show(
                        "저장 완료:\n" + dlg.FileName + "\n\n지금 열까요?",
                        "엑셀 출력", System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Information) == System.Windows.MessageBoxResult.Yes)
                    ExcelExportService.OpenFile(dlg.FileName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("엑셀 저장 실패: " + ex.Message, "오류",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        // 체크 칸 — 행 체크 시 선택 건수 갱신, 헤더 체크 시 전체 선택/해제
        private void RowCheck_Changed(object sender, RoutedEventArgs e)
        {
            // Recounts through the view model on every check and uncheck of a row box.
            if (DataContext is SetaSearchViewModel vm) vm.RefreshCheckedCount();
        }

        private void HeaderCheck_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SetaSearchViewModel vm) return;
            // IsChecked is bool?, so == true treats an indeterminate header as false, which clears
            // all rows.
            if (sender is CheckBox cb) vm.ToggleAllSelected(cb.IsChecked == true);
        }
    }
}
