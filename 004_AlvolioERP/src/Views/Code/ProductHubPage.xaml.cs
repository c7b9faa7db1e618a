/*
 * Hosts a product list and a detail panel inside BodyGrid and arranges them from code rather than
 * from the XAML. ApplyDockState rebuilds BodyGrid's rows and columns from the view model's
 * ShowDetail flag and _isHorizontalSplit. While _floatWindow is set, the detail panel lives in a
 * separate owned window and the body shows only the list. FloatDetail and DockDetail move the
 * single DetailHost element between those two parents, so it must leave one parent before it joins
 * the other. The remaining handlers pass searches, image picks, storage-stock lookups and
 * specification edits to ProductHubViewModel.
 */
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Code;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Code
{
    public partial class ProductHubPage : UserControl
    {
        /// <summary>
        /// Non-null exactly while the detail panel is floated. DockDetail and CloseBtn_Click clear
        /// it before calling Close so the Closed handler does not dock the panel a second time.
        /// </summary>
        private Window? _floatWindow;
        /// <summary>
        /// Loaded fires each time the page re-enters the visual tree, so this flag limits the first
        /// layout and search to one run.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// True places the list and detail side by side in columns; false stacks them in rows.
        /// </summary>
        private bool _isHorizontalSplit = true;

        public ProductHubPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_initialized) return;
            _initialized = true;
            ApplyDockState();
            // Search failures are swallowed so that an exception cannot escape this async void
            // handler; the list is simply left as it was.
            if (DataContext is ProductHubViewModel vm)
                try { await vm.SearchAsync(); }
                catch { }
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The returned task is discarded, so this handler never observes an exception from the
            // search.
            if (e.Key == Key.Enter)
                if (DataContext is ProductHubViewModel vm) _ = vm.SearchAsync();
        }

        private void ChkDetail_Changed(object sender, RoutedEventArgs e)
        {
            // Shared by Checked and Unchecked. ApplyDockState reads the choice from vm.ShowDetail,
            // not from the checkbox.
            ApplyDockState();
        }

        private void BtnOrient_Click(object sender, RoutedEventArgs e)
        {
            // Only has a visible effect while the detail panel is docked and shown; the other
            // branches of ApplyDockState ignore it.
            _isHorizontalSplit = !_isHorizontalSplit;
            ApplyDockState();
        }

        private void BtnFloat_Click(object sender, RoutedEventArgs e)
        {
            // One button toggles between floating and docking.
            if (_floatWindow == null) FloatDetail();
            else DockDetail();
        }

        // 상세영역을 별도 플로팅 창으로 분리
        private void FloatDetail()
        {
            if (_floatWindow != null) return;
            if (DataContext is not ProductHubViewModel vm) return;
            // Forces ShowDetail on so that a later DockDetail lays the panel out visibly, not
            // collapsed.
            vm.ShowDetail = true;

            // 1) DetailHost 를 본창에서 분리
            if (DetailHost.Parent is Panel parentPanel)
                parentPanel.Children.Remove(DetailHost);

            // Clears the column 2 or row 2 placement and the sizing that ApplyDockState left
            // behind, so the panel fills the single cell of its new root grid.
            Grid.SetRow(DetailHost, 0);
            Grid.SetColumn(DetailHost, 0);
            Grid.SetRowSpan(DetailHost, 1);
            Grid.SetColumnSpan(DetailHost, 1);
            DetailHost.Margin = new Thickness(0);
            DetailHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            DetailHost.VerticalAlignment = VerticalAlignment.Stretch;
            DetailHost.Width = double.NaN; DetailHost.Height = double.NaN;
            DetailHost.MinWidth = 0; DetailHost.MinHeight = 0;
            DetailHost.Visibility = Visibility.Visible;

            // 데이터 컨텍스트 명시 (Window 에는 상속되지 않음)
            DetailHost.DataContext = vm;

            // Wrapping the panel in a Grid is what lets DockDetail find it through Content is Grid
            // and detach it.
            var root = new Grid();
            root.Children.Add(DetailHost);

            // Size is 60% × 75% of the owner, with a floor of 900×700. An owner of 2000×1200 gives
            // 1200×900; an owner of 1000×800 gives 900×700; with no owner the fallbacks also give
            // 900×700.
            _floatWindow = new Window
            {
                Title = "상품 상세 — 탭 묶음",
                Width = Math.Max(900, (Window.GetWindow(this)?.ActualWidth ?? 900) * 0.6),
                Height = Math.Max(700, (Window.GetWindow(this)?.ActualHeight ?? 700) * 0.75),
                Content = root,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Handles a close by the user. When DockDetail or CloseBtn_Click closes the window,
            // they have already nulled the field, so this does nothing.
            _floatWindow.Closed += (_, __) =>
            {
                // 닫기 버튼으로 닫혔을 때 → 본창으로 복귀
                if (_floatWindow != null)
                {
                    _floatWindow = null;
                    DockDetail();
                }
            };
            // Modeless, so the main window stays usable while the detail window is open.
            _floatWindow.Show();

            // 상세 분리: 마스터만 표시
            ApplyMasterOnly();
        }

        // 상세영역을 본창에 다시 도킹
        private void DockDetail()
        {
            // Skipped when called from the Closed handler, which has already nulled the field.
            if (_floatWindow != null)
            {
                // 1) 플로팅창에서 분리해 잠시 보관
                if (_floatWindow.Content is Grid gwin)
                    gwin.Children.Remove(DetailHost);

                // 2) 플로팅창 마저 닫기 (Closed 핸들러가 다시 DockDetail 을 호출하지 않도록 null 마킹)
                var win = _floatWindow;
                _floatWindow = null;
                // Any exception from Close is ignored so that re-attaching the panel still
                // proceeds.
                try { win.Close(); } catch { }
            }

            // 3) BodyGrid 가 아닌 다른 부모에 남아있으면 제거
            if (DetailHost.Parent is Panel existingParent && existingParent != BodyGrid)
                existingParent.Children.Remove(DetailHost);

            // 4) 본창에 부착 전 레이아웃 속성 초기화
            DetailHost.Margin = new Thickness(2,0,0,0);
            // Removes the explicit DataContext that FloatDetail set, so the panel again inherits
            // the page's DataContext.
            DetailHost.ClearValue(FrameworkElement.DataContextProperty);

            // 5) 본창에 부착 (아직 어디에도 없을 때만)
            if (DetailHost.Parent == null)
                BodyGrid.Children.Add(DetailHost);

            // With _floatWindow now null, this lays out the split normally; ShowDetail is still
            // true from FloatDetail unless it has changed since.
            ApplyDockState();
        }

        /// <summary>
        /// One star row and no columns, with the list in cell 0 and the splitter collapsed.
        /// DetailHost is not in BodyGrid while floating, so it needs no hiding here.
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
        /// Every call clears and rebuilds the definitions, so it is safe to call repeatedly after
        /// any change of flag or parent.
        /// </summary>
        private void ApplyDockState()
        {
            // 플로팅 중이면 본창은 항상 마스터만
            if (_floatWindow != null)
            {
                ApplyMasterOnly();
                return;
            }
            if (DataContext is not ProductHubViewModel vm) return;
            bool show = vm.ShowDetail;

            BodyGrid.RowDefinitions.Clear();
            BodyGrid.ColumnDefinitions.Clear();

            // DetailHost stays a child of BodyGrid but is collapsed, so it takes no space in the
            // single row.
            if (!show)
            {
                // 상세 숨김: 마스터만 크게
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
                // 좌우 분할: 마스터(좌) | 분리바 | 상세(우)
                BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Auto width is taken from the splitter's Width of 4.
                BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                BodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Grid.SetRow(MasterHost, 0);      Grid.SetColumn(MasterHost, 0);
                Grid.SetRow(BodySplitter, 0);    Grid.SetColumn(BodySplitter, 1);
                Grid.SetRow(DetailHost, 0);      Grid.SetColumn(DetailHost, 2);

                BodySplitter.Width = 4;
                // NaN undoes the fixed Height that the vertical branch may have set earlier.
                BodySplitter.Height = double.NaN;
                BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
                BodySplitter.ResizeDirection = GridResizeDirection.Columns;
            }
            else
            {
                // 상하 분할: 마스터(위) | 분리바 | 상세(아래)
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                Grid.SetRow(MasterHost, 0);      Grid.SetColumn(MasterHost, 0);
                Grid.SetRow(BodySplitter, 1);    Grid.SetColumn(BodySplitter, 0);
                Grid.SetRow(DetailHost, 2);      Grid.SetColumn(DetailHost, 0);

                BodySplitter.Height = 4;
                // Likewise undoes the fixed Width from the side-by-side branch.
                BodySplitter.Width = double.NaN;
                BodySplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                BodySplitter.VerticalAlignment = VerticalAlignment.Stretch;
                BodySplitter.ResizeDirection = GridResizeDirection.Rows;
            }
        }

        /// <summary>
        /// The first row selection opens the detail panel. After that, only the checkbox hides it
        /// again.
        /// </summary>
        private void ListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not ProductHubViewModel vm) return;
            // 행 선택만으로 상세 토글. 상세를 끌 때까지 유지됨.
            if (!vm.ShowDetail)
            {
                vm.ShowDetail = true;
                ApplyDockState();
            }
        }

        // 닫기: 플로팅 창 정리 + MainViewModel.CloseTabCommand 로 탭 자체를 닫음
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // 1) 상세 플로팅 창이 있으면 먼저 닫음
            if (_floatWindow != null)
            {
                var win = _floatWindow;
                // Nulled before Close so the Closed handler does not re-dock the panel into a page
                // that is closing.
                _floatWindow = null;
                try { win.Close(); } catch { }
            }

            // 2) 탭 닫기 (MainViewModel.CloseTabCommand)
            //    - 이 페이지의 부모 Window 의 DataContext 가 MainViewModel.
            var mainVm = Window.GetWindow(this)?.DataContext as MainViewModel;
            // If the owning window's DataContext is not a MainViewModel, the button does nothing.
            if (mainVm != null)
            {
                var tab = mainVm.SelectedTab;
                // Closes mainVm.SelectedTab, not a tab looked up from this page.
                if (tab != null) mainVm.CloseTabCommand.Execute(tab);
            }
        }
        private void BtnStorageStock_Click(object sender, RoutedEventArgs e)
        {
            // The pattern is not > 0 rejects a missing product, a null code, and a zero or
            // negative code; each of these only sets the status text.
            if (DataContext is not ProductHubViewModel vm || vm.SelectedProduct?.Code is not > 0) { if (DataContext is ProductHubViewModel v) v.StatusText = "⚠ 상품을 선택하세요."; return; }
            var win = Views.Doc.StorageStockWindow.OpenForScode(Window.GetWindow(this), vm.SelectedProduct.Code, App.Host.Services);
            // Modal; the page waits until the stock window closes.
            win.ShowDialog();
        }

        private void HubImageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs only for a non-null image; the display task is discarded, not awaited.
            if (DataContext is ProductHubViewModel vm && vm.SelectedImage is { } img)
                _ = vm.ShowImageAsync(img);
        }

        private void GgssSangGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button double-click opens the editor.
            if (e.ChangedButton == MouseButton.Left) OpenSangGgssEditForSelected();
        }
        private void GgssSangGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marked handled so the grid's own Enter navigation does not also move the selection.
            if (e.Key == Key.Enter && e.KeyboardDevice.Modifiers == ModifierKeys.None) { OpenSangGgssEditForSelected(); e.Handled = true; }
        }

        private void OpenSangGgssEditForSelected()
        {
            if (DataContext is not ProductHubViewModel vm) return;
            // A missing spec row is reported to the user; the checks below return silently.
            if (vm.SelectedGgss == null) { MessageBox.Show("편집할 행을 선택하세요.", "선택 행 없음", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (vm.SelectedProduct == null) return;   // 상품 미선택
            // No edit is opened while the view model reports busy.
            if (vm.IsBusy) return;

            // A fresh edit view model is resolved on every open. The spec grid is reloaded for the
            // product only when the dialog returns true.
            var window = App.GetService<GgssEditViewModel>();
            if (GgssEditWindow.ShowDialog(Window.GetWindow(this), window,
                    vm.SelectedGgss.Code, (int)vm.SelectedProduct.Code,
                    vm.SelectedGgss.Gname, vm.Sname, vm.Kug,
                    vm.SelectedGgss.Gem, vm.SelectedGgss.Mday, false, 0))
                _ = vm.LoadGgssBySangAsync(vm.SelectedProduct.Code);
        }
    }
}
