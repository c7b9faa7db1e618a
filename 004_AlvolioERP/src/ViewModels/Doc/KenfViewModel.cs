/*
 * Drives a quotation editing screen: a searchable list of kenf headers read straight from the
 * database, plus a header-and-detail editor whose ksan rows live in Items and are totalled by
 * Recalculate. Selecting a list row loads that record in Edit mode. NewAsync, CopyFromKcodeAsync
 * and InitFromJumuAsync fill the same fields as an unsaved New draft with a predicted kcode. Save,
 * delete and customer-price actions are not written to the database here; they build delimited
 * text packets, send them through the TCP service and wait for OnTcpPacket to resolve a shared
 * TaskCompletionSource matched on the pending gu code. The Loading flag is raised around bulk
 * assignments so programmatic changes do not mark the form dirty, and printing renders the current
 * fields through a K print form into a FixedDocument.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.Views.Dialogs;
using Alvolio.Windows.WPF;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 견적서(Kenf) ViewModel — N+1 스타일 마스터/디테일.
/// 입력·수정·삭제는 서버(kenf 모듈) 경유. 조회만 CalrirenDB 직접.
/// </summary>
public partial class KenfViewModel : DirtyTrackingViewModel
{
    /// <summary>
    /// The TCP service carries every save, delete and price packet; the constructor subscribes
    /// OnTcpPacket to its PacketReceived event so server replies can complete the pending request.
    /// </summary>
    private readonly TcpClientService _tcp;
    /// <summary>
    /// Only consulted by RequireServer, which refuses server-bound actions while IsServerReady is
    /// false.
    /// </summary>
    private readonly ConnectionService _connection;
    private readonly AppState _appState;
    /// <summary>
    /// May be null (optional constructor argument, and the preview factory omits it). Most checks
    /// then fall back to allowing the action through "?? true", but the print-unlock and
    /// customer-price checks fall back to false and the old-date check to "not locked".
    /// </summary>
    private readonly PermissionService _perm;

    /// <summary>
    /// Shared column list for every sang query in this class, so BuildSangRow can read the same
    /// named columns whether rows come from the auto-pick or the search popup.
    /// </summary>
    private const string SangColumns =
        "scode, sname, kug, unit, tg, ig, jeg, jum, bar, bo, bigo, gem1, gem2, gem3, gem4, gem5, gem6, gem7";

    // ─── 조회 권한 bindable wrapper (View 가 IsVisible 로 사용) ─────────
    /// <summary>조회 권한 여부. 견적.조회 perm 기반 (권한 정보 없으면 true).</summary>
    public bool CanViewKenf => _perm?.Has("견적.조회") ?? true;
    /// <summary>
    /// Delegates the refresh of the date-lock base date to the permission service; with no service
    /// it returns an already completed task so callers can always await it.
    /// </summary>
    public Task RefreshLockAsync() => _perm?.RefreshLockBaseDateAsync() ?? Task.CompletedTask;

    // ─── Mode ────────────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModeLabel))]
    [NotifyPropertyChangedFor(nameof(ModeBrush))]
    [NotifyPropertyChangedFor(nameof(ModeBadgeVisibility))]
    [NotifyPropertyChangedFor(nameof(IsEditorNew))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(EstimateShippingCostCommand))]
    private EditMode _mode;

    /// <summary>배지 라벨 바인딩용 (false = 수정 모드, true = 신규).</summary>
    public bool IsEditorNew => Mode == EditMode.New;

    /// <summary>★ 미저장 표시 — DirtyTrackingViewModel.IsDirty 변경 시 재평가.</summary>
    public string DirtyBadge => IsDirty ? "· 저장되지 않음" : "";

    /// <summary>
    /// Raised by the base class whenever IsDirty changes; DirtyBadge is computed, so its change
    /// notification has to be sent by hand here or the unsaved marker would never update.
    /// </summary>
    protected override void OnIsDirtySet(bool value)
        => OnPropertyChanged(nameof(DirtyBadge));

    /// <summary>배지 텍스트.</summary>
    public string ModeLabel => Mode switch
    {
        EditMode.New  => "● 신규 입력중",
        EditMode.Edit => "● 수정중",
        _             => "",
    };

    /// <summary>배지 색. 신규 = Fluent Blue(#1976D2), 수정 = Orange(#F57C00).</summary>
    public Brush ModeBrush => Mode switch
    {
        EditMode.New  => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x19, 0x76, 0xD2)),
        EditMode.Edit => new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x7C, 0x00)),
        _             => Brushes.Transparent,
    };

    /// <summary>
    /// The badge is hidden only when no record is open (EditMode.None), so it appears for both New
    /// and Edit.
    /// </summary>
    public Visibility ModeBadgeVisibility => Mode == EditMode.None
        ? Visibility.Collapsed : Visibility.Visible;

    // ─── 조회 리스트 ─────────────────────────────────────────
    [ObservableProperty] private int _searchMode = 0;
    /// <summary>
    /// Interpreted by BuildSearchSql according to SearchMode: a starting kcode in mode 0, a bg2
    /// pattern in mode 2, a customer name pattern otherwise; a leading '*' switches the pattern to
    /// contains-match.
    /// </summary>
    [ObservableProperty] private string _searchText = "";
    /// <summary>
    /// Setting this (by the user or by SaveAsync after a refresh) immediately loads the chosen
    /// record through OnSelectedRowChanged.
    /// </summary>
    [ObservableProperty] private KenfListRow? _selectedRow;

    /// <summary>
    /// Holds the result of the last RefreshAsync only; it is rebuilt from scratch on each refresh
    /// and never edited in place.
    /// </summary>
    public ObservableCollection<KenfListRow> Rows { get; } = new();

    /// <summary>
    /// Fire-and-forget load: the task is discarded, so LoadRecordAsync reports its own failures
    /// through StatusText rather than throwing to the binding.
    /// </summary>
    partial void OnSelectedRowChanged(KenfListRow? value)
    {
        // A null selection (for example NewAsync clearing SelectedRow) must not reload anything,
        // so the editor keeps whatever it currently shows.
        if (value == null) return;
        _ = LoadRecordAsync(value.Kcode);
    }

    // ─── 헤더 편집 필드 ──────────────────────────────────────
    [ObservableProperty] private string _kcodeText = "";
    /// <summary>
    /// Kept as text because it is bound to an editable box; every consumer parses it with
    /// CalrirenInt, and a value that does not parse as positive is treated as "no customer".
    /// </summary>
    [ObservableProperty] private string _codeText = "";
    [ObservableProperty] private string _cname = "";
    [ObservableProperty] private string _tel = "";
    [ObservableProperty] private string _fax = "";
    [ObservableProperty] private string _hTel = "";
    // 상호 정보 (gere 조인)
    [ObservableProperty] private string _gereBsaup = "";
    /// <summary>
    /// The Gere* fields mirror business-registration columns of the joined gere row; they are
    /// filled by LoadRecordAsync and LookupCustomerAsync and cleared by NewAsync.
    /// </summary>
    [ObservableProperty] private string _gereBname = "";
    [ObservableProperty] private string _gereBdepo = "";
    [ObservableProperty] private string _gereBut = "";
    [ObservableProperty] private string _gereBuj = "";
    [ObservableProperty] private string _gereBjuso = "";
    /// <summary>
    /// Sent as yyyy-MM-dd in the save packet and checked against the date lock in SaveAsync; new
    /// drafts and copies reset it to today.
    /// </summary>
    [ObservableProperty] private DateTime _kday = DateTime.Today;
    [ObservableProperty] private string _bigo1 = "";
    [ObservableProperty] private string _bigo2 = "";
    [ObservableProperty] private string _bg1 = "";
    [ObservableProperty] private string _bg2 = "";
    [ObservableProperty] private string _bg3 = "";
    [ObservableProperty] private string _bg4 = "";
    [ObservableProperty] private string _bg5 = "";
    [ObservableProperty] private string _bg = "";

    /// <summary>
    /// Every change of the project name (bg2) starts a debounced suggestion lookup; the null guard
    /// keeps Trim in TriggerSuggestAsync from failing when a binding pushes null.
    /// </summary>
    partial void OnBg2Changed(string value) => _ = TriggerSuggestAsync(value ?? "");

    // ─── Combobox ────────────────────────────────────────────
    public ObservableCollection<string> GubuItems { get; } =
        new() { "발 행", "계 약", "판 매", "보 류", "취 소" };
    /// <summary>
    /// The index of each entry is the stored vx code that Recalculate switches on: 0 and 3 add no
    /// tax, 1 adds 10%, 2 treats the sum as tax-inclusive, 4 lets the user type the tax.
    /// </summary>
    public ObservableCollection<string> VxItems { get; } =
        new() { "별 도", "청 구", "포 함", "없 음", "수 정" };

    /// <summary>
    /// Filled from gere.sg on load or from the customer picker; used only to label the price source
    /// in ApplySang status messages.
    /// </summary>
    [ObservableProperty] private int _customerSg = 0;   // gere.sg: 0=표준, 그 외=단가구분

    /// <summary>
    /// Stored index into GubuItems; saved as-is in the header packet.
    /// </summary>
    [ObservableProperty] private int _gubu = 0;
    /// <summary>
    /// Defaults to 1 so a fresh form adds 10% tax; NewAsync resets it to the same value.
    /// </summary>
    [ObservableProperty] private int _vx = 1;

    /// <summary>세액 직접 입력 가능 여부 (Vx = 수정).</summary>
    public bool IsVatEditable => Vx == 4;

    /// <summary>
    /// Changing the tax mode must recompute Gs, Vat and Hap at once and toggle whether the Vat box
    /// is editable; it also counts as a user edit.
    /// </summary>
    partial void OnVxChanged(int value)
    {
        OnPropertyChanged(nameof(IsVatEditable));
        Recalculate();
        MarkDirty();
    }

    // ─── 합계 ────────────────────────────────────────────────
    [ObservableProperty] private decimal _gs;    // 공급가액
    /// <summary>
    /// Normally computed by Recalculate; only when Vx is 4 does a value set from outside survive,
    /// because that branch leaves Vat untouched.
    /// </summary>
    [ObservableProperty] private decimal _vat;   // 세액
    /// <summary>
    /// Hap is always Gs plus Vat, except in tax-inclusive mode where it equals the raw line sum.
    /// </summary>
    [ObservableProperty] private decimal _hap;   // 합계

    // ─── 회사(sup) 콤보 — 견적서 작성 회사 선택 ────────────
    public ObservableCollection<CompanyItem> Companies { get; } = new();
    /// <summary>
    /// Chooses the company code written into the save packet; when it is null BuildSavePacket falls
    /// back to AppState.CompanyNo and then to "00".
    /// </summary>
    [ObservableProperty] private CompanyItem? _selectedCompany;

    // ─── 그리드 ──────────────────────────────────────────────
    public ObservableCollection<KsanItem> Items { get; } = new();
    /// <summary>
    /// The grid's current row; InsertRow, CopyRow, RestoreRow, RemoveRow and OpenProductEdit all
    /// act relative to it.
    /// </summary>
    [ObservableProperty] private KsanItem? _selectedItem;
    partial void OnSelectedItemChanged(KsanItem? value) =>
        OnPropertyChanged(nameof(HasSelectedItem));
    /// <summary>
    /// Computed from SelectedItem, so OnSelectedItemChanged above has to raise its change
    /// notification manually.
    /// </summary>
    public bool HasSelectedItem => SelectedItem != null;

    // ─── 원가 보기 ───────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CostColumnVisibility))]
    [NotifyPropertyChangedFor(nameof(CostSummaryVisibility))]
    private bool _showCost;
    /// <summary>
    /// Both cost visibilities follow ShowCost and are refreshed by the NotifyPropertyChangedFor
    /// attributes on that field.
    /// </summary>
    public Visibility CostColumnVisibility => ShowCost ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CostSummaryVisibility => ShowCost ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Cost is rounded per line before summing, half away from zero, matching the igem value
    /// written by BuildSavePacket; for example Su 3 × Ig 1234.5 = 3703.5 contributes 3704.
    /// </summary>
    public decimal CostTotal => Items.Sum(k => Math.Round(k.Su * k.Ig, 0, MidpointRounding.AwayFromZero));
    /// <summary>
    /// Profit is supply amount minus cost; Recalculate re-raises both totals because neither is an
    /// observable field.
    /// </summary>
    public decimal ProfitTotal => Gs - CostTotal;

    // ─── 상태 ────────────────────────────────────────────────
    [ObservableProperty] private int _recordCount;
    /// <summary>
    /// Besides informing the user, LoadAsync inspects this text for the "조회 실패" prefix to decide
    /// whether the refresh succeeded.
    /// </summary>
    [ObservableProperty] private string _statusText = "준비";
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Set from kenf.prtck on load; when PrtCk checking is on, SaveAsync and DeleteAsync block
    /// changes to a print-locked quote unless the user is master or holds 견적.인쇄해제.
    /// </summary>
    [ObservableProperty] private bool _isPrintLocked;

    // ─── 자동완성 드롭다운 (bg2 입력 중) ──────────────────────
    public ObservableCollection<KenfSuggestion> Suggestions { get; } = new();
    /// <summary>
    /// Opened only when the last suggestion query returned at least one row; applying or closing a
    /// suggestion resets it.
    /// </summary>
    [ObservableProperty] private bool _isSuggestOpen;

    /// <summary>
    /// Holds the token of the most recent suggestion request; each new keystroke cancels the
    /// previous one so only the latest query can publish results.
    /// </summary>
    private CancellationTokenSource? _suggestCts;

    /// <summary>
    /// At most one server request is in flight: save, delete and price each create this before
    /// sending and null it in their finally block, and OnTcpPacket ignores any packet while it is
    /// null.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource<string>? _pendingTcs;
    /// <summary>
    /// The gu code (A, U, D or G) of the in-flight request; a reply completes the request only if
    /// it echoes this same code.
    /// </summary>
    private string _pendingGu = "";
    /// <summary>
    /// Decides whether SaveAsync sends an insert ("A", kcode 0) or an update ("U", current kcode);
    /// it is kept separately from Mode and both are switched together.
    /// </summary>
    private bool _isNewMode = false;
    /// <summary>
    /// One-level undo buffer: RemoveRow overwrites it with a clone of each removed row and
    /// RestoreRow empties it after use.
    /// </summary>
    private KsanItem? _deletedRowBackup;
    private int _deletedRowIndex = -1;

    // ─── 탭 임베드 여부 ──────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ListColumnWidth))]
    [NotifyPropertyChangedFor(nameof(SplitterColumnWidth))]
    [NotifyPropertyChangedFor(nameof(ListPaneVisibility))]
    [NotifyPropertyChangedFor(nameof(SearchHeaderVisibility))]
    [NotifyPropertyChangedFor(nameof(StatusBarVisibility))]
    private bool _isEmbeddedEditor;

    /// <summary>
    /// Raised after a successful save or delete when the editor is embedded in a tab, so the host
    /// can close the tab instead of refreshing a list that is hidden.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// In embedded mode the list column and splitter collapse to zero width, leaving only the
    /// editor visible.
    /// </summary>
    public GridLength ListColumnWidth => IsEmbeddedEditor ? new GridLength(0) : new GridLength(360);
    public GridLength SplitterColumnWidth => IsEmbeddedEditor ? new GridLength(0) : new GridLength(6);
    public Visibility ListPaneVisibility => IsEmbeddedEditor ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SearchHeaderVisibility => IsEmbeddedEditor ? Visibility.Collapsed : Visibility.Visible;
    public Visibility StatusBarVisibility => IsEmbeddedEditor ? Visibility.Collapsed : Visibility.Visible;

    // ─── 인쇄 제목 콤보 ──────────────────────────────────
    public ObservableCollection<string> PrintTitleOptions { get; } =
        new() { "", "거래명세서", "납품서", "견적서", "청구서", "내역서" };

    /// <summary>
    /// Title shown in the print popup; an empty choice falls back to "견적서" before SpaceOutTitle
    /// formats it.
    /// </summary>
    [ObservableProperty] private string selectedPrintTitle = "견적서";
    [ObservableProperty] private string _printPrinterName = "";

    /// <summary>견적서 인쇄 양식 선택 목록 (팝업 콤보 용).</summary>
    public ObservableCollection<Infrastructure.PrintFormEntry> PrintTemplateOptions { get; } = new();
    /// <summary>현재 선택된 양식. Preview/Print 가 이 양식으로 렌더.</summary>
    [ObservableProperty] private Infrastructure.PrintFormEntry? selectedPrintTemplate;

    /// <summary>
    /// Persists the chosen form name so LoadPrintTemplatesAsync can reselect it next time; failures
    /// to store it are ignored and do not block selection.
    /// </summary>
    partial void OnSelectedPrintTemplateChanged(Infrastructure.PrintFormEntry? value)
    {
        if (value != null)
            try { CalrirenPgSet.KenfFormName = value.PfName; } catch { }
    }

    /// <summary>PrintFormRepository 에서 K 양식 목록 로드 후 기본 양식 선택.</summary>
    public async Task LoadPrintTemplatesAsync()
    {
        // The outer catch guarantees the popup ends with an empty list and no selection instead of
        // an exception if anything after loading fails.
        try
        {
            // Cleared first so repeated calls do not append duplicate entries.
            PrintTemplateOptions.Clear();
            // PrintFormRepository 에서 K 양식 로드.
            try
            {
                // A load failure is swallowed by the inner catch; selection below then runs
                // against an empty list and yields null.
                var list = await PrintFormRepository.LoadListAsync("K");
                // Forms flagged PfDf descending come first, then by code, so a default form heads
                // the list.
                foreach (var f in list.OrderByDescending(f => f.PfDf).ThenBy(f => f.PfCode))
                    PrintTemplateOptions.Add(new Infrastructure.PrintFormEntry
                    {
                        PfId = f.PfId, PfName = f.PfName,
                        IsDefault = f.PfDf == 1,
                        NewPfCode = f.PfCode, NewPfType = "K",
                    });
            }
            catch (Exception) { }

            // 기본 양식, 없으면 저장된 양식, 없으면 첫 항목.
            var saved = CalrirenPgSet.KenfFormName;
            // Priority is the flagged default form, then the form whose name was last saved, then
            // whatever is first; with no forms at all the selection becomes null.
            SelectedPrintTemplate = PrintTemplateOptions.FirstOrDefault(e => e.IsDefault)
                                 ?? PrintTemplateOptions.FirstOrDefault(e => e.PfName == saved)
                                 ?? PrintTemplateOptions.FirstOrDefault();
        }
        catch (Exception)
        {
            // Reset to a consistent empty state so the print commands fall back to their own form
            // lookup.
            PrintTemplateOptions.Clear();
            SelectedPrintTemplate = null;
        }
    }

    /// <summary>3~5자 문서 제목을 글자 사이 띄워 넓은 폼에 맞춤. 문서 제목 인쇄 시 사용.</summary>
    private static string SpaceOutTitle(string s)
    {
        // A blank title still prints as the standard spaced quotation heading.
        if (string.IsNullOrWhiteSpace(s)) return "견   적   서";
        // Trimmed before measuring so surrounding spaces do not push a 5-character title over the
        // limit.
        s = s.Trim();
        // 3자 미만 또는 5자 초과 제목은 그대로 둠.
        if (s.Length < 3 || s.Length > 5) return s;
        // Each character is joined with three spaces, e.g. "견적서" becomes "견   적   서" and the
        // 5-character "거래명세서" likewise gets four gaps; 2- or 6-character titles are returned
        // unchanged.
        return string.Join("   ", s.Select(c => c.ToString()));
    }

    /// <summary>
    /// The permission service is optional; tcp may be null only in the design-time path, where no
    /// packet subscription is made.
    /// </summary>
    public KenfViewModel(
        TcpClientService tcp,
        ConnectionService connection,
        AppState appState,
        PermissionService permissionService = null)
    {
        _tcp = tcp;
        _connection = connection;
        _appState = appState;
        _perm = permissionService;
        // Without this subscription server replies would never reach OnTcpPacket and every save or
        // delete would end in the timeout branch.
        if (_tcp != null)
            _tcp.PacketReceived += OnTcpPacket;

        // Watching the collection lets row additions and removals re-total the document and attach
        // per-row change handlers.
        Items.CollectionChanged += OnItemsChanged;
    }

    /// <summary>디자인 타임 Preview 용 factory.</summary>
    public static KenfViewModel CreateForPreview()
    {
        // Design-time only: the null services mean any server or database action on this instance
        // will not work; it exists to show SetDummyData in the designer.
        var vm = new KenfViewModel(null!, null!, null!);
        vm.SetDummyData();
        return vm;
    }

    // ─── 행 변경 시 Recalc + no1 ────────────────────────────
    private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Each added row gets a property handler so edits to quantity or prices re-total
        // immediately.
        if (e.NewItems != null)
            foreach (KsanItem it in e.NewItems)
                it.PropertyChanged += OnItemPropertyChanged;

        // Removed rows are detached so a row object no longer in the grid cannot trigger
        // recalculation or dirty marks.
        if (e.OldItems != null)
            foreach (KsanItem it in e.OldItems)
                it.PropertyChanged -= OnItemPropertyChanged;

        // The totals are recomputed on every structural change, including clears during loading;
        // dirty marking is skipped only when no record is open.
        Recalculate();
        if (Mode != EditMode.None) MarkDirty();
    }

    /// <summary>
    /// Called for every property change on any attached KsanItem, including changes made by loaders
    /// and lookups.
    /// </summary>
    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only quantity and the two unit prices affect Gs, Vat, CostTotal and ProfitTotal, so only
        // they trigger Recalculate.
        if (e.PropertyName == nameof(KsanItem.Su)
         || e.PropertyName == nameof(KsanItem.Tg)
         || e.PropertyName == nameof(KsanItem.Ig))
        {
            Recalculate();
            if (Mode != EditMode.None) MarkDirty();
        }
        else if (!Loading && Mode != EditMode.None)
        {
            // Other row fields mark the form dirty only when not loading, so loaders that fill
            // rows inside a Loading block do not flag the record as edited.
            MarkDirty();
        }

        // 자동 행 추가 — 마지막 행에서 값 입력 시
        if (e.PropertyName is nameof(KsanItem.Scode) or nameof(KsanItem.Sname)
                            or nameof(KsanItem.Kug)   or nameof(KsanItem.Su)
                            or nameof(KsanItem.Tg))
        {
            // Typing into code, name, spec, quantity or price of the last row lets the helper
            // append a fresh blank row (numbered Count + 1, print flag 1), keeping one empty row
            // at the bottom for further entry.
            Alvolio.ERP.Helpers.GridAutoExpand.AutoAddIfNeeded(Items, sender,
                () => new KsanItem { No1 = Items.Count + 1, Prt = 1 },
                it => !IsItemValid(it));
        }
    }

    /// <summary>
    /// Turns any bound header edit into a dirty mark without wiring each property separately; the
    /// base notification is always raised first so bindings update even when dirty marking is
    /// skipped.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Loading, a null name (all-properties refresh) and the None mode all mean the change is
        // not a user edit of an open record.
        if (Loading) return;
        if (e.PropertyName == null) return;
        if (Mode == EditMode.None) return;
        switch (e.PropertyName)
        {
            // These names are status, totals, list state or fields that lookups overwrite
            // programmatically (customer name, phone, fax, kcode), so they are excluded;
            // LookupCustomerAsync and ApplyCustomer call MarkDirty themselves after filling them.
            case nameof(StatusText) or nameof(DirtyBadge) or nameof(SearchMode) or nameof(SearchText)
              or nameof(Gs) or nameof(Vat) or nameof(Hap) or nameof(Tel) or nameof(Fax)
              or nameof(RecordCount) or nameof(SelectedRow) or nameof(IsBusy) or nameof(Mode)
              or nameof(Rows) or nameof(IsDirty) or nameof(ModeLabel) or nameof(ModeBrush)
              or nameof(KcodeText) or nameof(ModeBadgeVisibility) or nameof(Items)
              or nameof(Cname) or nameof(SelectedItem):
                return;
        }
        // Any other header property, such as dates, remarks, Gubu or the selected company, counts
        // as a user edit.
        MarkDirty();
    }

    // ════════════════════════════════════════════════════════
    //  LoadAsync (리스트 로드)
    // ════════════════════════════════════════════════════════

    public async Task LoadAsync()
    {
        // Companies are loaded before the list so the company combo has entries when a record is
        // later selected and matched by com.
        IsBusy = true;
        try
        {
            await LoadCompaniesAsync();
            await RefreshAsync();
            // RefreshAsync reports errors only through StatusText, so the prefix check keeps its
            // failure message instead of replacing it with a success summary.
            if (!StatusText.StartsWith("조회 실패"))
                StatusText = $"로드 완료 — {RecordCount}건 (최근순)";
        }
        catch (Exception ex)
        {
            // Reached only for errors thrown outside RefreshAsync, in practice by
            // LoadCompaniesAsync code not covered by its own catch.
            StatusText = $"로드 실패: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Refills the company combo and preselects the login company; errors leave the combo as filled
    /// so far and only update the status text.
    /// </summary>
    public async Task LoadCompaniesAsync()
    {
        try
        {
            // Cleared so a second call does not duplicate companies.
            Companies.Clear();
            var dt = await CalrirenDB.DtAsync("SELECT com, cname FROM company ORDER BY com");
            foreach (DataRow r in dt.Rows)
                Companies.Add(new CompanyItem
                {
                    Com   = Calriren.CalrirenNull(r["com"]).Trim(),
                    Cname = Calriren.CalrirenNull(r["cname"]).Trim(),
                });

            // AppState.CompanyNo(로그인 회사) 로 기본 선택
            var curCom = (_appState?.CompanyNo ?? "").Trim();
            // Company codes are compared both as given and left-padded to two digits, so a
            // CompanyNo of "1" matches a row whose com is "01".
            CompanyItem? match = null;
            foreach (var c in Companies)
                if (c.Com == curCom || c.Com == curCom.PadLeft(2, '0')) { match = c; break; }
            // Falls back to the first company, or to null when the table is empty.
            SelectedCompany = match ?? (Companies.Count > 0 ? Companies[0] : null);
        }
        catch (Exception ex)
        {
            StatusText = $"회사 목록 로드 실패: {ex.Message}";
        }
    }

    /// <summary>
    /// Rebuilds Rows from kenf joined to gere using the current search settings; it is also run
    /// after a successful save or delete to show the change.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // BuildSearchSql returns the statement and, for name searches, the LIKE pattern bound
            // as @p; a null pattern means the statement has no parameter.
            string sql = BuildSearchSql(out string? pattern);
            DataTable dt = pattern == null
                ? await CalrirenDB.DtAsync(sql)
                : await CalrirenDB.DtAsync(sql, ("@p", pattern));

            // Rows are rebuilt only after the query succeeds, so a failed query leaves the
            // previous list on screen.
            Rows.Clear();
            foreach (DataRow r in dt.Rows)
            {
                // The name and bg2 columns are read only if present, so a result without them
                // yields empty strings instead of a column exception.
                Rows.Add(new KenfListRow
                {
                    Kcode = Calriren.CalrirenInt(r["kcode"]),
                    Code  = Calriren.CalrirenInt(r["code"]),
                    Cname = dt.Columns.Contains("name") ? Calriren.CalrirenNull(r["name"]) : "",
                    Kday  = Calriren.CalrirenNull(r["kday"]),
                    Gs    = Calriren.CalrirenDec(r["gs"]),
                    Vat   = Calriren.CalrirenDec(r["vat"]),
                    Bg2   = dt.Columns.Contains("bg2") ? Calriren.CalrirenNull(r["bg2"]) : "",
                });
            }
            // RecordCount mirrors the list size, capped by the LIMIT in the search statement.
            RecordCount = Rows.Count;
            StatusText = $"조회 {RecordCount}건";
        }
        catch (Exception ex)
        {
            StatusText = $"조회 실패: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Produces the list query from SearchText and SearchMode and returns the LIKE pattern, if any,
    /// through the out parameter.
    /// </summary>
    private string BuildSearchSql(out string? pattern)
    {
        pattern = null;
        // Whitespace-only input counts as empty and shows the newest quotes.
        string txt = (SearchText ?? "").Trim();
        // The LEFT JOIN keeps quotes whose customer code has no gere row; their name column is
        // simply null.
        const string base_ = "SELECT K.kcode, K.code, K.kday, K.gs, K.vat, K.bg2, G.name " +
                             "FROM kenf K LEFT JOIN gere G ON K.code = G.code ";

        // No search text: the 100 highest kcodes, newest first.
        if (string.IsNullOrEmpty(txt))
            return base_ + "ORDER BY K.kcode DESC LIMIT 100";

        // Mode 0 lists quotes from the typed number upward, ascending, up to 200; text that does
        // not parse produces whatever CalrirenInt returns for it.
        if (SearchMode == 0)   // 전표번호 이상
        {
            // The number is parsed before being placed into the SQL text, so only a numeric value
            // is inserted.
            long no = Calriren.CalrirenInt(txt);
            return base_ + $"WHERE K.kcode >= {no} ORDER BY K.kcode ASC LIMIT 200";
        }
        else if (SearchMode == 2)   // 프로젝트 명
        {
            // A leading '*' makes a contains-match: "*abc" becomes "%abc%", while "abc" becomes
            // the prefix pattern "abc%".
            pattern = txt.StartsWith("*")
                ? "%" + txt.Substring(1) + "%"
                : txt + "%";
            return base_ + "WHERE K.bg2 LIKE @p ORDER BY K.kcode DESC LIMIT 200";
        }
        else   // 거래처 명
        {
            // Every mode other than 0 and 2 searches by customer name with the same pattern rule.
            pattern = txt.StartsWith("*")
                ? "%" + txt.Substring(1) + "%"
                : txt + "%";
            return base_ + "WHERE G.name LIKE @p ORDER BY K.kcode DESC LIMIT 200";
        }
    }

    // ─── LoadRecordAsync ─────────────────────────────────────
    public async Task LoadRecordAsync(long kcode)
    {
        // Loads one quote header and its lines into the editor and ends in Edit mode with the
        // dirty flag cleared.
        IsBusy = true;
        try
        {
            // Loading stays set for the whole load and is reset in finally, including the early
            // "header 없음" return, so none of the assignments below count as edits.
            Loading = true;

            // A loaded record is an existing quote, so the next save sends an update packet.
            _isNewMode = false;

            // The header query joins gere and renames its columns with aliases (cname, gsg, g_*)
            // so they do not collide with kenf's own columns selected by K.*.
            DataTable dtH = await CalrirenDB.DtAsync(
                "SELECT K.*, G.name AS cname, G.tel, G.htel, G.fax, G.sg AS gsg, " +
                "       G.bsaup AS g_bsaup, G.bname AS g_bname, G.bdepo AS g_bdepo, " +
                "       G.but AS g_but, G.buj AS g_buj, G.bjuso AS g_bjuso " +
                "FROM kenf K LEFT JOIN gere G ON K.code=G.code WHERE K.kcode=@k",
                ("@k", kcode));

            // An unknown kcode leaves the previous record's fields in place and only reports the
            // missing header.
            if (dtH.Rows.Count == 0) { StatusText = "헤더 없음"; return; }

            DataRow hr = dtH.Rows[0];

            // KcodeText is set from the requested number rather than the row, so it matches what
            // the caller selected.
            KcodeText   = kcode.ToString();
            CodeText    = Calriren.CalrirenNull(hr["code"]);
            Cname       = dtH.Columns.Contains("cname") ? Calriren.CalrirenNull(hr["cname"]) : "";
            Tel         = dtH.Columns.Contains("tel")   ? Calriren.CalrirenNull(hr["tel"])   : "";
            HTel        = dtH.Columns.Contains("htel")  ? Calriren.CalrirenNull(hr["htel"])  : "";
            Fax         = dtH.Columns.Contains("fax")   ? Calriren.CalrirenNull(hr["fax"])   : "";
            GereBsaup   = dtH.Columns.Contains("g_bsaup") ? Calriren.CalrirenNull(hr["g_bsaup"]) : "";
            GereBname   = dtH.Columns.Contains("g_bname") ? Calriren.CalrirenNull(hr["g_bname"]) : "";
            GereBdepo   = dtH.Columns.Contains("g_bdepo") ? Calriren.CalrirenNull(hr["g_bdepo"]) : "";
            GereBut     = dtH.Columns.Contains("g_but")   ? Calriren.CalrirenNull(hr["g_but"])   : "";
            GereBuj     = dtH.Columns.Contains("g_buj")   ? Calriren.CalrirenNull(hr["g_buj"])   : "";
            GereBjuso   = dtH.Columns.Contains("g_bjuso") ? Calriren.CalrirenNull(hr["g_bjuso"]) : "";
            // A missing customer row gives sg 0, the standard price class.
            CustomerSg  = dtH.Columns.Contains("gsg") ? Calriren.CalrirenInt(hr["gsg"]) : 0;
            // An unparsable date becomes today, see ParseKday.
            Kday        = ParseKday(Calriren.CalrirenNull(hr["kday"]));
            Bigo1       = Calriren.CalrirenNull(hr["bigo1"]);
            Bigo2       = Calriren.CalrirenNull(hr["bigo2"]);
            Bg1         = Calriren.CalrirenNull(hr["bg1"]);
            Bg2         = Calriren.CalrirenNull(hr["bg2"]);
            Bg3         = Calriren.CalrirenNull(hr["bg3"]);
            Bg4         = Calriren.CalrirenNull(hr["bg4"]);
            Bg5         = Calriren.CalrirenNull(hr["bg5"]);
            Bg          = Calriren.CalrirenNull(hr["bg"]);
            Gubu        = Calriren.CalrirenInt(hr["gubu"]);
            // Vx is assigned before Vat so the tax-mode handler runs first; the stored Vat
            // survives the final Recalculate only when Vx is 4, because every other branch
            // recomputes it.
            Vx          = Calriren.CalrirenInt(hr["vx"]);
            Vat         = Calriren.CalrirenDec(hr["vat"]);
            // Treated as locked only when the prtck column exists and holds exactly 1.
            IsPrintLocked = dtH.Columns.Contains("prtck") && Calriren.CalrirenInt(hr["prtck"]) == 1;

            // 회사(sup) 콤보 — 견적서의 com 으로 매칭
            var compKenf = dtH.Columns.Contains("com") ? Calriren.CalrirenNull(hr["com"]).Trim() : "";
            // Uses the same two-digit padding rule as LoadCompaniesAsync; when nothing matches,
            // the combo keeps its current company.
            CompanyItem? matchCo = null;
            foreach (var c in Companies)
                if (c.Com == compKenf || c.Com == compKenf.PadLeft(2, '0')) { matchCo = c; break; }
            if (matchCo != null) SelectedCompany = matchCo;

            // 상세 행
            Items.Clear();
            // Lines are read with their sang master name, spec and unit so a line can fall back to
            // master text.
            DataTable dtD = await CalrirenDB.DtAsync(
                "SELECT K.no1, K.sno, K.scode, K.sname, K.kug, K.unit, K.su, K.tg, K.ig, K.prt, K.pbg, " +
                "       S.sname AS s_name, S.kug AS s_kug, S.unit AS s_unit " +
                "FROM ksan K LEFT JOIN sang S ON K.scode = S.scode " +
                "WHERE K.kcode=@k ORDER BY K.no1",
                ("@k", kcode));

            foreach (DataRow r in dtD.Rows)
            {
                var rSname = Calriren.CalrirenNull(r["sname"]);
                var rKug   = Calriren.CalrirenNull(r["kug"]);
                var rUnit  = Calriren.CalrirenNull(r["unit"]);
                var mSname = Calriren.CalrirenNull(r["s_name"]);
                var mKug   = Calriren.CalrirenNull(r["s_kug"]);
                var mUnit  = Calriren.CalrirenNull(r["s_unit"]);
                // When a line has neither its own name nor spec, all three display fields come
                // from the sang master; if either is filled, all three use the line's own values,
                // including an empty unit.
                var useSname = string.IsNullOrEmpty(rSname) && string.IsNullOrEmpty(rKug) ? mSname : rSname;
                var useKug   = string.IsNullOrEmpty(rSname) && string.IsNullOrEmpty(rKug) ? mKug   : rKug;
                var useUnit  = string.IsNullOrEmpty(rSname) && string.IsNullOrEmpty(rKug) ? mUnit  : rUnit;

                // The master values are kept separately so BuildSavePacket can detect whether the
                // user changed the text.
                Items.Add(new KsanItem
                {
                    No1     = Calriren.CalrirenInt(r["no1"]),
                    Sno     = Calriren.CalrirenNull(r["sno"]),
                    Scode   = Calriren.CalrirenInt(r["scode"]),
                    Sname   = useSname,
                    Kug     = useKug,
                    Unit    = useUnit,
                    MasterSname = mSname,
                    MasterKug   = mKug,
                    MasterUnit  = mUnit,
                    Su      = Calriren.CalrirenDec(r["su"]),
                    Tg      = Calriren.CalrirenDec(r["tg"]),
                    Ig      = Calriren.CalrirenDec(r["ig"]),
                    Prt     = Calriren.CalrirenInt(r["prt"]),
                    Pbg     = Calriren.CalrirenNull(r["pbg"]),
                });
            }

            // 기존 견적서도 마지막에 빈 행 1개 보장 (행 편집 가능)
            Alvolio.ERP.Helpers.GridAutoExpand.EnsureTrailingBlank(Items,
                () => new KsanItem { No1 = Items.Count + 1, Prt = 1 },
                it => !IsItemValid(it));

            // Totals are recomputed from the loaded lines rather than taken from the stored gs.
            Recalculate();
            // Mode becomes Edit before IsDirty is cleared, so any dirty mark raised while
            // switching modes is wiped.
            Mode = EditMode.Edit;
            // Clearing here also discards dirty marks raised by collection events during the load,
            // which do not check Loading.
            IsDirty = false;
            StatusText = $"불러옴 kcode={kcode} ({Items.Count} 행)";
        }
        catch (Exception ex)
        {
            StatusText = $"불러오기 실패: {ex.Message}";
        }
        finally { Loading = false; IsBusy = false; }
    }

    // ════════════════════════════════════════════════════════
    //  "선택 복사" — 선택된 행을 로드 후 kcode/kday만 새로 (unsaved new)
    //  폼 값만 채우고 _isNewMode = true 로 전환. Kday 를 오늘로 변경.
    // ════════════════════════════════════════════════════════

    [RelayCommand]
    public async Task CopyFromSelectedAsync()
    {
        // 선택 행의 kcode, 없으면 현재 편집중인 kcode 를 원본으로 사용.
        var src = SelectedRow?.Kcode ?? Calriren.CalrirenInt(KcodeText);
        // The source is the selected list row, otherwise the kcode currently in the editor; with
        // neither a positive number, nothing is copied.
        if (src <= 0) { StatusText = "복사할 견적을 선택하세요."; return; }
        await CopyFromKcodeAsync(src);
    }

    /// <summary>주어진 kcode 를 불러와 복사 모드로 전환(원본 수정·저장 없이).</summary>
    public async Task CopyFromKcodeAsync(long src)
    {
        // Loads a saved quote, then turns the editor into an unsaved New draft containing the same
        // customer, header and lines.
        if (src <= 0) return;
        IsBusy = true;
        try
        {
            // The source is loaded normally first, so the draft starts as an exact view of the
            // original in Edit mode.
            await LoadRecordAsync(src);            // 원본 데이터 로드
            long nk = 1;
            try
            {
                // The number shown is only a prediction (MAX + 1); the server assigns the real
                // kcode, which SaveAsync reads from the reply.
                nk = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
                    "SELECT COALESCE(MAX(kcode),0)+1 FROM kenf"));
                // An empty table or unreadable result still yields 1, and any query failure does
                // the same.
                if (nk <= 0) nk = 1;
            }
            catch { nk = 1; }

            // Only kcode and date are changed inside Loading so they do not count as separate
            // edits.
            Loading = true;
            try
            {
                // 새로 입력 모드 전환 + Kday 를 오늘로.
                KcodeText = nk.ToString();
                Kday      = DateTime.Today;
            }
            finally { Loading = false; }

            // Switching _isNewMode makes the next save an insert, leaving the original quote
            // untouched.
            _isNewMode = true;
            Mode = EditMode.New;
            // Marked dirty deliberately so the unsaved-changes badge shows that the copy exists
            // only on screen.
            IsDirty = true;
            StatusText = $"견적서 복사 완료 — 원본 {src} → 신규 예상 kcode {nk}";
        }
        catch (Exception ex) { StatusText = $"견적서 복사 실패: {ex.Message}"; }
        finally { IsBusy = false; }
    }

    // ── bg2(프로젝트명) 입력 중 자동완성 — 0.3s 지연 디바운스 ──────────────
    /// <summary>편집 모드가 아니면 드롭다운을 닫고 종료.</summary>
    private async Task TriggerSuggestAsync(string raw)
    {
        // No suggestions while no record is open, and any open dropdown is closed.
        if (Mode == EditMode.None) { IsSuggestOpen = false; return; }
        // Cancelling the previous token makes an earlier waiting call return after its delay, so
        // rapid typing issues at most one query.
        _suggestCts?.Cancel();
        var cts = new CancellationTokenSource();
        _suggestCts = cts;
        var q = raw.Trim();
        // Fewer than 2 characters clears and closes the dropdown without querying.
        if (q.Length < 2) { Suggestions.Clear(); IsSuggestOpen = false; return; }

        // The 300 ms wait is the debounce window; a newer keystroke within it cancels this call.
        try { await Task.Delay(300, cts.Token); } catch (OperationCanceledException) { return; }
        // Checked again in case cancellation arrived just as the delay completed.
        if (cts.IsCancellationRequested) return;

        try
        {
            var like = q + "%";
            // The quote being edited is excluded from its own suggestions; for a new draft this is
            // the predicted kcode.
            var cur  = Calriren.CalrirenInt(KcodeText);
            var dt = await CalrirenDB.DtAsync(
                "SELECT K.kcode, K.kday, K.bg2, K.gs, G.name AS cname, " +
                "       (SELECT COUNT(*) FROM ksan S WHERE S.kcode=K.kcode) AS cnt " +
                "FROM kenf K LEFT JOIN gere G ON G.code = K.code " +
                $"WHERE K.bg2 LIKE @p AND K.kcode <> {cur} " +
                "ORDER BY K.kcode DESC LIMIT 10",
                ("@p", like));
            // A newer keystroke while the query ran means these results are stale and must not
            // replace the newer ones.
            if (cts.IsCancellationRequested) return;

            Suggestions.Clear();
            foreach (DataRow r in dt.Rows)
                Suggestions.Add(new KenfSuggestion
                {
                    Kcode = Calriren.CalrirenInt(r["kcode"]),
                    Kday  = Calriren.CalrirenNull(r["kday"]),
                    Bg2   = Calriren.CalrirenNull(r["bg2"]),
                    Cname = Calriren.CalrirenNull(r["cname"]),
                    Gs    = r["gs"] == DBNull.Value ? 0m : Calriren.CalrirenDec(r["gs"]),
                    Cnt   = r["cnt"] == DBNull.Value ? 0 : Convert.ToInt32(r["cnt"]),
                });
            // The dropdown opens only if at least one of the up to 10 matches, newest first, was
            // found.
            IsSuggestOpen = Suggestions.Count > 0;
        }
        catch { /* 자동완성 실패는 무시 */ }
    }

    [RelayCommand]
    public async Task ApplySuggestionAsync(KenfSuggestion? s)
    {
        // Picking a suggestion discards the current form and replaces it with a copy of the chosen
        // quote, via CopyFromKcodeAsync.
        if (s == null || s.Kcode <= 0) return;
        IsSuggestOpen = false;
        Suggestions.Clear();
        await CopyFromKcodeAsync(s.Kcode);
    }

    [RelayCommand] public void CloseSuggestion() => IsSuggestOpen = false;

    /// <summary>
    /// Shared by the New command's CanExecute and by InitFromJumuAsync; with no permission service
    /// it returns true.
    /// </summary>
    private bool CanNewPerm() => _perm?.Has("견적.추가") ?? true;

    [RelayCommand(CanExecute = nameof(CanNewPerm))]
    public async Task NewAsync()
    {
        // Checked again inside the method because it is also called directly by InitFromJumuAsync
        // and DeleteAsync, bypassing CanExecute.
        if (!(_perm?.Has("견적.추가") ?? true))
        {
            System.Windows.MessageBox.Show("견적서를 추가할 권한이 없습니다.",
                "권한 없음", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }
        // Clearing the list selection first is needed because OnSelectedRowChanged ignores null,
        // so no record is reloaded over the new draft.
        SelectedRow = null;
        _isNewMode = true;

        // 예상 키: MAX(kcode) + 1
        long nk = 1;
        try
        {
            // Same predicted-key query as in CopyFromKcodeAsync; the server decides the final
            // number.
            nk = Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
                "SELECT COALESCE(MAX(kcode),0)+1 FROM kenf"));
            if (nk <= 0) nk = 1;
        }
        catch { nk = 1; }

        // All resets happen inside Loading so the blank form is not immediately marked dirty.
        Loading = true;
        try
        {
            KcodeText = nk.ToString();   // 서버에서 실제 kcode 확정
            CodeText  = "";
            Cname = Tel = Fax = HTel = "";
            GereBsaup = GereBname = GereBdepo = GereBut = GereBuj = GereBjuso = "";
            CustomerSg = 0;
            Kday = DateTime.Today;
            Bigo1 = Bigo2 = Bg1 = Bg2 = Bg3 = Bg4 = Bg5 = Bg = "";
            Gubu = 0;
            Vx   = 1;
            IsPrintLocked = false;  // 신규 견적서는 인쇄 여부 무조건 false

            Items.Clear();
            // 기본 행 1개 — 이후 그리드 사용자 입력으로 자동 확장
            Items.Add(new KsanItem { No1 = 1, Prt = 1 });
        }
        finally { Loading = false; }

        // Recalculated after Loading ends so totals show zero for the blank row.
        Recalculate();
        Mode = EditMode.New;
        // A blank draft starts clean, unlike a copy, so closing it without input does not warn.
        IsDirty = false;
        StatusText = $"신규 입력 — 예상 kcode {nk}";
    }

    // ─── 거래처 선택 (시나리오 A) ────────────────────────────
    [RelayCommand]
    public async Task LookupCustomerAsync()
    {
        // Fills customer name, phones and business fields from gere for the code typed in
        // CodeText; a non-positive code does nothing.
        long code = Calriren.CalrirenInt(CodeText);
        if (code <= 0) return;
        try
        {
            DataTable dt = await CalrirenDB.DtAsync(
                "SELECT name, tel, htel, fax, bsaup, bname, bdepo, but, buj, bjuso " +
                "FROM gere WHERE code=@c", ("@c", code));
            // An unknown code puts a visible placeholder in the name and empties the other
            // customer fields.
            if (dt.Rows.Count == 0) { Cname = "[거래처 없음]"; Tel = Fax = HTel = ""; GereBsaup = GereBname = GereBdepo = GereBut = GereBuj = GereBjuso = ""; StatusText = $"거래처 code={code} 없음"; return; }
            // The assignments are wrapped in Loading and followed by one explicit MarkDirty, so a
            // lookup marks the form dirty exactly once.
            Loading = true;
            Cname = Calriren.CalrirenNull(dt.Rows[0]["name"]);
            Tel   = Calriren.CalrirenNull(dt.Rows[0]["tel"]);
            HTel  = Calriren.CalrirenNull(dt.Rows[0]["htel"]);
            Fax   = Calriren.CalrirenNull(dt.Rows[0]["fax"]);
            GereBsaup = Calriren.CalrirenNull(dt.Rows[0]["bsaup"]);
            GereBname = Calriren.CalrirenNull(dt.Rows[0]["bname"]);
            GereBdepo = Calriren.CalrirenNull(dt.Rows[0]["bdepo"]);
            GereBut   = Calriren.CalrirenNull(dt.Rows[0]["but"]);
            GereBuj   = Calriren.CalrirenNull(dt.Rows[0]["buj"]);
            GereBjuso = Calriren.CalrirenNull(dt.Rows[0]["bjuso"]);
            Loading = false;
            MarkDirty();
        }
        catch (Exception ex)
        {
            StatusText = $"거래처 조회 실패: {ex.Message}";
        }
    }

    /// <summary>거래처 검색 (팝업용). 빈 검색어면 이름순 100건, '*' 로 시작하면 부분 일치.</summary>
    public async Task<List<Alvolio.ERP.Views.Dialogs.GerePickerWindow.Row>> SearchCustomersAsync(string query)
    {
        // Returns an empty or partial list on failure, with the error in StatusText, so the popup
        // can always bind the result.
        var list = new List<Alvolio.ERP.Views.Dialogs.GerePickerWindow.Row>();
        var txt = (query ?? "").Trim();
        try
        {
            DataTable dt;
            // An empty query lists the first 100 customers by name; otherwise the prefix or '*'
            // contains-pattern applies, up to 200.
            if (string.IsNullOrEmpty(txt))
            {
                dt = await CalrirenDB.DtAsync("SELECT code, name, tel, sg FROM gere ORDER BY name LIMIT 100");
            }
            else
            {
                string pattern = txt.StartsWith("*")
                    ? "%" + txt.Substring(1) + "%"
                    : txt + "%";
                dt = await CalrirenDB.DtAsync(
                    "SELECT code, name, tel, sg FROM gere WHERE name LIKE @p ORDER BY name LIMIT 200",
                    ("@p", pattern));
            }
            foreach (DataRow r in dt.Rows)
                list.Add(new Alvolio.ERP.Views.Dialogs.GerePickerWindow.Row
                {
                    Code = Calriren.CalrirenInt(r["code"]),
                    Name = Calriren.CalrirenNull(r["name"]),
                    Tel  = Calriren.CalrirenNull(r["tel"]),
                    Sg   = Calriren.CalrirenInt(r["sg"]),
                });
        }
        catch (Exception ex)
        {
            StatusText = $"거래처 검색 실패: {ex.Message}";
        }
        return list;
    }

    /// <summary>팝업에서 선택한 거래처를 헤더에 적용.</summary>
    public void ApplyCustomer(long code, string name, string tel, int sg)
    {
        // Name and phone are written inside Loading and a single MarkDirty follows, so choosing a
        // customer counts as one edit.
        Loading = true;
        CodeText   = code.ToString();
        Cname      = name ?? "";
        Tel        = tel ?? "";
        CustomerSg = sg;
        Loading = false;
        MarkDirty();
        // sg 0 is labelled standard; any other value shows as 단가 followed by the number, e.g. sg 2
        // gives 단가2.
        var sgLabel = sg == 0 ? "표준" : $"단가{sg}";
        StatusText = $"거래처 선택: [{code}] {name} · 단가구분={sgLabel}";
    }

    /// <summary>
    /// Callers without a price class get the standard class 0.
    /// </summary>
    public void ApplyCustomer(long code, string name, string tel)
        => ApplyCustomer(code, name, tel, 0);

    /// <summary>
    /// 숫자만 입력된 경우 상품을 바로 조회해 정확히 1건이면 반환, 0건/다건이면 null.
    ///
    /// 판정 규칙:
    ///   - 숫자만 5자리 → 상품코드 (scode)
    ///   - 숫자만 8~14자리 → 바코드 (bar — UPC/EAN)
    ///   - 그 외 → null (호출측에서 일반 검색으로 처리)
    /// </summary>
    public async Task<Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row?> TryAutoPickSangAsync(string txt)
    {
        // Returns a product only when a purely numeric entry identifies exactly one sang row;
        // anything else returns null so the caller opens the normal search.
        var t = (txt ?? "").Trim();
        if (t.Length == 0) return null;
        // 숫자 외 문자가 섞여있으면 즉시 반환 (일반 검색으로 진행)
        foreach (char c in t) if (c < '0' || c > '9') return null;

        // Length decides the column: 8 to 14 digits search bar, exactly 5 digits search scode, so
        // "12345" is a product code and a 13-digit entry a barcode; other lengths fall through to
        // the empty string.
        string sql = t.Length switch
        {
            >= 8 and <= 14 => $"SELECT {SangColumns} FROM sang WHERE bar='{EscOrNull(t)}' LIMIT 2",
            5              => $"SELECT {SangColumns} FROM sang WHERE scode={t} LIMIT 2",
            _              => "",
        };
        // An empty statement means the length matched neither rule.
        if (sql.Length == 0) return null;

        try
        {
            var dt = await CalrirenDB.DtAsync(sql);
            // LIMIT 2 is enough to tell one match from several; two rows, like zero, return null.
            if (dt.Rows.Count != 1) return null;   // 0건 또는 다건 → 폴백
            return BuildSangRow(dt.Rows[0]);
        }
        catch { return null; }
    }

    /// <summary>sang 행 → 상품 선택 팝업 Row.</summary>
    private static Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row BuildSangRow(DataRow r)
    {
        // Numeric sang columns may be DBNull; the local helper turns those into 0 so the popup row
        // never holds a null price.
        double D(DataRow row, string col) =>
            row[col] != DBNull.Value ? Convert.ToDouble(row[col]) : 0d;

        return new Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row
        {
            Scode = Calriren.CalrirenInt(r["scode"]),
            Sname = Calriren.CalrirenNull(r["sname"]),
            Kug   = Calriren.CalrirenNull(r["kug"]),
            Unit  = Calriren.CalrirenNull(r["unit"]),
            Tg    = D(r, "tg"),
            Ig    = D(r, "ig"),
            Jeg   = D(r, "jeg"),
            Jum   = Calriren.CalrirenNull(r["jum"]),
            Bar   = Calriren.CalrirenNull(r["bar"]),
            Bo    = Calriren.CalrirenNull(r["bo"]),
            Bigo  = Calriren.CalrirenNull(r["bigo"]),
            Gem1  = D(r, "gem1"),
            Gem2  = D(r, "gem2"),
            Gem3  = D(r, "gem3"),
            Gem4  = D(r, "gem4"),
            Gem5  = D(r, "gem5"),
            Gem6  = D(r, "gem6"),
            Gem7  = D(r, "gem7"),
        };
    }

    // ─── 상품 선택 (시나리오 B) ──────────────────────────────

    /// <summary>해당 ViewModel로 컬럼을 바인딩할 때, scode/sname/kug/unit/tg/ig/jeg/jum/bar/bo/bigo/gem1~7 필요</summary>
    public async Task<List<Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row>> SearchSangAsync(string query)
    {
        // Searches sang with the shared WHERE builder and returns popup rows, or an empty list on
        // failure with the error in StatusText.
        var list = new List<Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row>();
        var where = Alvolio.ERP.Infrastructure.SangSearchQuery.BuildWhere((query ?? "").Trim(), "");
        // An unfiltered search is capped at 100 rows and a filtered one at 200.
        var limit = string.IsNullOrEmpty(where) ? 100 : 200;
        // BINARY in MySQL sorts by raw bytes rather than collation, so names order by their stored
        // byte sequence, then by spec.
        var sql = $"SELECT {SangColumns} FROM sang{where} ORDER BY BINARY sname, BINARY kug LIMIT {limit}";
        try
        {
            DataTable dt = await CalrirenDB.DtAsync(sql);
            foreach (DataRow r in dt.Rows) list.Add(BuildSangRow(r));
        }
        catch (Exception ex)
        {
            StatusText = $"상품 검색 실패: {ex.Message}";
        }
        return list;
    }

    /// <summary>팝업에서 행을 선택했을 때의 처리. Ig/Tg 는 0 일 때만 채움.</summary>
    public void ApplySang(KsanItem row, Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row s)
    {
        // Writes the chosen product into a grid row; the master copies are set to the same text so
        // the row counts as unchanged and saves as Null text until the user edits it.
        row.Scode       = s.Scode;
        row.MasterSname = s.Sname;
        row.MasterKug   = s.Kug;
        row.MasterUnit  = s.Unit;
        row.Sname       = s.Sname;
        row.Kug         = s.Kug;
        row.Unit        = s.Unit;
        var displayPrice = s.DisplayPrice;
        // Prices are filled only when the row still has 0, so prices typed before picking a
        // product are kept.
        if (row.Ig == 0) row.Ig = (decimal)s.Ig;
        // The sale price comes from the popup row's DisplayPrice, which the row itself derives;
        // setting Tg re-totals through the row's change handler.
        if (row.Tg == 0) row.Tg = (decimal)displayPrice;

        // The label reflects where that price came from: a customer-specific price when the row
        // has one, otherwise the sale price for class 0 or the class number.
        var priceLabel = s.HasGgssPrice ? "업체단가(D)" : (CustomerSg == 0 ? "매출가" : $"단가{CustomerSg}");
        StatusText = $"상품 선택: [{s.Scode}] {s.Sname} · 단가={priceLabel} {displayPrice:N0}";
        MarkDirty();
    }

    /// <summary>
    /// 멀티 셀렉트 결과 적용 — 첫 행은 지정 행에, 나머지는 신규 행으로.
    /// 반환값은 첫 행 — 호출측이 SelectedItem 을 명시적으로 set 해야 DataGrid 가
    /// 새 셀 편집 모드로 전환 (INSERT 시 기존 행이 밀려 selection 이 끊기는 문제 방지).
    /// </summary>
    public KsanItem? ApplySangMulti(KsanItem? current, System.Collections.Generic.IList<Alvolio.ERP.Views.Dialogs.SangPickerWindow.Row> list)
    {
        // Hands the popup's multi-selection to the shared helper with this view model's factory,
        // apply, validity and Loading callbacks; the returned row is the one the caller should
        // select.
        return Alvolio.ERP.Helpers.GridAutoExpand.ApplyMulti(
            Items, current, list,
            () => new KsanItem { No1 = 1, Prt = 1 },
            (row, s) => ApplySang(row, s),
            it => IsItemValid(it),
            v => Loading = v,
            () => { // no1 재정렬
                // The factory numbers every new row 1, so this callback renumbers No1 from 1
                // upward after insertion.
                for (int i = 0; i < Items.Count; i++) Items[i].No1 = i + 1;
            });
    }

    [RelayCommand]
    public async Task LookupSangAsync(KsanItem? row)
    {
        // Refreshes a row's text and empty prices from sang after its scode is typed; rows without
        // a positive scode are left as they are.
        if (row == null || row.Scode <= 0) return;
        try
        {
            DataTable dt = await CalrirenDB.DtAsync(
                "SELECT sname, kug, unit, ig, tg FROM sang WHERE scode=@s", ("@s", row.Scode));
            // An unknown code replaces the name with a placeholder and leaves the other fields as
            // they were.
            if (dt.Rows.Count == 0) { row.Sname = "[상품 없음]"; return; }
            DataRow r = dt.Rows[0];
            var sname = Calriren.CalrirenNull(r["sname"]);
            var kug   = Calriren.CalrirenNull(r["kug"]);
            var unit  = Calriren.CalrirenNull(r["unit"]);
            // Master and display text are set together, so the row saves with Null text until the
            // user changes the name or spec.
            row.MasterSname = sname;
            row.MasterKug   = kug;
            row.MasterUnit  = unit;
            row.Sname = sname;
            row.Kug   = kug;
            row.Unit  = unit;
            // As in ApplySang, only zero prices are replaced.
            if (row.Ig == 0) row.Ig = Calriren.CalrirenDec(r["ig"]);
            if (row.Tg == 0) row.Tg = Calriren.CalrirenDec(r["tg"]);
        }
        catch (Exception ex)
        {
            StatusText = $"상품 조회 실패: {ex.Message}";
        }
    }

    // ─── 행 추가/삭제 ────────────────────────────────────────
    [RelayCommand]
    public void AddRow()
    {
        // Appends a blank row numbered after the current last; print flag 1 matches the other row
        // factories.
        Items.Add(new KsanItem { No1 = Items.Count + 1, Prt = 1 });
    }

    /// <summary>배송비 추정 — 결과 다이얼로그 표시 후 적용 시 배송비 행 추가</summary>
    [RelayCommand(CanExecute = nameof(CanEstimateShipping))]
    public async Task EstimateShippingCostAsync()
    {
        // Only rows with a product code can be estimated; quantity and name go with each code.
        var shipItems = Items
            .Where(k => k.Scode > 0)
            .Select(k => new ShipEstimateInputItem { Scode = k.Scode, Su = k.Su, SName = k.Sname })
            .ToList();

        // Without any coded row the estimate cannot run, so the user is told and nothing is sent.
        if (shipItems.Count == 0)
        {
            MessageBox.Show("견적 명세에 상품코드(scode > 0)인 항목이 없습니다.",
                "배송비 추정", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IsBusy = true;
        StatusText = "⚡ 배송비 계산 중...";
        try
        {
            // The service and dialog are created per call; the dialog's second argument is passed
            // as true, and its exact effect lies in the dialog.
            var svc    = new ShippingCostService();
            var result = await svc.EstimateAsync(shipItems);

            var win = new Views.Dialogs.ShipEstimateWindow(result, true)
            {
                Owner = Application.Current.MainWindow,
            };

            // A row is added only when the dialog was confirmed with a positive fee.
            if (win.ShowDialog() == true && win.AppliedFee > 0)
            {
                // The freight line has no product code, quantity 1 and the fee as unit price, so
                // it totals exactly the applied fee.
                var freightRow = new KsanItem
                {
                    No1   = Items.Count + 1,
                    Sname = "배송비",
                    Su    = 1m,
                    Tg    = win.AppliedFee,
                    Prt   = 1,
                };
                // 하단의 빈 행들 앞(마지막 유효 행 바로 뒤)에 삽입, 빈 행이 없으면 맨 뒤에 추가.
                int at = Items.Count;
                // Walks up from the bottom past blank rows: for [valid, valid, blank, blank] the
                // insert index moves from 4 to 3 to 2 and stops at the second valid row, placing
                // the freight line right after it.
                for (int i = Items.Count - 1; i >= 0; i--)
                {
                    if (IsItemValid(Items[i])) break;
                    at = i;
                }
                // Inserting triggers the collection handler, which re-totals and marks the form
                // dirty.
                Items.Insert(at, freightRow);
                StatusText = $"✅ 배송비 {win.AppliedFee:N0}원 행 추가됨";
            }
            else
            {
                StatusText = "배송비 추정 — 적용 안 함";
            }
        }
        catch (Exception ex)
        {
            StatusText = $"❌ 배송비 추정 실패: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shipping can be estimated only while a record is open; the Mode field re-queries this
    /// through its NotifyCanExecuteChangedFor attribute.
    /// </summary>
    private bool CanEstimateShipping() => Mode != EditMode.None;

    /// <summary>
    /// jumu 주문서 [jcode] 에서 견적서로 복사.
    /// 주문서 내용을 새 kenf 초안으로 채우고 Mode=New 로 전환 → 사용자가 확인/수정 후 저장.
    /// </summary>
    public async Task InitFromJumuAsync(long jcode)
    {
        // Starts from a blank draft, then fills the customer and lines from the order; the draft
        // keeps NewAsync's predicted kcode and New mode.
        await NewAsync();   // 신규 초안 생성
        // Without add permission NewAsync has already shown its warning and left the form
        // unchanged, so nothing is copied.
        if (!CanNewPerm()) return;
        Loading = true;
        try
        {
            // 주문서에서 code(거래처) 조회
            var hdr = await CalrirenDB.DtAsync(
                "SELECT code FROM jumu WHERE jcode=@j", ("@j", jcode));
            if (hdr.Rows.Count == 0) { StatusText = $"주문서 {jcode} 없음"; return; }

            // LookupCustomerAsync sets and clears Loading itself, so Loading is false after it
            // returns and the assignments that follow in this block are no longer suppressed.
            CodeText = Calriren.CalrirenNull(hdr.Rows[0]["code"]);
            await LookupCustomerAsync();   // gere 조인 → Cname 설정

            // 주문서 행 조회 (jsan)
            var dt = await CalrirenDB.DtAsync(
                "SELECT K.no1, K.sno, K.scode, K.sname, K.kug, K.unit, K.su, K.tg, K.ig, K.prt, K.pbg, " +
                "       S.sname AS s_name, S.kug AS s_kug, S.unit AS s_unit " +
                "FROM jsan K LEFT JOIN sang S ON K.scode = S.scode " +
                "WHERE K.jcode=@j ORDER BY K.no1",
                ("@j", jcode));

            // Replaces NewAsync's single blank row with the order's lines, numbered consecutively
            // from 1 regardless of the order's own no1 values.
            Items.Clear();
            int no = 0;
            foreach (DataRow r in dt.Rows)
            {
                no++;
                var rSname = Calriren.CalrirenNull(r["sname"]);
                var rKug   = Calriren.CalrirenNull(r["kug"]);
                var rUnit  = Calriren.CalrirenNull(r["unit"]);
                var mSname = Calriren.CalrirenNull(r["s_name"]);
                var mKug   = Calriren.CalrirenNull(r["s_kug"]);
                var mUnit  = Calriren.CalrirenNull(r["s_unit"]);
                // Same fallback as when loading a quote: with neither line name nor spec, all
                // three display fields come from the sang master.
                var useSname = string.IsNullOrEmpty(rSname) && string.IsNullOrEmpty(rKug) ? mSname : rSname;
                var useKug   = string.IsNullOrEmpty(rSname) && string.IsNullOrEmpty(rKug) ? mKug   : rKug;
                var useUnit  = string.IsNullOrEmpty(rSname) && string.IsNullOrEmpty(rKug) ? mUnit  : rUnit;

                Items.Add(new KsanItem
                {
                    No1         = no,
                    Sno         = Calriren.CalrirenNull(r["sno"]),
                    Scode       = Calriren.CalrirenInt(r["scode"]),
                    Sname       = useSname,
                    Kug         = useKug,
                    Unit        = useUnit,
                    MasterSname = mSname,
                    MasterKug   = mKug,
                    MasterUnit  = mUnit,
                    Su          = Calriren.CalrirenDec(r["su"]),
                    Tg          = Calriren.CalrirenDec(r["tg"]),
                    Ig          = Calriren.CalrirenDec(r["ig"]),
                    Prt         = Calriren.CalrirenInt(r["prt"]),
                    Pbg         = Calriren.CalrirenNull(r["pbg"]),
                });
            }
            // An order without lines still leaves one blank row for entry.
            if (Items.Count == 0)
                Items.Add(new KsanItem { No1 = 1, Prt = 1 });
        }
        finally { Loading = false; }

        // Guarantees a trailing blank row after the copied lines, as a loaded quote gets.
        Alvolio.ERP.Helpers.GridAutoExpand.EnsureTrailingBlank(Items,
            () => new KsanItem { No1 = Items.Count + 1, Prt = 1 },
            it => !IsItemValid(it));
        Recalculate();
        // Cleared so the copied draft starts clean even though its lines were just added.
        IsDirty = false;
        StatusText = $"주문서 [{jcode}] 에서 견적 복사 — 확인 후 저장하세요.";
    }

    /// <summary>
    /// Gates the preview command; with no permission service printing is allowed.
    /// </summary>
    private bool CanPrintPerm() => _perm?.Has("견적.인쇄") ?? true;

    [RelayCommand(CanExecute = nameof(CanPrintPerm))]
    public async Task PreviewAsync()
    {
        // Repeated inside the method because it can be invoked directly, not only through the
        // command binding.
        if (!(_perm?.Has("견적.인쇄") ?? true))
        {
            System.Windows.MessageBox.Show("견적서 인쇄 권한이 없습니다.",
                "권한 없음", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }
        try
        {
            var tpl = SelectedPrintTemplate;
            // A blank title choice prints as the standard quotation title; the spaced variant goes
            // into the rendered page.
            var printTitle = string.IsNullOrWhiteSpace(SelectedPrintTitle) ? "견적서" : SelectedPrintTitle;
            var spaced = SpaceOutTitle(printTitle);
            string? dataPath = null;

            // K 양식 로드 우선순위: ① 선택된 양식 → ② 기본 양식 → ③ 첫 양식
            Alvolio.Windows.WPF.Print.PrintForm? form = null;
            // The selected entry is used only if it has a positive code and is of type K;
            // otherwise the default K form is tried, then the lowest-coded K form.
            if (tpl?.NewPfCode > 0 && tpl.NewPfType == "K")
                form = await Alvolio.Windows.WPF.Print.PrintFormRepository
                    .LoadAsync("K", tpl.NewPfCode);
            if (form == null)
                form = await Alvolio.Windows.WPF.Print.PrintFormRepository
                    .LoadDefaultAsync("K");
            if (form == null)
            {
                var list = await Alvolio.Windows.WPF.Print.PrintFormRepository.LoadListAsync("K");
                var target = list.OrderBy(f => f.PfCode).FirstOrDefault();
                if (target != null)
                    form = await Alvolio.Windows.WPF.Print.PrintFormRepository.LoadAsync("K", target.PfCode);
            }
            // With no K form at all there is nothing to render, so the user is told and no window
            // opens.
            if (form == null)
            {
                System.Windows.MessageBox.Show(
                    "K 인쇄 양식이 없습니다.\n양식 관리에서 K 양식을 추가해주세요.",
                    "인쇄", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // PfOx 2 selects A4 landscape; any other value uses A4 portrait.
            var paperSize2 = form.PfOx == 2
                ? Alvolio.Windows.WPF.Print.PrintMm.A4Landscape
                : Alvolio.Windows.WPF.Print.PrintMm.A4Portrait;
            var cno = Calriren.CalrirenInt(this.CodeText);
            // The customer header comes from gere when the provider finds the code, otherwise from
            // the name, phone and fax typed on the form.
            var cust2 = await Alvolio.Windows.WPF.Print.GereCustomerProvider.LoadAsync(cno) ?? new Alvolio.Windows.WPF.Print.CustomerHeader
            {
                Code = (int)cno, Cname = this.Cname ?? "", Tel = this.Tel ?? "", Fax = this.Fax ?? ""
            };
            // HeaderBind lets the renderer ask for each header field by its gu code, text and
            // page; the code is narrowed to byte and passed with this view model and the spaced
            // title to the shared transform.
            var ksanHeaderBind = new Func<int, string, int, string>((gu, txt, pg) =>
                Alvolio.ERP.Infrastructure.KenfSangHoBienHwan.Transform((byte)gu, txt, pg, this, spaced));

            // The document header takes the on-screen totals and date as they are, so unsaved
            // edits appear in the preview.
            var ctx2 = new Alvolio.Windows.WPF.Print.PrintContext
            {
                Title = spaced,
                Supplier = Alvolio.ERP.Services.Print.CompanyHeaderProvider.Current,
                Customer = cust2,
                Doc = new Alvolio.Windows.WPF.Print.DocumentHeader
                {
                    DocDate = this.Kday,
                    No1   = Calriren.CalrirenInt(KcodeText),
                    Tgsum = Gs,
                    Vat   = Vat,
                    Total = Hap,
                    Memo  = Bg ?? "",
                },
                Lines = Items
                    .Where(it => it.Scode > 0 || !string.IsNullOrWhiteSpace(it.Sname)
                              || it.Su > 0 || it.Tg > 0)
                    .Select(it => new Alvolio.Windows.WPF.Print.PrintLine
                    {
                        Sno = it.Sno, Sname = it.Sname, Kug = it.Kug, Unit = it.Unit,
                        Su = it.Su, Tg = it.Tg, Tgem = it.Tgem,
                        Pbg = it.Pbg, Ig = it.Ig,
                    })
                    .ToList(),
                HeaderBind = ksanHeaderBind,
                SupplierBlockRenderer = (c, bx, by) =>
                {
                    // Supplier block items come from a shared cache and are drawn at their X/Y
                    // offsets from the block origin; a font size of 0 or less becomes 9, and any
                    // 'B' in FontBIU makes the text bold.
                    foreach (var s in Alvolio.ERP.Services.SupplierCache.PrtSetSupplierItems)
                    {
                        bool bold = !string.IsNullOrEmpty(s.FontBIU) && s.FontBIU.IndexOf('B', StringComparison.OrdinalIgnoreCase) >= 0;
                        double fs = s.FontSize > 0 ? s.FontSize : 9;
                        Alvolio.Windows.WPF.Print.CalrirenText.PutText(c, bx + s.X, by + s.Y, s.Text,
                            fontSize: fs, bold: bold, align: "left",
                            fontFamily: "굴림, Gulim, 맑은 고딕, Malgun Gothic");
                    }
                },
            };
            // Lines whose code, name, quantity and price are all empty are filtered out before
            // rendering, so trailing blank grid rows never print.
            var doc2 = Alvolio.Windows.WPF.Print.PrintFormRenderer.Render(form, ctx2, paperSize2);
            // The preview is modal and owned by whichever window is active, or by none if no
            // window is active.
            new Alvolio.ERP.Views.Doc.PrintPreviewWindow(doc2, printTitle, dataPath,
                (Func<Task>?)null, Cname) { Owner = System.Windows.Application.Current?.Windows
                    .OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive) }.ShowDialog();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"미리보기 실패: {ex.Message}",
                "인쇄", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>현재 견적서를 K 양식으로 렌더한 FixedDocument. 양식이 없거나 실패 시 null.</summary>
    public async Task<System.Windows.Documents.FixedDocument?> BuildDocumentAsync()
    {
        // Builds the same document as PreviewAsync without showing it; it returns null after
        // telling the user when no K form exists or rendering fails.
        try
        {
            var tpl = SelectedPrintTemplate;
            var printTitle = string.IsNullOrWhiteSpace(SelectedPrintTitle) ? "견적서" : SelectedPrintTitle;
            var spaced = SpaceOutTitle(printTitle);

            // K 양식 DB에서 로드 (PreviewAsync 와 동일한 우선순위)
            Alvolio.Windows.WPF.Print.PrintForm? form = null;
            if (tpl?.NewPfCode > 0 && tpl.NewPfType == "K")
                form = await Alvolio.Windows.WPF.Print.PrintFormRepository.LoadAsync("K", tpl.NewPfCode);
            // Same form priority as the preview: selected K form, then the default K form, then
            // the lowest-coded K form.
            form ??= await Alvolio.Windows.WPF.Print.PrintFormRepository.LoadDefaultAsync("K");
            if (form == null)
            {
                var list = await Alvolio.Windows.WPF.Print.PrintFormRepository.LoadListAsync("K");
                var target = list.OrderBy(f => f.PfCode).FirstOrDefault();
                if (target != null)
                    form = await Alvolio.Windows.WPF.Print.PrintFormRepository.LoadAsync("K", target.PfCode);
            }
            if (form == null)
            {
                System.Windows.MessageBox.Show(
                    "K 인쇄 양식이 없습니다.\n양식 관리에서 K 양식을 추가해주세요.",
                    "인쇄", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return null;
            }

            var paperSize = form.PfOx == 2
                ? Alvolio.Windows.WPF.Print.PrintMm.A4Landscape
                : Alvolio.Windows.WPF.Print.PrintMm.A4Portrait;

            // A customer code that does not parse gives whatever CalrirenInt returns, and the
            // fallback header then carries that number with the typed name.
            var cno = Calriren.CalrirenInt(CodeText);
            var cust = await Alvolio.Windows.WPF.Print.GereCustomerProvider.LoadAsync(cno)
                    ?? new Alvolio.Windows.WPF.Print.CustomerHeader
                       { Code = (int)cno, Cname = Cname ?? "", Tel = Tel ?? "", Fax = Fax ?? "" };

            var ctx = new Alvolio.Windows.WPF.Print.PrintContext
            {
                Title    = spaced,
                Supplier = Alvolio.ERP.Services.Print.CompanyHeaderProvider.Current,
                Customer = cust,
                Doc = new Alvolio.Windows.WPF.Print.DocumentHeader
                {
                    DocDate = Kday,
                    No1    = Calriren.CalrirenInt(KcodeText),
                    Tgsum  = Gs,
                    Vat    = Vat,
                    Total  = Hap,
                    Memo   = Bg ?? "",
                },
                Lines = Items
                    .Where(it => it.Scode > 0 || !string.IsNullOrWhiteSpace(it.Sname)
                              || it.Su > 0    || it.Tg > 0)
                    .Select(it => new Alvolio.Windows.WPF.Print.PrintLine
                    {
                        Sno   = it.Sno,   Sname = it.Sname, Kug = it.Kug, Unit = it.Unit,
                        Su    = it.Su,    Tg    = it.Tg,    Tgem = it.Tgem,
                        Pbg   = it.Pbg,   Ig    = it.Ig,
                    })
                    .ToList(),
                HeaderBind = (gu, txt, pg) =>
                    Alvolio.ERP.Infrastructure.KenfSangHoBienHwan.Transform(
                        (byte)gu, txt, pg, this, spaced),
                SupplierBlockRenderer = (c, bx, by) =>
                {
                    foreach (var s in Alvolio.ERP.Services.SupplierCache.PrtSetSupplierItems)
                    {
                        bool bold = !string.IsNullOrEmpty(s.FontBIU) && s.FontBIU.IndexOf('B', StringComparison.OrdinalIgnoreCase) >= 0;
                        double fs = s.FontSize > 0 ? s.FontSize : 9;
                        Alvolio.Windows.WPF.Print.CalrirenText.PutText(c, bx + s.X, by + s.Y, s.Text,
                            fontSize: fs, bold: bold, align: "left",
                            fontFamily: "굴림, Gulim, 맑은 고딕, Malgun Gothic");
                    }
                },
            };

            // The returned document reflects the on-screen state, including unsaved changes.
            return Alvolio.Windows.WPF.Print.PrintFormRenderer.Render(form, ctx, paperSize);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"문서 생성 실패: {ex.Message}",
                "인쇄", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return null;
        }
    }

    /// <summary>현재 견적서를 렌더해 다른 FixedDocument 끝에 page 단위로 추가.</summary>
    public async Task<bool> AppendToDocAsync(System.Windows.Documents.FixedDocument targetDoc)
    {
        // Renders this quote onto the end of an existing document so several documents can be
        // combined; failures are logged and reported only through the false result, never by a
        // message box.
        try
        {
            var tpl = SelectedPrintTemplate;
            var printTitle = string.IsNullOrWhiteSpace(SelectedPrintTitle) ? "견적서" : SelectedPrintTitle;
            var spaced = SpaceOutTitle(printTitle);

            // K 양식 DB에서 로드 (PreviewAsync 와 동일한 우선순위)
            Alvolio.Windows.WPF.Print.PrintForm? form = null;
            if (tpl?.NewPfCode > 0 && tpl.NewPfType == "K")
                form = await Alvolio.Windows.WPF.Print.PrintFormRepository.LoadAsync("K", tpl.NewPfCode);
            form ??= await Alvolio.Windows.WPF.Print.PrintFormRepository.LoadDefaultAsync("K");
            if (form == null)
            {
                var list = await Alvolio.Windows.WPF.Print.PrintFormRepository.LoadListAsync("K");
                var target = list.OrderBy(f => f.PfCode).FirstOrDefault();
                if (target != null)
                    form = await Alvolio.Windows.WPF.Print.PrintFormRepository.LoadAsync("K", target.PfCode);
            }
            // With no K form, the method returns false quietly rather than showing a warning.
            if (form == null) return false;

            var paperSize = form.PfOx == 2
                ? Alvolio.Windows.WPF.Print.PrintMm.A4Landscape
                : Alvolio.Windows.WPF.Print.PrintMm.A4Portrait;

            // The page size is taken only while the target is still empty, so the first appended
            // document decides the paginator size for the combined output.
            if (targetDoc.Pages.Count == 0)
                targetDoc.DocumentPaginator.PageSize = paperSize;

            var cno = Calriren.CalrirenInt(CodeText);
            var cust = await Alvolio.Windows.WPF.Print.GereCustomerProvider.LoadAsync(cno)
                    ?? new Alvolio.Windows.WPF.Print.CustomerHeader
                       { Code = (int)cno, Cname = Cname ?? "", Tel = Tel ?? "", Fax = Fax ?? "" };

            var ctx = new Alvolio.Windows.WPF.Print.PrintContext
            {
                Title    = spaced,
                Supplier = Alvolio.ERP.Services.Print.CompanyHeaderProvider.Current,
                Customer = cust,
                Doc = new Alvolio.Windows.WPF.Print.DocumentHeader
                {
                    DocDate = Kday,
                    No1    = Calriren.CalrirenInt(KcodeText),
                    Tgsum  = Gs,
                    Vat    = Vat,
                    Total  = Hap,
                    Memo   = Bg ?? "",
                },
                Lines = Items
                    .Where(it => it.Scode > 0 || !string.IsNullOrWhiteSpace(it.Sname)
                              || it.Su > 0    || it.Tg > 0)
                    .Select(it => new Alvolio.Windows.WPF.Print.PrintLine
                    {
                        Sno   = it.Sno,   Sname = it.Sname, Kug = it.Kug, Unit = it.Unit,
                        Su    = it.Su,    Tg    = it.Tg,    Tgem = it.Tgem,
                        Pbg   = it.Pbg,   Ig    = it.Ig,
                    })
                    .ToList(),
                HeaderBind = (gu, txt, pg) =>
                    Alvolio.ERP.Infrastructure.KenfSangHoBienHwan.Transform(
                        (byte)gu, txt, pg, this, spaced),
                SupplierBlockRenderer = (c, bx, by) =>
                {
                    foreach (var s in Alvolio.ERP.Services.SupplierCache.PrtSetSupplierItems)
                    {
                        bool bold = !string.IsNullOrEmpty(s.FontBIU) && s.FontBIU.IndexOf('B', StringComparison.OrdinalIgnoreCase) >= 0;
                        double fs = s.FontSize > 0 ? s.FontSize : 9;
                        Alvolio.Windows.WPF.Print.CalrirenText.PutText(c, bx + s.X, by + s.Y, s.Text,
                            fontSize: fs, bold: bold, align: "left",
                            fontFamily: "굴림, Gulim, 맑은 고딕, Malgun Gothic");
                    }
                },
            };

            // The renderer appends pages to the target in place; true means pages were added.
            Alvolio.Windows.WPF.Print.PrintFormRenderer.AppendToDoc(targetDoc, form, ctx, paperSize);
            return true;
        }
        catch (Exception ex)
        {
            // Errors go only to the log, which suits batch appends where a dialog per document
            // would interrupt.
            CalrirenLog.Write($"KenfViewModel.AppendToDocAsync 오류: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Inserts a blank row above the selected one and renumbers every row from 1.
    /// </summary>
    [RelayCommand]
    public void InsertRow()
    {
        // Allowed only for an existing record in Edit mode, not for a New draft, and only with a
        // row selected.
        if (SelectedItem == null || Mode != EditMode.Edit) return;
        int idx = Items.IndexOf(SelectedItem);
        // The new row has no No1 of its own; the loop below assigns it its position.
        Items.Insert(idx, new KsanItem { Prt = 1 });
        for (int i = 0; i < Items.Count; i++)
            Items[i].No1 = i + 1;
    }

    /// <summary>현재 행을 복사해 현재 위치에 삽입</summary>
    public KsanItem? CopyRow()
    {
        // Inserts a copy of the selected row above it and returns the copy so the caller can
        // select it; the same Edit-mode restriction as InsertRow applies.
        if (SelectedItem == null || Mode != EditMode.Edit) return null;
        int idx = Items.IndexOf(SelectedItem);
        var copy = CloneKsanItem(SelectedItem);
        Items.Insert(idx, copy);
        for (int i = 0; i < Items.Count; i++) Items[i].No1 = i + 1;
        return copy;
    }

    [RelayCommand]
    public void RestoreRow()
    {
        // Only the most recently removed row can be restored, and only once.
        if (_deletedRowBackup == null)
        {
            StatusText = "복구할 삭제 행이 없습니다.";
            return;
        }
        // The restored row goes above the selected row, or at the end when nothing is selected.
        int idx = SelectedItem != null ? Items.IndexOf(SelectedItem) : Items.Count;
        // A fresh clone is inserted so the backup object itself never enters the grid.
        Items.Insert(idx, CloneKsanItem(_deletedRowBackup));
        for (int i = 0; i < Items.Count; i++)
            Items[i].No1 = i + 1;
        _deletedRowBackup  = null;
        _deletedRowIndex   = -1;
    }

    /// <summary>
    /// Copies every editable field except No1, which every caller renumbers after inserting the
    /// clone.
    /// </summary>
    private static KsanItem CloneKsanItem(KsanItem s) => new KsanItem
    {
        Sno            = s.Sno,
        Scode          = s.Scode,
        Sname          = s.Sname,
        Kug            = s.Kug,
        Unit           = s.Unit,
        Su             = s.Su,
        Tg             = s.Tg,
        Ig             = s.Ig,
        Prt            = s.Prt,
        Pbg            = s.Pbg,
        MasterSname    = s.MasterSname,
        MasterKug      = s.MasterKug,
        MasterUnit     = s.MasterUnit,
    };

    [RelayCommand]
    public void RemoveRow()
    {
        // Works in any mode, including New; removing triggers the collection handler, which
        // re-totals and marks the form dirty.
        if (SelectedItem == null) return;
        _deletedRowIndex  = Items.IndexOf(SelectedItem);
        // The clone is taken before removal so RestoreRow can insert a detached copy later.
        _deletedRowBackup = CloneKsanItem(SelectedItem!);
        Items.Remove(SelectedItem);
        // no1 재정렬
        for (int i = 0; i < Items.Count; i++)
            Items[i].No1 = i + 1;
    }

    // ─── 더미 데이터 (Preview용) ─────────────────────────────
    public void SetDummyData()
    {
        // Fills sample data for the designer inside Loading so the preview instance does not start
        // dirty.
        Loading = true;
        try
        {
            KcodeText = "250001";
            CodeText  = "1001";
            Cname     = "(주) 샘플거래처";
            Tel       = "02-1234-5678";
            Fax       = "02-1234-5679";
            HTel      = "010-1234-5678";
            GereBsaup = "123-45-67890";
            GereBname = "(주) 샘플거래처";
            GereBdepo = "홍 길 동";
            GereBut   = "제조업";
            GereBuj   = "전자부품";
            GereBjuso = "서울시 강남구 테헤란로 123";
            Kday      = DateTime.Today;
            Bg1       = "홍길동 과장";
            Bg2       = "샘플 견적 제목";
            Bigo1     = "";
            Bigo2     = "담당자명";
            Vx        = 1;

            Items.Clear();
            var samples = new[]
            {
                new KsanItem { No1=1, Scode=10001, Sname="샘플상품A",           Kug="500×300", Unit="EA",  Su=5,  Tg=120000, Ig=80000,  Prt=1, Pbg="비고A"  },
                new KsanItem { No1=2, Scode=10002, Sname="샘플상품B (긴이름 테스트용 텍스트래핑)", Kug="100×200", Unit="SET", Su=2, Tg=350000, Ig=240000, Prt=1, Pbg=""  },
                new KsanItem { No1=3, Scode=10003, Sname="샘플상품C",            Kug="규격없음", Unit="M",   Su=10, Tg=45000,  Ig=30000,  Prt=1, Pbg=""  },
                new KsanItem { No1=4, Scode=10004, Sname="샘플상품D",            Kug="Φ50",    Unit="개",  Su=20, Tg=8500,   Ig=5500,   Prt=1, Pbg=""  },
                new KsanItem { No1=5, Scode=10005, Sname="샘플상품E",            Kug="표준형", Unit="BOX", Su=3,  Tg=72000,  Ig=50000,  Prt=1, Pbg=""  },
            };
            foreach (var s in samples) Items.Add(s);
            // 샘플 명세 하단 빈 행 1개 보장
            Alvolio.ERP.Helpers.GridAutoExpand.EnsureTrailingBlank(Items,
                () => new KsanItem { No1 = Items.Count + 1, Prt = 1 },
                it => !IsItemValid(it));
            // The sample totals follow the default tax mode 1, so 10% is added to the line sum.
            Recalculate();
        }
        finally { Loading = false; }
    }

    // ─── 합계 계산 ───────────────────────────────────────────
    public void Recalculate()
    {
        // Totals come from each row's Tgem; the tax branch is chosen by Vx, the index into
        // VxItems.
        decimal sum = Items.Sum(k => k.Tgem);
        switch (Vx)
        {
            // Separate and no-tax modes both report zero tax here; the grand total equals the line
            // sum.
            case 0: case 3:   // 별도 or 없음
                Gs = sum;
                Vat = 0m;
                Hap = Gs;
                break;
            // Tax is 10% rounded down: a sum of 12345 gives Vat 1234 and Hap 13579.
            case 1:   // 청구 (10% 추가)
                Gs  = sum;
                Vat = Math.Floor(sum / 10m);
                Hap = Gs + Vat;
                break;
            // The sum is treated as tax-inclusive: 11000 gives Gs 10000 and Vat 1000, and 10001
            // gives Gs 9091 (10001 / 1.1 = 9091.8, floored) and Vat 910, so Gs + Vat always equals
            // the sum.
            case 2:   // 포함 (10% VAT 포함)
                Gs  = Math.Floor(sum / 1.1m);
                Vat = sum - Gs;
                Hap = sum;
                break;
            // Manual mode keeps whatever Vat the user typed and only re-adds it to the new supply
            // amount.
            case 4:   // 수정
                Gs  = sum;
                Hap = Gs + Vat;
                break;
            // Unknown codes are treated like the no-tax modes.
            default:
                Gs = sum;
                Vat = 0m;
                Hap = Gs;
                break;
        }
        // The cost and profit totals are computed properties, so they must be re-announced after
        // each recalculation.
        OnPropertyChanged(nameof(CostTotal));
        OnPropertyChanged(nameof(ProfitTotal));
    }

    /// <summary>
    /// Runs for every Vat assignment, including those made by Recalculate; only in manual mode does
    /// it recompute Hap and count as a user edit.
    /// </summary>
    partial void OnVatChanged(decimal value)
    {
        if (Vx == 4)
        {
            Hap = Gs + value;
            MarkDirty();
        }
    }

    // ════════════════════════════════════════════════════════
    //  SaveAsync — 서버 패킷 프로토콜
    // ════════════════════════════════════════════════════════

    private bool CanSavePerm()
    {
        // The Save button stays enabled if the user may either add or edit; SaveAsync then checks
        // the permission that matches the actual operation.
        if (!(_perm?.Has("견적.추가") ?? true) && !(_perm?.Has("견적.수정") ?? true)) return false;
        return true;
    }

    /// <summary>
    /// Validates permissions, locks and content, sends an insert or update packet and waits up to 6
    /// seconds for the matching server reply.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSavePerm))]
    public async Task SaveAsync()
    {
        // Fails fast, with a status message, when the server connection is not ready.
        if (!RequireServer()) return;

        // ★ 권한 체크: 신규 = 견적.추가, 수정 = 견적.수정
        if (_isNewMode)
        {
            if (!(_perm?.Has("견적.추가") ?? true))
            {
                StatusText = "견적 추가 권한 없음";
                System.Windows.MessageBox.Show("견적서를 추가할 권한이 없습니다.", "권한 없음",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
        }
        else
        {
            if (!(_perm?.Has("견적.수정") ?? true))
            {
                StatusText = "견적 수정 권한 없음";
                System.Windows.MessageBox.Show("견적서를 수정할 권한이 없습니다.", "권한 없음",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // An edit to a quote dated before the lock date needs the separate date-edit
            // permission; new quotes skip this check.
            if ((_perm?.IsOldDate(Kday) ?? false) && !(_perm?.Has("견적.일자수정") ?? true))
            {
                StatusText = "일자잠금 기간 이전 자료";
                System.Windows.MessageBox.Show("잠금 기간 이전 견적서는 수정할 권한이 없습니다.",
                    "권한 없음", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // ★ 기존 견적서 인쇄완료 상태 저장 차단
            // PrtCk 무시 모드(0)가 아니고 prtck=1 이면 일반 사용자는 수정 불가
            if (CalrirenPgSet.PrtCk != 0 && IsPrintLocked)
            {
                if (!(_appState?.IsMaster ?? false))
                {
                    if (!(_perm?.Has("견적.인쇄해제") ?? false))
                    {
                        StatusText = "인쇄완료 자료 — 수정 불가";
                        System.Windows.MessageBox.Show(
                            "이미 인쇄완료된 견적서입니다.\n수정하려면 인쇄취소 후 진행하세요.",
                            "수정 불가", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                }
            }
        }

        long code = Calriren.CalrirenInt(CodeText);
        // A customer code is mandatory; text that does not parse as a positive number counts as
        // missing.
        if (code <= 0)
        {
            StatusText = "⚠️ 거래처 code 를 입력하세요.";
            System.Windows.MessageBox.Show("거래처 코드를 입력하세요.", "저장 취소",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        if (Items.Count == 0)
        {
            StatusText = "⚠️ 명세 행이 없습니다.";
            return;
        }
        // ★ 유효한 명세 행이 하나도 없으면 저장하지 않음
        if (Items.Count(IsItemValid) == 0)
        {
            StatusText = "⚠️ 저장할 수 있는 명세 행이 없습니다.";
            System.Windows.MessageBox.Show(
                "저장할 명세 행이 하나도 없습니다.\n(모든 행이 완전히 비어 있습니다)",
                "저장 취소", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // New quotes send kcode 0 with gu A so the server assigns the number; updates send the
        // current kcode with gu U.
        long curKcode = _isNewMode ? 0 : Calriren.CalrirenInt(KcodeText);
        string gu      = _isNewMode ? "A" : "U";
        string pkt     = BuildSavePacket(gu, curKcode, code);

        IsBusy = true;
        try
        {
            // Both pending fields are set before sending, so a reply arriving immediately already
            // finds the request to complete.
            _pendingGu  = gu;
            // RunContinuationsAsynchronously keeps the rest of this method from running inline
            // inside the TCP event handler that calls TrySetResult.
            _pendingTcs = new System.Threading.Tasks.TaskCompletionSource<string>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

            await _tcp.SendAsync(pkt);

            // The delay acts as the timeout; the pending task is not cancelled and is abandoned
            // when finally nulls it, so a late reply is ignored.
            var done = await Task.WhenAny(_pendingTcs.Task, Task.Delay(6000));
            if (done != _pendingTcs.Task)
            {
                StatusText = "⚠️ 서버 응답 시간초과";
                return;
            }

            // The reply string is "O:" plus the server's kcode on success, or "E:" plus a reason,
            // as formed by OnTcpPacket.
            string resp = await _pendingTcs.Task;
            if (resp.StartsWith("O:"))
            {
                // The number returned by the server replaces the predicted kcode, so a new quote
                // now shows its real key.
                long returnedKcode = Calriren.CalrirenInt(resp.Substring(2));
                StatusText = $"✅ 저장 완료 (kcode={returnedKcode})";
                // After the first successful insert the record is an existing quote, and later
                // saves send updates.
                _isNewMode = false;
                KcodeText  = returnedKcode.ToString();
                Mode = EditMode.Edit;
                IsDirty = false;

                if (IsEmbeddedEditor)
                {
                    CloseRequested?.Invoke();
                    return;
                }
                // Refreshing and reselecting the saved row reloads it through
                // OnSelectedRowChanged, so the editor shows exactly what the server stored.
                await RefreshAsync();
                SelectedRow = Rows.FirstOrDefault(x => x.Kcode == returnedKcode);
            }
            else
            {
                // A reply without text after the two-character prefix is shown as an unknown
                // error.
                string err = resp.Length > 2 ? resp.Substring(2) : "알 수 없는 오류";
                StatusText = $"❌ 저장 실패: {err}";
                System.Windows.MessageBox.Show(err, "저장 실패",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            StatusText = $"저장 예외: {ex.Message}";
        }
        finally
        {
            // Clearing the pending state in finally means every exit path, including timeout and
            // exceptions, stops OnTcpPacket from completing an old request.
            _pendingTcs = null;
            _pendingGu  = "";
            IsBusy = false;
        }
    }

    // ─── Delete (서버 패킷 프로토콜) ─────────────────────────
    private bool CanDelete()
    {
        // Deleting requires an existing record; the Mode field re-evaluates this through its
        // NotifyCanExecuteChangedFor attribute.
        if (Mode != EditMode.Edit) return false;
        return _perm?.Has("견적.삭제") ?? true;
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    public async Task DeleteAsync()
    {
        // Sends a delete packet for the current kcode after permission, print-lock and
        // confirmation checks, and waits up to 6 seconds for the reply.
        if (!RequireServer()) return;
        long kcode = Calriren.CalrirenInt(KcodeText);
        if (kcode <= 0) return;

        // ★ 권한 체크
        if (!(_perm?.Has("견적.삭제") ?? true))
        {
            StatusText = "견적 삭제 권한 없음";
            System.Windows.MessageBox.Show("견적서를 삭제할 권한이 없습니다.", "권한 없음",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // ★ 기존 견적서 인쇄완료 상태 삭제 차단
        if (CalrirenPgSet.PrtCk != 0 && IsPrintLocked)
        {
            if (!(_appState?.IsMaster ?? false))
            {
                if (!(_perm?.Has("견적.인쇄해제") ?? false))
                {
                    StatusText = "인쇄완료 자료 — 삭제 불가";
                    System.Windows.MessageBox.Show(
                        "이미 인쇄완료된 견적서입니다.\n삭제하려면 인쇄취소 후 진행하세요.",
                        "삭제 불가", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }
        }

        // Deletion happens only after explicit OK; Cancel or closing the dialog aborts before
        // anything is sent.
        if (MessageBox.Show($"kcode {kcode} 견적을 삭제하시겠습니까?",
            "삭제 확인", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        string pkt = BuildDeletePacket(kcode);

        IsBusy = true;
        try
        {
            // "D" is the gu the server must echo for OnTcpPacket to accept the reply.
            _pendingGu  = "D";
            _pendingTcs = new System.Threading.Tasks.TaskCompletionSource<string>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

            await _tcp.SendAsync(pkt);

            var done = await Task.WhenAny(_pendingTcs.Task, Task.Delay(6000));
            if (done != _pendingTcs.Task)
            {
                StatusText = "⚠️ 서버 응답 시간초과";
                return;
            }

            string resp = await _pendingTcs.Task;
            if (resp.StartsWith("O:"))
            {
                StatusText = $"🗑 삭제 완료 (kcode={kcode})";
                // An embedded editor is closed by its host; Mode is set to None first so no
                // editing state remains.
                if (IsEmbeddedEditor)
                {
                    Mode = EditMode.None;
                    CloseRequested?.Invoke();
                    return;
                }
                // NewAsync blanks the form, the list is refreshed to drop the deleted quote, and
                // Mode is then set back to None so the editor shows no open record.
                await NewAsync();
                await RefreshAsync();
                Mode = EditMode.None;
            }
            else
            {
                string err = resp.Length > 2 ? resp.Substring(2) : "오류";
                StatusText = $"❌ 삭제 실패: {err}";
                System.Windows.MessageBox.Show(err, "삭제 실패",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            StatusText = $"삭제 예외: {ex.Message}";
        }
        finally
        {
            _pendingTcs = null;
            _pendingGu  = "";
            IsBusy = false;
        }
    }

    /// <summary>현재 명세 단가를 거래처 업체단가(ggss)로 저장 — 서버에 kcode/code 전송 (gu="G").</summary>
    [RelayCommand]
    public async Task SavePriceAsync()
    {
        // Sends the current quote's kcode and customer code with gu G so the server stores the
        // line prices as customer prices; it waits up to 8 seconds for the reply.
        if (!RequireServer()) return;
        // Allowed for master users, or for users whose PermMode is not "none" and who hold 거래처단가;
        // with no permission service only masters pass.
        bool canEditPrice = (_appState?.IsMaster ?? false)
            || (_appState?.PermMode != "none" && (_perm?.Has("거래처단가") ?? false));
        if (!canEditPrice)
        {
            System.Windows.MessageBox.Show("관리자만 단가를 수정/삭제할 수 있습니다.",
                "업체단가저장", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var curKcode = Calriren.CalrirenInt(KcodeText);
        // Works only on a saved quote in Edit mode, because the server reads the lines of the
        // stored kcode.
        if (Mode != EditMode.Edit || curKcode <= 0)
        {
            System.Windows.MessageBox.Show("단가를 저장할 전표를 먼저 선택하세요.",
                "업체단가저장", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Unsaved edits would not be included, since only the kcode is sent, so the user must save
        // first.
        if (IsDirty)
        {
            System.Windows.MessageBox.Show("저장되지 않은 내용이 있습니다. 저장 후 다시 시도하세요.",
                "업체단가저장", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        long code = Calriren.CalrirenInt(CodeText);
        if (code <= 0)
        {
            System.Windows.MessageBox.Show("거래처가 선택되지 않았습니다.",
                "업체단가저장", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // 패킷: kcode + Chr(18) + code, 터미네이터 '\x0E'.
        var pkt = string.Concat("KENF\u0011410\u0011G\u0011", string.Join('\x12', curKcode, code), "\x0E");
        // The confirmation defaults to No, so pressing Enter does not send the request.
        if (MessageBox.Show($"현재 명세 단가를 [{Cname}] 업체단가(ggss)로 저장하시겠습니까?",
                "업체단가저장", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try
        {
            IsBusy = true;
            _pendingTcs = new System.Threading.Tasks.TaskCompletionSource<string>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingGu  = "G";
            await _tcp.SendAsync(pkt);
            var done = await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000));
            // On timeout only the status text changes; no dialog is shown.
            if (done != _pendingTcs.Task) { StatusText = "⚠️ 서버 응답 시간초과 (업체단가저장)"; return; }
            var resp = await _pendingTcs.Task;
            if (resp.StartsWith("O:"))
                StatusText = $"✅ 업체단가저장 완료 — [{Cname}] {curKcode}";
            else
            {
                var err = resp.Length > 2 ? resp.Substring(2) : "오류";
                System.Windows.MessageBox.Show($"업체단가저장 실패: {err}", "업체단가저장",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex) { StatusText = $"업체단가저장 예외: {ex.Message}"; }
        finally { _pendingTcs = null; _pendingGu = ""; IsBusy = false; }
    }

    /// <summary>(code, scode) 업체별 단가(ggss) 조회 (read-only).
    /// ggss 행이 없으면 Found=false.
    /// 네트워크/DB 예외는 호출부가 try/catch 로 폴백 처리한다.</summary>
    public async Task<(bool Found, decimal Gem, string Mday)> LoadGgssAsync(long code, long scode)
    {
        // Reads one customer-specific price for a customer and product; scode is narrowed to int
        // for the parameter, and database errors are left for the caller to handle.
        var dt = await CalrirenDB.DtAsync(
            "SELECT gem, mday FROM ggss WHERE code=@c AND scode=@s LIMIT 1",
            ("@c", code), ("@s", (int)scode));
        // When no price exists the date part is today's date in yyyy-MM-dd, so callers always
        // receive a printable date.
        if (dt.Rows.Count == 0) return (false, 0m, DateTime.Today.ToString("yyyy-MM-dd"));
        return (true, Calriren.CalrirenDec(dt.Rows[0]["gem"]), Calriren.CalrirenNull(dt.Rows[0]["mday"]));
    }

    // ════════════════════════════════════════════════════════
    //  헬퍼
    // ════════════════════════════════════════════════════════

    /// <summary>의미있는 값이 하나라도 있는 행만 저장</summary>
    private static bool IsItemValid(KsanItem it)
    {
        // Blank display text falls back to the master text, so a row that only carries master
        // values still counts as filled.
        var name = string.IsNullOrWhiteSpace(it.Sname) ? it.MasterSname : it.Sname;
        var kug  = string.IsNullOrWhiteSpace(it.Kug)   ? it.MasterKug   : it.Kug;
        // A row is kept if any of code, name, spec, quantity or price is present; a row with none
        // of them is the trailing blank row and is never saved, printed or counted.
        return it.Scode > 0
            || !string.IsNullOrWhiteSpace(name)
            || !string.IsNullOrWhiteSpace(kug)
            || it.Su > 0 || it.Tg > 0;
    }

    /// <summary>
    /// Builds the save packet: a KENF/410/gu prefix separated by char 17, then sections closed by
    /// char 14 in this order: key fields, header column list, header values, line column list, then
    /// one values section per valid line.
    /// </summary>
    private string BuildSavePacket(string gu, long curKcode, long code)
    {
        // 견적서 작성 회사 = 콤보 선택값.
        // 비어있으면 AppState.CompanyNo 폴백.
        var compNo = SelectedCompany?.Com ?? _appState?.CompanyNo ?? "";
        // Whitespace around the company code is removed before the empty and padding checks.
        var com    = compNo.Trim();
        if (string.IsNullOrEmpty(com)) com = "00";
        // Single-character codes are padded to two digits, e.g. "1" becomes "01", matching the
        // padded comparison used when selecting companies.
        if (com.Length < 2) com = com.PadLeft(2, '0');
        // Takes the first 12 hex characters of a new GUID in "N" format (32 hex digits, no
        // hyphens), so each packet carries a different value in this key field.
        var mn     = Guid.NewGuid().ToString("N")[..12];
        // Key fields are joined with char 18: kcode, customer code, company, the random value and
        // a trailing "0".
        string hPk = string.Join((char)18, curKcode, code, com, mn, "0");

        string hs  = Kday.ToString("yyyy-MM-dd");
        // The values start and end with separate "(" and ")" fields and follow the column order of
        // the insert statement; text is cut with CalrirenHMax to the given limits and quotes are
        // doubled by EscVal.
        var    hFv = new[] {
            "(", curKcode.ToString(), code.ToString(), hs,
            EscVal(Calriren.CalrirenHMax(Bigo1, 20)),
            EscVal(Calriren.CalrirenHMax(Bigo2, 20)),
            EscVal(Calriren.CalrirenHMax(Bg1,   50)),
            EscVal(Calriren.CalrirenHMax(Bg2,   100)),
            EscVal(Calriren.CalrirenHMax(Bg3,   50)),
            EscVal(Calriren.CalrirenHMax(Bg4,   50)),
            EscVal(Calriren.CalrirenHMax(Bg5,   50)),
            EscVal(Calriren.CalrirenCnvtMemo(Bg)),
            Gubu.ToString(), Vx.ToString(),
            Gs.ToString("0.##"), Vat.ToString("0.##"),
            com, ")"
        };
        // Fields are joined with char 18, the same separator used for the key section.
        string hFs = string.Join((char)18, hFv);

        var sb = new System.Text.StringBuilder();
        sb.Append("KENF").Append((char)17).Append("410").Append((char)17).Append(gu).Append((char)17);
        sb.Append(hPk).Append((char)14);
        sb.Append("insert into kenf (kcode,code,kday,bigo1,bigo2,bg1,bg2,bg3,bg4,bg5,bg,gubu,vx,gs,vat,com)")
          .Append((char)14);
        sb.Append(hFs).Append((char)14);
        sb.Append("insert into ksan (kcode,no1,sno,scode,sname,kug,unit,su,tg,tgem,ig,igem,prt,pbg)")
          .Append((char)14);

        // Lines are renumbered over valid rows only, so blank rows in the middle close up: valid,
        // blank, valid are sent as no1 1 and 2.
        int dNo = 0;
        foreach (var it in Items.Where(IsItemValid))
        {
            dNo++;
            // 품명/규격이 상품 마스터 값과 같으면 Null 전송 (사용자 수정분만 저장)
            bool isUnchanged = ((it.Sname ?? "") == (it.MasterSname ?? "")) &&
                               ((it.Kug ?? "") == (it.MasterKug ?? ""));

            // Unchanged name and spec (equal to the master values) send the literal Null for name,
            // spec and unit alike; once either name or spec differs, all three are sent as typed,
            // with an empty value also becoming Null.
            string sname = isUnchanged ? "Null" : EscOrNull(Calriren.CalrirenHMax(it.Sname ?? "", 60));
            string kug = isUnchanged ? "Null" : EscOrNull(Calriren.CalrirenHMax(it.Kug ?? "", 40));
            string unit = isUnchanged ? "Null" : EscOrNull(Calriren.CalrirenHMax(it.Unit ?? "", 10));

            // Line amounts are rounded to whole units, half away from zero: Su 2.5 × Tg 101 =
            // 252.5 is sent as 253.
            decimal tg  = Math.Round(it.Su * it.Tg,  0, MidpointRounding.AwayFromZero);
            decimal ig  = Math.Round(it.Su * it.Ig,  0, MidpointRounding.AwayFromZero);

            // Quantity and unit prices keep up to three decimals ("0.###"), while the line amounts
            // go as integers.
            var dFv = new[] {
                "(", curKcode.ToString(), dNo.ToString(),
                EscOrNull(it.Sno),
                it.Scode.ToString(),
                sname,  // 사용자 변경 시 실제 값, 미변경 시 Null
                kug,    // 사용자 변경 시 실제 값, 미변경 시 Null
                unit,   // 사용자 변경 시 실제 값, 미변경 시 Null
                it.Su.ToString("0.###"),
                it.Tg.ToString("0.###"),
                tg.ToString("0"),
                it.Ig.ToString("0.###"),
                ig.ToString("0"),
                it.Prt.ToString(),
                EscOrNull(Calriren.CalrirenCnvtMemo(it.Pbg)),
                ")"
            };
            // Each line is closed by char 14 like the other sections; the string is returned
            // without any extra terminator.
            sb.Append(string.Join((char)18, dFv)).Append((char)14);
        }
        return sb.ToString();
    }

    private string BuildDeletePacket(long kcode)
    {
        // Key section for delete: the kcode followed by two "0" fields, each ended by char 18.
        string pk = $"{kcode}{(char)18}0{(char)18}0{(char)18}";
        // Uses the same KENF/410 prefix as saving with gu D, and the packet ends with char 14.
        return $"KENF\u0011410\u0011D\u0011{pk}\x0E";
    }

    /// <summary>
    /// For values that must stay text: empty or null becomes an empty string, and single quotes are
    /// doubled.
    /// </summary>
    private static string EscVal(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("'", "''");
    }

    /// <summary>
    /// Same quote doubling, but an empty or null value becomes the literal Null so the line column
    /// is stored as null.
    /// </summary>
    private static string EscOrNull(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "Null";
        return s.Replace("'", "''");
    }

    private static DateTime ParseKday(string s)
    {
        // Parsing follows the current culture; any text it cannot parse, including empty, gives
        // today's date.
        if (DateTime.TryParse(s, out DateTime dt)) return dt;
        return DateTime.Today;
    }

    /// <summary>
    /// Completes the pending request from a server reply; fields are split on char 17, field 0 must
    /// be KENF and field 2 carries the result code.
    /// </summary>
    private void OnTcpPacket(string plain)
    {
        // No request in flight means the packet belongs to someone else or arrived after a
        // timeout, and it is dropped.
        if (_pendingTcs == null) return;

        var parts = plain.Split((char)17);
        // Packets with fewer than four fields or a different module name are ignored.
        if (parts.Length < 4 || parts[0] != "KENF") return;

        string cmd    = parts[2];

        if (cmd == "O")
        {
            // A success reply's fourth field holds, split on char 18, the echoed gu and the kcode;
            // a missing kcode becomes 0.
            var pk    = parts[3].Split((char)18);
            string duSign = pk.Length > 0 ? pk[0] : "";
            long kc       = pk.Length > 1 ? Calriren.CalrirenInt(pk[1]) : 0;
            // The reply completes the request only when its gu matches, so a success for a
            // different kind of request is not taken as this one's answer.
            if (duSign == _pendingGu)
                _pendingTcs.TrySetResult("O:" + kc);
        }
        else if (cmd == "E")
        {
            // An error reply carries the gu in field 3 and the reason in field 4, defaulting to a
            // generic server error text.
            string errGu  = parts.Length > 3 ? parts[3] : "";
            string reason = parts.Length > 4 ? parts[4] : "서버 오류";
            // TrySetResult ignores any second reply for the same request, so a duplicate packet
            // cannot fault the task.
            if (errGu == _pendingGu)
                _pendingTcs.TrySetResult("E:" + reason);
        }
    }

    private bool RequireServer()
    {
        // Used by save, delete and price actions so none of them sends a packet without a ready
        // server.
        if (_connection.IsServerReady) return true;
        StatusText = "⛔ 서버 미연결 — 저장/삭제 불가.";
        return false;
    }

    // ─── 상품 편집/입력 팝업 ────────────────────────
    [RelayCommand]
    private void OpenProductEdit()
    {
        // Opens the product editor for the selected row's code; rows without a positive code only
        // get a status message.
        var scode = SelectedItem?.Scode ?? 0;
        if (scode <= 0)
        {
            StatusText = "편집할 상품을 선택하세요.";
            return;
        }
        // Editing happens in a separate window; values already copied into grid rows are not
        // refreshed by it.
        Views.Code.ProductEditWindow.OpenForEdit(
            System.Windows.Application.Current.MainWindow,
            scode,
            App.Host.Services);
    }

    [RelayCommand]
    private void OpenProductAdd()
    {
        // Opens the product editor in add mode, independent of the grid selection.
        Views.Code.ProductEditWindow.OpenForAdd(
            System.Windows.Application.Current.MainWindow,
            App.Host.Services);
    }
}
