/*
 * Drives a daily cash-book screen. Choosing a date reads that day's entries and the
 * carried-forward balance straight from the database into Items, and row edits keep the income and
 * payment totals and the dirty flag current. Saving and deleting are not written locally: they
 * build a text packet, send it over TcpClientService and wait up to eight seconds for OnTcpPacket
 * to complete _pendingTcs with a matching reply, then reload the day. IsBusy stops two loads from
 * running together, and _reloadPending queues one more load when the date changes during a query.
 * A null PermissionService allows every action, because each check falls back to true.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 현금출납 화면 뷰모델.
///
/// [구현 원칙]
///   - 조회(SELECT): DataTable 직접 읽기 (CalrirenDB)
///   - 저장/삭제: 서버 TCP 패킷 (_tcp.SendAsync)
///   - 패킷 헤더 구분자 '\x11', 필드 구분자 '\x12', 행 구분자 '\x0E'
/// </summary>
public partial class HenViewModel : DirtyTrackingViewModel
{
    // ── 서비스 ────────────────────────────────────────────
    private readonly TcpClientService _tcp;
    private readonly ConnectionService _connection;
    private readonly PermissionService? _perm;

    // ── 데이터 ────────────────────────────────────────────
    public ObservableCollection<HenItem>     Items     { get; } = new();
    public ObservableCollection<HenAccoItem> Accounts  { get; } = new();

    /// <summary>
    /// Changing this triggers OnJdateChanged, which asks about unsaved edits and then reloads.
    /// </summary>
    [ObservableProperty] private DateTime _jdate     = DateTime.Today;
    /// <summary>
    /// Sum of all history rows up to the day before Jdate, used as the starting point for Balance.
    /// </summary>
    [ObservableProperty] private decimal  _prevBalance;
    [ObservableProperty] private decimal  _totalIg;
    [ObservableProperty] private decimal  _totalTg;
    [ObservableProperty] private decimal  _balance;
    [ObservableProperty] private string   _statusText = "날짜를 선택하면 자동 조회됩니다.";
    [ObservableProperty] private bool     _isBusy;
    [ObservableProperty] private HenItem? _selectedItem;

    // ── 완료 대기 상태 ────────────────────────────────────
    private TaskCompletionSource<string>? _pendingTcs;
    /// <summary>
    /// Operation code of the pending request ("A" for save, "D" for delete), compared with the gu
    /// echoed back in an OK reply.
    /// </summary>
    private string _pendingGu = "";
    private bool _reloadPending;      // 조회 중 날짜 변경 → 조회가 끝난 뒤 다시 조회
    private bool _isRestoringJdate;   // 변경 취소(No) → 이전 날짜로 되돌리는 중

    public HenViewModel(TcpClientService tcp, ConnectionService connection, PermissionService? permissionService = null)
    {
        _tcp = tcp;
        _connection = connection;
        _perm = permissionService;
        // Server replies arrive only through this event; without it, save and delete would always
        // time out.
        if (_tcp != null) _tcp.PacketReceived += OnTcpPacket;
        // Adding, inserting or removing any row recalculates the totals.
        Items.CollectionChanged += OnItemsChanged;
    }

    partial void OnJdateChanged(DateTime oldValue, DateTime newValue)
    {
        // Setting Jdate back to oldValue re-enters this handler; the flag stops that inner call
        // from prompting again or reloading.
        if (_isRestoringJdate) return;
        if (IsDirty && MessageBox.Show("저장하지 않은 변경사항이 있습니다. 다른 날짜로 이동하시겠습니까?", "확인",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
        { _isRestoringJdate = true; Jdate = oldValue; _isRestoringJdate = false; return; }
        // Not awaited; LoadAsync catches its own errors and reports them through StatusText.
        _ = LoadAsync();
    }

    // ═══════════════════════════════════════════════════════
    //  초기화
    // ═══════════════════════════════════════════════════════
    public async Task LoadInitialAsync()
    {
        // Accounts are loaded first so the grid's combo lists are filled before the rows are
        // loaded.
        await LoadAccountsAsync();
        await LoadAsync();
    }

    /// <summary>입금/지급 그리드 콤보박스용 계정 목록 로드</summary>
    private async Task LoadAccountsAsync()
    {
        try
        {
            var dt = await CalrirenDB.DtAsync(
                @"SELECT J.code, J.id, J.jname, A.gubu
                  FROM   jeak J LEFT JOIN acco A ON J.code = A.code
                  ORDER  BY J.code, J.id");

            // Cleared before refilling so repeated calls do not duplicate accounts.
            Accounts.Clear();
            foreach (DataRow r in dt.Rows)
                Accounts.Add(new HenAccoItem
                {
                    Code  = Calriren.CalrirenNull(r["code"]).Trim(),
                    Id    = Calriren.CalrirenNull(r["id"]).Trim(),
                    Jname = Calriren.CalrirenNull(r["jname"]),
                    Gubu  = Calriren.CalrirenNull(r["gubu"]),
                });
        }
        catch { /* 계정 로드 실패해도 CodeId 직접 입력은 가능 */ }
    }

    // ═══════════════════════════════════════════════════════
    //  조회 (SELECT — 서버 불필요)
    // ═══════════════════════════════════════════════════════
    [RelayCommand]
    public async Task LoadAsync()
    {
        // If a load is already running, the request is recorded and the running call repeats
        // itself at the end, so two queries never run at once.
        if (IsBusy) { _reloadPending = true; return; }
        IsBusy = true;
        try
        {
            // Without read permission the current rows are left as they are; the finally block
            // still clears IsBusy.
            if (!(_perm?.Has("현금.조회") ?? true))
            {
                StatusText = "현금 조회 권한 없음";
                return;
            }
            await (_perm?.RefreshLockBaseDateAsync() ?? Task.CompletedTask);

            var date     = Jdate.ToString("yyyy-MM-dd");
            // The carried-forward balance covers every history row up to the previous day, so the
            // selected day's own entries are excluded from it.
            var prevDate = DateTime.Parse(date).AddDays(-1).ToString("yyyy-MM-dd");

            var prevDt = await CalrirenDB.DtAsync(
                "SELECT SUM(igh + mtig - tgh - mitg) AS jjg FROM jepoh WHERE jdate BETWEEN '1900-01-01' AND @prev",
                ("@prev", prevDate));
            // An empty result set gives 0.
            PrevBalance = prevDt.Rows.Count > 0 ? Calriren.CalrirenDec(prevDt.Rows[0]["jjg"]) : 0m;

            var dt = await CalrirenDB.DtAsync(
                @"SELECT J.no1, J.no2, J.gu, J.gu1, J.code, J.id, J.tg, J.ig, J.jname,
                         J.gucode, J.gcode, K.jname AS kname, A.gubu, G.name AS gname
                  FROM   ((jepo J LEFT JOIN jeak K ON J.code = K.code AND J.id = K.id)
                          LEFT JOIN acco A ON J.code = A.code)
                         LEFT JOIN gere G ON J.gucode = G.code
                  WHERE  J.jdate = @d AND J.gu1 = '0'
                  ORDER  BY J.gu, J.no1, J.no2",
                ("@d", date));

            // Handlers are detached from the old rows before clearing, so discarded rows can no
            // longer change totals or dirty state.
            foreach (var it in Items) it.PropertyChanged -= OnItemPropertyChanged;
            Items.Clear();

            // Rows are renumbered 1, 2, 3… in query order; the stored no2 is used only for the
            // label rule below.
            int no = 1;
            foreach (DataRow r in dt.Rows)
            {
                var code  = Calriren.CalrirenNull(r["code"]).Trim();
                var id    = Calriren.CalrirenNull(r["id"]).Trim();
                var gu    = Calriren.CalrirenNull(r["gu"]).Trim();
                var jname = Calriren.CalrirenNull(r["jname"]);
                var kname = Calriren.CalrirenNull(r["kname"]);
                var gname = Calriren.CalrirenNull(r["gname"]);
                var no2   = Calriren.CalrirenInt(r["no2"]);

                // Jname 표시 규칙:
                //   No2 < 10 이고 gu 1/2 → "입금-" / "지급-" + Gname
                //   나머지 → Jname (비어 있으면 Kname)
                string jnamePreview = gu switch
                {
                    "1" when no2 < 10 => "입금-" + gname,
                    "2" when no2 < 10 => "지급-" + gname,
                    _                 => string.IsNullOrWhiteSpace(jname) ? kname : jname,
                };

                var item = new HenItem
                {
                    No2     = no++,
                    Gu      = gu.PadRight(1),
                    CodeId  = string.IsNullOrEmpty(id) ? code : code + "-" + id,
                    Jname   = jnamePreview,
                    Kname   = kname,
                    Ig      = Calriren.CalrirenDec(r["ig"]),
                    Tg      = Calriren.CalrirenDec(r["tg"]),
                    GuCode  = Calriren.CalrirenInt(r["gucode"]),
                    Gcode   = Calriren.CalrirenNull(r["gcode"]),
                };
                item.PropertyChanged += OnItemPropertyChanged;
                Items.Add(item);
            }

            // Keeps a blank row at the end for new input.
            EnsureEmptyRow();
            UpdateTotals();
            // The freshly loaded rows are the saved state, so the day starts unchanged.
            IsDirty     = false;
            StatusText  = dt.Rows.Count > 0
                ? $"{date} — {dt.Rows.Count}건"
                : $"{date} — 자료 없음";
        }
        catch (Exception ex) { StatusText = "조회 오류: " + ex.Message; }
        finally { IsBusy = false; }
        // Runs after finally has cleared IsBusy, so the repeated load is not queued yet again.
        if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
    }

    // ═══════════════════════════════════════════════════════
    //  행 추가/삭제
    // ═══════════════════════════════════════════════════════
    [RelayCommand]
    public void AddRow()
    {
        // Numbered after the current last row; the attached handler makes later edits update
        // totals and dirty state.
        var item = new HenItem { No2 = Items.Count + 1 };
        item.PropertyChanged += OnItemPropertyChanged;
        Items.Add(item);
        SelectedItem = item;
        UpdateTotals();
        MarkDirty();
    }

    /// <summary>삽입: 현재 선택 행 위치에 새 빈 행 삽입</summary>
    [RelayCommand]
    public void InsertRow()
    {
        if (SelectedItem == null) { AddRow(); return; }
        var idx  = Items.IndexOf(SelectedItem);
        // The new row takes the selected row's position and pushes it down. Example: selecting row
        // 3 of 5 inserts a new row 3, and the old rows 3 to 5 become 4 to 6.
        var item = new HenItem { No2 = idx + 1 };
        item.PropertyChanged += OnItemPropertyChanged;
        Items.Insert(idx, item);
        SelectedItem = item;
        // 삽입 후 No2 재정렬
        for (int i = 0; i < Items.Count; i++) Items[i].No2 = i + 1;
        UpdateTotals();
        MarkDirty();
    }

    [RelayCommand]
    public void RemoveRow()
    {
        if (SelectedItem == null) return;
        if (!SelectedItem.IsEditable) return;   // 편집 불가 행은 삭제 차단
        // Detached first so the removed row stops feeding totals and dirty state.
        SelectedItem.PropertyChanged -= OnItemPropertyChanged;
        Items.Remove(SelectedItem);
        // Closes the numbering gap. Example: removing row 2 of 4 turns 1, 3, 4 into 1, 2, 3.
        RenumberRows();
        UpdateTotals();
        MarkDirty();
    }

    /// <summary>
    /// Save is enabled if either add or edit permission is held; a missing PermissionService counts
    /// as both.
    /// </summary>
    private bool CanSavePerm() =>
        (_perm?.Has("현금.추가") ?? true) ||
        (_perm?.Has("현금.수정") ?? true);

    // ═══════════════════════════════════════════════════════
    //  저장 — 서버 TCP 패킷
    // ═══════════════════════════════════════════════════════
    [RelayCommand(CanExecute = nameof(CanSavePerm))]
    public async Task SaveAsync()
    {
        if (!RequireServer()) return;

        // Checked again at run time as well as through CanExecute.
        if (!(_perm?.Has("현금.추가") ?? true) && !(_perm?.Has("현금.수정") ?? true))
        {
            StatusText = "현금 저장 권한 없음";
            MessageBox.Show("현금출납을 저장할 권한이 없습니다.", "권한 없음",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A date inside the locked period also needs the date-edit permission; with no
        // PermissionService the comparison is false and this check is skipped.
        if (_perm?.IsOldDate(Jdate) == true && !(_perm?.Has("현금.일자수정") ?? true))
        {
            StatusText = "일자잠금 기간 이전";
            MessageBox.Show("잠금 기간 이전 현금출납은 저장할 권한이 없습니다.", "권한 없음",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var date  = Jdate.ToString("yyyy-MM-dd");
        // Only editable rows with an account or an amount are sent, which drops the trailing blank
        // row.
        var valid = Items.Where(it => it.IsEditable && IsRowValid(it)).ToList();
        var packet = BuildPacket("A", date, valid);

        IsBusy = true;
        try
        {
            _pendingGu  = "A";
            // Created before sending so a fast reply always finds a completion source.
            // RunContinuationsAsynchronously keeps the awaiting code off the thread that calls
            // TrySetResult.
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            // If the 8000 ms delay finishes first, the request is abandoned and finally discards
            // the completion source, so a late reply is ignored.
            var timeout = Task.Delay(8000);
            if (await Task.WhenAny(_pendingTcs.Task, timeout) != _pendingTcs.Task)
            { StatusText = "⚠️ 서버 응답 시간초과"; return; }

            var result = await _pendingTcs.Task;
            // OnTcpPacket produces "O:" on success, or "E:" followed by the server message on
            // error.
            if (result.StartsWith("O:"))
            {
                IsDirty    = false;
                StatusText = $"✅ 저장 완료 [{date}]";
                // Cleared before reloading, because LoadAsync would otherwise see IsBusy set and
                // only queue a reload.
                IsBusy     = false;
                await LoadAsync();
            }
            else
            {
                // Strips the two-character prefix. Example: "E:duplicate" shows "duplicate".
                var msg = result.Length > 2 ? result[2..] : "오류";
                StatusText = "❌ 저장 실패: " + msg;
                MessageBox.Show(msg, "저장 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex) { StatusText = "저장 예외: " + ex.Message; }
        finally { _pendingTcs = null; _pendingGu = ""; IsBusy = false; }
    }

    private bool CanDeletePerm() => _perm?.Has("현금.삭제") ?? true;

    // ═══════════════════════════════════════════════════════
    //  삭제 (서버 TCP 패킷)
    // ═══════════════════════════════════════════════════════
    [RelayCommand(CanExecute = nameof(CanDeletePerm))]
    public async Task DeleteAsync()
    {
        if (!RequireServer()) return;
        if (!(_perm?.Has("현금.삭제") ?? true))
        {
            StatusText = "현금 삭제 권한 없음";
            MessageBox.Show("현금출납을 삭제할 권한이 없습니다.", "권한 없음",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_perm?.IsOldDate(Jdate) == true && !(_perm?.Has("현금.일자수정") ?? true))
        {
            StatusText = "일자잠금 기간 이전";
            MessageBox.Show("잠금 기간 이전 현금출납은 삭제할 권한이 없습니다.", "권한 없음",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var date  = Jdate.ToString("yyyy-MM-dd");
        var valid = Items.Where(it => it.IsEditable && IsRowValid(it)).ToList();
        // Counts editable rows with content; a day with nothing to delete stops before the
        // confirmation.
        if (valid.Count == 0) { StatusText = "삭제할 자료 없음"; return; }

        if (MessageBox.Show($"{date} 현금출납 전체를 삭제하시겠습니까?",
                "현금출납 삭제", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;

        const char RS = '\x12';
        // Uses the same header layout as BuildPacket with operation D, but carries only the three
        // parameter fields and no row sections, naming just the date as the confirmation above
        // describes.
        string[] parms = [date, "9", "0"];
        var packet = "HEN\u0011510\u0011D\u0011" + string.Join(RS, parms);

        IsBusy = true;
        try
        {
            _pendingGu  = "D";
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            var timeout = Task.Delay(8000);
            if (await Task.WhenAny(_pendingTcs.Task, timeout) != _pendingTcs.Task)
            { StatusText = "⚠️ 서버 응답 시간초과"; return; }

            var result = await _pendingTcs.Task;
            StatusText = result.StartsWith("O:")
                ? $"🗑 삭제 완료 [{date}]"
                : "❌ 삭제 실패: " + (result.Length > 2 ? result[2..] : "오류");
            // Reloads on success and failure alike; IsBusy is cleared first for the same reason as
            // in SaveAsync.
            IsBusy = false;
            await LoadAsync();
        }
        catch (Exception ex) { StatusText = "삭제 예외: " + ex.Message; }
        finally { _pendingTcs = null; _pendingGu = ""; IsBusy = false; }
    }

    /// <summary>
    /// 인쇄 권한 확인.
    /// 인쇄: 인쇄옵션 다이얼로그 → HenPrintRenderer 미리보기/인쇄.
    /// </summary>
    private bool CanPrintPerm() => _perm?.Has("현금.인쇄") ?? true;

    [RelayCommand(CanExecute = nameof(CanPrintPerm))]
    private async Task PrintAsync()
    {
        if (!(_perm?.Has("현금.인쇄") ?? true))
        {
            MessageBox.Show("현금출납을 인쇄할 권한이 없습니다.", "권한 없음",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // 인쇄 옵션 다이얼로그
        var optDlg = new Views.Dialogs.HenPrintOptionDialog { Owner = Application.Current.MainWindow };
        // Cancelling the options dialog prints nothing.
        if (optDlg.ShowDialog() != true) return;
        var settings = optDlg.Settings;

        IsBusy = true;
        try
        {
            var date = Jdate.ToString("yyyy-MM-dd");

            // ① 인쇄 대상 행 조회
            var dt = await CalrirenDB.DtAsync(
                @"SELECT J.code, J.id, J.gu, J.no2, J.tg, J.ig, J.jname,
                         K.jname AS kname, G.name AS gname
                  FROM   ((jepo J LEFT JOIN jeak K ON J.code = K.code AND J.id = K.id)
                          LEFT JOIN acco A ON J.code = A.code)
                         LEFT JOIN gere G ON J.gucode = G.code
                  WHERE  J.jdate = @jdate AND J.gu1 = '0'
                  ORDER  BY J.gu, J.no1, J.no2",
                ("@jdate", date));

            // Print rows come from a fresh query rather than from Items, so unsaved grid edits are
            // not printed.
            var items = new List<Views.Report.HenPrintItem>();
            foreach (System.Data.DataRow r in dt.Rows)
            {
                items.Add(new Views.Report.HenPrintItem(
                    Calriren.CalrirenNull(r["code"]), Calriren.CalrirenNull(r["id"]),
                    Calriren.CalrirenNull(r["gu"]),   Calriren.CalrirenInt(r["no2"]),
                    Calriren.CalrirenNull(r["gname"]), Calriren.CalrirenNull(r["jname"]),
                    Calriren.CalrirenNull(r["kname"]), Calriren.CalrirenDec(r["ig"]), Calriren.CalrirenDec(r["tg"])));
            }

            // ② 전일 이월잔액 (전일까지 합계)
            var prev = Jdate.AddDays(-1).ToString("yyyy-MM-dd");
            // COALESCE turns an empty history into 0 inside the query itself.
            var pdt = await CalrirenDB.DtAsync(
                "SELECT COALESCE(SUM(igh + mtig - tgh - mitg), 0) AS jjg FROM jepoh WHERE jdate BETWEEN '1900-01-01' AND @prev",
                ("@prev", prev));
            var jjg = pdt.Rows.Count > 0 ? Calriren.CalrirenDec(pdt.Rows[0]["jjg"]) : 0m;

            // ③ 렌더러 → 미리보기/인쇄
            var renderer = new Views.Report.HenPrintRenderer(Jdate, settings, items, jjg);
            var batch = renderer.Render();

            // The preview window is modal, so IsBusy stays set until it closes.
            var win = new Views.Doc.PrintPreviewWindow(
                batch,
                "현금출납전표",
                null,
                null,
                defaultFileBaseName: "현금출납전표_" + date)
            { Owner = Application.Current.MainWindow };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            StatusText = "인쇄 오류: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Sums only valid rows, then sets Balance = PrevBalance + TotalIg − TotalTg. Example: 100000
    /// carried forward, 50000 in and 30000 out gives 120000.
    /// </summary>
    public void UpdateTotals()
    {
        TotalIg = Items.Where(IsRowValid).Sum(x => x.Ig);
        TotalTg = Items.Where(IsRowValid).Sum(x => x.Tg);
        Balance = PrevBalance + TotalIg - TotalTg;
    }

    // ═══════════════════════════════════════════════════════
    //  TCP 응답
    //  형식: HEN{\x11}...{\x11}{O|E}{\x11}{gu\x12date}{\x11}{메시지}
    // ═══════════════════════════════════════════════════════
    private void OnTcpPacket(string plain)
    {
        // With no request outstanding, incoming packets are ignored.
        if (_pendingTcs == null) return;
        // Parts[0]="HEN", Parts[2]="O"/"E", Parts[3]=gu{\x12}date
        const char RS = '\x11';
        var parts = plain.Split(RS);
        // A packet with fewer than three fields, or not tagged HEN, is not a reply for this screen
        // and is ignored.
        if (parts.Length < 3 || parts[0] != "HEN") return;
        var resGu = parts[2];
        if (resGu == "O")
        {
            var sp   = parts.Length > 3 ? parts[3].Split('\x12') : [];
            var fGu  = sp.Length > 0 ? sp[0] : "";
            var fDte = sp.Length > 1 ? sp[1] : "";
            // 요청한 구분/날짜와 일치하는 응답만 완료 처리
            var myDate = Jdate.ToString("yyyy-MM-dd");
            // An OK reply completes the wait only when both the echoed gu and the echoed date
            // match the pending request and the current Jdate; otherwise the wait runs until the
            // timeout.
            if (fGu == _pendingGu && fDte == myDate)
                _pendingTcs.TrySetResult("O:");
        }
        else if (resGu == "E")
        {
            // Error replies complete the wait whatever their gu or date; if the fifth field is
            // missing, a generic message is used.
            var msg = parts.Length > 4 ? parts[4] : "서버 오류";
            _pendingTcs.TrySetResult("E:" + msg);
        }
    }

    // ═══════════════════════════════════════════════════════
    //  헬퍼
    // ═══════════════════════════════════════════════════════
    private bool RequireServer()
    {
        // Checked before any permission prompt, so nothing is sent when the server is not ready.
        if (_connection?.IsServerReady == true) return true;
        StatusText = "⛔ 서버 미연결 — 저장/삭제 불가.";
        return false;
    }

    /// <summary>계정코드 또는 금액이 있으면 유효한 행</summary>
    private static bool IsRowValid(HenItem it)
        => !string.IsNullOrWhiteSpace(it.CodeId) || it.Ig != 0 || it.Tg != 0;

    private void EnsureEmptyRow()
    {
        // Adds a blank only when the list is empty or its last row already holds data, so repeated
        // calls never stack blank rows.
        if (Items.Count == 0 || IsRowValid(Items[^1]))
        {
            var blank = new HenItem { No2 = Items.Count + 1 };
            blank.PropertyChanged += OnItemPropertyChanged;
            Items.Add(blank);
        }
    }

    /// <summary>행 삽입/삭제 후 No2 번호 재정렬</summary>
    private void RenumberRows()
    {
        int seq = 1;
        foreach (var item in Items) item.No2 = seq++;
    }

    private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => UpdateTotals();

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only amount changes affect the totals, but any property change marks the screen dirty.
        if (e.PropertyName is nameof(HenItem.Ig) or nameof(HenItem.Tg)) UpdateTotals();
        MarkDirty();
    }

    /// <summary>
    /// 저장 패킷 생성 (헤더 + jepo insert 행).
    /// </summary>
    private string BuildPacket(string gu, string mday, List<HenItem> rows)
    {
        const char RS = '\x12';
        string[] parms = [mday, "9", "0"];
        var sb = new StringBuilder();
        sb.Append("HEN").Append('\x11')
          .Append("510").Append('\x11')
          .Append(gu).Append('\x11');

        // Header section: the date and two fixed fields joined by the field separator, closed by
        // the row separator.
        for (int i = 0; i < 3; i++) { if (i > 0) sb.Append(RS); sb.Append(parms[i]); }
        sb.Append('\x0E');

        // The second section names the target columns; each following section is one value row in
        // the same column order.
        sb.Append("insert into jepo (jdate,gu,no1,no2,gu1,code,id,tg,ig,jname,gucode,gcode)").Append('\x0E');

        for (int i = 0; i < rows.Count; i++)
        {
            var it = rows[i];
            // The code is padded or cut to exactly three characters. Example: "11" becomes "11 "
            // and "1234" becomes "123".
            var bfCode = EscVal((it.Code + "   ").Substring(0, 3));
            var bfId   = EscVal(it.Id);
            // no1 is the 1-based position among the sent rows, so saved rows are numbered without
            // gaps. Amounts use "0.##", so 1500.50 becomes "1500.5". When the entered name equals
            // the account name, the literal text Null is sent instead of the name.
            string[] vals = ["(", mday, "9", (i + 1).ToString(), "0", "0",
                bfCode, bfId, $"{it.Tg:0.##}", $"{it.Ig:0.##}",
                it.Jname == it.Kname ? "Null" : EscVal(it.Jname), it.GuCode.ToString(), EscVal(it.Gcode), ")"];
            sb.Append(string.Join('\x12', vals)).Append('\x0E');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Doubles single quotes, so a value like a'b is sent as a''b; null and empty both become an
    /// empty string.
    /// </summary>
    private static string EscVal(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("'", "''");
}
