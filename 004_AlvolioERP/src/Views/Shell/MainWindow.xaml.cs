/*
 * Connects the window to its view model and to two listener services. Caller-ID events become a
 * toast. Command events open the order, quote and service tabs or fill them in, and each is posted
 * through the Dispatcher so the tab work runs on the window's thread. Menu clicks and selection
 * turn a leaf item's Tag string into a tab through OpenTab, and ApplyMenuVisibility walks the menu
 * tree to hide entries by permission. Keyboard shortcuts pass a code to the selected tab's
 * content, and both listeners run from Loaded to Closed.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using Alvolio.ERP.ViewModels;
using Alvolio.ERP.Services;
using Alvolio.ERP.Models;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.Views.Shell;

public partial class MainWindow : FluentWindow
{
    private readonly MainViewModel     _vm;
    private readonly AppState          _appState;
    private readonly CidListenerService _cid;
    private readonly CmdListenerService _cmd;

    public MainWindow(
        MainViewModel      vm,
        AppState           appState,
        CidListenerService cid,
        CmdListenerService cmd)
    {
        // InitializeComponent has to run first so that RootNavigation exists before its events are
        // hooked up below.
        InitializeComponent();
        _vm       = vm;
        _appState = appState;
        _cid      = cid;
        _cmd      = cmd;
        // With the view model as DataContext, the XAML bindings, such as the tab list, resolve
        // against MainViewModel.
        DataContext = vm;

        RootNavigation.SelectionChanged += RootNavigation_SelectionChanged;
        RootNavigation.ItemInvoked      += RootNavigation_ItemInvoked;

        // CID 수신 이벤트 → 토스트 표시
        _cid.CallReceived += OnCidCallReceived;

        // ViewModel이 CID 재표시를 요청할 때
        _vm.ShowCidRequested += () => CidToastWindow.ReshowLast();

        // CMD: OD_OK 수신 → 해당 주문 조회 탭 오픈
        _cmd.OpenOrderRequested += xkey =>
            Dispatcher.InvokeAsync(() => OpenOrderWithXkey(xkey));

        // CMD: KF_OK 수신 → 견적관리 조회 + 고객 정보 기입
        _cmd.OpenKenfRequested += (gcode, tel, name) =>
            Dispatcher.InvokeAsync(() => OpenKenfWithContact(gcode, tel, name));

        // CMD: SR_OK 수신 → 서비스관리 조회 + 고객 정보 기입
        _cmd.OpenSerRequested += (code, tel, name) =>
            Dispatcher.InvokeAsync(() => OpenSerWithContact(code, tel, name));

        // 서비스조회에서 견적품목 추가 → 견적관리 화면에 품목 전달
        _cmd.AddKenfItemRequested += (scode, su) =>
            Dispatcher.InvokeAsync(() => AddKenfItem(scode, su));

        // 앱 시작 시 리스너 기동
        Loaded += (_, _) =>
        {
            // Starting the listeners in Loaded rather than in the constructor means their events
            // begin only once the window has been shown.
            _cid.Start();
            _cmd.Start();
        };

        // 앱 종료 시 중지
        Closed += (_, _) =>
        {
            _cid.Stop();
            _cmd.Stop();
        };

        // 단축키 등록
        RegisterShortcuts();
    }

    /// <summary>CID 수신 → 마지막 주문 검색 후 토스트 표시 (UI 스레드)</summary>
    private void OnCidCallReceived(CidCallInfo call)
    {
        // The async lambda continues on the UI thread after each await. The call is recorded with
        // SetLastCid before the awaited last-order lookup runs.
        Dispatcher.InvokeAsync(async () =>
        {
            _vm.SetLastCid(call);

            var lastOrd = await _vm.QueryLastOrdTextAsync(call.Phone);
            // A missing or whitespace-only caller name is shown and logged as "미등록", so a call
            // with Name "" displays that placeholder.
            var name    = string.IsNullOrWhiteSpace(call.Name) ? "미등록" : call.Name;
            CalrirenLog.Write($"[CID] 토스트 표시: {call.Phone} {name}");
            CalrirenLog.Write(lastOrd != null ? $"[CID] 주문 검색: {lastOrd}" : "[CID] 주문 검색: 없음");

            // The two callbacks decide what a toast click does: the last-order line opens order
            // search by this phone number, and the name opens the main lookup tab.
            CidToastWindow.ShowToast(call, lastOrd ?? "",
                openOrderTab : async phone => await OpenOrderManageWithPhone(phone),
                openLookupTab: () => _vm.OpenTab("LOOKUP_MAIN", "메인조회"));
        });
    }

    /// <summary>전화번호로 주문배송조회 탭을 열어 자동 검색</summary>
    private async Task OpenOrderManageWithPhone(string phone)
    {
        // After OpenTab the tab is looked up again by its key. If its content is not an
        // OrderManageSearchPage whose DataContext is the expected view model, no search runs.
        _vm.OpenTab("O_MAIN", "주문배송조회");

        var tab = _vm.Tabs.FirstOrDefault(t => t.Key == "O_MAIN");
        if (tab?.Content is Doc.OrderManageSearchPage page)
        {
            if (page.DataContext is ViewModels.Doc.OrderManageSearchViewModel vm)
            {
                // The field and text must be set before SearchAsync so the search uses them. With
                // three matches Rows[0] is selected; with none, the selection is left as it was.
                vm.SelectedField = "주문자전화";
                vm.SearchText    = phone;
                await vm.SearchAsync();
                if (vm.Rows.Count > 0)
                    vm.SelectedRow = vm.Rows[0];
            }
        }
    }

    /// <summary>견적관리를 신규 모드로 열고 고객 정보 기입</summary>
    private async Task OpenKenfWithContact(string gcode, string tel, string name)
    {
        // Same open-then-look-up pattern as the order search. Filling in the customer details is
        // left to the page.
        _vm.OpenTab("D_KENF", "견적관리");
        var tab = _vm.Tabs.FirstOrDefault(t => t.Key == "D_KENF");
        if (tab?.Content is KenfSearchPage page)
            await page.ApplyNewWithContactAsync(gcode, tel, name);
    }

    /// <summary>서비스관리를 신규 모드로 열고 고객 정보 기입</summary>
    private async Task OpenSerWithContact(string code, string tel, string name)
    {
        // The service tab is keyed "LOOKUP_SER", and the page must be a VserSearchPage for the
        // contact details to be applied.
        _vm.OpenTab("LOOKUP_SER", "서비스조회");
        var tab = _vm.Tabs.FirstOrDefault(t => t.Key == "LOOKUP_SER");
        if (tab?.Content is VserSearchPage page)
            await page.ApplyNewWithContactAsync(code, tel, name);
    }

    /// <summary>서비스조회에서 추가된 제품 품목을 견적관리에 전달</summary>
    private async Task AddKenfItem(string scode, string su)
    {
        // 견적관리 탭이 없으면 열기
        bool isNew = !_vm.Tabs.Any(t => t.Key == "D_KENF");
        // isNew is taken before OpenTab, so it tells the page whether the quote tab already
        // existed when the item arrived.
        _vm.OpenTab("D_KENF", "견적관리");
        var tab = _vm.Tabs.FirstOrDefault(t => t.Key == "D_KENF");
        if (tab?.Content is KenfSearchPage page)
            await page.ApplyAddItemAsync(scode, su, isNew);
    }

    /// <summary>주문번호(HYD_ORD.xkey)로 주문배송조회 탭을 열어 자동 검색</summary>
    private async Task OpenOrderWithXkey(string xkey)
    {
        _vm.OpenTab("O_MAIN", "주문배송조회");

        var tab = _vm.Tabs.FirstOrDefault(t => t.Key == "O_MAIN");
        if (tab?.Content is Doc.OrderManageSearchPage page)
        {
            if (page.DataContext is ViewModels.Doc.OrderManageSearchViewModel vm)
            {
                // Same flow as the phone search, but searching the order-number field with the
                // given xkey.
                vm.SelectedField = "주문번호";
                vm.SearchText    = xkey;
                await vm.SearchAsync();
                if (vm.Rows.Count > 0)
                    vm.SelectedRow = vm.Rows[0];
            }
        }
    }

    // ── 그룹/자식 노드 클릭 핸들러 ─────────────────────────────

    /// <summary>그룹 노드(자식 있음)를 클릭했을 때 하위 메뉴 표시</summary>
    private void RootNavigation_ItemInvoked(NavigationView sender, RoutedEventArgs e)
    {
        // Acts only on a group item while the pane is collapsed: it opens the pane and expands the
        // group. With the pane already open, nothing happens here.
        if (sender.SelectedItem is NavigationViewItem { MenuItems.Count: > 0 } item
            && !sender.IsPaneOpen)
        {
            sender.IsPaneOpen = true;
            item.IsExpanded   = true;
        }
    }

    /// <summary>그룹 부모 노드 클릭 핸들러</summary>
    private void GroupParent_Click(object sender, RoutedEventArgs e)
    {
        var item = sender as NavigationViewItem;
        if (item == null || item.MenuItems is not { Count: > 0 })
            return;

        if (!RootNavigation.IsPaneOpen)
        {
            RootNavigation.IsPaneOpen = true;
            // Expansion is deferred to Loaded priority so it runs after the pane has started
            // opening. Marking the event handled stops the click from being processed further.
            Dispatcher.BeginInvoke(() => item.IsExpanded = true,
                System.Windows.Threading.DispatcherPriority.Loaded);
            e.Handled = true;
        }
    }

    /// <summary>메뉴 선택 → 리프 항목이면 탭 열기</summary>
    private void RootNavigation_SelectionChanged(NavigationView sender, RoutedEventArgs e)
    {
        // Selecting "EXIT" does nothing here, since ExitMenu_Click asks about quitting. Group
        // parents also open no tab.
        if (sender.SelectedItem is NavigationViewItem item
            && item.Tag is string tag)
        {
            if (tag == "EXIT") return;

            // 그룹 부모 선택 → 탭 미생성 (ItemInvoked에서 처리)
            if (item.MenuItems is { Count: > 0 }) return;

            // The item's Content is the tab title, with the tag as fallback, so an item with null
            // Content gets its tag as its title.
            var title = item.Content?.ToString() ?? tag;
            _vm.OpenTab(tag, title);
        }
    }

    /// <summary>자식 메뉴 항목 클릭 핸들러 (FooterActions 포함)</summary>
    private void MenuLeaf_Click(object sender, RoutedEventArgs e)
    {
        // Same leaf rules as the selection handler, so footer items and child clicks reach OpenTab
        // even when the selection does not change.
        if (sender is NavigationViewItem item
            && item.Tag is string tag
            && tag != "EXIT")
        {
            // 그룹 부모 → 탭 미생성
            if (item.MenuItems is { Count: > 0 }) return;

            var title = item.Content?.ToString() ?? tag;
            _vm.OpenTab(tag, title);
        }
    }

    /// <summary>ERP 권한에 따라 메뉴 표시/숨김</summary>
    public void ApplyMenuVisibility()
    {
        // Everything is shown for a master user or when PermMode is "none". A null PermMode counts
        // as "none", so it also shows everything.
        var perm    = App.GetService<PermissionService>();
        var showAll = _appState.IsMaster
                     || (_appState.PermMode ?? "none") == "none";

        ApplyVisibilityToItems(RootNavigation.MenuItems, perm, showAll);
        ApplyVisibilityToItems(RootNavigation.FooterMenuItems, perm, showAll);
    }

    /// <summary>
    /// The rules are checked in order: SETUP first, then the special sales and purchase report
    /// tags, then the permission map, and finally default to visible.
    /// </summary>
    private static void ApplyVisibilityToItems(System.Collections.IEnumerable items, PermissionService perm, bool showAll)
    {
        foreach (var obj in items)
        {
            if (obj is not NavigationViewItem nvi) continue;
            var tag = nvi.Tag?.ToString();
            if (!string.IsNullOrEmpty(tag))
            {
                if (tag == "SETUP")
                {
                    // SETUP is visible only in show-all mode, whatever permissions the user has.
                    nvi.Visibility = showAll ? Visibility.Visible : Visibility.Collapsed;
                    continue;
                }

                // 매출분석 / 매입분석 지점별 메뉴는 매출/매입 권한 기준으로 표시
                if (!showAll && tag is "R_TSANG" or "R_HMI")
                {
                    // Either the sales or the purchase view permission is enough for these branch
                    // report menus.
                    nvi.Visibility = (perm.Has("매출.조회") || perm.Has("매입.조회"))
                        ? Visibility.Visible : Visibility.Collapsed;
                }
                // 매출.매입 전체종합(R_IBO)은 매출+매입 모두 있을 때만 표시
                else if (!showAll && tag == "R_IBO")
                {
                    // Both permissions are required, so a user with only the sales view permission
                    // does not see R_IBO.
                    nvi.Visibility = (perm.Has("매출.조회") && perm.Has("매입.조회"))
                        ? Visibility.Visible : Visibility.Collapsed;
                }
                else if (!showAll && MenuPermissionMap.TryGetPermission(tag, out var key))
                {
                    // Mapped tags follow their permission key. Unmapped tags, and every tag in
                    // show-all mode, fall through to visible.
                    nvi.Visibility = perm.Has(key) ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    nvi.Visibility = Visibility.Visible;
                }
            }

            // Children are processed even when their parent is hidden or has no tag, so nested
            // items always get their visibility updated.
            if (nvi.MenuItems?.Count > 0)
                ApplyVisibilityToItems(nvi.MenuItems, perm, showAll);
        }
    }

    private void ExitMenu_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show("프로그램을 종료하시겠습니까?", "Alvolio ERP",
                System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.OK)
        {
            // The application shuts down only when the user confirms with OK; Cancel leaves
            // everything open.
            Application.Current.Shutdown();
        }
    }

    private void CloseTabBtn_Click(object sender, RoutedEventArgs e)
    {
        // The close button takes its DataContext from the tab template, so it carries the
        // TabItemModel of its own tab.
        if (sender is FrameworkElement fe && fe.DataContext is TabItemModel model)
        {
            _vm.CloseTabCommand.Execute(model);
        }
    }
    private void RegisterShortcuts()
    {
        // Plain function keys send their own name, and Ctrl combinations send the same name with a
        // "C" prefix, for example Ctrl+F3 sends "CF3".
        AddShortcut(System.Windows.Input.Key.F2, System.Windows.Input.ModifierKeys.None, () => CurrentTabShortcut("F2"));
        
        AddShortcut(System.Windows.Input.Key.F4, System.Windows.Input.ModifierKeys.None, () => CurrentTabShortcut("F4"));
        AddShortcut(System.Windows.Input.Key.F5, System.Windows.Input.ModifierKeys.None, () => CurrentTabShortcut("F5"));
        AddShortcut(System.Windows.Input.Key.F6, System.Windows.Input.ModifierKeys.None, () => CurrentTabShortcut("F6"));

        AddShortcut(System.Windows.Input.Key.F2, System.Windows.Input.ModifierKeys.Control, () => CurrentTabShortcut("CF2"));
        AddShortcut(System.Windows.Input.Key.F3, System.Windows.Input.ModifierKeys.Control, () => CurrentTabShortcut("CF3"));
        AddShortcut(System.Windows.Input.Key.F5, System.Windows.Input.ModifierKeys.Control, () => CurrentTabShortcut("CF5"));
        AddShortcut(System.Windows.Input.Key.F8, System.Windows.Input.ModifierKeys.Control, () => CurrentTabShortcut("CF8"));
        AddShortcut(System.Windows.Input.Key.F9, System.Windows.Input.ModifierKeys.Control, () => CurrentTabShortcut("CF9"));
    }

    private void AddShortcut(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys mod, System.Action action)
    {
        // The command ignores its parameter and just runs the action. The binding sits in the
        // window's InputBindings, so it handles key presses that reach the window.
        var kb = new System.Windows.Input.KeyBinding(new Wpf.Ui.Input.RelayCommand<object>(_ => action()), key, mod);
        this.InputBindings.Add(kb);
    }

    private void CurrentTabShortcut(string code)
    {
        // When there is no selected tab, or its content does not implement IShortcutHandler, the
        // key press is ignored.
        if (_vm.SelectedTab?.Content is IShortcutHandler handler)
        {
            handler.HandleShortcut(code);
        }
    }
}
