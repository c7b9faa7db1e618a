/*
 * Customer list tab. On load it attaches to the view model's row collection, loads the rows and
 * scrolls the grid to the last one. After that, every change to the collection queues another
 * scroll at background priority, so the scroll runs after the grid has laid out the new items.
 * Enter in the search box runs the refresh command and F9 opens the print dialog. The log button
 * reads one customer's creation and update stamps from the database and shows them in a modal
 * viewer. The close button asks the main window's view model to close whichever tab is selected.
 */
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.Views.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataGrid = System.Windows.Controls.DataGrid;

namespace Alvolio.ERP.Views.Code;

public partial class CustomerPage : UserControl
{
    public CustomerPage()
    {
        InitializeComponent();

        // 화면 열릴 때 무조건 로드 (명시적 Load 버튼 폐지)
        Loaded += OnLoaded;
        Unloaded += (_, _) =>
        {
            if (DataContext is CustomerViewModel vm)
                vm.Rows.CollectionChanged -= Rows_CollectionChanged;
        };

        // 글로벌 단축키 핸들러 — F9 = 인쇄 창.
        PreviewKeyDown += (_, e) =>
        {
            // Only a bare F9 prints; with Ctrl, Shift or Alt held the key passes on. Marking it
            // handled stops inner controls from also reacting to it.
            if (e.Key == Key.F9 && Keyboard.Modifiers == ModifierKeys.None)
            {
                Print_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // If the DataContext is not a CustomerViewModel, nothing is loaded and no scroll handler
        // is attached.
        if (DataContext is CustomerViewModel vm)
        {
            // Subscribed before LoadAsync so that rows added during the load also schedule a
            // scroll.
            vm.Rows.CollectionChanged -= Rows_CollectionChanged;
            vm.Rows.CollectionChanged += Rows_CollectionChanged;
            await vm.LoadAsync();
            // This explicit scroll covers a load that leaves the collection unchanged and so
            // raises no change event.
            ScrollToLast();
        }
    }

    /// <summary>마지막 행(신규로 생긴 가장 큰 code) 자동 스크롤.</summary>
    private void Rows_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(ScrollToLast), System.Windows.Threading.DispatcherPriority.Background);

    private void ScrollToLast()
    {
        if (DataContext is not CustomerViewModel vm) return;
        // Returns early on an empty list, because Rows[^1] would throw there.
        if (vm.Rows.Count == 0) return;
        var last = vm.Rows[^1];
        CustomersGrid.ScrollIntoView(last);
    }

    // 검색창 Enter — Fill(조회) 실행
    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is CustomerViewModel vm && vm.RefreshCommand.CanExecute(null))
            vm.RefreshCommand.Execute(null);
    }

    private async void LogView_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CustomerViewModel vm) return;
        // Without a selected row, an information box is shown and no query runs.
        if (vm.SelectedRow is null) { MessageBox.Show("거래처를 먼저 선택하세요.", "Log 조회", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        long code = vm.SelectedRow.Code;
        try
        {
            // The query takes the selected code as a parameter, and only the first returned row is
            // read.
            var dt = await CalrirenDB.DtAsync("SELECT a_code, a_tm, u_code, u_tm FROM gere WHERE code = @code", ("code", code));
            int aNo = 0, uNo = 0;
            string aAt = "", uAt = "";
            // If no row matches, the viewer gets zeros and empty strings.
            if (dt.Rows.Count > 0)
            {
                var r = dt.Rows[0];
                // Each column is checked before it is read, so a missing column leaves its default
                // instead of throwing.
                if (dt.Columns.Contains("a_code")) aNo = Alvolio.Calriren.CalrirenInt(r["a_code"]);
                if (dt.Columns.Contains("a_tm")) aAt = Alvolio.Calriren.CalrirenNull(r["a_tm"]);
                if (dt.Columns.Contains("u_code")) uNo = Alvolio.Calriren.CalrirenInt(r["u_code"]);
                if (dt.Columns.Contains("u_tm")) uAt = Alvolio.Calriren.CalrirenNull(r["u_tm"]);
            }
            // The viewer is owned by this page's window, and ShowDialog blocks until the user
            // closes it.
            var win = new LogViewerWindow($"[{code}] {vm.SelectedRow.Name}",
                aNo, aAt, uNo, uAt, -1, "") { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show("Log 조회 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var win = new GerePrintWindow { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show("인쇄 창 열기 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // This closes the currently selected tab rather than a tab looked up from this page. If
        // the window's DataContext is not a MainViewModel or no tab is selected, it does nothing.
        if (Window.GetWindow(this)?.DataContext is MainViewModel mvm)
        {
            var tab = mvm.SelectedTab;
            if (tab is not null)
                mvm.CloseTabCommand.Execute(tab);
        }
    }
}
