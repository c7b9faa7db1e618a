/*
 * Backs an order-editing screen. It holds the order header, the buyer and recipient fields, and
 * four child collections bound to the view (Mtigs, Osans, Ordbgs and Osps), and keeps derived
 * totals and UI flags in step with them. LoadAsync is the entry point: it fills the shipping
 * classification list once, then either resets to a blank new order or loads an existing one by
 * key through a fixed sequence of loaders. Change handlers hooked in the constructor recompute
 * Obg1 and Obg2 from the running-cost lines, and switch the screen into edit mode the first time a
 * product line is added, removed or changed. ApplyShipDefaults picks the starting values for the
 * next running-cost line from GereCode and the shipping group.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services;
using MessageBox = System.Windows.MessageBox;

namespace Alvolio.ERP.ViewModels.Doc
{
    // ======================================================
    // OrderManageViewModel — order data manager (ord + mtig + osan + ordbg + osp)
    // ======================================================

    /// <summary>
    /// 주문관리(OrderManageViewModel). 수주 데이터(ord + mtig + osan + ordbg + osp)
    /// 입력·조회·수정.
    /// </summary>
    public partial class OrderManageViewModel : ObservableObject
    {
        private readonly AppState _appState;
        private readonly TcpClientService? _tcp;
        private readonly PermissionService? _perm;
        private TaskCompletionSource<string>? _pendingTcs;
        private TaskCompletionSource<string>? _barTcs;
        /// <summary>
        /// Set to 1 whenever a running-cost line is added, removed or moved, or the list is reset,
        /// but not on Replace. ResetForNew does not clear it.
        /// </summary>
        private int _iObgChg;
        /// <summary>
        /// Set to 1 when Bex, Obno or Bigo changes on any hooked running-cost line. Like _iObgChg,
        /// ResetForNew leaves it as it is.
        /// </summary>
        private int _iObnoChg;
        private int _ospSnCounter;
        /// <summary>
        /// While true, Osans changes still refresh the auto-generate flags but do not call
        /// MarkProductModified. ResetForNew raises it around its bulk Clear and lowers it in a
        /// finally block, so an exception cannot leave it on.
        /// </summary>
        private bool _suppressOsanModified;

        [ObservablePropertyAttribute]
        private bool _isEmbeddedEditor;

        /// <summary>
        /// IsAutoGenerateAvailable reads !IsNew, so changing this flag re-raises that property for
        /// bound controls.
        /// </summary>
        [ObservablePropertyAttribute]
        [NotifyPropertyChangedFor(nameof(IsAutoGenerateAvailable))]
        private bool _isNew;

        [ObservablePropertyAttribute]
        private bool _isLossPanelOpen;

        /// <summary>
        /// IsEditModeNot mirrors this flag for bindings that need the inverse; ShowOspTab is also
        /// re-raised on every change.
        /// </summary>
        [ObservablePropertyAttribute]
        [NotifyPropertyChangedFor(nameof(IsEditModeNot))]
        [NotifyPropertyChangedFor(nameof(ShowOspTab))]
        private bool _isEditMode;

        [ObservablePropertyAttribute]
        [NotifyPropertyChangedFor(nameof(IsCheck5Enabled))]
        private bool _isCheck5Locked;

        /// <summary>
        /// HasOsp and HasProductModified together decide ShowOspTab and, with IsCheck5Locked,
        /// IsCheck5Enabled, so each change re-raises both.
        /// </summary>
        [ObservablePropertyAttribute]
        [NotifyPropertyChangedFor(nameof(ShowOspTab))]
        [NotifyPropertyChangedFor(nameof(IsCheck5Enabled))]
        private bool _hasOsp;

        [ObservablePropertyAttribute]
        [NotifyPropertyChangedFor(nameof(ShowOspTab))]
        [NotifyPropertyChangedFor(nameof(IsCheck5Enabled))]
        private bool _hasProductModified;

        [ObservablePropertyAttribute]
        private int _selectedTabIndex;
        [ObservablePropertyAttribute]
        private bool _kgu;
        [ObservablePropertyAttribute]
        private bool _isPaid;
        [ObservablePropertyAttribute]
        private bool _isMtig;
        [ObservablePropertyAttribute]
        private long _gereCode;
        [ObservablePropertyAttribute]
        private bool _isIgSlip;
        [ObservablePropertyAttribute]
        private decimal _osg;
        [ObservablePropertyAttribute]
        private decimal _obg1;
        [ObservablePropertyAttribute]
        private decimal _obg2;
        [ObservablePropertyAttribute]
        private decimal _oig;
        [ObservablePropertyAttribute]
        private decimal _hg;
        [ObservablePropertyAttribute]
        private long _oSgu;
        [ObservablePropertyAttribute]
        private decimal _oSgem;
        [ObservablePropertyAttribute]
        private decimal _oBgem;
        [ObservablePropertyAttribute]
        private bool _isObg1Manual;
        [ObservablePropertyAttribute]
        private OrderLossKind? _selectedLossKind;
        [ObservablePropertyAttribute]
        private OrderStateKind? _selectedOrderState;
        [ObservablePropertyAttribute]
        private ShipKindOption? _selectedShipKind;
        [ObservablePropertyAttribute]
        private ShipKindCode? _newOrdbgShipKind;

        private const int CjToMadaeThreshold = 2;

        [ObservablePropertyAttribute]
        private bool _isBusy;

        [ObservablePropertyAttribute]
        private OrdbgItem? _selectedOrdbg;

        [ObservablePropertyAttribute]
        private OspItem? _selectedOsp;

        [ObservablePropertyAttribute]
        private OsanItem? _selectedOsan;

        [ObservablePropertyAttribute]
        private double _printMarginTop;
        [ObservablePropertyAttribute]
        private double _printMarginLeft;
        [ObservablePropertyAttribute]
        private int _printTitleIndex;

        private string _pendingGu = "";

        private List<OspRow> _pendingOspRows = new();

        [ObservablePropertyAttribute] 
        private string _xkey = "";
        [ObservablePropertyAttribute] 
        private string _jdate = "";
        [ObservablePropertyAttribute] 
        private string _kdate = "";
        [ObservablePropertyAttribute] 
        private string _jname = "";
        [ObservablePropertyAttribute] 
        private string _jtel = "";
        [ObservablePropertyAttribute] 
        private string _bname = "";
        [ObservablePropertyAttribute] 
        private string _btel = "";
        [ObservablePropertyAttribute] 
        private string _bzip = "";
        [ObservablePropertyAttribute] 
        private string _bjuso = "";
        [ObservablePropertyAttribute] 
        private string _bmsg = "";
        [ObservablePropertyAttribute] 
        private string _bno = "";
        [ObservablePropertyAttribute] 
        private string _gereName = "";
        /// <summary>
        /// Set at construction to today's date in yyyy-MM-dd form; ResetForNew refreshes it the
        /// same way.
        /// </summary>
        [ObservablePropertyAttribute] 
        private string _workDate = DateTime.Today.ToString("yyyy-MM-dd");

        [ObservablePropertyAttribute] 
        private string _bigo = "";
        [ObservablePropertyAttribute] 
        private string _packerCode = "";
        [ObservablePropertyAttribute] 
        private string _oXkey = "";
        [ObservablePropertyAttribute] 
        private string _oPcode = "";

        public ObservableCollection<OrderLossKind> LossKinds { get; } =
            new(OrderLossKind.All());

        // shipping classification (sag1)
        public ObservableCollection<ShipKindCode> ShipKindCodes { get; } = new();

        // New running-costs default values
        private string _newOrdbgBgu1 = "선불";
        /// <summary>
        /// These three fields hold the slip type, content and carrier values for the next
        /// running-cost line. ApplyShipDefaults overwrites all three together.
        /// </summary>
        private string _newOrdbgBgu2 = "";
        private string _newOrdbgBgu4 = "";

        public ObservableCollection<MtigBriefItem> Mtigs { get; } = new();
        public ObservableCollection<OsanItem> Osans { get; } = new();
        public ObservableCollection<OrdbgItem> Ordbgs { get; } = new();
        public ObservableCollection<OspItem> Osps { get; } = new();

        [ObservablePropertyAttribute] 
        private string _statusText = "";

        [ObservablePropertyAttribute]
        private bool _printShowPrice = true;

        [ObservablePropertyAttribute]
        private bool _printShowBuyerInfo = true;

        [ObservablePropertyAttribute]
        private int _printForm = 2;

        /// <summary>
        /// Both tcp and permissionService are optional; with no TCP service, no packet handler is
        /// attached.
        /// </summary>
        public OrderManageViewModel(AppState appState, TcpClientService? tcp = null, PermissionService? permissionService = null)
        {
            _appState = appState;
            _tcp = tcp;
            _perm = permissionService;
            if (_tcp != null) _tcp.PacketReceived += OnTcpPacket;
            OrderStates = OrderStateKind.All();
            ShipKinds = ShipKindOption.All();
            // Both option lists must be non-empty, because their first entries become the default
            // selections.
            SelectedOrderState = OrderStates[0];
            SelectedShipKind = ShipKinds[0];
            // Each new running-cost line gets its property hook here, so lines added by any loader
            // or by the user feed the totals the same way. NewItems is null on Reset, so Clear
            // hooks nothing.
            Ordbgs.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                    foreach (OrdbgItem item in e.NewItems) HookOrdbg(item);

                // A Replace swaps one line for another and is not counted as a list change; Add,
                // Remove, Move and Reset all set the flag.
                if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Replace)
                    _iObgChg = 1;
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && Ordbgs.Count == 0) { Obg1 = 0; Obg2 = 0; }
                UpdateObg1();
                OnPropertyChanged(nameof(CustomerShipFee));
            };
            // New product lines are hooked for Ock, Okey, Scode and Osu changes. The auto-generate
            // and regenerate flags are refreshed on every action, because both read the whole
            // collection.
            Osans.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                    foreach (OsanItem item in e.NewItems) HookOsanItem(item);

                OnPropertyChanged(nameof(IsAutoGenerateAvailable));
                OnPropertyChanged(nameof(IsRegenerateMode));

                // Only Add and Remove count as product edits. A Reset from Clear never marks the
                // order modified, even without the suppress flag.
                if (_suppressOsanModified) return;
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add
                    || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                    MarkProductModified();
            };
        }

        // when a running-costs item changes → recalculate obg1
        private void HookOrdbg(OrdbgItem item)
        {
            // Changes to Bgem, Bgem1 or Bgem2 recompute both totals. Bgem1 also feeds
            // CustomerShipFee, which reads the first line's Bgem1.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(OrdbgItem.Bgem)
                    or nameof(OrdbgItem.Bgem1)
                    or nameof(OrdbgItem.Bgem2))
                    UpdateObg1();

                if (e.PropertyName == nameof(OrdbgItem.Bgem1))
                    OnPropertyChanged(nameof(CustomerShipFee));

                // Bex, Obno and Bigo are text edits: they raise _iObnoChg without touching any
                // total.
                if (e.PropertyName is nameof(OrdbgItem.Bex)
                    or nameof(OrdbgItem.Obno)
                    or nameof(OrdbgItem.Bigo))
                    _iObnoChg = 1;
            };
        }

        // mark Ock-related changes (auto-generate availability)
        private void HookOsanItem(OsanItem item)
        {
            // An Ock change can flip IsRegenerateMode, which is true when any Ock is above 0, as
            // well as auto-generate availability. An Okey change only matters for availability,
            // which needs every line to have an Okey.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(OsanItem.Ock))
                {
                    OnPropertyChanged(nameof(IsAutoGenerateAvailable));
                    OnPropertyChanged(nameof(IsRegenerateMode));
                }
                if (e.PropertyName == nameof(OsanItem.Okey))
                    OnPropertyChanged(nameof(IsAutoGenerateAvailable));

                // A change to a line's Scode or Osu counts as a product edit. This check comes
                // after the flag refresh, so suppression never hides Ock or Okey updates.
                if (_suppressOsanModified) return;
                if (e.PropertyName == nameof(OsanItem.Scode)
                    || e.PropertyName == nameof(OsanItem.Osu))
                    MarkProductModified();
            };
        }

        // whether auto-generation is possible (also requires okey values)
        public bool IsAutoGenerateAvailable =>
            Osans.Count > 0 && !IsNew && Osans.All(o => !string.IsNullOrEmpty(o.Okey));

        // regeneration mode if any item has ock > 0
        public bool IsRegenerateMode => Osans.Any(o => o.Ock > 0);

        /// <summary>
        /// Does its work only once per order: after HasProductModified is set, later edits return
        /// at once. Setting the flag hides the OSP tab and disables check 5 through ShowOspTab and
        /// IsCheck5Enabled, and turns edit mode on if it was off.
        /// </summary>
        private void MarkProductModified()
        {
            if (HasProductModified) return;
            HasProductModified = true;
            if (!IsEditMode) IsEditMode = true;
        }

        /// <summary>
        /// Obg1 is the sum of Bgem and Obg2 the sum of Bgem2 over all running-cost lines. For
        /// example, lines with Bgem 3000 and 2500 and Bgem2 0 and 500 give Obg1 5500 and Obg2 500.
        /// </summary>
        public void UpdateObg1()
        {
            // With no lines the method returns early, so Obg1 and Obg2 keep the values loaded
            // from the order; removing the last line zeroes them first. ResetForNew zeroes them itself.
            if (Ordbgs.Count == 0) return;
            Obg1 = Ordbgs.Sum(x => x.Bgem);
            Obg2 = Ordbgs.Sum(x => x.Bgem2);
        }

        // request to close the window
        public event Action? CloseRequested;

        public bool IsEditModeNot => !IsEditMode;

        /// <summary>
        /// Check 5 is usable only while it is not locked and no product line has been changed.
        /// ResetForNew locks it for new orders.
        /// </summary>
        public bool IsCheck5Enabled => !IsCheck5Locked && !HasProductModified;

        /// <summary>
        /// Looks up the name for a code and writes it only if GereCode still equals that code after
        /// the await, so a late reply for an earlier code cannot overwrite the name of a newer
        /// selection. A null result becomes an empty name, and a failed query leaves GereName
        /// unchanged.
        /// </summary>
        private async Task LoadGereNameAsync(long code)
        {
            try
            {
                var name = await CalrirenDB.ScalarAsync("SELECT name FROM gere WHERE code=@c",
                    ("@c", code));
                if (GereCode == code) GereName = name ?? "";
            }
            catch { }
        }

        // balance_remaining = balance_prior_order + balance_additional - tax_invoice
        public decimal BalanceRemain => Osg + Obg1 + Obg2 - Oig;
        /// <summary>
        /// The fee shown to the customer is the first running-cost line's Bgem1. With no lines it
        /// falls back to Obg1, which is 0 right after ResetForNew.
        /// </summary>
        public decimal CustomerShipFee => Ordbgs.Count > 0 ? Ordbgs[0].Bgem1 : Obg1;

        public ObservableCollection<OrderStateKind> OrderStates { get; }
        public ObservableCollection<ShipKindOption> ShipKinds { get; }

        // default courier/delivery + the matching running-costs-line slip type/content/carrier
        private void ApplyShipDefaults(string sg1)
        {
            // Arms are tried top to bottom, so the specific GereCode arms for 31 to 35 win over
            // the wildcard arms. For example, GereCode 30 (the new-order default) with sg1 "211"
            // reaches (_, "211") and yields ("현택", "박스", ""). Code "221" has only a wildcard arm,
            // so it gives the same result for every GereCode. Any unlisted sg1 falls to ("선불", "",
            // "").
            var (gu, content, tcd) = (GereCode, sg1) switch
            {
                (31, "101") => ("현택", "나체", "8"),
                (31, "102") => ("현택", "마대", "7"),
                (31, "201") => ("선불", "극소", "4"),
                (31, "211") => ("현택", "박스", "8"),
                (31, "302") => ("선불", "", "2"),
                (32 or 33, "101") => ("현택", "나체", "경동택배"),
                (32 or 33, "102") => ("현택", "마대", "대신택배"),
                (32 or 33, "201") => ("선불", "소", "CJ 대한통운"),
                (32 or 33, "211") => ("현택", "박스", "경동택배"),
                (32 or 33, "302") => ("선불", "", ""),
                (34, "101") => ("현택", "나체", "00026"),
                (34, "102") => ("현택", "마대", "00021"),
                (34, "201") => ("선불", "극소", "00034"),
                (34, "211") => ("현택", "박스", "00026"),
                (34, "302") => ("선불", "", "05"),
                (35, "101") => ("현택", "나체", "경동택배"),
                (35, "102") => ("현택", "마대", "대신택배"),
                (35, "201") => ("선불", "소", "CJ택배"),
                (35, "211") => ("현택", "박스", "경동택배"),
                (35, "302") => ("선불", "", ""),
                (_, "221") => ("현택", "마대(대)", ""),
                (_, "101") => ("현택", "나체", ""),
                (_, "201") => ("선불", "소", ""),
                (_, "211") => ("현택", "박스", ""),
                (_, "302") => ("선불", "", ""),
                _ => ("선불", "", ""),
            };
            // Nothing is added to Ordbgs here; the three values only set the starting values for
            // the next running-cost line.
            _newOrdbgBgu1 = gu; _newOrdbgBgu2 = content; _newOrdbgBgu4 = tcd;
        }

        /// <summary>
        /// The OSP tab is shown only while the order has OSP data and none of its product lines has
        /// been changed.
        /// </summary>
        public bool ShowOspTab => HasOsp && !HasProductModified;

        // ======================================================
        // Load — order (master detail)
        // ======================================================
        public async Task LoadAsync(string? xkey)
        {
            // Always returns to the first tab, whether the call opens a new order or an existing
            // one. Shipping kinds load only on the first call, because later calls find the list
            // already filled.
            SelectedTabIndex = 0;

            // load shipping classification (sag1)
            if (ShipKindCodes.Count == 0) await LoadShipKindsAsync();

            // A null, empty or "<추가>" key means a new order. "<추가>" is the same marker ResetForNew
            // writes into Xkey, so reloading a new order with its current key resets it again.
            if (string.IsNullOrEmpty(xkey) || xkey == "<추가>")
            {
                ResetForNew();
                return;
            }

            Xkey = xkey;
            IsNew = false;
            StatusText = $"수정 모드 — {Xkey}";

            // The five loaders run strictly one after another: the header first, then Mtigs,
            // Osans, Ordbgs and Osps. None starts before the previous one has finished.
            await LoadOrdAsync();
            await LoadMtigsAsync();
            await LoadOsansAsync();
            await LoadOrdbgsAsync();
            await LoadOspsAsync();
        }

        /// <summary>Load the shipping classification (gcode, gname) from sag1.</summary>
        private async Task LoadShipKindsAsync()
        {
            // An exception from the query skips the rest of the loop and goes on to the fallback
            // check below, keeping whatever rows were already added.
            try
            {
                // The list is rebuilt from scratch, and its first entry is a placeholder with an
                // empty Code.
                ShipKindCodes.Clear();
                ShipKindCodes.Add(new ShipKindCode { Code = "", Name = ">배송구분선택<" });
                var dt = await CalrirenDB.DtAsync("SELECT gcode, gname FROM sag1 ORDER BY gcode");
                foreach (DataRow r in dt.Rows)
                    ShipKindCodes.Add(new ShipKindCode
                    {
                        Code = Calriren.CalrirenNull(r["gcode"]),
                        Name = Calriren.CalrirenNull(r["gname"]),
                    });
            }
            catch { }

            // use the fallback list if the sag1 data is empty
            if (ShipKindCodes.Count <= 1)
            {
                // A count of 1 or less means only the placeholder was added, because sag1 returned
                // no rows or the query failed. The fallback then replaces the whole list,
                // placeholder included.
                ShipKindCodes.Clear();
                foreach (var sk in ShipKindCode.All()) ShipKindCodes.Add(sk);
            }
        }

        /// <summary>
        /// Returns every header field, total and flag to a blank order with GereCode 30, clears all
        /// four child collections, and leaves the screen in edit mode.
        /// </summary>
        private void ResetForNew()
        {
            Xkey = "<추가>";
            IsNew = true;
            // Jdate gets the date and the minute ("yyyy-MM-dd HH:mm"), while WorkDate below keeps
            // only the day.
            Jdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            Kdate = "";
            IsPaid = false;
            IsMtig = false;
            WorkDate = DateTime.Today.ToString("yyyy-MM-dd");
            IsIgSlip = false;
            OSgu = 0;
            OSgem = 0;
            OBgem = 0;
            Jname = Jtel = Bname = Btel = Bzip = Bjuso = Bmsg = Bno = Bigo = "";
            GereCode = 30;
            GereName = "전화주문";
            Osg = Obg1 = Obg2 = Oig = Hg = 0;
            PackerCode = OPcode = OXkey = "";
            OBgem = OSgem = 0;
            // Throws if no order state has Code 0. The ship kind falls back to the first entry, as
            // in the constructor.
            SelectedOrderState = OrderStates.First(o => o.Code == 0);
            SelectedShipKind = ShipKinds.First();
            _suppressOsanModified = true;
            try
            {
                Mtigs.Clear(); Osans.Clear(); Ordbgs.Clear(); Osps.Clear();
            }
            finally
            {
                _suppressOsanModified = false;
            }
            // With HasOsp and HasProductModified both false, ShowOspTab is false; locking check 5
            // below also makes IsCheck5Enabled false.
            HasOsp = false;
            HasProductModified = false;
            IsEditMode = true;
            // new entry leaves the check-5 checkbox locked
            IsCheck5Locked = true;
            IsLossPanelOpen = false;
            StatusText = "신규 입력 — 전화주문 (거래처 30)";
        }
    }
}
