/*
 * Backs a sales statement editor with three parts: a left list of recent statements with customer
 * names, header fields and line items on the right, and print settings. LoadAsync fills the
 * warehouse combo, then the company combo, then the list, in that order. Line item changes go
 * through OnItemsChanged and OnItemPropertyChanged into Recalculate and the dirty flag. Header
 * property changes reach the dirty flag through the OnPropertyChanged override, which skips
 * display-only names. While Mode is None, no change marks the form dirty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Media;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.Windows.WPF.Print;

namespace Alvolio.ERP.ViewModels.Doc
{
    public partial class MtigViewModel : Alvolio.ERP.Services.DirtyTrackingViewModel
    {
        /// <summary>
        /// CreateForPreview passes null for every service. Members reach _tcp, _appState and _perm
        /// only through null checks or ?. so that a preview instance can still be built.
        /// </summary>
        private readonly TcpClientService _tcp;
        private readonly ConnectionService _connection;
        private readonly AppState _appState;
        private readonly PermissionService _perm;

        // 좌측 검색
        [ObservableProperty] private string _searchText = "";
        /// <summary>
        /// Changing Mode refreshes the badge label, brush and visibility and re-queries
        /// DeleteCommand's can-execute state.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeLabel), nameof(ModeBrush), nameof(ModeBadgeVisibility)), NotifyCanExecuteChangedFor(nameof(DeleteCommand))] private EditMode _mode;
        [ObservableProperty] private int _searchMode;
        public ObservableCollection<MtigListRow> Rows { get; } = new();
        [ObservableProperty] private MtigListRow? _selectedRow;

        /// <summary>
        /// Defaults to "21", the same statement type that BuildSearchSql filters on with mgu=21.
        /// </summary>
        [ObservableProperty] private string _mguText = "21";

        [ObservableProperty] private DateTime _mday = DateTime.Today;
        [ObservableProperty] private long _no1;
        [ObservableProperty] private string _no1Text = "";
        [ObservableProperty] private string _codeText = ""; // 거래처 코드
        [ObservableProperty] private string _cname = ""; // 거래처명
        [ObservableProperty] private int _customerSg;
        [ObservableProperty] private string _tel = "";
        [ObservableProperty] private string _hTel = ""; // 회사 전화
        [ObservableProperty] private string _fax = "";
        [ObservableProperty] private string _gereBsaup = "";
        [ObservableProperty] private string _gereBdepo = "";
        [ObservableProperty] private string _gereBjuso = "";
        [ObservableProperty] private string _gereBut = "";   // 업태
        [ObservableProperty] private string _gereBuj = "";   // 업종
        [ObservableProperty] private int _vx = 1;
        [ObservableProperty] private decimal _gereHms;
        [ObservableProperty] private decimal _gs;
        [ObservableProperty] private decimal _vat;
        /// <summary>
        /// Hap, Ig and Dcg each feed HmsCalc, JjgToday and Hms2Today, so changing any one of them
        /// raises all three derived totals.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HmsCalc), nameof(JjgToday), nameof(Hms2Today))] private decimal _hap;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HmsCalc), nameof(JjgToday), nameof(Hms2Today))] private decimal _ig;
        [ObservableProperty] private int _igub;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HmsCalc), nameof(JjgToday), nameof(Hms2Today))] private decimal _dcg;
        [ObservableProperty] private decimal _tgs;
        [ObservableProperty] private long _dam;
        [ObservableProperty] private long _hno;
        [ObservableProperty] private string _bigo = "";

        /// <summary>
        /// A non-empty Xkey makes HasXKey true and shows the order panel. An empty string hides it.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(OrderPanelVisibility), nameof(HasXKey))] private string _xkey = "";

        /// <summary>
        /// Ck1 and Ck2 hold flags as strings, and the Ck1Bool and Ck2Bool wrappers convert them for
        /// check boxes.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Ck1Bool))] private string _ck1 = "";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Ck2Bool))] private string _ck2 = "";

        [ObservableProperty] private string _ordJname = "";  // 받는분
        [ObservableProperty] private string _ordBname = "";  // 회사명
        [ObservableProperty] private string _ordBjuso = "";  // 주소
        [ObservableProperty] private string _ordPrintCname = "";
        [ObservableProperty] private string _ordPrintTel = "";

        /// <summary>
        /// JjgToday is the prior balance plus this statement's effect. With Jjg 100000, Hap 50000,
        /// Ig 30000 and Dcg 2000 it gives 100000 + 50000 - 30000 - 2000 = 118000. Hms2Today applies
        /// the same formula to Jjg2.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedForAttribute(nameof(JjgToday))] private decimal _jjg; public decimal JjgToday { get { return Jjg + Hap - Ig - Dcg; } }
        [ObservableProperty, NotifyPropertyChangedForAttribute(nameof(Hms2Today))] private decimal _jjg2; public decimal Hms2Today { get { return Jjg2 + Hap - Ig - Dcg; } }
        [ObservableProperty] private decimal _hms;
        [ObservableProperty] private decimal _hms2;

        [ObservableProperty] private int _com = 1;
        public ObservableCollection<MtigCompanyItem> Companies { get; } = new(); // com 콤보

        public ObservableCollection<WarehouseItem> Warehouses { get; } = new(); // 창고 콤보
        [ObservableProperty] private int _cno;
        [ObservableProperty] private WarehouseItem? _selectedWarehouse;

        // 품목
        public ObservableCollection<TsanItem> Items { get; } = new();
        [ObservableProperty] private TsanItem? _selectedItem;
        private TsanItem? _deletedRowBackup;
        private int _deletedRowIndex = -1;

        // 상태 표시
        [ObservableProperty] private string _statusText = "준비";
        [ObservableProperty] private int _recordCount;
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private bool _isPrintLocked;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CostColumnVisibility))] private bool _showCost;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ListColumnWidth), nameof(SplitterColumnWidth), nameof(ListPaneVisibility), nameof(SearchHeaderVisibility), nameof(StatusBarVisibility))] private bool _isEmbeddedEditor;

        // ── 거래명세서 인쇄 설정 ──
        [ObservableProperty] private bool _printShow2LineItem;
        private TaskCompletionSource<string>? _pendingTcs;
        private bool _isNewMode;
        private string _pendingGu = "";
        private string _origMday = "";
        [ObservableProperty] private bool _printShowPrevBalance = true;
        [ObservableProperty] private bool _printShowStamp = true;
        [ObservableProperty] private bool _printShowSupplierName = true;
        [ObservableProperty] private bool _printShowDate = true;
        [ObservableProperty] private bool _printShowPrice = true;
        [ObservableProperty] private bool _printShowTel = true;
        [ObservableProperty] private bool _printShowGuide = true;
        [ObservableProperty] private string _guideText = "";
        public ObservableCollection<Alvolio.ERP.Infrastructure.PrintFormEntry> PrintTemplateOptions { get; } = new();
        [ObservableProperty] private bool _printShowBarcode;
        [ObservableProperty] private Alvolio.ERP.Infrastructure.PrintFormEntry? _selectedPrintTemplate;
        [ObservableProperty] private PrintForm? _selectedPrintForm;
        [ObservableProperty] private string _selectedPrintTitle = "거래명세서";
        private bool _isChangingDate;
        private bool _isRestoringMday;

        /// <summary>
        /// Shows the unsaved marker text only while IsDirty is true and is empty otherwise.
        /// </summary>
        public string DirtyBadge => IsDirty ? "· 저장되지 않음" : "";

        protected override void OnIsDirtySet(bool value)
        {
            // DirtyBadge is computed, so it must be raised by hand whenever IsDirty is set, or the
            // badge would keep showing stale text.
            OnPropertyChanged(nameof(DirtyBadge));
        }

        public string ModeLabel
        {
            get
            {
                switch (Mode)
                {
                    case EditMode.New: return "● 신규 입력중";
                    case EditMode.Edit: return "● 수정중";
                    default: return "";
                }
            }
        }

        public Brush ModeBrush
        {
            get
            {
                switch (Mode)
                {
                    // New and Edit each get a distinct solid brush, and a fresh brush is built on
                    // every read. None returns a transparent brush, and ModeBadgeVisibility
                    // collapses the badge in that case too.
                    case EditMode.New: return new SolidColorBrush(Color.FromRgb(25, 118, 210));
                    case EditMode.Edit: return new SolidColorBrush(Color.FromRgb(245, 124, 0));
                    default: return Brushes.Transparent;
                }
            }
        }

        public Visibility ModeBadgeVisibility => Mode != EditMode.None ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Public wrapper so callers outside the class can mark the form dirty through the base
        /// MarkDirty.
        /// </summary>
        public void TouchDirty()
        {
            MarkDirty();
        }

        /// <summary>
        /// The balance produced by this statement alone, without the prior Jjg. For example, Hap
        /// 50000, Ig 30000 and Dcg 2000 give 18000.
        /// </summary>
        public decimal HmsCalc => Hap - Ig - Dcg;

        public bool HasXKey => !string.IsNullOrEmpty(Xkey);

        public Visibility OrderPanelVisibility => HasXKey ? Visibility.Visible : Visibility.Collapsed;

        public bool Ck1Bool
        {
            get => Ck1 == "1";
            // Only the exact string "1" reads as true, so "" or "0" read as false. The setter
            // writes "1" or "0". The generated Ck1 setter already notifies Ck1Bool, so this raises
            // it a second time.
            set { Ck1 = value ? "1" : "0"; OnPropertyChanged(nameof(Ck1Bool)); }
        }

        public bool Ck2Bool
        {
            get => Ck2 == "1";
            set { Ck2 = value ? "1" : "0"; OnPropertyChanged(nameof(Ck2Bool)); }
        }

        /// <summary>
        /// VAT is editable only when Vx is 4. Vx starts at 1, so VAT starts read-only.
        /// </summary>
        public bool IsVatEditable => Vx == 4;

        public bool HasSelectedItem => SelectedItem != null;

        public Visibility CostColumnVisibility => ShowCost ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// An embedded editor collapses the list column and the splitter to width 0; otherwise they
        /// are 360 and 6. The list pane, search header and status bar are hidden the same way.
        /// </summary>
        public GridLength ListColumnWidth => IsEmbeddedEditor ? new GridLength(0) : new GridLength(360);

        public GridLength SplitterColumnWidth => IsEmbeddedEditor ? new GridLength(0) : new GridLength(6);

        public Visibility ListPaneVisibility => IsEmbeddedEditor ? Visibility.Collapsed : Visibility.Visible;

        public Visibility SearchHeaderVisibility => IsEmbeddedEditor ? Visibility.Collapsed : Visibility.Visible;

        public Visibility StatusBarVisibility => IsEmbeddedEditor ? Visibility.Collapsed : Visibility.Visible;

        public event Action? CloseRequested;

        /// <summary>
        /// Hooks Items.CollectionChanged so every item added or removed passes through
        /// OnItemsChanged. It subscribes to TCP packets only when a client was given.
        /// permissionService may be null, in which case CanViewMtig allows access.
        /// </summary>
        public MtigViewModel(TcpClientService tcp, ConnectionService connection, AppState appState, PermissionService? permissionService = null)
        {
            _tcp = tcp;
            _connection = connection;
            _appState = appState;
            _perm = permissionService;
            if (_tcp != null) _tcp.PacketReceived += OnTcpPacket;
            Items.CollectionChanged += OnItemsChanged;
        }

        // 디자이너 미리보기 전용 더미 인스턴스
        public static MtigViewModel CreateForPreview()
        {
            // Every service is null here, so only members that guard against null services are
            // usable on a preview instance.
            var vm = new MtigViewModel(null!, null!, null!, null);
            vm.SetDummyData();
            return vm;
        }

        /// <summary>거래명세서 조회 권한. 권한 서비스가 없으면 허용.</summary>
        public bool CanViewMtig => _perm?.Has("매출.조회") ?? true;

        /// <summary>마감 기준일 갱신.</summary>
        public System.Threading.Tasks.Task RefreshLockAsync() => _perm?.RefreshLockBaseDateAsync() ?? System.Threading.Tasks.Task.CompletedTask;

        // 품목 컬렉션 변동 — 합계 재계산
        private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // New rows get a PropertyChanged handler and removed rows lose it, so a removed item
            // can no longer trigger a recalculation.
            if (e.NewItems != null)
            {
                foreach (TsanItem it in e.NewItems) it.PropertyChanged += OnItemPropertyChanged;
            }
            if (e.OldItems != null)
            {
                foreach (TsanItem it in e.OldItems) it.PropertyChanged -= OnItemPropertyChanged;
            }
            // Totals are recalculated on every collection change. The form is marked dirty only
            // when a statement is selected or being created.
            Recalculate();
            if (Mode != EditMode.None) TouchDirty();
        }

        // 품목 행 속성 변동 — Su/Tg/Ig 변경 시 합계 재계산
        private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Su, Tg and Ig trigger Recalculate, and that branch marks the form dirty even
            // while Loading. Other item properties mark it dirty only when not Loading.
            if (e.PropertyName == "Su" || e.PropertyName == "Tg" || e.PropertyName == "Ig")
            {
                Recalculate();
                if (Mode != EditMode.None) TouchDirty();
            }
            else if (!Loading && Mode != EditMode.None) TouchDirty();
            // 품목 입력 시 빈 행 자동 추가
            if (e.PropertyName == "Scode" || e.PropertyName == "Sname" || e.PropertyName == "Kug" || e.PropertyName == "Su" || e.PropertyName == "Tg")
                Alvolio.ERP.Helpers.GridAutoExpand.AutoAddIfNeeded(Items, sender, () => new TsanItem { No1 = Items.Count + 1, Prt = 1, Cno = Cno }, it => !IsItemValid(it));
        }
        /// <summary>
        /// Calls the base first so bindings see the change before the dirty check. It then stops
        /// when Loading is set, when the name is null (an all-properties notification) or when Mode
        /// is None.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (Loading || e.PropertyName == null) return;
            if (Mode == EditMode.None) return;
            switch (e.PropertyName)
            {
                // These names cover search, status, computed totals, badges and selection state,
                // which change without the user editing the document. Any name not listed here
                // marks the form dirty.
                case nameof(StatusText): case nameof(DirtyBadge): case nameof(SearchMode): case nameof(SearchText):
                case nameof(Gs): case nameof(Vat): case nameof(Hap): case nameof(Hms): case nameof(Tel): case nameof(Fax): case nameof(Jjg):
                case nameof(HmsCalc): case nameof(IsDirty): case nameof(No1Text): case nameof(GereHms):
                case nameof(HasXKey): case nameof(Ck1Bool): case nameof(Ck2Bool):
                case nameof(RecordCount): case nameof(SelectedRow): case nameof(IsBusy): case nameof(Mode): case nameof(Rows):
                case nameof(Jjg2): case nameof(Hms2):
                case nameof(ModeLabel): case nameof(ModeBrush): case nameof(Hms2Today): case nameof(ModeBadgeVisibility):
                case nameof(Items): case nameof(Cname): case nameof(SelectedItem): case nameof(OrdJname): case nameof(OrdBname): case nameof(OrdBjuso): case nameof(JjgToday): case nameof(OrderPanelVisibility):
                    break;
                default:
                    TouchDirty();
                    break;
            }
        }
        // ── 초기 로드 ──────────────────────────────

        public async Task LoadAsync()
        {
            // The three loads run in sequence under one busy flag. Each one catches its own
            // errors, so a failed warehouse or company load does not stop the list refresh.
            IsBusy = true;
            try
            {
                await LoadWarehousesAsync();
                await LoadCompaniesAsync();
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                StatusText = $"로드 실패: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task LoadWarehousesAsync()
        {
            try
            {
                // The list is cleared before the query runs, so a failed query leaves the combo
                // empty.
                Warehouses.Clear();
                DataTable dt = await CalrirenDB.DtAsync("SELECT cno, cname FROM scc ORDER BY cno");
                foreach (DataRow row in dt.Rows)
                {
                    Warehouses.Add(new WarehouseItem
                    {
                        Cno = Calriren.CalrirenInt(row["cno"]),
                        Cname = Calriren.CalrirenNull(row["cname"])
                    });
                }
                if (Warehouses.Count > 0)
                {
                    // Selects the warehouse that matches the login's StorageNo, treating a missing
                    // app state as "0". If nothing matches it falls back to the first row: with
                    // StorageNo "3" and warehouses 1 and 2, warehouse 1 is selected.
                    int loginCno = Calriren.CalrirenInt(_appState?.StorageNo ?? "0");
                    SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Cno == loginCno) ?? Warehouses[0];
                }
            }
            catch (Exception ex) { StatusText = $"창고 로드 실패: {ex.Message}"; }
        }

        private async Task LoadCompaniesAsync()
        {
            try
            {
                // The list is cleared before the query runs, so a failed query leaves the combo
                // empty and the error is shown in the status text.
                Companies.Clear();
                DataTable dt = await CalrirenDB.DtAsync("SELECT com, cname FROM company ORDER BY com");
                foreach (DataRow row in dt.Rows)
                    Companies.Add(new MtigCompanyItem { Com = Calriren.CalrirenInt(row["com"]), CName = Calriren.CalrirenNull(row["cname"]) });
            }
            catch (Exception ex) { StatusText = $"회사 로드 실패: {ex.Message}"; }
        }
        // ── 조회 ──

        [RelayCommand]
        public async Task RefreshAsync()
        {
            IsBusy = true;
            try
            {
                // The query runs before Rows.Clear, so a failed query leaves the previous rows on
                // screen.
                var dt = await CalrirenDB.DtAsync(BuildSearchSql());
                Rows.Clear();
                foreach (System.Data.DataRow r in dt.Rows)
                {
                    Rows.Add(new MtigListRow
                    {
                        Mday = Calriren.CalrirenNull(r["mday"]),
                        No1 = Calriren.CalrirenInt(r["no1"]),
                        Code = Calriren.CalrirenInt(r["code"]),
                        Cname = dt.Columns.Contains("name") ? Calriren.CalrirenNull(r["name"]) : "",
                        Gs = Calriren.CalrirenDec(r["gs"]),
                        Vat = Calriren.CalrirenDec(r["vat"]),
                        Ig = Calriren.CalrirenDec(r["ig"]),
                        Hms = Calriren.CalrirenDec(r["hms"]),
                        Bigo = dt.Columns.Contains("bigo") ? Calriren.CalrirenNull(r["bigo"]) : ""
                    });
                }
                RecordCount = Rows.Count;
                StatusText = $"조회 {RecordCount}건";
            }
            catch (Exception ex)
            {
                StatusText = $"조회 실패: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private string BuildSearchSql()
        {
            // A fixed query that ignores SearchText and SearchMode. It returns only mgu 21
            // statements, sorted newest date first and then highest number, capped at 100 rows.
            // The LEFT JOIN keeps statements that have no matching gere row, and their name comes
            // back null.
            return "SELECT M.mgu, M.mday, M.no1, M.code, M.gs, M.vat, M.ig, M.hms, M.bigo, G.name FROM mtig M LEFT JOIN gere G ON M.code = G.code WHERE M.mgu=21 ORDER BY M.mday DESC, M.no1 DESC LIMIT 100";
        }
    }
}
