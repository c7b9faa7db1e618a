/*
 * View model of the main window: the open tabs and the menu tag -> screen map. OpenTab selects the
 * tab of a tag that is already open, or creates the tag's page, gives it its view model from the
 * container as DataContext, adds it and selects it; a tag with no screen gets a
 * TabPlaceholderViewModel. It also keeps the last caller-ID call for the status bar, whose
 * re-show command raises ShowCidRequested, and looks up the caller's last order for the toast.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.ViewModels.Dev;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.ViewModels.Etc;
using Alvolio.ERP.ViewModels.House;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.ViewModels.Setup;
using Alvolio.ERP.Views.Code;
using Alvolio.ERP.Views.Dev;
using Alvolio.ERP.Views.Doc;
using Alvolio.ERP.Views.Etc;
using Alvolio.ERP.Views.House;
using Alvolio.ERP.Views.Report;
using Alvolio.ERP.Views.Setup;

namespace Alvolio.ERP.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Menu tag -> (page factory, view model type set as the page's DataContext; null when the
    /// page sets its own). Tags come from MenuPermissionMap, the callers of OpenTab and the menu
    /// in MainWindow.xaml.
    /// </summary>
    private static readonly Dictionary<string, (Func<object> Page, Type? Vm)> Screens = new()
    {
        // 매출/매입/생산/이동/현금
        ["V_MTIG"]      = (() => new MtigSearchPage(), typeof(MtigSearchViewModel)),
        ["V_MITG"]      = (() => new MitgSearchPage(), typeof(MitgSearchViewModel)),
        ["V_MSSG"]      = (() => new MssgSearchPage(), typeof(MssgSearchViewModel)),
        ["V_MSCC"]      = (() => new MsccSearchPage(), typeof(MsccSearchViewModel)),
        ["V_HEN"]       = (() => new HenPage(), typeof(HenViewModel)),
        ["V_HEN2"]      = (() => new Hen2Page(), typeof(Hen2ViewModel)),
        // 견적/주문/세금
        ["D_KENF"]      = (() => new KenfSearchPage(), typeof(KenfSearchViewModel)),
        ["D_JUMU"]      = (() => new JumuSearchPage(), typeof(JumuSearchViewModel)),
        ["D_SEG"]       = (() => new SetaSearchPage(), typeof(SetaSearchViewModel)),
        ["D_GES"]       = (() => new SetgSearchPage(), typeof(SetgSearchViewModel)),
        ["D_CAL"]       = (() => new CalendarPage(), typeof(CalendarViewModel)),
        ["D_UMEMO"]     = (() => new UmemoSearchPage(), typeof(UmemoSearchViewModel)),
        ["D_OPS"]       = (() => new OpsDashboardPage(), typeof(OpsDashboardViewModel)),
        ["D_PCALL"]     = (() => new PCallPage(), typeof(PCallViewModel)),
        // 기초코드
        ["C_GERE"]      = (() => new CustomerPage(), typeof(CustomerViewModel)),
        ["C_SANG"]      = (() => new ProductHubPage(), typeof(ProductHubViewModel)),
        ["C_ACCO"]      = (() => new AccoPage(), typeof(AccoViewModel)),
        ["C_GUBU"]      = (() => new GubuPage(), typeof(GubuViewModel)),
        ["C_DAM"]       = (() => new DamPage(), typeof(DamViewModel)),
        // 조회
        ["LOOKUP_GERE"] = (() => new CustomerPage(), typeof(CustomerViewModel)),
        ["LOOKUP_SANG"] = (() => new ProductPage(), typeof(ProductViewModel)),
        ["LOOKUP_MAIN"] = (() => new LookupMainPage(), typeof(LookupMainViewModel)),
        ["LOOKUP_SER"]  = (() => new VserSearchPage(), typeof(VserSearchViewModel)),
        // 주문배송
        ["O_XLIN"]      = (() => new OrderExcelImportPage(), typeof(OrderExcelImportViewModel)),
        ["O_MAIN"]      = (() => new OrderManageSearchPage(), typeof(OrderManageSearchViewModel)),
        ["O_XLOUT"]     = (() => new OrderInvoiceExportPage(), typeof(OrderInvoiceExportViewModel)),
        ["O_TRACK"]     = (() => new OrderTrackingImportPage(), typeof(OrderTrackingImportViewModel)),
        ["O_SITE"]      = (() => new OrderSiteExportPage(), typeof(OrderSiteExportViewModel)),
        ["O_FEE"]       = (() => new OrderShippingFeePage(), typeof(OrderShippingFeeViewModel)),
        // 보고서
        ["R_VAT"]       = (() => new VatReportPage(), typeof(VatReportViewModel)),
        ["R_GEMT2"]     = (() => new Gemt2ReportPage(), typeof(Gemt2ReportViewModel)),
        ["R_RETURN"]    = (() => new BsuReportPage(), typeof(BsuReportViewModel)),
        ["R_JAN"]       = (() => new JegoReportPage(), typeof(JegoReportViewModel)),
        ["R_JJG"]       = (() => new JjgReportPage(), typeof(JjgReportViewModel)),
        ["R_SIT"]       = (() => new SitReportPage(), typeof(SitReportViewModel)),
        ["R_HSUM"]      = (() => new WegaReportPage(), typeof(WegaReportViewModel)),
        ["R_SGEM"]      = (() => new SgemReportPage(), typeof(SgemReportViewModel)),
        ["R_GUSON"]     = (() => new SiguReportPage(), typeof(SiguReportViewModel)),
        ["R_SU"]        = (() => new SuReportPage(), typeof(SuReportViewModel)),
        ["R_TSANG"]     = (() => new TsangReportPage(), typeof(TsangReportViewModel)),
        ["R_HMI"]       = (() => new GemiReportPage(), typeof(GemiReportViewModel)),
        ["R_IBO"]       = (() => new IboReportPage(), typeof(IboReportViewModel)),
        // 업무
        ["E_PORDER"]    = (() => new ProductOrderPage(), typeof(ProductOrderViewModel)),
        ["E_JUMU"]      = (() => new JumuSearchPage(), typeof(JumuSearchViewModel)),
        ["E_LABEL"]     = (() => new BoPrintPage(), typeof(BoPrintViewModel)),
        ["E_BAR"]       = (() => new BarPrintPage(), typeof(BarPrintViewModel)),
        // 회계
        ["A_JEPO_SUM"]  = (() => new HanReportPage(), typeof(HanReportViewModel)),
        ["A_ACCO_HIST"] = (() => new GejungReportPage(), typeof(GejungReportViewModel)),
        ["A_ACCO_BAL"]  = (() => new JanReportPage(), typeof(JanReportViewModel)),
        ["A_JEPO_LIST"] = (() => new JlistReportPage(), typeof(JlistReportViewModel)),
        ["A_CASH_BOOK"] = (() => new Hen2ReportPage(), typeof(Hen2ReportViewModel)),
        ["A_DAY_SUM"]   = (() => new DsumReportPage(), typeof(DsumReportViewModel)),
        ["A_TRIAL"]     = (() => new HsumReportPage(), typeof(HsumReportViewModel)),
        ["A_PNL"]       = (() => new PnlReportPage(), typeof(PnlReportViewModel)),
        ["A_BS"]        = (() => new BsReportPage(), typeof(BsReportViewModel)),
        // 통계 / 견적(주택)
        ["ST_ORDER"]    = (() => new OrderStatsPage(), typeof(OrderStatsViewModel)),
        ["ST_PACK"]     = (() => new PackStatsPage(), typeof(PackStatsViewModel)),
        ["H_HOUSE"]     = (() => new HousePage(), typeof(HouseViewModel)),
        // 환경설정 (SETUP)
        ["S_STYLE"]     = (() => new StyleSettingsPage(), null),
        ["S_PWCHG"]     = (() => new PasswordChangePage(), typeof(PasswordChangeViewModel)),
        ["S_PWADM"]     = (() => new PasswordAdminPage(), typeof(PasswordAdminViewModel)),
        ["S_PERM"]      = (() => new PermissionPage(), typeof(PermissionViewModel)),
        ["S_SUPPLIER"]  = (() => new SupplierEnvPage(), typeof(SupplierEnvViewModel)),
        ["S_PGSET"]     = (() => new PgSetPage(), typeof(PgSetViewModel)),
        ["S_PRTFORM"]   = (() => new PrintFormManagePage(), typeof(PrintFormManageViewModel)),
        ["S_UPDATE"]    = (() => new SUpdatePage(), typeof(SUpdateViewModel)),
        ["DEV_UI"]      = (() => new UiSamplerPage(), typeof(UiSamplerViewModel)),
    };

    /// <summary>
    /// The container that OpenTab asks for each new tab's view model and for placeholder view
    /// models. Each tab open makes a new request, so whether two tabs share a view model depends on
    /// how that type is registered.
    /// </summary>
    private readonly IServiceProvider _services;

    public AppState AppState { get; }
    public ConnectionService Connection { get; }
    public CidListenerService Cid { get; }

    /// <summary>
    /// Holds at most one tab per key, because OpenTab re-selects an existing key instead of adding
    /// it again. The list order is the display order, and CloseTab picks the next selection by
    /// position in it.
    /// </summary>
    public ObservableCollection<TabItemModel> Tabs { get; } = new();

    /// <summary>
    /// Set by OpenTab to the tab it finds or adds, and by CloseTab when the selected tab goes away.
    /// </summary>
    [ObservableProperty] private TabItemModel? _selectedTab;

    /// <summary>The last caller-ID call, shown in the status bar.</summary>
    [ObservableProperty] private CidCallInfo? _lastCid;

    /// <summary>Asks the window to show the last caller-ID toast again.</summary>
    public event Action? ShowCidRequested;

    /// <summary>
    /// Only stores its arguments, so no tab exists until OpenTab is called.
    /// </summary>
    public MainViewModel(AppState appState, ConnectionService connection, CidListenerService cid, IServiceProvider services)
    {
        AppState   = appState;
        Connection = connection;
        Cid        = cid;
        _services  = services;
    }

    /// <summary>Selects the open tab of this tag, or creates, adds and selects it.</summary>
    public void OpenTab(string key, string title)
    {
        // Keys are compared with ordinary, case-sensitive string equality, so a tag written with
        // different casing counts as a different tab.
        var open = Tabs.FirstOrDefault(t => t.Key == key);
        // Re-opening an open tag only selects it: the page is not rebuilt and the title argument
        // is ignored, so the first title stays.
        if (open != null)
        {
            SelectedTab = open;
            return;
        }

        object content;
        // The dictionary uses the default comparer, which is case-sensitive, so "v_mtig" misses
        // "V_MTIG" and gets a placeholder.
        if (Screens.TryGetValue(key, out var screen))
        {
            // A new page is built each time a tag opens, so a tab that is closed and opened again
            // starts with a fresh page.
            content = screen.Page();
            // The view model is set only when one is mapped and the page is a FrameworkElement;
            // S_STYLE maps null, so its page keeps its own DataContext. If the mapped type is not
            // registered, GetRequiredService throws and OpenTab exits before any tab is added.
            if (screen.Vm != null && content is System.Windows.FrameworkElement fe)
                fe.DataContext = _services.GetRequiredService(screen.Vm);
        }
        else
        {
            // Here the tab content is the view model object itself, not a page, so whatever shows
            // tab content must also handle this type.
            var ph = _services.GetRequiredService<TabPlaceholderViewModel>();
            ph.Key     = key;
            ph.Title   = title;
            ph.Message = $"'{title}' 화면이 없습니다. ({key})";
            content = ph;
        }

        // The tab is added before it is selected, so SelectedTab always points into Tabs.
        var tab = new TabItemModel { Key = key, Header = title, Content = content };
        Tabs.Add(tab);
        SelectedTab = tab;
    }

    /// <summary>
    /// The generated CloseTabCommand passes the tab to close as its parameter.
    /// </summary>
    [RelayCommand]
    private void CloseTab(TabItemModel? tab)
    {
        if (tab == null) return;
        int idx = Tabs.IndexOf(tab);
        // A tab that is not in Tabs, such as one already closed, is ignored.
        if (idx < 0) return;
        Tabs.RemoveAt(idx);
        // Selection moves only if the closed tab was the selected one or nothing was selected. The
        // index is the closed tab's position, clamped to the new last index. Closing B (idx 1)
        // from [A,B,C] gives [A,C], and Min(1,1)=1 selects C. Closing C (idx 2) gives [A,B], and
        // Min(2,1)=1 selects B.
        if (SelectedTab == null || SelectedTab == tab)
            SelectedTab = Tabs.Count == 0 ? null : Tabs[Math.Min(idx, Tabs.Count - 1)];
    }

    /// <summary>
    /// Updating LastCid raises a change notice, so the status bar refreshes without further calls.
    /// </summary>
    public void SetLastCid(CidCallInfo call) => LastCid = call;

    /// <summary>
    /// The generated ShowCidCommand does nothing when no window has subscribed to ShowCidRequested.
    /// </summary>
    [RelayCommand]
    private void ShowCid() => ShowCidRequested?.Invoke();

    /// <summary>"jdate xkey jname" of the caller's newest order, or null.</summary>
    public async Task<string?> QueryLastOrdTextAsync(string phone)
    {
        // A blank or whitespace-only number returns null without querying, so an empty caller ID
        // cannot match orders that have empty phone fields.
        if (string.IsNullOrWhiteSpace(phone)) return null;
        try
        {
            // The one @p value is matched against both phone columns. Sorting by jdate descending
            // with LIMIT 1 keeps only the newest order; ties on jdate have no defined order.
            var dt = await CalrirenDB.DtAsync(
                "SELECT xkey, jdate, jname FROM ord WHERE jtel = @p OR btel = @p ORDER BY jdate DESC LIMIT 1",
                ("@p", (object)phone));
            // A caller with no order gets null, the same result as a blank number.
            if (dt.Rows.Count == 0) return null;
            var r = dt.Rows[0];
            // The three parts are joined with single spaces, and Trim drops the spare space when
            // the first or last part is empty. Empty jdate, xkey "A1" and empty jname give " A1 ",
            // which becomes "A1". An empty middle part still leaves a double space.
            return $"{Calriren.CalrirenNull(r["jdate"])} {Calriren.CalrirenNull(r["xkey"])} {Calriren.CalrirenNull(r["jname"])}".Trim();
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so a failed query returns null just like "no
            // order", and the caller cannot tell the two apart.
            CalrirenLog.Write("[CID] 주문 검색 오류: " + ex.Message);
            return null;
        }
    }
}
