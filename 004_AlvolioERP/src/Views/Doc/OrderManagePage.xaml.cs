/*
 * Connects the order editor's view model to windows and dialogs. When the DataContext becomes an
 * OrderManageViewModel, the page subscribes to its requests for box generation, slip or payment
 * entry and barcode labels, and mirrors its Xkey into any open storage location window. Keys drive
 * the main actions: F8 saves, F9 prints and F12 closes. In the Osan grid, F2 picks, F5 adds, F4
 * deletes and Enter looks up items. Dialog results flow back through ApplySangAsync,
 * ReloadMtigsAsync and ExecuteGenerateAsync, and the location window's selected Scode follows the
 * row selected in either grid.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvolio.ERP.Models;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.ERP.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Alvolio.ERP.Views.Doc
{
    /// <summary>
    /// 주문 관리 페이지.
    /// </summary>
    public partial class OrderManagePage : UserControl
    {
        /// <summary>
        /// Updated on every DataContext change; the request handlers read this field rather than
        /// DataContext.
        /// </summary>
        private OrderManageViewModel? _vm;
        /// <summary>
        /// The single open location window, reused while it is loaded and set back to null when it
        /// closes.
        /// </summary>
        private LocationWindow? _locationWindow;

        public OrderManagePage()
        {
            InitializeComponent();

            // Each time an OrderManageViewModel arrives, its three request events are wired to
            // this page's handlers and the Xkey sync to the location window is registered.
            DataContextChanged += (_, _) =>
            {
                _vm = DataContext as OrderManageViewModel;
                if (_vm is not null)
                {
                    _vm.GenerateOrdbgRequested += OnGenerateOrdbgRequested;
                    _vm.AddMtigRequested += OnAddMtigRequested;
                    _vm.BarLabelOpenRequested += OnBarLabelOpenRequested;

                    RegisterOrderManageLocationSync();
                }
            };

            // Each matched key is marked handled so child controls do not also act on it, even
            // when Save cannot run.
            PreviewKeyDown += async (_, e) =>
            {
                var vm = DataContext as OrderManageViewModel;
                if (vm is null) return;
                switch (e.Key)
                {
                    case Key.F8:
                        if (vm.SaveCommand.CanExecute(null))
                            await vm.SaveCommand.ExecuteAsync(null);
                        e.Handled = true;
                        break;
                    case Key.F9:
                        // Print_Click reads neither argument, so null placeholders are enough.
                        Print_Click(null!, null!);
                        e.Handled = true;
                        break;
                    case Key.F12:
                        CloseFromKey();
                        e.Handled = true;
                        break;
                }
            };
        }

        private void CloseFromKey()
        {
            // 상단 X 버튼 클릭과 완전히 동일하게 처리
            var args = new RoutedEventArgs();
            CloseTab_Click(this, args);
        }

        /// <summary>
        /// 닫기 버튼. 탭 컨테이너 안에 있으면 탭을 닫고, 그렇지 않으면 (플로팅 창 등)
        /// 자신을 감싸는 창을 직접 닫는다.
        /// </summary>
        private void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            // The hosting window's DataContext decides the path: a MainViewModel means the page
            // sits in a tab, and the currently selected tab is closed.
            var parentWindow = Window.GetWindow(this);
            var main = parentWindow?.DataContext as MainViewModel;
            if (main is not null)
            {
                if (main.SelectedTab is { } tab)
                    main.CloseTabCommand.Execute(tab);
            }
            else
            {
                parentWindow?.Close();
            }
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not OrderManageViewModel vm) return;
            // An empty Xkey or the "<추가>" value means no saved order is loaded, so the print
            // window is not opened.
            if (string.IsNullOrEmpty(vm.Xkey) || vm.Xkey == "<추가>")
            {
                MessageBox.Show("인쇄할 주문을 먼저 선택/저장하세요.", "주문배송",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var win = new OrderManagePrintWindow(vm)
            {
                Owner = Window.GetWindow(this)
            };
            win.ShowDialog();
        }

        private async void MtigGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid grid) return;
            if (grid.SelectedItem is not MtigBriefItem it) return;
            // Double-click edits a slip only when the row has an Mday and a positive No1, and the
            // list reloads only when the dialog reports a change.
            if (string.IsNullOrEmpty(it.Mday) || it.No1 <= 0) return;

            bool changed = await MtigEditWindow.ShowAsync(Window.GetWindow(this), MtigEditorMode.Edit,
                it.Mday, it.No1);
            if (changed && _vm != null) await _vm.ReloadMtigsAsync();
        }

        private async void SearchSang_Click(object sender, RoutedEventArgs e)
        {
            await OpenSangPickerAsync(null);
        }

        private async void OsanGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var ctx = DataContext as OrderManageViewModel;
            if (ctx == null) return;

            switch (e.Key)
            {
                case Key.F2:
                    e.Handled = true;
                    await OpenSangPickerAsync(null);
                    break;

                case Key.F5:
                    e.Handled = true;
                    ctx.AddOsanCommand.Execute(null);
                    break;

                case Key.F4:
                    e.Handled = true;
                    ctx.DeleteOsanCommand.Execute(null);
                    break;

                case Key.Enter:
                    // Enter is taken only while a text cell in the "품명" column is being edited
                    // with non-blank text; otherwise it falls through to the grid's normal
                    // handling.
                    if (sender is not DataGrid grid) break;
                    if (grid.CurrentColumn is not DataGridTextColumn) break;
                    if (grid.CurrentColumn.Header as string != "품명") break;

                    var editing = e.OriginalSource as TextBox;
                    if (editing == null) break;
                    string txt = editing.Text?.Trim() ?? "";
                    if (string.IsNullOrEmpty(txt)) break;

                    e.Handled = true;
                    grid.CommitEdit(DataGridEditingUnit.Cell, true);

                    // A non-null row is applied at once, while null opens the picker with the
                    // typed text as its starting query.
                    var row = await ctx.TryAutoPickSangAsync(txt);
                    if (row != null)
                        await ctx.ApplySangAsync(row.Scode, row.Sname ?? "", row.Kug ?? "", row.Unit ?? "", (decimal)row.Tg);
                    else
                        await OpenSangPickerAsync(txt);
                    break;
            }
        }

        private async void OsanGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var ctx = DataContext as OrderManageViewModel;
            if (ctx == null) return;

            if (e.EditAction != DataGridEditAction.Commit) return;

            // CellEditEnding fires before the edited value reaches the bound row, so the
            // recalculation is queued at Background priority to run after the commit has updated
            // Osu or Otg.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                var o = ctx.SelectedOsan;
                // Otgem is Osu × Otg rounded to a whole number using Math.Round's default to-even
                // rule: 3 × 1250.5 = 3751.5 becomes 3752, and 5 × 0.5 = 2.5 becomes 2.
                if (o != null)
                    o.Otgem = System.Math.Round(o.Osu * o.Otg, 0);

                ctx.UpdateOsg();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private async void OnAddMtigRequested()
        {
            if (_vm == null) return;

            string defaultDate = !string.IsNullOrWhiteSpace(_vm.WorkDate)
                ? _vm.WorkDate
                : System.DateTime.Now.ToString("yyyy-MM-dd");

            bool changed;
            // IsIgSlip selects the payment form. Every other slip goes through ShowFromOrderAsync,
            // which also receives the order's Osans rows.
            if (_vm.IsIgSlip)
            {
                // 입금(IG) 전표: 수금 폼
                changed = await MtigEditWindow.ShowPaymentFromOrderAsync(
                    Window.GetWindow(this),
                    _vm.GereCode, _vm.GereName,
                    defaultDate, _vm.Xkey);
            }
            else
            {
                changed = await MtigEditWindow.ShowFromOrderAsync(
                    Window.GetWindow(this),
                    _vm.GereCode, _vm.GereName,
                    defaultDate, _vm.Xkey, _vm.Osans);
            }

            // The slip list is reloaded even when nothing changed. Only a reported change with a
            // non-empty Xkey reloads the order and asks to close.
            await _vm.ReloadMtigsAsync();

            // 변경 시 전표 재로드 후 닫기 요청
            if (changed && !string.IsNullOrEmpty(_vm.Xkey))
            {
                await _vm.LoadAsync(_vm.Xkey);
                _vm.RaiseCloseRequested();
            }
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            OnGenerateOrdbgRequested();
        }

        private async void OnGenerateOrdbgRequested()
        {
            var vm = _vm;
            var sel = vm?.SelectedOsp;
            // Only a summary row of the Osp grid can generate boxes; its Ock, Sg1, BulkSum and
            // WeightSum seed the box-count dialog.
            if (vm == null || sel == null || !sel.IsSummary) return;

            var dlg = new BoxCountDialog(sel.Ock, sel.Sg1, sel.BulkSum, sel.WeightSum)
            {
                Owner = Window.GetWindow(this),
            };

            bool? ok = dlg.ShowDialog();
            if (ok != true || dlg.BoxCount <= 0) return;

            await vm.ExecuteGenerateAsync(dlg.BoxCount);
        }

        /// <summary>
        /// Shared by the search button, F2 and a failed Enter lookup. initialQuery is null except
        /// in the Enter case, where it carries the typed text.
        /// </summary>
        private async System.Threading.Tasks.Task OpenSangPickerAsync(string? initialQuery)
        {
            var ctx = DataContext as OrderManageViewModel;
            if (ctx == null) return;

            var dlg = new SangPickerWindow(initialQuery, 0, 0L)
            {
                Owner = Window.GetWindow(this),
            };

            if (dlg.ShowDialog() == true && dlg.Selected != null)
            {
                var row = dlg.Selected;
                await ctx.ApplySangAsync(row.Scode, row.Sname ?? "", row.Kug ?? "", row.Unit ?? "", (decimal)row.Tg);
            }
        }

        private void OnBarLabelOpenRequested(object? sender, System.EventArgs e)
        {
            // The work is queued on the application dispatcher. After OpenTab, the tab is found by
            // its key so its BarPrintViewModel can be loaded. Nothing happens if the main window's
            // DataContext is not a MainViewModel.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(async () =>
            {
                if (System.Windows.Application.Current.MainWindow?.DataContext is not MainViewModel mainVm) return;

                const string barTabKey = "E_BAR";
                mainVm.OpenTab(barTabKey, "바코드 라벨 인쇄");

                var tab = mainVm.Tabs.FirstOrDefault(t => t.Key == barTabKey);
                if ((tab?.Content as FrameworkElement)?.DataContext is BarPrintViewModel barVm)
                {
                    await barVm.LoadAsync();
                }
            });
        }

        private void BtnStorageStock_Click(object sender, RoutedEventArgs e)
        {
            // Requires a selected Osan row with a positive Scode; a missing row, a null Scode or a
            // Scode of 0 shows a status message instead.
            if (_vm?.SelectedOsan?.Scode is not long scode || scode <= 0)
            {
                _vm.StatusText = "⚠ 명세 행을 선택하세요.";
                return;
            }
            var win = StorageStockWindow.OpenForScode(Window.GetWindow(this), scode, App.Host!.Services);
            win.ShowDialog();
        }

        private void BtnLocation_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null || string.IsNullOrEmpty(_vm.Xkey)) return;

            // A window that is still loaded is brought to the front rather than opening a second
            // one.
            if (_locationWindow is { IsLoaded: true })
            {
                _locationWindow.Activate();
                return;
            }

            _locationWindow = LocationWindow.OpenForOrder(
                Window.GetWindow(this),
                _vm.Xkey,       // orderNo
                _vm.Xkey + " 보관위치",  // title
                App.Host!.Services);

            // Clearing the field on close lets the next click create a new window, and stops
            // selection and Xkey sync from targeting a closed one.
            _locationWindow.Closed += (_, _) => _locationWindow = null;
        }

        private void OspGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedRow = (sender as DataGrid)?.SelectedItem;
            UpdateLocationSelection(selectedRow);
        }

        private void OsanGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedRow = (sender as DataGrid)?.SelectedItem;
            UpdateLocationSelection(selectedRow);
        }

        private void UpdateLocationSelection(object? selectedRow)
        {
            if (_locationWindow?.DataContext is not LocationViewModel locationVm) return;
            if (selectedRow is null) return;

            // OspItem/OsanItem 에서 Scode 리플렉션으로 추출
            var prop = selectedRow.GetType().GetProperty("Scode");
            var val = prop?.GetValue(selectedRow);
            if (val is long code) locationVm.SelectedScode = code;
        }

        private void RegisterOrderManageLocationSync()
        {
            if (_vm == null) return;

            // Whenever Xkey changes while the location window is loaded, that window is pointed at
            // the new order and title; an empty Xkey keeps the old target.
            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(OrderManageViewModel.Xkey)) return;
                if (_locationWindow is not { IsLoaded: true }) return;
                if (string.IsNullOrEmpty(_vm.Xkey)) return;

                _ = _locationWindow.ChangeOrderTargetAsync(_vm.Xkey, _vm.Xkey + " 보관위치");
            };
        }
    }
}
