/*
 * Edits warehouse-transfer documents: for one date and number it loads a header row from mscc, the
 * two mtig rows (mgu 15 for arrival, mgu 25 for departure) and the item rows from tsan, and shows
 * them for editing in a grid. Reads go straight to the database through CalrirenDB. Saves and
 * deletes are sent as one delimited TCP packet, and the code waits for the server's reply through
 * a shared TaskCompletionSource that OnTcpPacket completes. While Loading is set during a load,
 * the property-change hooks neither mark the form dirty nor reload on a date change. _records and
 * _recIdx hold the current day's record numbers for navigation and the status text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MySqlConnector;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// mscc-창고이동 마스터 + mtig(입고15/출고25) + tsan 트랜잭션 ViewModel.
/// </summary>
public partial class MsccViewModel : DirtyTrackingViewModel
{
    private readonly TcpClientService  _tcp;
    private readonly ConnectionService _connection;
    // v1.5.4-8 권한: 시스템설정 권한 체계 — 다른 화면과 동일하게 "창고이동" 권한 키를 따른다
    private readonly PermissionService? _perm;
    // v1.5.3-2: RC 97→150 일원화 (REQ-065)
    private const int RC = 150;

    /// <summary>
    /// Changing the date outside a load reloads that day's record list and resets the form to a new
    /// entry through OnMdayChanged.
    /// </summary>
    [ObservableProperty] private DateTime _mday = DateTime.Today;
    /// <summary>
    /// Record number within the day. It stays 0 on a new entry until a successful save replaces it
    /// with the number in the server's reply.
    /// </summary>
    [ObservableProperty] private int _no1;
    [ObservableProperty] private string _cna = "";
    [ObservableProperty] private string _bigo = "";
    [ObservableProperty] private ObservableCollection<MssgComItem> _companies = new();
    [ObservableProperty] private ObservableCollection<WarehouseItem> _warehouses = new();
    /// <summary>
    /// The departure pair is written as the mgu 25 row and the arrival pair as the mgu 15 row. A
    /// null selection falls back to code 1 when saving or deleting.
    /// </summary>
    [ObservableProperty] private MssgComItem? _fromCompany;
    [ObservableProperty] private WarehouseItem? _fromWarehouse;
    [ObservableProperty] private MssgComItem? _toCompany;
    [ObservableProperty] private WarehouseItem? _toWarehouse;
    [ObservableProperty] private ObservableCollection<MsccItem> _items = new();
    [ObservableProperty] private MsccItem? _selectedItem;
    [ObservableProperty] private decimal _totalAmount;
    /// <summary>
    /// CanDeletePerm reads IsNew, so each change must re-query the Delete command's enabled state.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private bool _isNew = true;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _printShowPrice = true;
    [ObservableProperty] private double _printMarginTop;
    [ObservableProperty] private double _printMarginLeft;

    /// <summary>
    /// Blocks a second Save, for example from a double click, during the send-and-wait window.
    /// </summary>
    private bool _isSaving;
    /// <summary>
    /// Code of the outstanding request. OnTcpPacket accepts an O reply only while this is A, U or
    /// D.
    /// </summary>
    private string _pendingGu = "";

    public MsccViewModel(TcpClientService tcp, ConnectionService connection,
                         PermissionService? permissionService = null)
    {
        _tcp        = tcp;
        _connection = connection;
        _perm       = permissionService;
        // Server replies for saves and deletes arrive through this event.
        if (_tcp != null)
            _tcp.PacketReceived += OnTcpPacket;

        // v1.5.6-2: 그리드 빈행 자동확장
        Helpers.GridAutoExpand.Watch(Items, () => new MsccItem { No1 = Items.Count + 1 }, it => it.IsEmpty);

        // 품목 행 속성 변경 시 변경 표시 + 합계 갱신
        Items.CollectionChanged += (_, e) =>
        {
            // NewItems is null for Clear. Each added row gets its own handler, so later cell edits
            // mark the form dirty and refresh TotalAmount.
            if (e.NewItems != null)
                foreach (MsccItem it in e.NewItems)
                    it.PropertyChanged += (_, _) =>
                    {
                        if (!Loading) { MarkDirty(); UpdateTotals(); }
                    };
            // Any add, remove or clear done outside a load marks the form dirty, which covers
            // AddRow and RemoveRow.
            if (!Loading) MarkDirty();
        };
    }

    /// <summary>
    /// At most one save or delete waits here at a time. Null means nothing is outstanding, so a
    /// reply that arrives after a timeout is ignored.
    /// </summary>
    private TaskCompletionSource<string>? _pendingTcs;

    /// <summary>TCP 수신: 대기 중인 GU=A/U/D 요청에만 응답을 반영.</summary>
    private void OnTcpPacket(string plain)
    {
        if (_pendingTcs == null) return;
        // v1.5.3-2: MSCC 응답 구분자 '\x11'
        string[] farr = plain.Split('\u0011');
        if (farr.Length < 3 || farr[0] != "MSCC") return;
        string rgu = farr[2];
        if (rgu == "O") {
            string[] arr = farr.Length > 3 ? farr[3].Split('\u0012') : Array.Empty<string>();
            string savedNo = arr.Length > 3 ? arr[3] : "0";
            // For example, a fourth field whose index 3 part is 42 completes the task with "O:42".
            // "O:0" tells Save to keep its current number.
            if (_pendingGu is "A" or "U" or "D") _pendingTcs.TrySetResult("O:" + savedNo);
        }
        else if (rgu == "E") {
            // Uses the fifth field as the error text when it exists, otherwise a fixed message.
            string err = farr.Length > 4 ? farr[4] : "서버 오류";
            _pendingTcs.TrySetResult("E:" + err);
        }
    }

    /// <summary>서버 미연결 시 저장·삭제 차단 — DB 직기록 금지.</summary>
    private bool RequireServer()
    {
        // A null connection also counts as not ready. The caller stops after this sets the status
        // text.
        if (_connection?.IsServerReady == true) return true;
        StatusText = "⛔ 서버 미연결 — 저장/삭제 불가.";
        return false;
    }

    // ── MainWindow navbar callbacks ──────────────────────────
    public Action<string, int, string, string>? OnRecordSaved  { get; set; }
    public Action<string, int>?                 OnRecordDeleted { get; set; }

    // ── Embedded-Edit host toggle ────────────────────────────
    /// <summary>True when this VM is hosted as the inline edit editor.
    /// Hides the duplicate search header and the status bar.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SearchHeaderVisibility))]
    [NotifyPropertyChangedFor(nameof(StatusBarVisibility))]
    private bool _isEmbeddedEditor; // v1.5.5-9

    public Visibility SearchHeaderVisibility => IsEmbeddedEditor ? Visibility.Collapsed : Visibility.Visible;
    public Visibility StatusBarVisibility    => IsEmbeddedEditor ? Visibility.Collapsed : Visibility.Visible;

    // v1.5.2-6: 회사/창고 콤보 데이터 로드
    public async Task LoadComboDataAsync()
    {
        // Both lists are loaded one after the other and replace their current contents.
        await LoadCompaniesAsync();
        await LoadWarehousesAsync();
    }

    public async Task LoadInitialAsync()
    {
        // 조회 권한 확인
        if (_perm?.Has("창고이동.조회") == false) { StatusText = "창고이동 조회 권한 없음"; return; }
        // v1.5.4-5 F4: 일자잠금 기준일 갱신은 로드 흐름에서 await
        await (_perm?.RefreshLockBaseDateAsync() ?? Task.CompletedTask);
        // Combos must be filled before a record loads, because LoadRecordAsync matches company and
        // warehouse codes against these lists.
        await LoadComboDataAsync();
        await LoadRecordListAsync();
        // Opens the first record of today's list, or prepares a new entry when the day has none.
        if (_records.Count > 0)
        {
            _recIdx = 0;
            await LoadRecordAsync(_records[0].mday, _records[0].no1);
        }
        else
        {
            PrepareNew();
        }
    }

    private async Task LoadCompaniesAsync()
    {
        // Refills the company list in com order. PrepareNew and LoadRecordAsync choose their
        // selections from this list.
        var rows = await CalrirenDB.DtAsync("SELECT com, cname FROM company ORDER BY com");
        Companies.Clear();
        foreach (DataRow r in rows.Rows)
            // v1.5.6-11: Calriren 통합 leaf
            Companies.Add(new MssgComItem{ Com = Convert.ToInt32(Calriren.CalrirenInt(r["com"])), Cname = Calriren.CalrirenNull(r["cname"]) });
    }

    private async Task LoadWarehousesAsync()
    {
        // Refills the warehouse list in cno order. The order matters because PrepareNew picks the
        // first and second entries as defaults.
        var rows = await CalrirenDB.DtAsync("SELECT cno, cname FROM scc ORDER BY cno");
        Warehouses.Clear();
        foreach (DataRow r in rows.Rows)
            // v1.5.6-11: Calriren 통합 leaf
            Warehouses.Add(new WarehouseItem{ Cno = Convert.ToInt32(Calriren.CalrirenInt(r["cno"])), Cname = Calriren.CalrirenNull(r["cname"]) });
    }

    // 현재 날짜 레코드 목록 캐시 (이전/다음 네비게이션용)
    private readonly List<(string mday, long no1)> _records = new();
    /// <summary>
    /// Stays -1 until a record is chosen. Callers set it before LoadRecordAsync, which only reads
    /// it for the status text.
    /// </summary>
    private int _recIdx = -1;

    private async Task LoadRecordListAsync()
    {
        // The invariant yyyy-MM-dd text is used both as the query parameter and as the stored date
        // in each tuple.
        string mday = Mday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var rows = await CalrirenDB.DtAsync(
            "SELECT no1 FROM mscc WHERE mday=@d ORDER BY no1",
            ("@d", mday));
        // Holds only the selected day's numbers, in ascending order.
        _records.Clear();
        foreach (DataRow r in rows.Rows)
            _records.Add((mday, (long)Calriren.CalrirenInt(r["no1"])));
    }

    public async Task LoadRecordAsync(string mday, long no1)
    {
        // Suppresses the dirty marking and the date-change reload while the setters below run.
        Loading = true;
        try
        {
            // 날짜 먼저 설정 (Loading 중이므로 날짜 변경 재로드는 일어나지 않음)
            if (DateTime.TryParse(mday, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                Mday = d;

            var mrows = await CalrirenDB.DtAsync(
                "SELECT no1, cna, bigo FROM mscc WHERE mday=@d AND no1=@n",
                ("@d", mday), ("@n", no1));
            // With no header row the method returns and leaves the previous field values in place.
            // The finally block still clears Loading.
            if (mrows.Rows.Count == 0) return;
            var m = mrows.Rows[0];
            No1 = Convert.ToInt32(Calriren.CalrirenInt(m["no1"]));
            Cna  = Calriren.CalrirenNull(m["cna"]);
            Bigo = Calriren.CalrirenNull(m["bigo"]);

            // mtig mgu=15 (도착 = 입고)
            var grows = await CalrirenDB.DtAsync(
                "SELECT com, cno FROM mtig WHERE mgu=15 AND mday=@d AND no1=@n",
                ("@d", mday), ("@n", no1));
            if (grows.Rows.Count > 0)
            {
                // DBNull maps to code 0, which is looked up like any other code. No match leaves
                // the selection null and sets the warning.
                int com = grows.Rows[0]["com"] is DBNull ? 0 : Convert.ToInt32(grows.Rows[0]["com"]);
                int cno = grows.Rows[0]["cno"] is DBNull ? 0 : Convert.ToInt32(grows.Rows[0]["cno"]);
                ToCompany   = Companies.FirstOrDefault(c => c.Com == com);
                ToWarehouse = Warehouses.FirstOrDefault(w => w.Cno == cno);
                if (ToCompany == null || ToWarehouse == null)
                    StatusText = $"⚠ 도착 회사·창고({com:D2}/{cno:D2}) 마스터에 없음 — 확인 필요";
            }
            else { ToCompany = Companies.FirstOrDefault(); ToWarehouse = Warehouses.FirstOrDefault(); }

            // mtig mgu=25 (출발 = 출고)
            var erows = await CalrirenDB.DtAsync(
                "SELECT com, cno FROM mtig WHERE mgu=25 AND mday=@d AND no1=@n",
                ("@d", mday), ("@n", no1));
            if (erows.Rows.Count > 0)
            {
                // Same lookup as the arrival side, applied to the departure row.
                int com = erows.Rows[0]["com"] is DBNull ? 0 : Convert.ToInt32(erows.Rows[0]["com"]);
                int cno = erows.Rows[0]["cno"] is DBNull ? 0 : Convert.ToInt32(erows.Rows[0]["cno"]);
                FromCompany   = Companies.FirstOrDefault(c => c.Com == com);
                FromWarehouse = Warehouses.FirstOrDefault(w => w.Cno == cno);
                if (FromCompany == null || FromWarehouse == null)
                    StatusText = $"⚠ 출발 회사·창고({com:D2}/{cno:D2}) 마스터에 없음 — 확인 필요";
            }
            else { FromCompany = Companies.FirstOrDefault(); FromWarehouse = Warehouses.FirstOrDefault(); }

            // Items load last. IsNew and IsDirty are reset only after every setter has run.
            await LoadItemsAsync(mday, no1);
            IsNew   = false;
            IsDirty = false;
            // For example, _recIdx 0 with three records shows (1/3).
            StatusText = $"날짜: {mday}  번호: {no1}  ({_recIdx + 1}/{_records.Count})";
        }
        finally { Loading = false; }
    }

    private async Task LoadItemsAsync(string mday, long no1)
    {
        // The LEFT JOIN keeps tsan rows that have no master product; their master columns come
        // back null. BuildMguPacket writes the same items under both mgu values, so reading the
        // mgu 15 rows alone is enough.
        var rows = await CalrirenDB.DtAsync(
            "SELECT T.scode, T.sname, T.kug, T.unit, T.su, T.tg, T.tgem, T.ig, T.prt, T.pbg, " +
            "       S.sname AS sn, S.kug AS sk, S.unit AS sit " +
            "FROM tsan T LEFT JOIN sang S ON T.scode=S.scode " +
            "WHERE T.mgu=15 AND T.mday=@d AND T.no1=@n ORDER BY T.no2",
            ("@d", mday), ("@n", no1));
        Items.Clear();
        foreach (DataRow r in rows.Rows)
        {
            string tsName = Calriren.CalrirenNull(r["sname"]);
            string tsKug  = Calriren.CalrirenNull(r["kug"]);
            string masterSname = Calriren.CalrirenNull(r["sn"]);
            string masterKug   = Calriren.CalrirenNull(r["sk"]);
            string masterUnit  = Calriren.CalrirenNull(r["sit"]);
            // v1.3.20: tsan.sname/kug NULL 폴백 — sang 마스터 명세로 표시
            string sname = string.IsNullOrEmpty(tsName) && string.IsNullOrEmpty(tsKug) ? masterSname : tsName;
            string kug   = string.IsNullOrEmpty(tsName) && string.IsNullOrEmpty(tsKug) ? masterKug   : tsKug;
            string unit  = string.IsNullOrEmpty(tsName) && string.IsNullOrEmpty(tsKug)
                           ? masterUnit : Calriren.CalrirenNull(r["unit"]);
            // Rows are renumbered 1, 2, 3… in no2 order, whatever numbers were stored.
            Items.Add(new MsccItem
            {
                No1        = Items.Count + 1,
                Scode      = r["scode"] is DBNull ? 0L : Convert.ToInt64(r["scode"]),
                Sname      = sname,
                Kug        = kug,
                Unit       = unit,
                Su         = r["su"]    is DBNull ? 0m : Calriren.CalrirenDec(r["su"]),
                Tg         = r["tg"]    is DBNull ? 0m : Calriren.CalrirenDec(r["tg"]),
                Tgem       = r["tgem"]  is DBNull ? 0m : Calriren.CalrirenDec(r["tgem"]),
                Ig         = r["ig"]    is DBNull ? 0m : Calriren.CalrirenDec(r["ig"]),
                Prt        = r["prt"]   is DBNull ? 1  : Convert.ToInt32(r["prt"]),
                Pbg        = Calriren.CalrirenNull(r["pbg"]),
                MasterSname = masterSname,
                MasterKug   = masterKug,
                MasterUnit  = masterUnit,
            });
        }
        // Adds one blank row at the end, so the grid always has a row to type into.
        Helpers.GridAutoExpand.EnsureTrailingBlank(Items, () => new MsccItem { No1 = Items.Count + 1 }, it => it.IsEmpty);
        // Needed because the per-row handlers skip UpdateTotals while Loading is true.
        UpdateTotals();
    }

    private void PrepareNew(DateTime? day = null)
    {
        // A number of 0 marks the entry as unsaved; the server assigns the real number on save.
        No1        = 0;
        Mday       = day ?? DateTime.Today;
        Cna        = "";
        Bigo       = "";
        TotalAmount = 0m;
        FromCompany   = Companies.FirstOrDefault();
        FromWarehouse = Warehouses.FirstOrDefault();
        ToCompany     = Companies.FirstOrDefault();
        // Defaults the arrival warehouse to the second entry so that it differs from the departure
        // warehouse. With warehouses 01 and 02, departure is 01 and arrival is 02, so the
        // same-warehouse check in Save passes.
        ToWarehouse   = Warehouses.Count > 1 ? Warehouses[1] : Warehouses.FirstOrDefault();
        Items.Clear();
        // A new entry starts with a single numbered blank row.
        Items.Add(new MsccItem { No1 = 1 });
        IsNew      = true;
        StatusText = "신규";
        // Reset last, because the setters and Items changes above mark the form dirty while
        // Loading is false.
        IsDirty    = false;
    }

    // 날짜 변경 시 레코드 목록 재로드 후 신규 준비
    private async Task OnDateChangedAsync()
    {
        // After a date change the form becomes a new entry on the chosen date; no existing record
        // is opened.
        await LoadRecordListAsync();
        PrepareNew(Mday);
    }

    partial void OnMdayChanged(DateTime value)
    {
        // Loads set Mday under Loading, so opening a record never triggers a reload here.
        if (Loading) return;
        // The partial change hook is synchronous, so the reload starts without being awaited.
        _ = OnDateChangedAsync();
    }

    partial void OnCnaChanged(string value)
    {
        if (!Loading) MarkDirty();
    }

    partial void OnBigoChanged(string value)
    {
        if (!Loading) MarkDirty();
    }

    partial void OnFromCompanyChanged(MssgComItem? value)
    {
        if (!Loading) MarkDirty();
    }

    partial void OnFromWarehouseChanged(WarehouseItem? value)
    {
        if (!Loading) MarkDirty();
    }

    partial void OnToCompanyChanged(MssgComItem? value)
    {
        if (!Loading) MarkDirty();
    }

    partial void OnToWarehouseChanged(WarehouseItem? value)
    {
        if (!Loading) MarkDirty();
    }

    /// <summary>
    /// Sums Tgem over non-blank rows only. Rows with 100 and 250 plus a trailing blank row give
    /// 350.
    /// </summary>
    public void UpdateTotals()
    {
        // v1.5.2-6: 총금액 = 빈행 제외 품목 금액(tgem) 합계
        TotalAmount = Items.Where(i => !i.IsEmpty).Sum(i => i.Tgem);
    }

    // ── Commands ────────────────────────────────────────────

    /// <summary>New 명령 실행 가능 여부 — "창고이동.추가" 권한 (v1.5.5-4). PermissionService 없으면 차단 안 함.</summary>
    private bool CanNewPerm() => _perm?.Has("창고이동.추가") ?? true;

    [RelayCommand(CanExecute = nameof(CanNewPerm))]
    private void New() => PrepareNew();

    /// <summary>MainWindow navbar [추가] 트리거 — 콤보 데이터가 비어 있으면 선로드 후 신규 준비.</summary>
    public async Task NewAsync()
    {
        // An empty company list means the combos were never loaded. Loading them first gives
        // PrepareNew real default selections.
        if (Companies.Count == 0) await LoadComboDataAsync();
        PrepareNew();
    }

    [RelayCommand]
    private void AddRow()
    {
        // Numbered by count: with three rows, the new row gets 4.
        var item = new MsccItem { No1 = Items.Count + 1 };
        Items.Add(item);
        SelectedItem = item;
    }

    [RelayCommand]
    private void RemoveRow()
    {
        if (SelectedItem == null) return;
        // CollectionChanged marks the form dirty. Totals are recomputed here because removing a
        // row raises no row property change.
        Items.Remove(SelectedItem);
        UpdateTotals();
    }

    /// <summary>저장 명령 실행 가능 여부 — 추가/수정 권한 확인 (v1.5.4-2).</summary>
    private bool CanSavePerm()
    {
        // v1.5.4-8 권한 체계 정비: 신규=추가·기존=수정이 한쪽이라도 있으면 활성(Save()가 실제 저장 모드별 재확인)
        return (_perm?.Has("창고이동.추가") ?? true) || (_perm?.Has("창고이동.수정") ?? true);
    }

    [RelayCommand(CanExecute = nameof(CanSavePerm))]
    private async Task Save()
    {
        // v1.4.7-T — 이중저장 방지 (멱등성) — 전송~응답(≤10s) 윈도우
        if (_isSaving) { MessageBox.Show("자료저장 중입니다. 잠시 후 다시 시도하세요.", "알림"); return; }
        // Set before the outer try, so its finally clears the flag on every exit, including the
        // early returns.
        _isSaving = true;
        try
        {
        // Null selections fall back to code 1, the same as in Delete.
        int fc = FromCompany?.Com   ?? 1;
        int fn = FromWarehouse?.Cno ?? 1;
        int tc = ToCompany?.Com     ?? 1;
        int tn = ToWarehouse?.Cno   ?? 1;

        // 출발창고와 도착창고가 같으면 저장 차단
        if (fn == tn)
        {
            // The check compares warehouse codes only, so the same warehouse under two different
            // companies is still blocked.
            MessageBox.Show(
                "출발창고와 도착창고가 같습니다.\n다른 창고를 선택하세요.",
                "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            string mday  = Mday.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // Digits-only date used inside mkey values, for example 2-digit mgu + 8 date digits +
            // 6-digit number.
            string mdayN = mday.Replace("-", "");
            int    no1   = No1;
            // A inserts a new record and U updates an existing one. _pendingGu later carries this
            // code so OnTcpPacket accepts the reply.
            string gu    = IsNew ? "A" : "U";
            // Codes are zero-padded to two digits, so 3 becomes "03".
            string fc2   = fc.ToString("D2");
            string fn2   = fn.ToString("D2");
            string tc2   = tc.ToString("D2");
            string tn2   = tn.ToString("D2");

            // mscc 헤더 데이터
            var msccSb = new System.Text.StringBuilder();
            // The header starts with "15" and the date, number and four padded codes, separated by
            // \x12.
            msccSb.Append("15").Append('\x12').Append(mday).Append('\x12').Append(no1)
                  .Append('\x12').Append(fc2).Append('\x12').Append(fn2)
                  .Append('\x12').Append(tc2).Append('\x12').Append(tn2);
            // \x0E separates the leading label, the SQL column list and the value fields.
            msccSb.Append('\x0E');
            msccSb.Append("insert into mscc (mday,no1,cna,bigo)");
            msccSb.Append('\x0E');
            // Values sit between "(" and ")" fields. Free text passes through EscQ first.
            msccSb.Append('(').Append('\x12').Append(mday).Append('\x12').Append(no1)
                  .Append('\x12').Append(EscQ(Cna)).Append('\x12').Append(EscQ(Bigo)).Append('\x12').Append(')');

            // mgu=15 (도착 = 입고): com=도착회사, cno=도착창고
            string pkt15 = BuildMguPacket("15", mday, no1, mdayN, no1, tc2, tn2, Cna);
            // mgu=25 (출발 = 출고): com=출발회사, cno=출발창고
            string pkt25 = BuildMguPacket("25", mday, no1, mdayN, no1, fc2, fn2, Cna);

            // Layout: MSCC, RC, gu, header, arrival segment, departure segment, joined by \x11.
            string packet = $"MSCC\x11{RC}\x11{gu}\x11{msccSb}" +
                            $"\x11" + pkt15 + "\x11" + pkt25;

            // The packet is built first, but the server and permission checks all run before
            // anything is sent.
            if (!RequireServer()) return; // v1.3.60: OFF 시 DB 직기록 차단
            // v1.5.4-8: 신규=추가·기존=수정 권한 확인 + 일자잠금
            if (IsNew)
            {
                if (_perm?.Has("창고이동.추가") == false) { StatusText = "창고이동 추가 권한 없음"; MessageBox.Show("창고이동을 추가할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            }
            else if (_perm?.Has("창고이동.수정") == false) { StatusText = "창고이동 수정 권한 없음"; MessageBox.Show("창고이동을 수정할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // The date-lock check runs for both new and existing entries and needs the 일자수정 key.
            if (_perm?.IsOldDate(Mday) == true)
            {
                // 일자잠금: 잠금일 이전은 "창고이동.일자수정" 권한 필요
                if (_perm?.Has("창고이동.일자수정") == false) { StatusText = "일자잠금 기간 이전"; MessageBox.Show("잠금 기간 이전 창고이동은 수정할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            }
            StatusText = "저장 중...";
            _pendingGu  = gu;
            // RunContinuationsAsynchronously keeps this method's continuation from running inline
            // on the thread that calls TrySetResult in OnTcpPacket.
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            // ── 서버 응답(O/E) 수신 대기, 최대 10초 ──────────────
            if (await Task.WhenAny(_pendingTcs.Task, Task.Delay(10000)) != _pendingTcs.Task) { StatusText = "⚠️ 서버 응답 시간초과"; return; }
            // WhenAny has already shown the task finished, so this await returns at once.
            string serverResult = await _pendingTcs.Task;
            if (serverResult.StartsWith("O:"))
            {
                // 서버가 반환한 확정 번호로 갱신
                string noStr = serverResult[2..];
                // A missing or non-positive number in the reply keeps the current No1.
                if (int.TryParse(noStr, out int savedNo) && savedNo > 0) No1 = savedNo;
                await LoadRecordListAsync();
                // Finds the saved number in the refreshed day list. If it is absent, the index
                // falls back to the last record.
                _recIdx = _records.FindIndex(r => r.no1 == No1);
                if (_recIdx < 0 && _records.Count > 0) _recIdx = _records.Count - 1;
                // Reloads the saved record so the form shows what the database now holds.
                if (_records.Count > 0) await LoadRecordAsync(mday, No1);
                IsNew = false; IsDirty = false;
                StatusText = $"✅ 저장 완료  ({DateTime.Now:HH:mm:ss})";
                // Runs after the reload, so the callback receives the stored values.
                OnRecordSaved?.Invoke(mday, No1, Cna, Bigo);
            }
            else
            {
                // Strips the "E:" prefix added by OnTcpPacket.
                string errMsg = serverResult.Length > 2 ? serverResult[2..] : "저장 오류";
                MessageBox.Show(errMsg, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText = "❌ 저장 실패";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "저장 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText = "오류";
        }
        finally { _pendingTcs = null; _pendingGu = ""; }
        } finally { _isSaving = false; }
    }

    /// <summary>
    /// Save passes the same number for no1 and no1Orig. no1 fills the no1 column and no1Orig builds
    /// the mkey values.
    /// </summary>
    private string BuildMguPacket(string mgu, string mday, long no1, string mdayN, long no1Orig,
                                  string comStr, string cnoStr, string cna)
    {
        // mkey = mgu + yyyyMMdd + no1(6) [+ no2(4)]
        string key      = mgu + mdayN + no1Orig.ToString("D6");
        // The label written to mtig.bigo is 입고: for mgu 15 and 출고: for everything else, followed
        // by Cna.
        string comment  = mgu == "15" ? "입고:" : "출고:";
        string barcode  = mgu == "15" ? "0<입고>" : "0<출고>";

        var sb = new System.Text.StringBuilder();
        sb.Append(barcode).Append('\x0E');
        sb.Append("insert into mtig (mgu,mday,no1,mkey,code,gs,vx,vat,tgs,ig,igub,dcg,hms,bigo,dam,hno,com,cno)").Append('\x0E');
        // Values follow the column list in order. Zeros fill the numeric columns, and com and cno
        // get the padded codes passed in.
        sb.Append('(').Append('\x12').Append(mgu).Append('\x12').Append(mday).Append('\x12').Append(no1).Append('\x12')
          .Append(key).Append('\x12').Append(0).Append('\x12').Append(0).Append('\x12').Append(0).Append('\x12').Append(0).Append('\x12')
          .Append(0).Append('\x12').Append(0).Append('\x12').Append(0).Append('\x12').Append(0).Append('\x12').Append(0).Append('\x12')
          .Append(EscQ(comment + cna)).Append('\x12').Append(0).Append('\x12').Append(0).Append('\x12').Append(comStr).Append('\x12').Append(cnoStr).Append('\x12')
          .Append(')').Append('\x0E');

        // The tsan rows follow the mtig row in the same segment, one value group per non-blank
        // item.
        sb.Append("insert into tsan (mgu,mday,no1,no2,mkey,scode,sname,kug,unit,su,tg,tgem,ig,igem,prt,pbg,idno,icode,bg,cno)").Append('\x0E');
        int no2 = 0;
        foreach (var it in Items)
        {
            // Blank rows are skipped and no2 counts only kept rows. Rows A, blank, B become no2 1
            // and 2.
            if (it.IsEmpty) continue;
            no2++;
            // v1.5.3-6: no2는 4자리
            string mkey = mgu + mdayN + no1Orig.ToString("D6") + no2.ToString("D4");
            // v1.5.3-5: Master 그대로면 tsan 이름·규격·단위는 "Null"(표시는 마스터 JOIN)
            string tSname = it.Sname == it.MasterSname && it.Kug == it.MasterKug ? "Null" : EscQ(it.Sname);
            string tKug   = it.Sname == it.MasterSname && it.Kug == it.MasterKug ? "Null" : EscQ(it.Kug);
            string tUnit  = it.Sname == it.MasterSname && it.Kug == it.MasterKug ? "Null" : EscQ(it.Unit);
            // A product code of 0 is written as Null.
            sb.Append('(').Append('\x12').Append(mgu).Append('\x12').Append(mday).Append('\x12').Append(no1).Append('\x12')
              .Append(no2).Append('\x12').Append(mkey).Append('\x12').Append(it.Scode == 0 ? "Null" : it.Scode.ToString()).Append('\x12')
              .Append(tSname).Append('\x12').Append(tKug).Append('\x12').Append(tUnit).Append('\x12')
              .Append(it.Su.ToString("G29", CultureInfo.InvariantCulture)).Append('\x12')
              .Append(it.Tg.ToString("G29", CultureInfo.InvariantCulture)).Append('\x12')
              .Append(it.Tgem.ToString("G29", CultureInfo.InvariantCulture)).Append('\x12')
              .Append(it.Tg.ToString("G29", CultureInfo.InvariantCulture)).Append('\x12')
              .Append(it.Tgem.ToString("G29", CultureInfo.InvariantCulture)).Append('\x12')
              .Append(it.Prt).Append('\x12').Append(EscQ(it.Pbg)).Append('\x12')
              .Append(0).Append('\x12').Append(cnoStr.TrimStart('0') == "" ? "0" : cnoStr).Append('\x12').Append("").Append('\x12').Append(cnoStr).Append('\x12')
              .Append(')').Append('\x0E');
        }
        return sb.ToString();
    }

    public Task DeleteAsync()
    {
        // Public entry point for the navbar; it runs the same method as DeleteCommand.
        return Delete();
    }

    /// <summary>삭제 명령 실행 가능 여부 — "창고이동.삭제" 권한 (v1.5.4-8). 신규면 삭제 불가.</summary>
    private bool CanDeletePerm() => !IsNew && (_perm?.Has("창고이동.삭제") ?? true);

    [RelayCommand(CanExecute = nameof(CanDeletePerm))]
    private async Task Delete()
    {
        // Also guards direct calls through DeleteAsync, which skip the command's CanExecute.
        if (IsNew) { MessageBox.Show("저장된 자료가 없습니다.", "알림"); return; }
        string mday = Mday.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Captured because a successful delete reloads another record and overwrites No1 before
        // the callback runs.
        int no1Deleted = No1;
        if (MessageBox.Show($"{mday}-{No1}\n\n삭제하시겠습니까?",
            "자료삭제", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // The same fallback to 1 as in Save. All four codes go into the delete packet.
        int fc = FromCompany?.Com   ?? 1;
        int fn = FromWarehouse?.Cno ?? 1;
        int tc = ToCompany?.Com     ?? 1;
        int tn = ToWarehouse?.Cno   ?? 1;

        // 삭제 패킷: 날짜·번호·출발/도착 회사·창고
        string packet = $"MSCC\x11{RC}\u0011D\u0011{mday}\x12{No1}" +
                        $"\x12{fc:D2}\x12{fn:D2}\x12{tc:D2}\x12{tn:D2}";

        // The delete packet carries MSCC, RC, D, then date, number and four padded codes,
        // separated by \x12.
        if (!RequireServer()) return; // v1.3.60
        // 실행 직전 "삭제" 권한 재확인
        if (_perm?.Has("창고이동.삭제") == false) { StatusText = "창고이동 삭제 권한 없음"; MessageBox.Show("창고이동을 삭제할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (_perm?.IsOldDate(Mday) == true)
        {
            // 일자잠금: 잠금일 이전은 "창고이동.일자수정" 권한 필요
            if (_perm?.Has("창고이동.일자수정") == false) { StatusText = "일자잠금 기간 이전"; MessageBox.Show("잠금 기간 이전 창고이동은 삭제할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        }
        StatusText = "삭제 중...";
        _pendingGu  = "D";
        // Same request pattern as Save. The reply is accepted because _pendingGu is D.
        _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
        await _tcp.SendAsync(packet);
        // The delete waits 8 seconds, while Save waits 10.
        if (await Task.WhenAny(_pendingTcs.Task, Task.Delay(8000)) != _pendingTcs.Task) { StatusText = "⚠️ 서버 응답 시간초과"; return; }
        string serverResult = await _pendingTcs.Task;
        if (serverResult.StartsWith("O:"))
        {
            await LoadRecordListAsync();
            if (_records.Count > 0)
            {
                // Clamps the old position into the shorter list. Deleting the third of three
                // records moves the index from 2 to 1.
                _recIdx = Math.Max(0, Math.Min(_recIdx, _records.Count - 1));
                await LoadRecordAsync(_records[_recIdx].mday, _records[_recIdx].no1);
            }
            else PrepareNew();
            StatusText = $"🗑 삭제 완료  ({DateTime.Now:HH:mm:ss})";
            OnRecordDeleted?.Invoke(mday, no1Deleted);
        }
        else
        {
            string errMsg = serverResult.Length > 2 ? serverResult[2..] : "삭제 오류";
            MessageBox.Show(errMsg, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText = "❌ 삭제 실패";
        }
        }
        catch (Exception ex) { StatusText = "삭제 예외: " + ex.Message; }
        finally { _pendingTcs = null; _pendingGu = ""; }
    }

    /// <summary>
    /// Doubles single quotes, so a'b becomes a''b.
    /// </summary>
    private static string EscQ(string s) => s.Replace("'", "''");

    // ── 인쇄 미리보기 (v1.5.2) ─────────────────────────────────────
    public bool CanPrint => _perm?.Has("창고이동.인쇄") ?? true;

    /// <summary>인쇄 미리보기 — PrintPreviewWindow 모달.</summary>
    public void Preview()
    {
        // v1.5.4-8: 인쇄 권한 확인
        if (_perm?.Has("창고이동.인쇄") == false)
        {
            MessageBox.Show("창고이동을 인쇄할 권한이 없습니다.", "권한 없음",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // The file name uses the date as yyyyMMdd and the number padded to three digits, so
            // number 7 ends in _007.
            var win = new Views.Doc.PrintPreviewWindow(
                Views.Doc.MsccPrintRenderer.Render(this, PrintShowPrice), "창고이동", null, null,
                $"창고이동_{Mday:yyyyMMdd}_{No1:D3}");
            // Owned by the active window. With no active window the owner stays null.
            win.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("미리보기 실패: " + ex.Message, "인쇄",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // v1.5.6-4 A6: 그리드 행편집 — 상품편집/상품추가 창 기동 (SelectedItem.Scode 편집)
    [RelayCommand]
    private void OpenProductEdit()
    {
        // A blank row or no selection gives 0, and nothing opens.
        long scode = SelectedItem?.Scode ?? 0;
        if (scode <= 0) { StatusText = "편집할 상품을 선택하세요."; return; }
        Views.Code.ProductEditWindow.OpenForEdit(Application.Current.MainWindow, scode, App.Host.Services);
    }

    [RelayCommand]
    private void OpenProductAdd()
    {
        // The add window opens over the main window regardless of the selected row.
        Views.Code.ProductEditWindow.OpenForAdd(Application.Current.MainWindow, App.Host.Services);
    }
}
