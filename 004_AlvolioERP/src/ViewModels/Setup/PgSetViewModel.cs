/*
 * Holds the shop's preferences in bindable properties and saves them. The constructor subscribes
 * to incoming TCP packets and copies the global CalrirenPgSet values into the properties.
 * SaveAsync turns each setting group into an item/value string and asks PgSetService for the SQL
 * for each. It sends each statement as an EXEC packet and waits for the matching reply, stopping
 * at the first failure. SendAndWaitAsync and OnTcpPacket share _pendingRc and _pendingTcs, so only
 * one request can be outstanding at a time. SaveKeyAsync skips the server and writes the
 * document-number value straight to the database.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Setup;

/// <summary>
/// 환경설정 ViewModel
/// — 초기화: 전역 변수(CalrirenPgSet) → 폼에 표시
/// — 저장:  항목별 SQL 을 EXEC 로 서버 전송 → 성공 후 전역 다시 로드
/// ⚠ 설정 저장은 서버 연결 필수
/// </summary>
public partial class PgSetViewModel : ObservableObject
{
    private readonly TcpClientService          _tcp;
    private readonly ConnectionService          _connection;
    private readonly AppState                   _appState;
    /// <summary>
    /// Request code of the packet now awaiting a reply; OnTcpPacket ignores EXEC replies whose
    /// second field differs from it.
    /// </summary>
    private string _pendingRc = "";
    /// <summary>
    /// Completed by OnTcpPacket and awaited by SendAndWaitAsync; null whenever no request is in
    /// flight, so stray replies are dropped.
    /// </summary>
    private TaskCompletionSource<string>?       _pendingTcs;
    private readonly CidListenerService?        _cid;

    public PgSetViewModel(TcpClientService tcp, ConnectionService connection, AppState appState, CidListenerService? cid = null)
    {
        _tcp       = tcp;
        _connection = connection;
        _appState  = appState;
        _cid       = cid;
        // Subscribed before any request is sent, so a reply cannot arrive before the handler
        // exists.
        _tcp.PacketReceived += OnTcpPacket;
        LoadFromGlobal();
    }

    public bool IsCalrirenMaster => _appState.IsCalrirenMaster;

    // ════════════════════════════════════════════════════════════
    // 로드 — 전역 변수(CalrirenPgSet) → 바인딩 속성
    // ════════════════════════════════════════════════════════════
    public void LoadFromGlobal()
    {
        SnameHangul  = CalrirenPgSet.SnameHangul;
        KugHangul    = CalrirenPgSet.KugHangul;
        UnitHangul   = CalrirenPgSet.UnitHangul;
        SearchMode   = CalrirenPgSet.SearchMode;
        GVat         = CalrirenPgSet.GVat;
        Kvat         = CalrirenPgSet.Kvat;
        Ksan         = CalrirenPgSet.Ksan;

        // Lab may hold fewer than five entries; missing positions keep their previous or default
        // label instead of throwing.
        var lab = CalrirenPgSet.Lab;
        if (lab.Length > 0) Lab0 = lab[0];
        if (lab.Length > 1) Lab1 = lab[1];
        if (lab.Length > 2) Lab2 = lab[2];
        if (lab.Length > 3) Lab3 = lab[3];
        if (lab.Length > 4) Lab4 = lab[4];

        Ddd      = CalrirenPgSet.Ddd;
        Hgu      = CalrirenPgSet.Hgu;
        Hday     = CalrirenPgSet.Hday;
        Mx       = CalrirenPgSet.Mx;
        Bal      = CalrirenPgSet.Bal;
        Bpath    = CalrirenPgSet.Bpath;
        Gck      = CalrirenPgSet.Gck;
        Gcode    = CalrirenPgSet.Gcode;
        SmsCk    = CalrirenPgSet.SmsCk;
        SmsCode  = CalrirenPgSet.SmsCode;
        SmsTel   = CalrirenPgSet.SmsTel;
        D415Ck   = CalrirenPgSet.D415Ck;
        D415Code = CalrirenPgSet.D415Code;
        // Global flags are stored as numbers and any nonzero value counts as checked; SaveAsync
        // writes them back as 1 or 0.
        Sck      = CalrirenPgSet.Sck  != 0;
        Jck      = CalrirenPgSet.Jck  != 0;
        Dck      = CalrirenPgSet.Dck  != 0;
        Hck      = CalrirenPgSet.Hck  != 0;
        PrtCk    = CalrirenPgSet.PrtCk  != 0;
        IdnoCk   = CalrirenPgSet.IdnoCk != 0;
        BgCk     = CalrirenPgSet.BgCk != 0;
        Cho      = CalrirenPgSet.Cho  != 0;
        LotNo    = CalrirenPgSet.LotNo!= 0;
        TbCk     = CalrirenPgSet.TbCk != 0;
        TbId     = CalrirenPgSet.TbId;
        TbPwd    = CalrirenPgSet.TbPwd;
        TbSc     = CalrirenPgSet.TbSc;
        TbCalriren    = CalrirenPgSet.TbCalriren!= 0;
        No       = CalrirenPgSet.No;
        XDay     = CalrirenPgSet.XDay;

        // The TEL/ERP entry is "enabled,host". "1,localhost" gives enabled and localhost, while
        // "1" or "0," leaves the host blank or missing, so it falls back to localhost.
        var cidParts = CalrirenIni.Get("TEL", "ERP", "0,localhost").Split(',');
        CidEnabled = cidParts.Length > 0 && cidParts[0].Trim() == "1";
        CidHost    = cidParts.Length > 1 ? cidParts[1].Trim() : "localhost";
        if (string.IsNullOrWhiteSpace(CidHost)) CidHost = "localhost";
    }

    // ════════════════════════════════════════════════════════════
    // 저장 — SQL UPDATE 대상을 EXEC로 서버 전송
    // ════════════════════════════════════════════════════════════

    private bool RequireServer()
    {
        // Only SaveAsync checks this; SaveKeyAsync writes without a server connection.
        if (_connection.IsServerReady) return true;
        StatusText = "⛔ 서버에 연결되어 있지 않아 저장할 수 없습니다.";
        return false;
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        if (!RequireServer()) return;
        IsBusy = true;
        try
        {
            const string rc = "PGSET_U";
            // Each value uses its own separators. With SnameHangul on, KugHangul and UnitHangul
            // off and SearchMode 1, the first entry is "hee/1". SmsCode 7 is written as "007".
            var items = new List<(string Item, string Val)>
            {
                ("상품", $"{(SnameHangul? "h":"e")}{(KugHangul? "h":"e")}{(UnitHangul? "h":"e")}/{SearchMode}"),
                ("세금계산", $"{Kvat}/{Ksan}"),
                ("상품타이틀", $"{Lab0}|{Lab1}|{Lab2}|{Lab3}|{Lab4}"),
                ("사업자번호", Ddd ?? ""),
                ("현금출납", $"{Hgu}*{Hday}"),
                ("판매마진", Mx.ToString()),
                ("포스설정", $"{Bal},{Bpath ?? ""}"),
                ("상품할인", $"{Gck},{Gcode ?? "000"}"),
                ("문자메시지", $"{SmsCk},{SmsCode:000},{SmsTel ?? ""}"),
                ("D415", $"{D415Ck},{D415Code ?? ""}"),
                ("상품찾기", (Sck? 1:0).ToString()),
                ("상품단위", (Jck? 1:0).ToString()),
                ("할인율", (Dck? 1:0).ToString()),
                ("할증", (Hck? 1:0).ToString()),
                ("인쇄체크", (PrtCk? 1:0).ToString()),
                ("친환경체크", (IdnoCk? 1:0).ToString()),
                ("작업설명", (BgCk? 1:0).ToString()),
                ("재고조사", (Cho? 1:0).ToString()),
                ("LOTNO", (LotNo? 1:0).ToString()),
                ("GVAT", GVat.ToString()),
                ("전자세금계산서", $"{(TbCk? 1:0)}//{TbId}//{TbPwd}//{TbSc}//{(TbCalriren? 1:0)}////"),
            };
            int changed = 0, failed = 0;
            foreach (var (item, val) in items)
            {
                // A null result is skipped and counted as neither changed nor failed, so all nulls
                // end with the "no changed items" message.
                var sqlTuple = await PgSetService.BuildUpsertAsync(item, val);
                if (sqlTuple == null) continue;
                var (eMsg, sql) = sqlTuple.Value;
                // Every item is sent with the same request code, which is safe only because each
                // reply is awaited before the next send.
                var packet = BuildExecPacket(rc, eMsg, "pgset", sql);
                if (await SendAndWaitAsync(packet, rc, eMsg))
                {
                    changed++;
                }
                else
                {
                    failed++;
                    // Items already confirmed stay saved and the remaining ones are not sent.
                    break;
                }
            }

            // 전역 설정 다시 로드 → 폼 갱신
            await CalrirenPgSet.LoadAsync();
            // Reloading runs even after a failure, so the form shows what is actually stored.
            LoadFromGlobal();

            // CID 설정 저장 (INI 저장) + 리스너 재시작
            var cidVal = $"{(CidEnabled ? 1 : 0)},{CidHost}";
            // The caller-ID option goes to the local INI whatever the server outcome, and the
            // listener is restarted to pick it up.
            CalrirenIni.Set("TEL", "ERP", cidVal);
            _cid?.Restart();

            // Example: three confirmed items, then a timeout, gives the stop message with three
            // successes.
            if (failed > 0)
                StatusText = $"❌ 저장 중단 — 성공 {changed}건 / 실패 발생";
            else if (changed == 0)
                StatusText = "변경된 항목이 없습니다. (CID 설정 저장됨)";
            else
                StatusText = $"✅ 환경설정 저장 완료 ({changed}건, {DateTime.Now:HH:mm:ss})";
        }
        catch (Exception ex)
        {
            StatusText = $"❌ 저장 실패: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    public event EventHandler? CloseRequested;

    [RelayCommand]
    public async Task SaveKeyAsync()
    {
        // The command requires no server connection, unlike SaveAsync.
        IsBusy = true;
        try
        {
            // No를 항상 3자리(000) 형식으로 저장
            var setVal = $"{No:000}/{XDay}";

            // 전표번호는 DB 직결로 저장한다.
            await PgSetService.UpsertKydDirectAsync("전표번호", setVal);

            await CalrirenPgSet.LoadAsync();
            StatusText = $"✅ 전표번호({setVal}) 저장 완료 [DB 직결]";
            // Raised only after a successful write and reload; on an exception the screen stays
            // open with the error text.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            StatusText = $"❌ 키 저장 실패: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    // ── 패킷 헬퍼 ─────────────────────────────────────────────
    private string BuildExecPacket(string rc, string eMsg, string logGu, params string[] sqls)
    {
        // Layout: EXEC, chr17, rc, chr17, A, chr17, then eMsg, chr18, logGu, then each SQL
        // preceded by chr14, and a closing chr14.
        const char S17=(char)17, S14=(char)14, S18=(char)18;
        var data = eMsg + S18 + logGu;
        foreach (var sql in sqls) data += S14 + sql;
        return "EXEC" + S17 + rc + S17 + "A" + S17 + data + S14;
    }

    private async Task<bool> SendAndWaitAsync(string packet, string rc, string opLabel)
    {
        try
        {
            // A second overlapping call would replace these fields, and the first call would then
            // wait for the wrong reply.
            _pendingRc  = rc;
            // Continuations run asynchronously, so completing the source inside the packet handler
            // does not run the rest of this method inline on that thread.
            _pendingTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            StatusText = $"{opLabel} 전송 중…";

            // Waits at most 5000 ms. On timeout the source is abandoned and the finally block
            // clears it, so a late reply is ignored.
            var       task  = await Task.WhenAny(_pendingTcs.Task, Task.Delay(5000));
            if (task != _pendingTcs.Task)
            {
                StatusText = $"⚠️ {opLabel} 서버 응답 시간초과";
                return false;
            }
            var reply = await _pendingTcs.Task;
            // OnTcpPacket always produces "O:..." or "E:...", so slicing from index 2 leaves only
            // the server message.
            if (reply.StartsWith("O:")) return true;
            StatusText = $"❌ {reply[2..]}";
            return false;
        }
        catch (Exception ex)
        {
            StatusText = $"❌ {opLabel} 실패: {ex.Message}";
            return false;
        }
        finally
        {
            // Runs on success, failure and timeout, leaving the fields ready for the next item.
            _pendingTcs = null;
            _pendingRc  = "";
        }
    }

    private void OnTcpPacket(string plain)
    {
        // Replies that arrive while nothing is pending are discarded.
        if (_pendingTcs == null) return;
        var f = plain.Split((char)17);
        // The expected reply is EXEC, chr17, request code, chr17, state, with an optional message
        // in the fifth field.
        if (f.Length < 3 || f[0] != "EXEC" || f[1] != _pendingRc) return;
        var state = f[2];
        // States other than O or E leave the source pending, so the wait ends by timeout.
        if (state == "O")
            _pendingTcs.TrySetResult("O:0");
        else if (state == "E")
        {
            // Without a fifth field a generic server-error text is used.
            var msg = f.Length > 4 ? f[4] : "서버 오류";
            _pendingTcs.TrySetResult("E:" + msg);
        }
    }

    // ════════════════════════════════════════════════════════════
    // 프로퍼티 — 초기값은 LoadFromGlobal 이 덮어씀
    // ════════════════════════════════════════════════════════════
    [ObservableProperty] private bool   _snameHangul = true;   // 초기값 — LoadFromGlobal 이 덮어씀
    /// <summary>
    /// The generated properties notify the view on change; the values below are used only until
    /// LoadFromGlobal runs in the constructor.
    /// </summary>
    [ObservableProperty] private bool   _kugHangul;
    [ObservableProperty] private bool   _unitHangul;
    [ObservableProperty] private int    _searchMode = 1;        // 상품 검색모드
    [ObservableProperty] private int    _gVat;
    [ObservableProperty] private int    _kvat = 9;
    [ObservableProperty] private int    _ksan;
    [ObservableProperty] private string _lab0 = "납품처명 :";   // 초기값 — LoadFromGlobal 이 덮어씀
    [ObservableProperty] private string _lab1 = "상품명칭 :";
    [ObservableProperty] private string _lab2 = "품  종 :";
    [ObservableProperty] private string _lab3 = "규    격 :";
    [ObservableProperty] private string _lab4 = "상품코드 :";
    [ObservableProperty] private string _ddd = "061";
    [ObservableProperty] private int    _hgu = 1;              // 현금출납
    [ObservableProperty] private string _hday = "1900-01-01";  // 현금출납 일자
    [ObservableProperty] private int    _mx = 300;             // 판매마진
    [ObservableProperty] private int    _bal;
    [ObservableProperty] private string _bpath = "";
    [ObservableProperty] private int    _gck;
    [ObservableProperty] private string _gcode = "000";
    [ObservableProperty] private int    _smsCk;
    [ObservableProperty] private int    _smsCode;
    [ObservableProperty] private string _smsTel = "";
    [ObservableProperty] private int    _d415Ck;
    [ObservableProperty] private string _d415Code = "";
    // 체크박스 기초값 (설정 값은 LoadFromGlobal 에서 덮어씀)
    [ObservableProperty] private bool   _sck;
    /// <summary>
    /// Checked by default, matching a stored value of 1.
    /// </summary>
    [ObservableProperty] private bool   _jck = true;            // 상품단위 사용 = 예(1)
    [ObservableProperty] private bool   _dck;
    [ObservableProperty] private bool   _hck;
    [ObservableProperty] private bool   _prtCk;
    [ObservableProperty] private bool   _idnoCk;
    [ObservableProperty] private bool   _bgCk;
    [ObservableProperty] private bool   _cho;
    [ObservableProperty] private bool   _lotNo;
    [ObservableProperty] private bool   _tbCk;
    [ObservableProperty] private string _tbId = "";
    [ObservableProperty] private string _tbPwd = "";
    [ObservableProperty] private string _tbSc = "";
    [ObservableProperty] private bool   _tbCalriren;
    /// <summary>
    /// Unlike the other settings, these two come from and go to the local INI and not the server.
    /// </summary>
    [ObservableProperty] private bool   _cidEnabled;
    [ObservableProperty] private string _cidHost = "localhost";

    /// <summary>
    /// Written as "090" by SaveKeyAsync unless overwritten by LoadFromGlobal.
    /// </summary>
    [ObservableProperty] private int    _no = 90;
    /// <summary>
    /// Defaults to today's date as yyyy-MM-dd until the stored value is loaded.
    /// </summary>
    [ObservableProperty] private string _xDay = DateTime.Today.ToString("yyyy-MM-dd");
    [ObservableProperty] private string _statusText = "";
    /// <summary>
    /// Set for the whole length of either save command and cleared in their finally blocks.
    /// </summary>
    [ObservableProperty] private bool   _isBusy;
}
