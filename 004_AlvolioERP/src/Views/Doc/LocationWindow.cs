/*
 * Shows a map image whose scale and markers come from a LocationViewModel, and turns mouse,
 * keyboard and table input into scrolling and zoom changes. The static openers resolve the view
 * model, set its mode, key and title, and show the window. On load, data is loaded first, and only
 * then are the zoom, panel, mouse, wheel, double-click and resize handlers attached. ZoomScale
 * works as an inverse: the image is drawn at 1/ZoomScale, and row coordinates are divided by it to
 * get scroll positions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Alvolio.ERP.Models;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc
{
    public partial class LocationWindow : Window
    {
        /// <summary>
        /// Last pointer position in MapScroll coordinates, reset on every move so each move scrolls
        /// only by the distance since the previous one.
        /// </summary>
        private Point _dragStart;
        private bool _isDragging;

        public LocationWindow()
        {
            InitializeComponent();

            // Runs for each view model assigned, including the one set by the openers, so the view
            // model can ask the window to scroll to its highlighted marker.
            DataContextChanged += (_, e) =>
            {
                if (e.NewValue is LocationViewModel vm)
                {
                    vm.RequestScrollToSelected = () => ScrollToSelectedMarker();
                }
            };

            // The change handler below is attached only after the first load finishes, so property
            // changes raised during that load don't reach it.
            Loaded += async (_, _) =>
            {
                if (DataContext is LocationViewModel vm) await vm.LoadAsync();

                if (DataContext is LocationViewModel vm2)
                {
                    vm2.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(LocationViewModel.ZoomScale))
                            ApplyScaleTransform(vm2.ZoomScale);

                        if (e.PropertyName == nameof(LocationViewModel.ZoomMode))
                        {
                            // Each branch ends by changing ZoomScale, which re-enters this handler
                            // and updates the transform.
                            switch (vm2.ZoomMode)
                            {
                                case ZoomMode.Original:
                                    vm2.ZoomScale = 1.0;
                                    break;
                                // FitWidth and FitHeight are worked out by the view model from the
                                // viewport size, while FitAll needs the bitmap and is worked out
                                // here.
                                case ZoomMode.FitWidth:
                                case ZoomMode.FitHeight:
                                    vm2.ApplyZoomWithSize(vm2.ZoomMode, MapScroll.ViewportWidth, MapScroll.ViewportHeight);
                                    break;
                                case ZoomMode.FitAll:
                                    ApplyFitAll();
                                    break;
                            }
                        }

                        if (e.PropertyName == nameof(LocationViewModel.ShowRightPanel))
                            UpdateRightPanelVisibility(vm2.ShowRightPanel);
                    };
                }

                // Mouse drag — sol düymə sürüklə
                MapImage.MouseDown += MapImage_MouseDown;
                MapImage.MouseMove += MapImage_MouseMove;
                MapImage.MouseUp += MapImage_MouseUp;

                // Mouse wheel — zoom
                MapScroll.PreviewMouseWheel += MapScroll_PreviewMouseWheel;

                // DataGrid double click
                LocationDataGrid.MouseDoubleClick += LocationDataGrid_MouseDoubleClick;

                // PreviewSizeChanged deyil, SizeChanged istifadə et — WPF renderingi tamamlanandan sonra
                SizeChanged += (s, e) =>
                {
                    if (DataContext is LocationViewModel vm && vm.ZoomMode == ZoomMode.FitAll)
                        ApplyFitAll();
                };
            };

            // PreviewKeyDown reaches the window before its children, so Enter is swallowed before
            // the DataGrid or any other child can act on it.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.F12) { Close(); e.Handled = true; }
                if (e.Key == Key.F11)
                {
                    if (DataContext is LocationViewModel vm)
                        vm.ShowRightPanel = !vm.ShowRightPanel;
                    e.Handled = true;
                }
                if (e.Key == Key.Enter) e.Handled = true;
            };
        }

        private void ApplyScaleTransform(double zoomScale)
        {
            // Zero or negative values fall back to 1.0. For example, ZoomScale 2 gives a scale of
            // 0.5, so a 1600-wide image is laid out 800 wide, and the scroll extent follows.
            double scale = zoomScale > 0 ? 1.0 / zoomScale : 1.0;
            MapScaleTransform.ScaleX = scale;
            MapScaleTransform.ScaleY = scale;
        }

        // ───────────────────────────────────────────────────────────
        // Mouse wheel — artır/azalt
        // ───────────────────────────────────────────────────────────
        private void MapScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (DataContext is LocationViewModel vm)
                vm.OnMouseWheelZoom(e.Delta > 0);

            e.Handled = true; // ScrollViewer-in öz işləməsini blokla
        }

        // ───────────────────────────────────────────────────────────
        // Sol düymə sürüklə — ScrollViewer-i hərəkət etdir
        // ───────────────────────────────────────────────────────────
        private void MapImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;

            // Measured against MapScroll rather than the image, because the image itself moves
            // while scrolling.
            _dragStart = e.GetPosition(MapScroll);
            _isDragging = true;
            // Capture keeps move and release events coming to the image when the pointer leaves it
            // mid-drag.
            MapImage.CaptureMouse();
            MapImage.Cursor = Cursors.SizeAll;
        }

        private void MapImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;

            var pos = e.GetPosition(MapScroll);
            // Start minus current: dragging 10 units right gives a delta.X of −10, so the offset
            // drops by 10 and the map follows the pointer.
            var delta = _dragStart - pos;

            MapScroll.ScrollToHorizontalOffset(MapScroll.HorizontalOffset + delta.X);
            MapScroll.ScrollToVerticalOffset(MapScroll.VerticalOffset + delta.Y);

            _dragStart = pos;
        }

        private void MapImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A release of any button ends the drag.
            _isDragging = false;
            MapImage.ReleaseMouseCapture();
            MapImage.Cursor = Cursors.Arrow;
        }

        // ───────────────────────────────────────────────────────────
        // DataGrid double click — həmin qəbildəyə scroll et
        // ───────────────────────────────────────────────────────────
        private void LocationDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not LocationViewModel vm) return;
            if (vm.SelectedRow is not { } row) return;

            // Row coordinates are in unscaled image units. For example, Xx 1000 at ZoomScale 2
            // becomes 500, and with an 800-wide viewport the offset is 100, which puts that point
            // mid-view.
            var scale = vm.ZoomScale > 0 ? vm.ZoomScale : 1.0;
            var px = row.Xx / scale;
            var py = row.Yy / scale;

            MapScroll.ScrollToHorizontalOffset(px - MapScroll.ViewportWidth / 2);
            MapScroll.ScrollToVerticalOffset(py - MapScroll.ViewportHeight / 2);
        }

        private void ScrollToSelectedMarker()
        {
            if (DataContext is not LocationViewModel vm) return;
            // Only the first highlighted marker is used; if none is highlighted, nothing scrolls.
            var target = vm.Markers.FirstOrDefault(m => m.IsHighlighted);
            if (target is null) return;

            // Marker-i ortala
            MapScroll.ScrollToVerticalOffset(Math.Max(0, target.Top - 100));
            // The offsets place the marker 100 units from the top and left edges, and Math.Max
            // keeps them from going negative near the origin.
            MapScroll.ScrollToHorizontalOffset(Math.Max(0, target.Left - 100));
        }

        private void ZoomFitAll_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not LocationViewModel vm) return;
            // Setting the mode refits through the change handler once it is attached; the direct
            // call also covers clicks made before Loaded attaches it.
            vm.ZoomMode = ZoomMode.FitAll;
            ApplyFitAll();
        }

        /// <summary>ScrollViewer həqiqi render ölçüləri ilə zoom-u tətbiq et.</summary>
        private void ApplyFitAll()
        {
            if (DataContext is not LocationViewModel vm) return;
            if (vm.ZoomMode != ZoomMode.FitAll) return;
            // Fitting needs the bitmap's pixel size, so any other image source leaves the zoom
            // unchanged.
            if (MapImage.Source is not System.Windows.Media.Imaging.BitmapSource bmp) return;

            // Gerçek ViewPort ölçüsü — Loaded/SizeChanged-dən sonra düzgün dəyər verir
            double vw = MapScroll.ViewportWidth;
            double vh = MapScroll.ViewportHeight;
            // Before layout the viewport can be zero, which would give a zero or infinite scale.
            if (vw <= 0 || vh <= 0) return;

            double scaleX = vw / bmp.PixelWidth;
            double scaleY = vh / bmp.PixelHeight;
            // The smaller ratio makes the whole image fit. For example, a viewport of 800×600 and
            // an image of 1600×900 give 0.5 and 0.667, so fitScale is 0.5 and ZoomScale is 2.
            double fitScale = Math.Min(scaleX, scaleY);

            vm.ZoomScale = fitScale > 0 ? 1.0 / fitScale : 1.0;
            vm.RebuildMarkers(vm.ZoomScale);
        }

        public async Task ChangeOrderTargetAsync(string xKey, string title)
        {
            // This is a hard cast, so it throws if DataContext is not a LocationViewModel. Mode is
            // left unchanged, so the new key is read under the window's current mode.
            var vm = (LocationViewModel)DataContext;
            vm.XKey = xKey;
            vm.Title = title;
            await vm.LoadAsync();
        }

        public static LocationWindow OpenForOrder(Window owner, string xKey, string title, IServiceProvider sp)
        {
            // The properties are set before the view model becomes DataContext, so the scroll
            // callback gets hooked and the Loaded handler loads with these values.
            var vm = sp.GetRequiredService<LocationViewModel>();
            vm.Mode = LocationMode.Order;
            vm.XKey = xKey;
            vm.Title = title;

            var win = new LocationWindow { DataContext = vm, Owner = owner };
            // Show is modeless and returns at once; the returned window lets the caller retarget
            // it later through ChangeOrderTargetAsync.
            win.Show();
            return win;
        }

        public static LocationWindow OpenForSang(Window owner, int scode, string title, IServiceProvider sp)
        {
            var vm = sp.GetRequiredService<LocationViewModel>();
            vm.Mode = LocationMode.Sang;
            vm.Scode = scode;
            vm.Title = title;

            var win = new LocationWindow { DataContext = vm, Owner = owner };
            win.Show();
            return win;
        }

        private void UpdateRightPanelVisibility(bool show)
        {
            // Width 0 plus Collapsed gives the star-sized map column the full width; 615 matches
            // the column's starting width in the XAML.
            RightPanelCol.Width = show ? new GridLength(615) : new GridLength(0);
            RightPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
