/*
 * Backs an editor for one production/consumption document, identified by a date and a number: a
 * master row plus a production grid and a consumption grid, whose Tgem sums become Gss and Gsy.
 * Loading reads the database directly. It builds a navigation list of the numbers for the selected
 * date, then fills the master fields, the company and warehouse, and both grids while Loading is
 * set, so change handlers stay quiet. Saving and deleting never write to the database here. They
 * build a packet delimited by control characters, send it through the TCP service and wait on a
 * TaskCompletionSource that OnTcpPacket completes when an MSSG reply arrives. Calculation commands
 * derive consumption rows from set definitions and push consumption costs back onto production
 * rows, and permission checks gate each command.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Helpers;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Code;
using Alvolio.ERP.Views.Doc;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class MssgViewModel : DirtyTrackingViewModel
{
    /// <summary>
    /// Optional collaborators. A null _perm acts as granting every right, because each check
    /// compares the result of Has or IsOldDate explicitly against false or true.
    /// </summary>
    private readonly TcpClientService? _tcp;
    private readonly ConnectionService? _connection;
    private readonly AppState? _appState;

    // mgu=120: 생산/소모 (조립/해체)
    private const int RC = 120;

    private readonly PermissionService? _perm;

    /// <summary>
    /// Stores the services, hooks the TCP packet event only when a client is supplied, and wires
    /// dirty tracking and auto-expanding blank rows for both grids.
    /// </summary>
    public MssgViewModel(TcpClientService? tcp, ConnectionService? connection, AppState? appState, PermissionService? permissionService = null)
    {
        _tcp = tcp;
        _connection = connection;
        _appState = appState;
        _perm = permissionService;

        if (_tcp != null)
            _tcp.PacketReceived += OnTcpPacket;

        // Dirty tracking: PropertyChanged for MssgItem (PropertyChanged은 UI스레드에서)
        ProductionItems.CollectionChanged += (_, e) =>
        {
            // NewItems is null for Clear (a Reset), so only added rows get a PropertyChanged hook.
            // Any collection change still marks the document dirty unless Loading is set, which is
            // how loads and PrepareNew avoid flagging edits.
            if (e.NewItems != null)
                foreach (MssgItem item in e.NewItems)
                    item.PropertyChanged += (_, _) =>
                    {
                        // A cell edit in any row both flags the document and recomputes Gss, Gsy
                        // and Gck, so the totals follow every edit made outside a load.
                        if (!Loading) { MarkDirty(); UpdateTotals(); }
                    };
            if (!Loading) MarkDirty();
        };

        // Mirrors the production wiring, so an edit in either grid updates both totals through
        // UpdateTotals.
        ConsumptionItems.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (MssgItem item in e.NewItems)
                    item.PropertyChanged += (_, _) =>
                    {
                        if (!Loading) { MarkDirty(); UpdateTotals(); }
                    };
            if (!Loading) MarkDirty();
        };

        // 마스터 그리드 — 맨 아래에서 ↓ 누르면 빈 행 자동 추가
        GridAutoExpand.Watch(
            ProductionItems,
            () => new MssgItem { No1 = ProductionItems.Count + 1 },
            it => it.IsEmpty);

        // The factory numbers a new row one past the current count, and IsEmpty tells the helper
        // which rows count as blank.
        GridAutoExpand.Watch(
            ConsumptionItems,
            () => new MssgItem { No1 = ConsumptionItems.Count + 1 },
            it => it.IsEmpty);
    }

    // ─── TCP event handling ──────────────────────────────────────────────────
    private System.Threading.Tasks.TaskCompletionSource<string>? _pendingTcs;
    /// <summary>
    /// _pendingGu records which request (A, U or D) is waiting. OnTcpPacket accepts an O reply only
    /// while it holds one of those letters, and Save and Delete reset it and _pendingTcs in
    /// finally.
    /// </summary>
    private string _pendingGu = "";

    /// <summary>
    /// Splits an incoming packet on \x11 and ignores it unless a request is pending and the first
    /// field is MSSG; the third field is the reply type.
    /// </summary>
    private void OnTcpPacket(string plain)
    {
        if (_pendingTcs == null) return;
        var parts = plain.Split('\x11');
        if (parts.Length < 3 || parts[0] != "MSSG") return;
        string msgType = parts[2];

        if (msgType == "O")
        {
            // For an O reply, the fourth field is split on \x12 and its fourth piece is the
            // returned number. For example, the fields MSSG, x, O, a\x12b\x12c\x1242 complete the
            // task with O:42. If that piece is missing the result is O:0, which Save treats as
            // keeping its own No1.
            var rcParts = parts.Length > 3 ? parts[3].Split('\x12') : Array.Empty<string>();
            var lastNo = rcParts.Length > 3 ? rcParts[3] : "0";
            if (_pendingGu is "A" or "U" or "D")
                _pendingTcs.TrySetResult("O:" + lastNo);
        }
        else if (msgType == "E")
        {
            // An E reply completes the pending task whatever _pendingGu holds, carrying the fifth
            // field as the message, or a default text when that field is absent.
            var err = parts.Length > 4 ? parts[4] : "서버 오류";
            _pendingTcs.TrySetResult("E:" + err);
        }
    }

    // 서버 미연결 시 DB 직접 쓰기 금지 — 저장/삭제는 반드시 TCP 경로만 사용 (2026-07-19 도입)
    private bool RequireServer()
    {
        // Gate used by Save and Delete before anything is sent: unless the connection reports the
        // server ready, it sets the status text and returns false.
        if (_connection?.IsServerReady == true) return true;
        StatusText = "⛔ 서버 미연결 — 저장/삭제 불가.";
        return false;
    }

    // ─── Calculated ──────────────────────────────────────────────────────────
    /// <summary>분석=생산원가−소모량 (잔존, GCST.VB4 m_com="0": Gck = Gss − Gsy)</summary>
    public decimal Gck => Gss - Gsy;

    // ─── Observable Fields ────────────────────────────────────────────────────
    [ObservableProperty] DateTime _mday = DateTime.Today;
    [ObservableProperty] int _no1;
    [ObservableProperty] string _jna = "";
    [ObservableProperty] string _bigo = "";
    /// <summary>
    /// Gss and Gsy are overwritten by UpdateTotals from the grid sums, so values read from the
    /// master row only last until the item grids are loaded.
    /// </summary>
    [ObservableProperty] decimal _gss;
    [ObservableProperty] decimal _gsy;
    /// <summary>
    /// Lookup lists for the company and warehouse combos. They must be filled before
    /// SetDefaultCompanyWarehouse or a record load, since selection is resolved by searching them.
    /// </summary>
    [ObservableProperty] ObservableCollection<MssgComItem> _companies = new();
    [ObservableProperty] ObservableCollection<WarehouseItem> _warehouses = new();
    [ObservableProperty] MssgComItem? _selectedCompany;
    [ObservableProperty] WarehouseItem? _selectedWarehouse;
    /// <summary>
    /// The two item grids are both watched by GridAutoExpand and normally end with one blank row,
    /// which totals and packets skip through IsEmpty.
    /// </summary>
    [ObservableProperty] ObservableCollection<MssgItem> _productionItems = new();
    [ObservableProperty] ObservableCollection<MssgItem> _consumptionItems = new();
    [ObservableProperty] MssgItem? _selectedProductionItem;
    [ObservableProperty] MssgItem? _selectedConsumptionItem;

    /// <summary>
    /// 저장 성공 시 호출 (mday yyyy-MM-dd, no1, jna, gss, gsy, bigo).
    /// 부모 창(ProdConsMt120Window)의 _searchVm에 반영 후 트리 노드 갱신용.
    /// </summary>
    public Action<string, int, string, decimal, decimal, string>? OnRecordSaved { get; set; }

    /// <summary>
    /// 삭제 성공 시 호출. No.120 ProdConsSearchTreeView의 연도/년월 트리 노드를 갱신하기 위함.
    /// </summary>
    public Action<string, int>? OnRecordDeleted { get; set; }

    // ─── Record Navigation ────────────────────────────────────────────────────
    private readonly List<(string mday, long no1)> _records = new();
    /// <summary>
    /// _records holds the (mday, no1) keys for the currently selected date only, in no1 order, and
    /// _recIdx is the position shown; -1 means no record has been picked yet.
    /// </summary>
    private int _recIdx = -1;

    /// <summary>
    /// Set for the whole of Save, so a second save request while one awaits its reply returns at
    /// once with a status message.
    /// </summary>
    private bool _isSaving;

    // CreateNew MDI Mode 전환 플래그
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchHeaderVisibility))]
    [NotifyPropertyChangedFor(nameof(StatusBarVisibility))]
    private bool _isEmbeddedEditor;

    /// <summary>검색 헤더 표시 여부. Embedded MDI 모드에서는 숨김.</summary>
    public Visibility SearchHeaderVisibility =>
        IsEmbeddedEditor ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>하단 상태바 표시 여부. Embedded MDI 모드에서는 숨김.</summary>
    public Visibility StatusBarVisibility =>
        IsEmbeddedEditor ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// IsNew drives the A/U choice in Save and the delete permission, so a change to it
    /// re-evaluates DeleteCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    bool _isNew = true;
    [ObservableProperty] string _statusText = "";

    // ─── Load ─────────────────────────────────────────────────────────────────
    public async Task LoadComboDataAsync()
    {
        // Companies are loaded before warehouses. Both lists are cleared and refilled, so calling
        // this again replaces their contents.
        await LoadCompaniesAsync();
        await LoadWarehousesAsync();
    }

    /// <summary>
    /// Startup runs in a fixed order: permission check, lock-date refresh, combos, then the list
    /// for the current Mday. It shows the first record if there is one, otherwise an empty new
    /// document. Combos come first because loading a record selects the company and warehouse from
    /// them.
    /// </summary>
    public async Task LoadInitialAsync()
    {
        if (_perm?.Has("생산소모.조회") == false) { StatusText = "생산소모 조회 권한 없음"; return; }
        // Without a permission service the null-coalescing falls back to a completed task, so the
        // await does nothing.
        await (_perm?.RefreshLockBaseDateAsync() ?? Task.CompletedTask);
        await LoadComboDataAsync();
        await LoadRecordListAsync();
        if (_records.Count > 0)
        {
            _recIdx = 0;
            await LoadRecordAsync(_records[0].mday, _records[0].no1);
        }
        else
            PrepareNew();
    }

    private async Task LoadCompaniesAsync()
    {
        var dt = await CalrirenDB.DtAsync("SELECT com, cname FROM company ORDER BY com");
        Companies.Clear();
        foreach (System.Data.DataRow r in dt.Rows)
            Companies.Add(new MssgComItem { Com = Convert.ToInt32(Calriren.CalrirenInt(r["com"])), Cname = Calriren.CalrirenNull(r["cname"]) });
    }

    private async Task LoadWarehousesAsync()
    {
        var dt = await CalrirenDB.DtAsync("SELECT cno, cname FROM scc ORDER BY cno");
        Warehouses.Clear();
        foreach (System.Data.DataRow r in dt.Rows)
            Warehouses.Add(new WarehouseItem { Cno = Convert.ToInt32(Calriren.CalrirenInt(r["cno"])), Cname = Calriren.CalrirenNull(r["cname"]) });
    }

    // ─── Record Navigation Helper ──────────────────────────────────────────────
    private async Task LoadRecordListAsync()
    {
        // The list is keyed by the invariant yyyy-MM-dd text of Mday, the same text that is later
        // passed to LoadRecordAsync and written into the packets.
        var mday = Mday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var dt   = await CalrirenDB.DtAsync(
            "SELECT no1 FROM mssg WHERE mday=@d ORDER BY no1",
            ("@d", mday));
        _records.Clear();
        foreach (System.Data.DataRow r in dt.Rows)
            _records.Add((mday, Calriren.CalrirenInt(r["no1"])));
    }

    /// <summary>
    /// Loads one document by date text and number: the master row, the company and warehouse from
    /// the mtig row with mgu 12, then production tsan rows (mgu 12) and consumption rows (mgu 22).
    /// Loading stays true throughout and is cleared in finally, so handlers neither mark dirty nor
    /// trigger a date reload, even if a query throws.
    /// </summary>
    public async Task LoadRecordAsync(string mday, long no1)
    {
        Loading = true;
        try
        {
            // Set mday first — DatePicker.SelectedDate fires SelectedDateChanged here.
            // Loading=true suppresses the handler, preventing unwanted navigation reset.
            if (DateTime.TryParse(mday, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsedDate))
                Mday = parsedDate;

            // Master row
            var dtMaster = await CalrirenDB.DtAsync(
                "SELECT no1, jna, gss, gsy, bigo FROM mssg WHERE mday=@d AND no1=@n",
                ("@d", mday), ("@n", no1));
            // A missing master row ends the load early, leaving the grids, IsNew and IsDirty as
            // they were, though Mday may already have changed.
            if (dtMaster.Rows.Count == 0) return;

            var r = dtMaster.Rows[0];
            No1  = Convert.ToInt32(Calriren.CalrirenInt(r["no1"]));
            Jna  = Calriren.CalrirenNull(r["jna"]);
            Gss  = r["gss"] is DBNull ? 0m : Calriren.CalrirenDec(r["gss"]);
            Gsy  = r["gsy"] is DBNull ? 0m : Calriren.CalrirenDec(r["gsy"]);
            Bigo = Calriren.CalrirenNull(r["bigo"]);

            // Company / Warehouse from mtig
            var dtTig = await CalrirenDB.DtAsync(
                "SELECT com, cno FROM mtig WHERE mgu=12 AND mday=@d AND no1=@n",
                ("@d", mday), ("@n", no1));
            if (dtTig.Rows.Count > 0)
            {
                // DBNull codes become 0. A code with no match in the lists falls back to the first
                // entry, and to null if the list is empty.
                int comNo = dtTig.Rows[0]["com"] is DBNull ? 0 : Convert.ToInt32(dtTig.Rows[0]["com"]);
                int cnoNo = dtTig.Rows[0]["cno"] is DBNull ? 0 : Convert.ToInt32(dtTig.Rows[0]["cno"]);
                SelectedCompany   = Companies.FirstOrDefault(c => c.Com == comNo) ?? Companies.FirstOrDefault();
                SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Cno == cnoNo) ?? Warehouses.FirstOrDefault();
            }
            else
            {
                SetDefaultCompanyWarehouse();
            }

            // Production items (mgu=12)
            await LoadTsanAsync(mday, no1, "12", ProductionItems);

            // Consumption items (mgu=22)
            await LoadTsanAsync(mday, no1, "22", ConsumptionItems);

            // The flags are set only after the grids are filled. The status shows the 1-based
            // position, e.g. _recIdx 0 of 3 records reads 1/3.
            IsNew = false;
            IsDirty = false;
            StatusText = $"날짜: {mday}  번호: {no1}  ({_recIdx + 1}/{_records.Count})";
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>
    /// Fills a grid from the tsan rows of the given mgu, joined to sang for the master name, kug
    /// and unit, then appends the trailing blank row and recomputes the totals.
    /// </summary>
    private async Task LoadTsanAsync(string mday, long no1, string mgu, ObservableCollection<MssgItem> target)
    {
        var dt = await CalrirenDB.DtAsync(
            "SELECT T.scode, T.sname, T.kug, T.unit, T.su, T.tg, T.tgem, T.ig, T.prt, T.pbg, " +
            "       S.sname AS sn, S.kug AS sk, S.unit AS sit " +
            "FROM tsan T LEFT JOIN sang S ON T.scode=S.scode " +
            "WHERE T.mgu=@g AND T.mday=@d AND T.no1=@n ORDER BY T.no2",
            ("@g", mgu), ("@d", mday), ("@n", no1));

        target.Clear();
        foreach (System.Data.DataRow r in dt.Rows)
        {
            string tsN = Calriren.CalrirenNull(r["sname"]);
            string tsK = Calriren.CalrirenNull(r["kug"]);
            string tsU = Calriren.CalrirenNull(r["unit"]);
            string msN = Calriren.CalrirenNull(r["sn"]);
            string msK = Calriren.CalrirenNull(r["sk"]);
            string msU = Calriren.CalrirenNull(r["sit"]);
            // The tsan copies of name, kug and unit are shown only when tsan has a name or a kug;
            // if both are empty, all three display values come from sang. The master values are
            // kept on the item so BuildMguPacket can tell whether the user changed them.
            bool tsEmpty = string.IsNullOrEmpty(tsN) && string.IsNullOrEmpty(tsK);
            string dispSname = tsEmpty ? msN : tsN;
            string dispKug   = tsEmpty ? msK : tsK;
            string dispUnit  = tsEmpty ? msU : tsU;
            // No1 is renumbered by position rather than read from no2, Prt defaults to 1 on
            // DBNull, and DBNull numeric values become zero.
            target.Add(new MssgItem
            {
                No1        = target.Count + 1,
                Scode      = r["scode"] is DBNull ? 0L : Convert.ToInt64(r["scode"]),
                Sname      = dispSname,
                Kug        = dispKug,
                Unit       = dispUnit,
                Su         = r["su"]   is DBNull ? 0m : Calriren.CalrirenDec(r["su"]),
                Tg         = r["tg"]   is DBNull ? 0m : Calriren.CalrirenDec(r["tg"]),
                Tgem       = r["tgem"] is DBNull ? 0m : Calriren.CalrirenDec(r["tgem"]),
                Ig         = r["ig"]   is DBNull ? 0m : Calriren.CalrirenDec(r["ig"]),
                Prt        = r["prt"]  is DBNull ? 1 : Convert.ToInt32(r["prt"]),
                Pbg        = Calriren.CalrirenNull(r["pbg"]),
                MasterSname = msN,
                MasterKug   = msK,
                MasterUnit  = msU,
            });
        }
        GridAutoExpand.EnsureTrailingBlank(target, () => new MssgItem { No1 = target.Count + 1 }, it => it.IsEmpty);
        // This recalculation replaces the Gss and Gsy read from the master row with sums over the
        // loaded items.
        UpdateTotals();
    }

    /// <summary>
    /// Resets the editor to an unsaved document for the given day, or today, with one blank row per
    /// grid. Loading suppresses OnMdayChanged, so setting Mday here does not reload the date's
    /// list, and IsDirty ends false.
    /// </summary>
    private void PrepareNew(DateTime? day = null)
    {
        Loading = true;
        try
        {
            // No1 0 is sent unchanged by Save and is replaced there by the number the server
            // returns.
            No1       = 0;
            Mday      = day ?? DateTime.Today;
            Jna       = "";
            Bigo      = "";
            Gss  = 0m;
            Gsy  = 0m;
            SetDefaultCompanyWarehouse();
            ProductionItems.Clear();
            ConsumptionItems.Clear();
            // 기본 1행 빈 그리드 제공 — 사용자 요청 (2026-07-19): 첫 행 자동 새행 추가
            ProductionItems.Add(new MssgItem { No1 = 1 });
            ConsumptionItems.Add(new MssgItem { No1 = 1 });
            IsNew     = true;
            IsDirty   = false;
            StatusText = "신규";
        }
        finally
        {
            Loading = false;
        }
    }

    private void SetDefaultCompanyWarehouse()
    {
        // Takes the company and warehouse numbers from AppState, using 0 when there is no state.
        // Unmatched values fall back to the first list entry, or to null for an empty list.
        int comNo = Calriren.CalrirenInt(_appState?.CompanyNo ?? "0");
        int cnoNo = Calriren.CalrirenInt(_appState?.StorageNo ?? "0");
        SelectedCompany   = Companies.FirstOrDefault(c => c.Com == comNo) ?? Companies.FirstOrDefault();
        SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Cno == cnoNo) ?? Warehouses.FirstOrDefault();
    }

    // ─── Date Changed ─────────────────────────────────────────────────────────
    partial void OnMdayChanged(DateTime value)
    {
        // Only date changes made outside a load trigger a reload, and the returned task is
        // discarded, so this handler does not wait for it.
        if (Loading) return;
        _ = OnDateChangedAsync();
    }

    partial void OnJnaChanged(string value)
    {
        // Master text edits mark the document dirty only outside loads.
        if (!Loading) MarkDirty();
    }

    partial void OnBigoChanged(string value)
    {
        if (!Loading) MarkDirty();
    }

    /// <summary>
    /// Rebuilds the navigation list for the new date and shows its first record. A date with no
    /// records gets a new document that keeps the chosen day instead of today.
    /// </summary>
    private async Task OnDateChangedAsync()
    {
        await LoadRecordListAsync();
        if (_records.Count > 0)
        {
            _recIdx = 0;
            await LoadRecordAsync(_records[0].mday, _records[0].no1);
        }
        else
        {
            PrepareNew(Mday);
        }
    }

    // ─── Commands ─────────────────────────────────────────────────────────────
    [RelayCommand]
    private async Task PrevRecord()
    {
        // Moves one step back in the current date's list, doing nothing at index 0 or before any
        // record is selected.
        if (_records.Count == 0) return;
        if (_recIdx <= 0) return;
        _recIdx--;
        await LoadRecordAsync(_records[_recIdx].mday, _records[_recIdx].no1);
    }

    [RelayCommand]
    private async Task NextRecord()
    {
        if (_records.Count == 0) return;
        // Moves one step forward and stops at the last index.
        if (_recIdx >= _records.Count - 1) return;
        _recIdx++;
        await LoadRecordAsync(_records[_recIdx].mday, _records[_recIdx].no1);
    }

    /// <summary>
    /// Allowed when the permission service is absent or grants the add right.
    /// </summary>
    private bool CanNewPerm() => _perm?.Has("생산소모.추가") != false;

    [RelayCommand(CanExecute = nameof(CanNewPerm))]
    private void New() => PrepareNew();

    /// <summary>컨테이너(MssgEditPane)가 동적 생성 후 呼出 — 콤보데이터+신규준비 1회 수행.</summary>
    public async Task NewAsync()
    {
        // The combos are loaded only while the company list is empty, so repeated calls reuse the
        // lists already loaded.
        if (Companies.Count == 0) await LoadComboDataAsync();
        PrepareNew();
    }

    [RelayCommand]
    private void AddProductionRow()
    {
        // The new row is added without a No1 and becomes the selection.
        var row = new MssgItem();
        ProductionItems.Add(row);
        SelectedProductionItem = row;
    }

    [RelayCommand]
    private void RemoveProductionRow()
    {
        // Removes the selected row and recomputes the totals; the remaining rows keep their No1
        // values.
        if (SelectedProductionItem == null) return;
        ProductionItems.Remove(SelectedProductionItem);
        UpdateTotals();
    }

    [RelayCommand]
    private void AddConsumptionRow()
    {
        var row = new MssgItem();
        ConsumptionItems.Add(row);
        SelectedConsumptionItem = row;
    }

    [RelayCommand]
    private void RemoveConsumptionRow()
    {
        if (SelectedConsumptionItem == null) return;
        ConsumptionItems.Remove(SelectedConsumptionItem);
        UpdateTotals();
    }

    /// <summary>
    /// Sums Tgem over the non-blank rows of each grid into Gss and Gsy. Gck is computed and has no
    /// change notification of its own, so it is raised here explicitly.
    /// </summary>
    public void UpdateTotals()
    {
        // Tgem(생산원가) = Su·Tg = Tsan.TGS — 빈 행(IsEmpty) 제외 (GCST.VB4 Nstot/Loadmsg 준거)
        Gss = ProductionItems.Where(i => !i.IsEmpty).Sum(i => i.Tgem);
        Gsy = ConsumptionItems.Where(i => !i.IsEmpty).Sum(i => i.Tgem);
        OnPropertyChanged(nameof(Gck));   // gck = gss − gsy 재계산
    }

    /// <summary>
    /// After confirmation, rebuilds the whole consumption grid from the sset rows of each
    /// production row with a nonzero Scode, in production order and then by sn. The grid is cleared
    /// outside Loading, so the document becomes dirty.
    /// </summary>
    [RelayCommand]
    private async Task CalcConsumption()
    {
        if (MessageBox.Show("소모자료를 초기화 합니다.\n\n소모량 계산처리 하시겠습니까?",
            "처리확인", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        ConsumptionItems.Clear();

        // The loop index i ties each generated row to its production row: Pbg starts with i + 1,
        // which CalcCost later parses to route costs back.
        for (int i = 0; i < ProductionItems.Count; i++)
        {
            var prod = ProductionItems[i];
            // Production rows with Scode 0, including the trailing blank row, produce no
            // consumption.
            if (prod.Scode == 0) continue;

            var dt = await CalrirenDB.DtAsync(
                "SELECT A.sn, A.ksc, A.ss, A.skk, " +
                "       S.sname, S.kug, S.unit, S.ig, S.jeg, S.jgem " +
                "FROM sset A LEFT JOIN sang S ON A.ksc=S.scode " +
                $"WHERE A.scode={prod.Scode} " +
                "ORDER BY A.sn");

            foreach (System.Data.DataRow r in dt.Rows)
            {
                decimal ss  = r["ss"]  is DBNull ? 0m : Calriren.CalrirenDec(r["ss"]);     // SSET.SS — 사용량(비율), 나누면 수율 붕괴
                long    ksc = r["ksc"] is DBNull ? 0L : Convert.ToInt64(r["ksc"]);
                string  skk = Calriren.CalrirenNull(r["skk"]);
                string  sname = Calriren.CalrirenNull(r["sname"]);
                string  kug   = Calriren.CalrirenNull(r["kug"]);
                string  unit  = Calriren.CalrirenNull(r["unit"]);
                decimal ig    = r["ig"]  is DBNull ? 0m : Calriren.CalrirenDec(r["ig"]);

                // The default derivation is su = ss × production Su and tgem = su × ig; e.g. ss 2,
                // Su 10 and ig 500 give su 20 and tgem 10000.
                decimal su   = ss * prod.Su;
                decimal tgem = su * ig;

                // Pbg is the production row number followed by skk, with '*' inserted unless skk
                // already starts with '='; e.g. row 1 with skk 3 gives 1*3, and with skk =박스12
                // gives 1=박스12.
                var model = new MssgItem
                {
                    No1   = ConsumptionItems.Count + 1,
                    Scode = ksc,
                    Sname = sname,
                    Kug   = kug,
                    Unit  = unit,
                    Su    = su,
                    Tg   = ig,
                    Tgem = tgem,
                    Ig   = ig,
                    Pbg = $"{i + 1}" + (skk.StartsWith("=") ? skk : "*" + skk)
                };

                // Qty formula: =수율X → yield, =박스X → pack
                if (skk.StartsWith("=수율"))
                {
                    // skk[3..] drops the three-character prefix, leaving the number. A yield of 95
                    // on production Su 10 gives Math.Round(1000 / 95) = 11 (midpoints round to
                    // even), and the production row's Pbg becomes /95/11/. A zero yield keeps the
                    // default su.
                    decimal yld = Calriren.CalrirenDec(skk[3..]);
                    if (yld != 0)
                    {
                        model.Su   = Math.Round(prod.Su * 100m / yld, 0);
                        model.Tgem = model.Su * ig;
                        model.Tg   = ig;
                        prod.Pbg   = $"/{yld}/{model.Su}/";
                    }
                }
                else if (skk.StartsWith("=박스"))
                {
                    decimal box = Calriren.CalrirenDec(skk[3..]);
                    if (box != 0)
                    {
                        // Packs round up: production Su 30 with box 12 gives Math.Ceiling(2.5) =
                        // 3. A zero box keeps the default su.
                        model.Su   = Math.Ceiling(prod.Su / box);
                        model.Tgem = model.Su * ig;
                        model.Tg   = ig;
                    }
                }

                ConsumptionItems.Add(model);
            }
        }

        // The blank row and the totals are restored only once all generated rows have been added.
        GridAutoExpand.EnsureTrailingBlank(ConsumptionItems, () => new MssgItem { No1 = ConsumptionItems.Count + 1 }, it => it.IsEmpty);
        UpdateTotals();
    }

    /// <summary>
    /// After confirmation, sets each production row's Tg and Tgem from the summed Tgem of the
    /// consumption rows that point to it.
    /// </summary>
    [RelayCommand]
    private void CalcCost()
    {
        if (MessageBox.Show("단가 및 금액을 초기화 합니다.\n\n원가 계산처리 하시겠습니까?",
            "처리확인", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Consumption Pbg starts with its production row number, e.g. 10=수율95 or 3*skk (CalcConsumption)
        // Group consumption costs by production index from Pbg prefix
        var costsByProd = new Dictionary<int, decimal>();
        // Routing rule: the leading digits of a consumption Pbg give the 1-based production row,
        // e.g. 10=… goes to row 10. A Pbg that is empty, has no leading digits or parses to 0
        // inherits the previous row's target, starting from row 1.
        int prevPrcNo = 1;
        foreach (var c in ConsumptionItems.Where(c => !c.IsEmpty))
        {
            int prcNo;
            if (string.IsNullOrEmpty(c.Pbg) || !int.TryParse(string.Concat(c.Pbg.TakeWhile(char.IsDigit)), out prcNo) || prcNo == 0)
                prcNo = prevPrcNo;
            if (!costsByProd.ContainsKey(prcNo)) costsByProd[prcNo] = 0m;
            costsByProd[prcNo] += c.Tgem;
            prevPrcNo = prcNo;
        }

        for (int i = 0; i < ProductionItems.Count; i++)
        {
            int prcNo = i + 1;
            // Production rows with no routed cost are left untouched, as are rows with Su 0, which
            // would otherwise divide by zero.
            if (costsByProd.TryGetValue(prcNo, out decimal totalCost))
            {
                var prod = ProductionItems[i];
                if (prod.Su != 0)
                {
                    // Example: a routed cost of 10000 over Su 3 gives Tg 3333.333 and Tgem 10000.
                    prod.Tg   = Math.Round(totalCost / prod.Su, 3);   // 원가 tg (소수3자리, 2026-07-26)
                    prod.Tgem = totalCost;
                }
            }
        }
        UpdateTotals();
    }

    /// <summary>
    /// Uses warehouse 1 when none is selected and stamps a generated Jna when it is blank, then
    /// fills production with sang items of gcode 900 whose sangc cjg for that warehouse is
    /// negative.
    /// </summary>
    [RelayCommand]
    private async Task AddSetProducts()
    {
        int cnoInt = SelectedWarehouse?.Cno ?? 1;
        if (string.IsNullOrWhiteSpace(Jna))
            Jna = $"SET상품 {DateTime.Now:yyyy-MM-dd HH:mm:ss}";

        var dt = await CalrirenDB.DtAsync(
            $"SELECT S.scode, S.sname, S.kug, S.unit, S.ig, S.tg, C.cjg " +
            $"FROM sang S " +
            $"LEFT JOIN sangc C ON S.scode=C.scode AND C.cno={cnoInt} " +
            $"WHERE S.gcode='900' AND C.cjg < 0");

        // The production grid is replaced entirely, with one row per result.
        ProductionItems.Clear();
        foreach (System.Data.DataRow r in dt.Rows)
        {
            decimal cjg = r["cjg"] is DBNull ? 0m : Calriren.CalrirenDec(r["cjg"]);
            decimal ig  = r["ig"]  is DBNull ? 0m : Calriren.CalrirenDec(r["ig"]);
            decimal tg  = r["tg"]  is DBNull ? 0m : Calriren.CalrirenDec(r["tg"]);
            // The negative cjg is made positive, e.g. -5 gives 5, and Tgem is su × tg.
            decimal su  = cjg < 0 ? cjg * -1m : cjg;
            ProductionItems.Add(new MssgItem
            {
                No1   = ProductionItems.Count + 1,
                Scode = r["scode"] is DBNull ? 0L : Convert.ToInt64(r["scode"]),
                Sname = Calriren.CalrirenNull(r["sname"]),
                Kug   = Calriren.CalrirenNull(r["kug"]),
                Unit  = Calriren.CalrirenNull(r["unit"]),
                Su    = su,
                Tg    = tg,
                Tgem  = su * tg,
                Ig   = ig
            });
        }

        GridAutoExpand.EnsureTrailingBlank(ProductionItems, () => new MssgItem { No1 = ProductionItems.Count + 1 }, it => it.IsEmpty);
        UpdateTotals();
    }

    // 신규(추가)는 추가권한, 수정은 수정권한 — 저장시점에 판별(1회 등록)
    private bool CanSavePerm() => _perm?.Has("생산소모.추가") != false || _perm?.Has("생산소모.수정") != false;

    /// <summary>
    /// The command is enabled if either the add or the edit right is held (or there is no
    /// permission service). The specific right for A or U is checked again inside, once IsNew is
    /// known.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSavePerm))]
    private async Task Save()
    {
        if (_isSaving) { StatusText = "저장 중..."; return; }   // silent return 대신 상태표시 (2026-07-20)
        _isSaving = true;
        try
        {
            // ── 클라이언트는 원본(mday_orig/no1_orig)만 보냄. 날짜/번호 변경(No1 점프포함)은 서버가 판단 (2026-07-23) ──
            string mday     = Mday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string mdayOrig = mday.Replace("-", "");          // 원본 날짜(YYYYMMDD) — 키 조립/추적용
            int    no1      = No1;                            // 신규=0 방어는 서버 MAX(no1)+1
            // A inserts a new document and U updates the loaded one; the same letter is stored in
            // _pendingGu for reply matching.
            string gu       = IsNew ? "A" : "U";
            // Missing selections default to 1, and both codes are sent as two digits, e.g. 3
            // becomes 03.
            int comNo       = SelectedCompany?.Com ?? 1;
            int cnoInt      = SelectedWarehouse?.Cno ?? 1;
            string comStr   = comNo.ToString("D2");
            string cnoStr   = cnoInt.ToString("D2");

            // 합계는 클라이언트에서 계산해 패킷에 포함 — 서버는 Gss/Gsy 재계산 없이 저장만 함 (2026-07-21 중앙집중)
            decimal gss = ProductionItems.Where(i => !i.IsEmpty).Sum(i => i.Tgem);
            // The totals are computed again from the grids at save time rather than read from Gss
            // and Gsy.
            decimal gsy = ConsumptionItems.Where(i => !i.IsEmpty).Sum(i => i.Tgem);
            decimal gck = gss - gsy;   // 분석 = 생산 − 소모

            // Master section: a \x12-separated header (12, mday, no1, two zeros, company,
            // warehouse), then \x0E, the mssg column list, \x0E and a parenthesised \x12-separated
            // value tuple. Quotes in Jna and Bigo are doubled, and decimals are written in
            // invariant G29 form.
            var sb = new System.Text.StringBuilder();
            sb.Append("12").Append('\x12').Append(mday).Append('\x12').Append(no1)
              .Append('\x12').Append(0).Append('\x12').Append(0)
              .Append('\x12').Append(comStr).Append('\x12').Append(cnoStr);
            sb.Append('\x0E');
            sb.Append("insert into mssg (mday,no1,jna,jjna,gss,gsy,gck,bigo)");
            sb.Append('\x0E');
            // jjna — 주쿼리(mssg) 컬럼 수와 jjna 자리 맞춤 (2026-07-20)
            sb.Append('(').Append('\x12').Append(mday).Append('\x12').Append(no1)
              .Append('\x12').Append(EscQ(Jna)).Append('\x12').Append("")
              .Append('\x12').Append(gss.ToString("G29", CultureInfo.InvariantCulture))
              .Append('\x12').Append(gsy.ToString("G29", CultureInfo.InvariantCulture))
              .Append('\x12').Append(gck.ToString("G29", CultureInfo.InvariantCulture))
              .Append('\x12').Append(EscQ(Bigo)).Append('\x12').Append(')');

            // Each item grid becomes its own section. Both calls pass the current date and number
            // as the original key as well as the new one.
            string pktProd = BuildMguPacket("12", mday, no1, mdayOrig, no1,
                ProductionItems, comStr, cnoStr, Jna);
            string pktCons = BuildMguPacket("22", mday, no1, mdayOrig, no1,
                ConsumptionItems, comStr, cnoStr, Jna);

            // The final layout joins MSSG, RC, the A/U letter, the master section and the two item
            // sections with \x11, e.g. MSSG\x11120\x11A\x11….
            string data = "MSSG\x11" + RC + "\x11" + gu + "\x11" + sb + '\x11' + pktProd + '\x11' + pktCons;

            // All refusals below happen before _pendingTcs is created, so no reply can be matched
            // to a request that was never sent.
            if (!RequireServer()) return;
            if (IsNew) { if (_perm?.Has("생산소모.추가") == false) { StatusText = "생산소모 추가 권한 없음"; MessageBox.Show("생산소모를 추가할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; } }
            else { if (_perm?.Has("생산소모.수정") == false) { StatusText = "생산소모 수정 권한 없음"; MessageBox.Show("생산소모를 수정할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; } }
            // Dates that IsOldDate flags also need the date-edit right, on top of the add or edit
            // right.
            if (_perm?.IsOldDate(Mday) == true) { if (_perm?.Has("생산소모.일자수정") == false) { StatusText = "일자잠금 기간 이전"; MessageBox.Show("잠금 기간 이전 생산소모는 수정할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; } }
            StatusText = "저장 중...";
            _pendingGu  = gu;
            // The task is created just before sending so OnTcpPacket can complete it. Asynchronous
            // continuations keep the rest of Save off the thread that raises PacketReceived.
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp!.SendAsync(data);

            // Waits at most 10 seconds. On timeout the method returns and finally clears the
            // pending state, so a late reply is ignored.
            if (await Task.WhenAny(_pendingTcs.Task, Task.Delay(10000)) != _pendingTcs.Task)
            { StatusText = "⚠️ 서버 응답 시간초과"; return; }

            string reply = await _pendingTcs.Task;

            if (reply.StartsWith("O:"))
            {
                // A positive number from the reply replaces No1, which gives a new document its
                // assigned number; O:0 or unparsable text keeps the current No1.
                if (int.TryParse(reply[2..], out int returnedNo) && returnedNo > 0)
                    No1 = returnedNo;

                await LoadRecordListAsync();
                // If the saved number is not in the date's list, the index falls to the last
                // record. The reload then uses the saved mday and No1, and also resets IsNew and
                // IsDirty.
                _recIdx = _records.FindIndex(r => r.no1 == No1);
                if (_recIdx < 0 && _records.Count > 0) _recIdx = _records.Count - 1;
                if (_records.Count > 0) await LoadRecordAsync(mday, No1);

                IsNew      = false;
                IsDirty    = false;
                StatusText = $"✅ 저장 완료  ({DateTime.Now:HH:mm:ss})";
                // Subscribers receive the values after the reload, so Gss and Gsy are the
                // recomputed grid sums.
                OnRecordSaved?.Invoke(mday, No1, Jna, Gss, Gsy, Bigo);   // 생산소모 창 목록 갱신 연동 (LIST→VIEW)
            }
            else
            {
                // Error replies arrive as E:text, so the two-character prefix is cut before
                // showing; a reply of two characters or fewer shows a generic message.
                MessageBox.Show(reply.Length > 2 ? reply[2..] : "저장 오류", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText = "❌ 저장 실패";
            }
        }
        catch (Exception ex)
        {
            // Exceptions from sending or reloading end in a message box, and the pending state is
            // still cleared in finally.
            MessageBox.Show(ex.Message, "저장 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText = "오류";
        }
        finally
        {
            // After this reset, OnTcpPacket drops every packet until the next request.
            _pendingTcs = null;
            _pendingGu  = "";
            _isSaving   = false;
        }
    }

    /// <summary>Build packet for mtig+tsan transaction.
    /// mday/no1        = 새 키 (저장창 No1 필드 — 번호 점프/변경 가능)
    /// mdayOrig/no1Orig = 수정 대상 기존 자료 키 — tsan 소유권 추적 (2026-07-23)
    /// 서버는 사용자 wh.캐시에서 (mgu,mday_orig,no1_orig)로 소유권만 판단한다.</summary>
    private static string BuildMguPacket(string mgu, string mday, long no1,
        string mdayOrig, long no1Orig,
        ObservableCollection<MssgItem> items,
        string comStr, string cnoStr, string jna)
    {
        // mkey = mday_orig(8) + no1_orig 6자리 — mday/no1 은 새 키(동일시엔 원본과 같음)
        string keyOrig   = mgu + mdayOrig + no1Orig.ToString("D6");
        // Section layout: 0, \x0E, the mtig column list, \x0E, one mtig tuple, \x0E, the tsan
        // column list, \x0E, then one tsan tuple per non-blank item, each followed by \x0E.
        // keyOrig is mgu plus the eight-digit original date plus the number padded to six digits,
        // e.g. mgu 22 and no1 7 give 22YYYYMMDD000007. Jna gets a prefix naming the grid.
        string jnaPrefix = mgu == "12" ? "생산:" : "소모:";

        var sb = new System.Text.StringBuilder();
        // Op = 0 ensure:
        sb.Append("0").Append('\x0E');

        // mtig row (mgu, mplus — mplus 자리는 서버가 항상 -1로 변환하므로 클라는 넣어도 무시됨 — 0으로 고정(2026-07-27))
        sb.Append("insert into mtig (mgu,mday,no1,mkey,code,gs,vx,vat,tgs,ig,igub,dcg,hms,bigo,dam,hno,com,cno)")
          .Append('\x0E');
        sb.Append('(').Append('\x12').Append(mgu).Append('\x12').Append(mday).Append('\x12').Append(no1)
          .Append('\x12').Append(keyOrig).Append('\x12').Append(0)  // code
          .Append('\x12').Append(0).Append('\x12').Append(0)
          .Append('\x12').Append(0).Append('\x12').Append(0)
          .Append('\x12').Append(0).Append('\x12').Append(0)
          .Append('\x12').Append(0).Append('\x12').Append(0)
          .Append('\x12').Append(EscQ(jnaPrefix + jna)).Append('\x12').Append(0).Append('\x12').Append(0)
          .Append('\x12').Append(comStr).Append('\x12').Append(cnoStr)
          .Append('\x12').Append(')').Append('\x0E');

        // tsan rows (mgu, mplus — 동일 이유로 제거(2026-07-27))
        // 클라는 원본(mday_orig/no1_orig) 키만 보낸다. 서버는 서버 캐시 tsan.mday_orig/no1_orig 으로 소유권 판단 — BuildMguPacket 은 용도 구분(키조립/추적) 위해 유지 (2026-07-23)
        sb.Append("insert into tsan (mgu,mday,no1,no2,mkey,scode,sname,kug,unit,su,tg,tgem,ig,igem,prt,pbg,idno,icode,bg,cno)")
          .Append('\x0E');
        // seq counts only non-blank rows, so no2 and the item keys run consecutively from 1 even
        // if blank rows sit between items. Each item key appends seq as four digits, e.g. 0001.
        int seq = 0;
        foreach (var item in items)
        {
            if (item.IsEmpty) continue;   // 빈 그리드줄 저장 제외
            seq++;
            string keyItem = mgu + mdayOrig + no1Orig.ToString("D6") + seq.ToString("D4");
            // §2-2 sname/kug/unit — 마스터(복사원본) 이름과 다를 때만 Tsan에 따로 저장
            bool useNull = item.Sname == item.MasterSname && item.Kug == item.MasterKug;
            string sn = useNull ? "Null" : EscQ(item.Sname);
            string sk = useNull ? "Null" : EscQ(item.Kug);
            string su_ = useNull ? "Null" : EscQ(item.Unit);

            sb.Append('(').Append('\x12').Append(mgu)
              .Append('\x12').Append(mday)
              .Append('\x12').Append(no1)
              .Append('\x12').Append(seq)
              .Append('\x12').Append(keyItem)
              .Append('\x12');
            // scode — 0(직접입력 행)이면 Null
            if (item.Scode == 0) sb.Append("Null"); else sb.Append(item.Scode);
            // Tgem fills both the tgem and the igem positions. Decimals use invariant G29, so no
            // culture-specific separator enters the packet. For icode, a warehouse code of all
            // zeros is sent as 0, e.g. 00 becomes 0 while 03 stays 03.
            sb.Append('\x12')
              .Append(sn)
              .Append('\x12')
              .Append(sk)
              .Append('\x12')
              .Append(su_)
              .Append('\x12').Append(item.Su.ToString("G29", CultureInfo.InvariantCulture))
              .Append('\x12').Append(item.Tg.ToString("G29", CultureInfo.InvariantCulture))
              .Append('\x12').Append(item.Tgem.ToString("G29", CultureInfo.InvariantCulture))
              .Append('\x12').Append(item.Ig.ToString("G29", CultureInfo.InvariantCulture))
              .Append('\x12').Append(item.Tgem.ToString("G29", CultureInfo.InvariantCulture))
              .Append('\x12').Append(item.Prt)
              .Append('\x12').Append(EscQ(item.Pbg))
              .Append('\x12').Append(0)   // idno — 기본 0
              .Append('\x12').Append(cnoStr.TrimStart('0') == "" ? "0" : cnoStr) // icode — 창고 (없으면 "0")
              .Append('\x12').Append("")       // bg
              .Append('\x12').Append(cnoStr)   // cno — 창고
              .Append('\x12').Append(')').Append('\x0E');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Doubles single quotes only; every other character passes through unchanged.
    /// </summary>
    private static string EscQ(string s) => s.Replace("'", "''");

    /// <summary>
    /// Public entry for containers. It runs the same method as DeleteCommand, so the command's
    /// CanExecute is not consulted.
    /// </summary>
    public Task DeleteAsync() => Delete();

    /// <summary>
    /// Deleting needs a saved document and the delete right, or no permission service.
    /// </summary>
    private bool CanDeletePerm() => !IsNew && (_perm?.Has("생산소모.삭제") != false);

    [RelayCommand(CanExecute = nameof(CanDeletePerm))]
    private async Task Delete()
    {
        // Guard for calls through DeleteAsync, which bypass CanExecute.
        if (IsNew) { MessageBox.Show("저장된 자료가 없습니다.", "알림"); return; }

        string mday     = Mday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Captured before the reload below changes No1, so OnRecordDeleted gets the deleted
        // number.
        int no1Deleted  = No1;   // 다른 창(부모 트리) 목록 갱신용

        var result = MessageBox.Show(
            $"{mday}-{No1}\n\n삭제하시겠습니까?",
            "자료삭제", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        int comNoD  = SelectedCompany?.Com ?? 1;
        int cnoNoD  = SelectedWarehouse?.Cno ?? 1;
        // Delete packet: MSSG, RC and D separated by \x11, then the date, the number, two zeros
        // and the two-digit company and warehouse codes separated by \x12.
        string data = "MSSG\x11" + RC + "\u0011D\u0011" + mday + "\x12" + No1 + "\x12" + 0 + "\x12" + 0
                    + "\x12" + comNoD.ToString("D2") + "\x12" + cnoNoD.ToString("D2");

        // These checks run after the confirmation dialog but before the pending task exists.
        if (!RequireServer()) return;
        if (_perm?.Has("생산소모.삭제") == false) { StatusText = "생산소모 삭제 권한 없음"; MessageBox.Show("생산소모를 삭제할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (_perm?.IsOldDate(Mday) == true) { if (_perm?.Has("생산소모.일자수정") == false) { StatusText = "일자잠금 기간 이전"; MessageBox.Show("잠금 기간 이전 생산소모는 삭제할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; } }
        StatusText = "삭제 중...";
        _pendingGu  = "D";
        _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            await _tcp!.SendAsync(data);

            // Delete waits at most 8 seconds for the reply.
            if (await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000)) != _pendingTcs.Task)
            { StatusText = "⚠️ 서버 응답 시간초과"; return; }

            string reply = await _pendingTcs.Task;

            if (reply.StartsWith("O:"))
            {
                await LoadRecordListAsync();
                if (_records.Count > 0)
                {
                    // Clamps the old position into the shortened list, e.g. index 2 in a list that
                    // drops to 2 records becomes 1.
                    _recIdx = Math.Max(0, Math.Min(_recIdx, _records.Count - 1));
                    await LoadRecordAsync(_records[_recIdx].mday, _records[_recIdx].no1);
                }
                else PrepareNew();
                StatusText = $"🗑 삭제 완료  ({DateTime.Now:HH:mm:ss})";
                OnRecordDeleted?.Invoke(mday, no1Deleted);   // 연도/월 트리 노드의 년도/년월 목록 갱신
            }
            else
            {
                MessageBox.Show(reply.Length > 2 ? reply[2..] : "삭제 오류",
                    "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText = "❌ 삭제 실패";
            }
        }
        catch (Exception ex)
        {
            // Exceptions here are reported only in the status text, with no message box.
            StatusText = "삭제 예외: " + ex.Message;
        }
        finally
        {
            _pendingTcs = null;
            _pendingGu  = "";
        }
    }

    // ─── Print / Preview ──────────────────────────────────────────────────────
    [ObservableProperty] bool _printShowPrice = true;
    [ObservableProperty] double _printMarginTop;
    [ObservableProperty] double _printMarginLeft;

    /// <summary>인쇄 권한 여부.</summary>
    public bool CanPrint => _perm?.Has("생산소모.인쇄") != false;

    /// <summary>Default detail print — opens preview with 단가 column.</summary>
    public void Preview()
    {
        // Checks the print right, renders the document with PrintShowPrice and opens a modal
        // preview owned by the active window, or by none if no window is active. The file name
        // uses Mday as yyyyMMdd and No1 padded to three digits, e.g. 7 becomes 007.
        if (_perm?.Has("생산소모.인쇄") == false) { MessageBox.Show("생산소모를 인쇄할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        try
        {
            var doc = MssgPrintRenderer.Render(this, PrintShowPrice);
            var win = new PrintPreviewWindow(doc, "생산/소모", null, null!, $"생산소모_{Mday:yyyyMMdd}_{No1:D3}")
            {
                Owner = System.Windows.Application.Current?.Windows
                    .OfType<System.Windows.Window>()
                    .FirstOrDefault(w => w.IsActive)
            };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("미리보기 실패: " + ex.Message, "인쇄", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    // ─── 상품편집 (No.10 ProductEditWindow — 운영자 더블클릭 위임) ───────
    [RelayCommand]
    private void OpenProductEdit()
    {
        // The production selection wins whenever one exists, even with Scode 0, because ?? falls
        // back only when SelectedProductionItem is null. A code of 0 or less stops with a status
        // message.
        long code = (SelectedProductionItem?.Scode ?? SelectedConsumptionItem?.Scode) ?? 0L;
        if (code <= 0) { StatusText = "편집할 상품을 선택하세요."; return; }
        ProductEditWindow.OpenForEdit(System.Windows.Application.Current.MainWindow,
            code, App.Host.Services);
    }

    [RelayCommand]
    private void OpenProductAdd()
    {
        // Opens the product editor in add mode, with the main window as owner.
        ProductEditWindow.OpenForAdd(System.Windows.Application.Current.MainWindow,
            App.Host.Services);
    }
}
