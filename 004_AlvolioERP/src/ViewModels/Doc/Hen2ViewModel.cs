/*
 * Runs one day's cash voucher screen in WPF: it reads the prior balance and that date's rows
 * straight from the database, keeps cash and debit/credit totals in step with row edits, and sends
 * save and delete requests as TCP packets. Changing Jdate starts LoadAsync, and a load requested
 * while another runs is queued through _reloadPending and replayed once. Save and Delete send a
 * packet, then wait up to eight seconds on _pendingTcs, which OnTcpPacket completes from a
 * matching HEN2 reply. Each row added gets OnItemPropertyChanged hooked so totals follow edits,
 * and loads and removals unhook rows before dropping them.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 전표형식2 ViewModel
///
/// DB 직접 조회:
///   - jepoh  : 이전잔고 조회 (SELECT)
///   - jepo   : 날짜별 전표 조회 (SELECT)
///   - jeak   : 계정 목록 조회
///
/// TCP:
///   HEN2 / 520 패킷 — 전표 저장 / 삭제
/// </summary>
public partial class Hen2ViewModel : ObservableObject
{
    /// <summary>
    /// Sep splits the top-level packet fields, SubSep splits the values inside one row (and the
    /// kind segment of a reply), and RowSep ends the save header, the column list and each row.
    /// </summary>
    private const char Sep    = '\u0011';
    private const char SubSep = '\u0012';
    private const char RowSep = '\u000E';

    private readonly TcpClientService      _tcp;
    private readonly ConnectionService     _connection;
    /// <summary>
    /// Optional; when null, CanSavePerm and CanDeletePerm return true, LoadAsync skips its check,
    /// and the lock-date checks in Save and Delete pass.
    /// </summary>
    private readonly PermissionService?    _perm;

    // ── 바인딩 프로퍼티 ───────────────────────────────
    [ObservableProperty] private DateTime _jdate = DateTime.Today;
    [ObservableProperty] private decimal  _prevBalance;
    [ObservableProperty] private decimal  _cashIg;
    [ObservableProperty] private decimal  _cashTg;
    [ObservableProperty] private decimal  _debitIg;
    [ObservableProperty] private decimal  _debitTg;
    [ObservableProperty] private decimal  _balance;
    [ObservableProperty] private string   _statusText = "날짜를 선택하면 자동 조회됩니다.";
    [ObservableProperty] private bool     _isBusy;
    [ObservableProperty] private Hen2Item? _selectedItem;

    public ObservableCollection<Hen2Item>    Items    { get; } = new();
    public ObservableCollection<HenAccoItem> Accounts { get; } = new();

    /// <summary>
    /// Non-null only while a save or delete waits for its reply; OnTcpPacket drops every packet
    /// while it is null, and both finally blocks reset it.
    /// </summary>
    private TaskCompletionSource<string>? _pendingTcs;   // "O:" 또는 "E:msg"
    /// <summary>
    /// OnTcpPacket accepts a success reply only when its kind segment equals this value.
    /// </summary>
    private string _pendingGu = "";   // "A"=저장, "D"=삭제
    private bool _reloadPending;      // 조회 중 날짜 변경 → 조회가 끝난 뒤 다시 조회

    // ── 생성자 ───────────────────────────────────────

    public Hen2ViewModel(TcpClientService tcp, ConnectionService connection,
        PermissionService? permissionService = null)
    {
        _tcp        = tcp;
        _connection = connection;
        _perm       = permissionService;

        if (_tcp != null)
            _tcp.PacketReceived += OnTcpPacket;

        // Adds, removes and clears recompute totals here; edits inside an existing row reach
        // UpdateTotals through OnItemPropertyChanged instead.
        Items.CollectionChanged += OnItemsChanged;
    }

    /// <summary>
    /// Started without awaiting; LoadAsync catches its own query errors and shows them in
    /// StatusText.
    /// </summary>
    partial void OnJdateChanged(DateTime value) => _ = LoadAsync();

    // ── 초기 데이터 로드 ──────────────────────────────

    public async Task LoadInitialAsync()
    {
        await LoadAccountsAsync();
        await LoadAsync();
    }

    private async Task LoadAccountsAsync()
    {
        try
        {
            // A left join, so a jeak row whose code has no acco row still appears.
            var dt = await CalrirenDB.DtAsync(
                "SELECT J.code, J.id, J.jname, A.name AS aname " +
                "FROM jeak J LEFT JOIN acco A ON J.code=A.code ORDER BY J.code, J.id");
            // Cleared only after the query returns, so a failed query keeps the previous list.
            Accounts.Clear();
            foreach (DataRow r in dt.Rows)
                Accounts.Add(new HenAccoItem
                {
                    Code  = Calriren.CalrirenNull(r["code"]).Trim(),
                    Id    = Calriren.CalrirenNull(r["id"]).Trim(),
                    Jname = Calriren.CalrirenNull(r["jname"]),
                    Aname = Calriren.CalrirenNull(r["aname"]),
                });
        }
        catch { /* 계정 목록 로드 실패 — 빈 상태 유지 */ }
    }

    // ── 1. 자료조회 (LoadAsync) ────────────────────

    /// <summary>
    /// 날짜 변경 → 이전잔고 SELECT + jepo SELECT
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        // The permission check runs before the busy check, so a denied user never sets IsBusy.
        if (_perm is { } p)
        {
            if (!p.Has("현금.조회"))
            {
                StatusText = "현금 조회 권한이 없습니다.";
                return;
            }
            await p.RefreshLockBaseDateAsync();
        }
        // Several date changes during one load collapse into a single reload, which reads whatever
        // Jdate holds by then.
        if (IsBusy) { _reloadPending = true; return; }
        IsBusy = true;
        try
        {
            // Both queries below are parameterised with this yyyy-MM-dd text.
            string mday = Jdate.ToString("yyyy-MM-dd");

            // 이전잔고
            var dtBal = await CalrirenDB.DtAsync(
                @"SELECT SUM(igh + mtig - tgh - mitg) AS jjg
                  FROM jepoh WHERE jdate BETWEEN '1900-01-01' AND @prev",
                ("@prev", DateTime.Parse(mday).AddDays(-1).ToString("yyyy-MM-dd")));
            // The balance sums igh + mtig - tgh - mitg over all jepoh rows dated from 1900-01-01
            // through the day before Jdate.
            PrevBalance = dtBal.Rows.Count > 0
                ? Calriren.CalrirenDec(dtBal.Rows[0]["jjg"]) : 0;

            // 전표목록: jepo JOIN acco / gere
            var dt = await CalrirenDB.DtAsync(
                @"SELECT J.no1, J.no2, J.gu, J.gu1, J.code, J.id, J.tg, J.ig, J.jname,
                        J.gucode, J.gcode, K.jname AS kname, A.gubu, G.name AS gname
                  FROM ((jepo J LEFT JOIN jeak K ON J.code=K.code AND J.id=K.id)
                   LEFT JOIN acco A ON J.code=A.code)
                   LEFT JOIN gere G ON J.gucode=G.code
                  WHERE J.jdate=@d
                  ORDER BY J.gu, J.no1, J.no2",
                ("@d", mday));

            // Unhooked before Clear so the dropped rows stop calling UpdateTotals.
            foreach (var it in Items)
                it.PropertyChanged -= OnItemPropertyChanged;
            Items.Clear();

            // No2 is a display sequence 1..n in query order (gu, no1, no2), not the stored no2
            // value.
            int no = 1;
            foreach (DataRow r in dt.Rows)
            {
                string code  = Calriren.CalrirenNull(r["code"]).Trim();
                string id    = Calriren.CalrirenNull(r["id"]).Trim();
                string gu    = Calriren.CalrirenNull(r["gu"]).Trim();
                string jnm   = Calriren.CalrirenNull(r["jname"]);
                string knm   = Calriren.CalrirenNull(r["kname"]);
                string gnm   = Calriren.CalrirenNull(r["gname"]);
                // For gu "1" or "2" the shown name joins account and gere names, e.g. kname "A"
                // and gname "B" give "A-B"; otherwise it is the row's own jname, or the account
                // name when that is blank.
                string jname = gu == "1" || gu == "2" ? $"{knm}-{gnm}"
                               : string.IsNullOrWhiteSpace(jnm) ? knm : jnm;
                var item = new Hen2Item
                {
                    No2      = no++,
                    Gu       = gu.PadRight(1),
                    CodeId   = string.IsNullOrEmpty(id) ? code : $"{code}-{id}",
                    Jname    = jname,
                    Kname    = knm,             // 원래 계정명
                    Ig       = Calriren.CalrirenDec(r["ig"]),
                    Tg       = Calriren.CalrirenDec(r["tg"]),
                    Gu1      = Calriren.CalrirenNull(r["gu1"]),
                    GuCode   = Calriren.CalrirenInt(r["gucode"]),
                    Gcode    = Calriren.CalrirenNull(r["gcode"]),
                };
                item.PropertyChanged += OnItemPropertyChanged;
                Items.Add(item);
            }

            // Adds a blank row for entry unless the last row is already blank.
            EnsureEmptyRow();
            UpdateTotals();
            StatusText = dt.Rows.Count > 0
                ? $"{mday} — {dt.Rows.Count}건" : $"{mday} — 자료 없음";
        }
        catch (Exception ex)
        {
            StatusText = $"조회 오류: {ex.Message}";
        }
        finally { IsBusy = false; }
        // Runs after finally has reset IsBusy, so the replayed load is not itself deferred.
        if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
    }

    // ── 2. 행 추가 / 삽입 (InsRow) ───────────────────

    [RelayCommand]
    public void AddRow()
    {
        // Numbered count + 1 without renumbering the others; CollectionChanged recomputes totals.
        var item = new Hen2Item { No2 = Items.Count + 1 };
        item.PropertyChanged += OnItemPropertyChanged;
        Items.Add(item);
        SelectedItem = item;
    }

    [RelayCommand]
    public void InsertRow()
    {
        // The new row goes above the selection: selecting the third row (idx 2) inserts at idx 2,
        // and the renumber loop moves the old third row to 4.
        if (SelectedItem == null) { AddRow(); return; }
        int idx = Items.IndexOf(SelectedItem);
        var item = new Hen2Item { No2 = idx + 1 };
        item.PropertyChanged += OnItemPropertyChanged;
        Items.Insert(idx, item);
        SelectedItem = item;
        for (int i = 0; i < Items.Count; i++) Items[i].No2 = i + 1;
        UpdateTotals();
    }

    [RelayCommand]
    public void RemoveRow()
    {
        if (SelectedItem == null) return;
        // Rows whose IsEditable is false stay in place.
        if (!SelectedItem.IsEditable) return;   // 편집 불가 행은 삭제 불가
        SelectedItem.PropertyChanged -= OnItemPropertyChanged;
        Items.Remove(SelectedItem);
        RenumberRows();
        UpdateTotals();
    }

    // ── 3. 자료저장 / 삭제 (SaveAsync / DeleteAsync) ──

    private bool CanSavePerm()   => (_perm?.Has("현금.추가") ?? true) || (_perm?.Has("현금.수정") ?? true);
    private bool CanDeletePerm() => _perm?.Has("현금.삭제") ?? true;

    [RelayCommand(CanExecute = nameof(CanSavePerm))]
    public async Task SaveAsync()
    {
        if (!RequireServer()) return;
        string id = Jdate.ToString("yyyy-MM-dd");
        // Repeats the CanExecute rule at run time and tells the user when it fails.
        if (_perm is { } ps && !ps.Has("현금.추가") && !ps.Has("현금.수정"))
        {
            MessageBox.Show("회계전표를 저장할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText = "권한 없음 — 저장 취소";
            return;
        }
        // A date the permission service reports as old also needs the date-modify right; without a
        // service this check passes.
        if (_perm?.IsOldDate(Jdate) == true && !(_perm?.Has("현금.일자수정") ?? false))
        {
            MessageBox.Show("잠금 기간 이전 회계전표는 저장할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText = "권한 없음 — 일자 잠금";
            return;
        }

        // Only editable rows with a code or a nonzero amount are sent, so the trailing blank row
        // is left out.
        var rows = Items.Where(it => it.IsEditable && IsRowValid(it)).ToList();
        decimal sumIg = rows.Sum(static x => x.Ig);
        decimal sumTg = rows.Sum(static x => x.Tg);

        // E.g. Ig sums 1,000 and Tg sums 900 prompt here, and any answer but Yes cancels; with no
        // rows the check is skipped and a header-only packet is sent.
        if (rows.Count > 0 && sumIg != sumTg)
        {
            var chk = MessageBox.Show(
                $"대변({sumTg:#,##0})과 차변({sumIg:#,##0})이 일치하지 않습니다.\n계속 저장하시겠습니까?",
                "대차 불일치", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (chk != MessageBoxResult.Yes) return;
        }

        string packet = BuildPacket("A", id, rows);
        IsBusy = true;
        try
        {
            _pendingGu  = "A";
            // Continuations run asynchronously, so TrySetResult inside the PacketReceived handler
            // does not resume this method on that handler's thread.
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            var timeout = Task.Delay(8000);
            // On timeout, finally clears _pendingTcs, so a late reply is dropped.
            if (await Task.WhenAny(_pendingTcs.Task, timeout) != _pendingTcs.Task)
            { StatusText = "⚠️ 서버 응답 시간초과"; return; }
            string r = await _pendingTcs.Task;
            if (r.StartsWith("O:"))
            { StatusText = "✅ 저장 완료 [" + id + "]"; IsBusy = false; await LoadAsync(); }
            else
            {
                // Strips the "E:" prefix; a bare "E:" becomes the generic error text.
                string msg = r.Length > 2 ? r[2..] : "오류";
                StatusText = "❌ 저장 실패: " + msg;
                MessageBox.Show(msg, "저장 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex) { StatusText = "저장 예외: " + ex.Message; }
        finally { _pendingTcs = null; _pendingGu = ""; IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanDeletePerm))]
    public async Task DeleteAsync()
    {
        if (!RequireServer()) return;
        if (_perm is { } pd && !pd.Has("현금.삭제"))
        {
            MessageBox.Show("회계전표를 삭제할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText = "권한 없음 — 삭제 취소";
            return;
        }
        string id = Jdate.ToString("yyyy-MM-dd");
        if (_perm?.IsOldDate(Jdate) == true && !(_perm?.Has("현금.일자수정") ?? false))
        {
            MessageBox.Show("잠금 기간 이전 회계전표는 삭제할 권한이 없습니다.", "권한 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText = "권한 없음 — 일자 잠금";
            return;
        }
        bool any = Items.Any(it => it.IsEditable && IsRowValid(it));
        if (!any) { StatusText = "삭제할 자료 없음"; return; }

        if (MessageBox.Show(id + " 회계전표 전체를 삭제하시겠습니까?",
            "회계전표 삭제", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Carries only the kind and date, matching the prompt that the whole day's voucher is
        // deleted.
        string packet = "HEN2" + Sep + "520" + Sep + "D" + Sep + id;
        IsBusy = true;
        try
        {
            _pendingGu  = "D";
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            var timeout = Task.Delay(8000);
            if (await Task.WhenAny(_pendingTcs.Task, timeout) != _pendingTcs.Task)
            { StatusText = "⚠️ 서버 응답 시간초과"; return; }
            string r = await _pendingTcs.Task;
            StatusText = r.StartsWith("O:") ? "🗑 삭제 완료 [" + id + "]"
                                            : "❌ 삭제 실패: " + (r.Length > 2 ? r[2..] : "오류");
            // The day is reloaded after success and failure alike.
            IsBusy = false;
            await LoadAsync();
        }
        catch (Exception ex) { StatusText = "삭제 예외: " + ex.Message; }
        finally { _pendingTcs = null; _pendingGu = ""; IsBusy = false; }
    }

    // ── 합계 계산 ────────────────────────────────────

    public void UpdateTotals()
    {
        // Rows count when they have a code or a nonzero amount; Cash sums take only rows with Gu1
        // "0", Debit sums take them all, and Balance is PrevBalance + CashIg - CashTg.
        var valid = Items.Where(IsRowValid).ToList();
        CashIg   = valid.Where(static x => x.Gu1 == "0").Sum(static x => x.Ig);
        CashTg   = valid.Where(static x => x.Gu1 == "0").Sum(static x => x.Tg);
        DebitIg  = valid.Sum(static x => x.Ig);
        DebitTg  = valid.Sum(static x => x.Tg);
        Balance  = PrevBalance + CashIg - CashTg;
    }

    // ── TCP 응답 처리 ─────────────────────────────────

    private void OnTcpPacket(string plain)
    {
        // Packets arriving when no save or delete is waiting are ignored.
        if (_pendingTcs == null) return;
        // 응답: [0]="HEN2", [2]=결과 구분, [3]=버튼 구분, [4]=오류 메시지
        string[] parts = plain.Split(Sep);
        if (parts.Length < 3 || parts[0] != "HEN2") return;
        string aButton = parts[2];   // "O"=확인, "E"=오류
        // A success must echo the pending kind as the first SubSep segment of parts[3]; one for
        // the other kind is ignored and the wait runs to its timeout.
        if (aButton == "O")
        {
            // 성공: parts[3] 의 첫 세그먼트 = 버튼 구분 → pendingGu 와 비교
            string[] tail = parts.Length > 3 ? parts[3].Split(SubSep) : Array.Empty<string>();
            string gu = tail.Length > 0 ? tail[0] : "";
            if (gu == _pendingGu)
                _pendingTcs.TrySetResult("O:");
        }
        else if (aButton == "E")
        {
            // An error completes the wait whatever kind is pending, with parts[4] as the message
            // or a default.
            string errMsg = parts.Length > 4 ? parts[4] : "서버 오류";
            _pendingTcs.TrySetResult("E:" + errMsg);
        }
    }

    // ── 서버 준비 여부 확인 ────────────────────────────────
    private bool RequireServer()
    {
        // A null connection service counts as not ready.
        if (_connection?.IsServerReady == true) return true;
        StatusText = "⛔ 서버 미연결 — 저장/삭제 불가.";
        return false;
    }

    // ── 헬퍼 ─────────────────────────────────────────

    private static bool IsRowValid(Hen2Item it) =>
        !string.IsNullOrWhiteSpace(it.CodeId) || it.Ig != 0 || it.Tg != 0;

    private void EnsureEmptyRow()
    {
        // Appends only when the list is empty or the last row has content, so repeated calls keep
        // a single trailing blank.
        if (Items.Count == 0 || IsRowValid(Items[^1]))
        {
            var blank = new Hen2Item { No2 = Items.Count + 1 };
            blank.PropertyChanged += OnItemPropertyChanged;
            Items.Add(blank);
        }
    }

    private void RenumberRows()
    {
        int n = 1;
        foreach (var it in Items) it.No2 = n++;
    }

    private void OnItemsChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => UpdateTotals();

    private void OnItemPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Gu1 is watched because it decides whether a row counts toward the cash sums.
        if (e.PropertyName is nameof(Hen2Item.Ig) or nameof(Hen2Item.Tg) or nameof(Hen2Item.Gu1))
            UpdateTotals();
    }

    /// <summary>저장 패킷 빌드.
    /// 레이아웃: HEN2, 520, {구분}, {mday}, INSERT 구문 (
    ///   jdate,gu,no1,no2,gu1,code,id,tg,ig,jname,gucode,gcode ), 행별 값 목록 ...</summary>
    private string BuildPacket(string gu, string mday, List<Hen2Item> rows)
    {
        string jdateLit = mday;
        var sb = new StringBuilder();
        // Header fields: HEN2, 520, the kind, then the date ending with RowSep, and then the jepo
        // column list.
        sb.Append("HEN2").Append(Sep).Append("520").Append(Sep).Append(gu).Append(Sep);
        sb.Append(jdateLit).Append(RowSep);
        sb.Append("insert into jepo (jdate,gu,no1,no2,gu1,code,id,tg,ig,jname,gucode,gcode)")
          .Append(RowSep);

        int seq = 0;
        foreach (var it in rows)
        {
            seq++;
            // Padded then cut to three characters: "12" becomes "12 " and "4567" becomes "456".
            string codeFmt = (it.Code + "   ")[..3];     // 3자 고정
            string idStr   = it.Id;
            // Each row fills gu with "9" and no1 with "0" whatever the item holds, with no2
            // counting 1..n in send order; amounts use "0.##", so 1200 gives "1200" and 1500.50
            // gives "1500.5".
            var line = new[]
            {
                "(", mday, "9", "0", seq.ToString(), it.Gu1, codeFmt, idStr,
                it.Tg.ToString("0.##"), it.Ig.ToString("0.##"),
                EscVal(it.Jname), it.GuCode.ToString(), it.Gcode, ")"
            };
            sb.Append(string.Join(SubSep, line)).Append(RowSep);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Doubles single quotes, e.g. a'b becomes a''b; null or empty gives an empty string, and only
    /// Jname goes through it.
    /// </summary>
    private static string EscVal(string? s)
        => string.IsNullOrEmpty(s) ? "" : s.Replace("'", "''");
}
