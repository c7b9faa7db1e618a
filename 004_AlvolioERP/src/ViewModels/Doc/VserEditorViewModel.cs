/*
 * Edits one service record at a time and sends add, change and delete requests over a shared TCP
 * connection. InitAsync fills the dam and segu lookup lists first, because LoadAsync and NewAsync
 * pick the selected items from them. Each editable property marks the record dirty, which
 * re-evaluates whether Save can run. SaveAsync and DeleteAsync send a packet and park a pending
 * completion source. OnTcpPacket completes that source when a reply arrives with the matching
 * action letter. The command then waits for either that reply or a six-second timeout.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class VserEditorViewModel : DirtyTrackingViewModel
{
    public bool IsEmbeddedEditor { get; set; } = true;
    /// <summary>
    /// Raised after a successful save or delete and by the Close command, so the host can dismiss
    /// the editor.
    /// </summary>
    public event Action? CloseRequested;

    private readonly TcpClientService _tcp;
    private readonly AppState _appState;
    /// <summary>
    /// Non-null only while a save or delete is waiting for its reply; OnTcpPacket ignores every
    /// packet while it is null.
    /// </summary>
    private TaskCompletionSource<string>? _pendingTcs;

    /// <summary>
    /// Action letter ("A", "U" or "D") that a reply must echo before it is accepted for the pending
    /// request.
    /// </summary>
    private string _pendingGu = "";

    [ObservableProperty] private int _code;

    [ObservableProperty] private int _no1;
    [ObservableProperty] private string _gereName = "";
    [ObservableProperty] private DateTime _mday = DateTime.Today;
    [ObservableProperty] private bool _isCheck;
    [ObservableProperty] private DamItem? _selectedDam;
    [ObservableProperty] private SeguItem? _selectedSegu;
    [ObservableProperty] private string _jek = "";
    [ObservableProperty] private string _txt = "";
    [ObservableProperty] private string _svName = "";
    [ObservableProperty] private string _svTel = "";
    [ObservableProperty] private string _uTm = "";
    [ObservableProperty] private bool _isNew;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "";

    public ObservableCollection<DamItem> DamItems { get; } = [];
    public ObservableCollection<SeguItem> SeguItems { get; } = [];

    /// <summary>
    /// Subscribes for the whole lifetime of this view model; nothing here unsubscribes.
    /// </summary>
    public VserEditorViewModel(TcpClientService tcp, AppState appState)
    {
        _tcp = tcp;
        _appState = appState;
        _tcp.PacketReceived += OnTcpPacket;
    }

    /// <summary>
    /// Re-queries CanSave whenever the dirty flag changes, so the Save button follows unsaved
    /// edits.
    /// </summary>
    protected override void OnIsDirtySet(bool value)
    {
        SaveCommand.NotifyCanExecuteChanged();
    }

    partial void OnCodeChanged(int value)
    {
        DeleteCommand.NotifyCanExecuteChanged();
    }

    partial void OnNo1Changed(int value)
    {
        DeleteCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsNewChanged(bool value)
    {
        DeleteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every user-editable property below marks the record dirty; Code, No1, GereName and UTm do
    /// not.
    /// </summary>
    partial void OnMdayChanged(DateTime value)
    {
        MarkDirty();
    }

    partial void OnIsCheckChanged(bool value)
    {
        MarkDirty();
    }

    partial void OnSelectedDamChanged(DamItem? value)
    {
        MarkDirty();
    }

    partial void OnSelectedSeguChanged(SeguItem? value)
    {
        MarkDirty();
    }

    partial void OnJekChanged(string value)
    {
        MarkDirty();
    }

    partial void OnTxtChanged(string value)
    {
        MarkDirty();
    }

    partial void OnSvNameChanged(string value)
    {
        MarkDirty();
    }

    partial void OnSvTelChanged(string value)
    {
        MarkDirty();
    }

    /// <summary>
    /// Run this before LoadAsync or NewAsync; otherwise their lookups in the empty lists yield null
    /// selections.
    /// </summary>
    public async Task InitAsync()
    {
        await LoadSeguItemsAsync();
        await LoadDamItemsAsync();
    }

    private async Task LoadSeguItemsAsync()
    {
        // The list is cleared before the query, so a failed query, whose exception is swallowed,
        // leaves it empty rather than stale.
        SeguItems.Clear();
        try
        {
            var dt  = await CalrirenDB.DtAsync("SELECT * FROM segu ORDER BY gcode");
            foreach (System.Data.DataRow row in dt.Rows)
                SeguItems.Add(new SeguItem { GCode = row["gcode"]?.ToString() ?? "", GName = row["gname"]?.ToString() ?? "" });
        }
        catch { }
    }

    private async Task LoadDamItemsAsync()
    {
        DamItems.Clear();
        try
        {
            var dt = await CalrirenDB.DtAsync("SELECT * FROM dam ORDER BY dam");
            // A null dam column becomes 0, so such a row can match a record whose dam also reads
            // as 0.
            foreach (System.Data.DataRow row in dt.Rows)
                DamItems.Add(new DamItem
                {
                    Dam   = row["dam"] == DBNull.Value ? 0 : Convert.ToInt32(row["dam"]),
                    DName = row["dname"]?.ToString() ?? ""
                });
        }
        catch { }
    }

    public async Task LoadAsync(int code, int no1)
    {
        Loading = true;
        try
        {
            StatusText = "로드 중...";
            var dt = await CalrirenDB.DtAsync($"""
                SELECT S.code, S.no1, S.mday, S.gu, S.dam, S.gcode,
                                S.jek, S.txt, S.svname, S.svtel, S.u_tm,
                                A.name AS gere_name
                         FROM ser S LEFT JOIN gere A ON S.code = A.code
                         WHERE S.code = {code} AND S.no1 = {no1}
                """);
            // With no matching row, the fields keep whatever they held before, and finally still
            // clears the dirty flag.
            if (dt.Rows.Count == 0) { StatusText = "데이터 없음"; return; }

            var row = dt.Rows[0];
            Code = Calriren.CalrirenInt(row["code"]);
            No1     = Calriren.CalrirenInt(row["no1"]);
            GereName = Calriren.CalrirenNull(row["gere_name"]);
            // An empty or unparseable date falls back to today instead of failing the load.
            Mday     = DateTime.TryParse(Calriren.CalrirenNull(row["mday"]), out var d) ? d : DateTime.Today;
            // The gu column drives the check box: only the value 1 counts as checked.
            IsCheck  = Calriren.CalrirenInt(row["gu"]) == 1;
            Jek    = Calriren.CalrirenNull(row["jek"]);
            Txt    = Calriren.CalrirenNull(row["txt"]);
            SvName = Calriren.CalrirenNull(row["svname"]);
            SvTel  = Calriren.CalrirenNull(row["svtel"]);
            UTm    = Calriren.CalrirenNull(row["u_tm"]);

            int damVal   = Calriren.CalrirenInt(row["dam"]);
            string gcodeV = Calriren.CalrirenNull(row["gcode"]);

            // If the stored dam or gcode is not in the loaded lists, the selection becomes null
            // and would be saved as 0 or an empty string.
            SelectedDam  = DamItems.FirstOrDefault(x => x.Dam == damVal);
            SelectedSegu = SeguItems.FirstOrDefault(x => x.GCode == gcodeV);

            IsNew      = false;
            StatusText = "로드 완료";
        }
        catch (Exception ex) { StatusText = "오류: " + ex.Message; }
        finally { Loading = false; IsDirty = false; }
    }

    // ── 거래처 조회 (code → name) ──
    public async Task LookupGereAsync(int codeVal)
    {
        // A non-positive code clears both the name and Code. An unknown code only shows a
        // placeholder name and leaves Code at its previous value.
        if (codeVal <= 0) { GereName = ""; Code = 0; return; }
        try
        {
            var dt = await CalrirenDB.DtAsync($"SELECT name FROM gere WHERE code = {codeVal}");
            if (dt.Rows.Count > 0) { GereName = Calriren.CalrirenNull(dt.Rows[0]["name"]); Code = codeVal; }
            else                    { GereName = "(없음)"; }
        }
        catch { GereName = "오류"; }
    }

    [RelayCommand]
    public async Task NewAsync()
    {
        Loading = true;
        try
        {
            // No1 of 0 together with IsNew makes Save send an add and keeps Delete disabled until
            // the server returns real keys.
            IsNew  = true;
            No1    = 0;

            // 거래처 기본값: 전화주문(code=30)
            Code = 30;
            try
            {
                var gdt = await CalrirenDB.DtAsync("SELECT name FROM gere WHERE code = 30");
                // Falls back to a fixed name both when the row is missing and when the query
                // throws.
                GereName = gdt.Rows.Count > 0 ? gdt.Rows[0]["name"]?.ToString() ?? "" : "전화주문";
            }
            catch { GereName = "전화주문"; }

            Mday        = DateTime.Today;
            IsCheck     = true;
            // The user code is read as a dam number. For example, "7" selects dam 7 if it is in
            // the list, and a missing or non-numeric code leaves it unselected.
            SelectedDam = int.TryParse(_appState.UserCode, out int userDam) && userDam > 0
                ? DamItems.FirstOrDefault(x => x.Dam == userDam)
                : null;
            SelectedSegu = SeguItems.FirstOrDefault();

            Jek    = "";
            Txt    = "";
            SvName = "";
            SvTel  = "";
            UTm    = "";
            StatusText = "신규 입력 중";
        }
        finally { Loading = false; IsDirty = false; }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // A second check after CanSave, with a warning, in case the command runs while Code is 0.
        if (Code == 0)
        {
            MessageBox.Show("거래처를 입력하세요.", "서비스", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string gu     = IsNew ? "A" : "U";
        string packet = BuildPacket(gu);

        IsBusy = true;
        try
        {
            // The action letter and completion source are set before sending, so even an immediate
            // reply is matched.
            _pendingGu  = gu;
            // Continuations run asynchronously, so TrySetResult inside the packet callback does
            // not resume this method on the receive path.
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);

            // If 6000 ms pass first, finally clears the pending state, and a late reply is then
            // ignored by OnTcpPacket.
            var timeout  = Task.Delay(6000);
            var finished = await Task.WhenAny(_pendingTcs.Task, timeout);

            if (finished != _pendingTcs.Task)
            {
                StatusText = "서버 응답 시간초과";
                return;
            }

            string result = await _pendingTcs.Task;

            // Success arrives as "O:code:no1". For example, "O:12:3" sets Code 12 and No1 3, so a
            // new record becomes an existing one.
            if (result.StartsWith("O:"))
            {
                // O:<code>:<no1>
                var parts = result[2..].Split(':');
                if (parts.Length >= 1 && int.TryParse(parts[0], out int respCode)) Code = respCode;
                if (parts.Length >= 2 && int.TryParse(parts[1], out int respNo1))  No1 = respNo1;
                IsNew      = false;
                IsDirty    = false;
                StatusText = gu == "A" ? "추가 완료" : "수정 완료";
                CloseRequested?.Invoke();
            }
            else
            {
                // The part after the two-character prefix is the server message. A bare "E:" falls
                // back to a generic text.
                string msg = result.Length > 2 ? result[2..] : "알 수 없는 오류";
                StatusText = "저장 실패: " + msg;
                MessageBox.Show(msg, "저장 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex) { StatusText = "저장 예외: " + ex.Message; }
        finally
        {
            _pendingTcs = null;
            _pendingGu  = "";
            IsBusy      = false;
        }
    }

    /// <summary>
    /// Save needs both unsaved changes and a customer code.
    /// </summary>
    private bool CanSave() => IsDirty && Code > 0;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        var confirm = MessageBox.Show(
            $"거래처 [{GereName}] 서비스 내역(no1={No1})을 삭제하시겠습니까?",
            "삭제 확인", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        string packet = BuildDeletePacket();

        IsBusy = true;
        try
        {
            // Delete replies must carry the action letter "D" to be accepted.
            _pendingGu  = "D";
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);

            var timeout  = Task.Delay(6000);
            var finished = await Task.WhenAny(_pendingTcs.Task, timeout);

            if (finished != _pendingTcs.Task)
            {
                StatusText = "서버 응답 시간초과";
                return;
            }

            string result = await _pendingTcs.Task;

            if (result.StartsWith("O:"))
            {
                // Zeroing the keys disables Delete and Save for the editor instance that has just
                // been emptied.
                Code       = 0;
                No1        = 0;
                StatusText = "삭제 완료";
                CloseRequested?.Invoke();
            }
            else
            {
                string msg = result.Length > 2 ? result[2..] : "알 수 없는 오류";
                StatusText      = "삭제 실패: " + msg;
                MessageBox.Show(msg, "삭제 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex) { StatusText = "삭제 예외: " + ex.Message; }
        finally
        {
            _pendingTcs = null;
            _pendingGu  = "";
            IsBusy      = false;
        }
    }

    /// <summary>
    /// Only a stored record with both keys set can be deleted.
    /// </summary>
    private bool CanDelete() => !IsNew && Code > 0 && No1 > 0;

    [RelayCommand]
    private void Close()
    {
        CloseRequested?.Invoke();
    }

    // 패킷 수신 콜백
    private void OnTcpPacket(string plain)
    {
        if (_pendingTcs == null) return;
        var parts = plain.Split('\u0011');
        if (parts.Length < 3 || parts[0] != "SER") return;

        string msgCode = parts[2];
        if (msgCode == "O")
        {
            var ok    = parts.Length > 3 ? parts[3].Split('\u0012') : [];
            string act  = ok.Length > 0 ? ok[0] : "";
            string code = ok.Length > 1 ? ok[1] : "0";
            string no1  = ok.Length > 2 ? ok[2] : "0";
            // A reply for a different action is dropped, and the caller keeps waiting until it
            // times out.
            if (act == _pendingGu) _pendingTcs.TrySetResult($"O:{code}:{no1}");
        }
        else if (msgCode == "E")
        {
            // Error replies carry the action and the message as separate top-level fields, 3 and
            // 4.
            string act = parts.Length > 3 ? parts[3] : "";
            string msg = parts.Length > 4 ? parts[4] : "서버 오류";
            if (act == _pendingGu) _pendingTcs.TrySetResult($"E:{msg}");
        }
    }

    private string BuildPacket(string gu)
    {
        string mday  = Mday.ToString("yyyy-MM-dd");
        string gu_   = IsCheck ? "1" : "0";
        // No selected dam is sent as 0, and no selected segu as an empty string.
        int damVal   = SelectedDam?.Dam ?? 0;
        string damStr = damVal.ToString();
        string gcodeV = SelectedSegu?.GCode ?? "";

        string items = $"{Code}{'\u0012'}{No1}";
        string sql   = "INSERT INTO ser (code,no1,mday,jek,txt,dam,gcode,gu,svname,svtel,svkey)";
        string values = string.Join('\u0012',
            "(", Code.ToString(), No1.ToString(), mday, Jek, Txt, damStr, gcodeV, gu_, SvName, SvTel, "svkey", ")");
        string body = string.Join('\u000E', items, sql, values);
        return $"SER{'\u0011'}311{'\u0011'}{gu}{'\u0011'}{body}";
    }

    // 삭제용 패킷: items = "code:no1", body 없음
    private string BuildDeletePacket()
    {
        string items = $"{Code}{'\u0012'}{No1}";
        return $"SER{'\u0011'}311{'\u0011'}D{'\u0011'}{items}";
    }
}
