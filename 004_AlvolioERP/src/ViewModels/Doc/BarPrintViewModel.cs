/*
 * Backs a label-queue grid. LoadAsync reads unprinted rows from the bar table joined to sang.
 * ApplyDanAsync and the picker callbacks overwrite each row's Tg with a sang price. SaveAsync and
 * ResetViewAsync send their changes to the server as one transaction packet and never write to the
 * database directly. SendAndWaitAsync stores a pending completion source keyed by the request
 * code, and OnTcpPacket completes it when a matching EXEC reply arrives. Every async command
 * checks IsBusy, so only one load, price apply or server request runs at a time.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Helpers;
using Alvolio.ERP.Services;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>단가 종류 — Delphi RG1 ItemIndex 0~9 (기본단가 + 1~9단가).</summary>
public sealed record DanKindItem(int Code, string Name)
{
    /// <summary>
    /// ToString returns Name, so a ComboBox without a display template shows the label text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>바코드 라벨 인쇄 VM — Delphi FDoc/DBC-BarCode 서브셋.
///
/// 데이터 흐름 (Delphi 그대로):
///   1) FormShow → bar 테이블 SELECT → 그리드 (Delphi line 6524)
///   2) 단가적용 → 단가 컬럼별 sang SELECT → tg 컬럼 일괄 갱신 (Delphi line 6452)
///   3) 라벨 저장 → DELETE bar + INSERT 일괄 (Delphi line 6443)
///   4) 초기화 → DELETE bar (Delphi line 6670)
/// </summary>
public partial class BarPrintViewModel : ObservableObject
{
    private readonly TcpClientService _tcp;
    private readonly Services.ConnectionService _connection;

    // ── 단가 종류 드롭다운 ──
    public ObservableCollection<DanKindItem> DanKinds { get; } = new(new[]
    {
        new DanKindItem(0, "기본단가 (Tg)"),
        new DanKindItem(1, "1단가 Gem1"),
        new DanKindItem(2, "2단가 Gem2"),
        new DanKindItem(3, "3단가 Gem3"),
        new DanKindItem(4, "4단가 Gem4"),
        new DanKindItem(5, "5단가 Gem5"),
        new DanKindItem(6, "6단가 Gem6"),
        new DanKindItem(7, "7단가 Gem7"),
        new DanKindItem(8, "8단가 Gem8"),
        new DanKindItem(9, "9단가 Gem9"),
    });
    /// <summary>
    /// Index into DanKinds. ApplyDanAsync maps 1 to 9 to column gemN and any other value, including
    /// 0, to tg.
    /// </summary>
    [ObservableProperty] private int _selectedDanIndex;

    // ── 표시 옵션 ──
    [ObservableProperty] private bool _isCostVisible;
    [ObservableProperty] private bool _isExpanded;

    // ── 상태바 ──
    [ObservableProperty] private string _statusText = "F8 저장 / F9 인쇄 / F12 닫기";
    [ObservableProperty] private bool _isBusy;

    /// <summary>TCP 권위 모드 — 일반 트랜잭션 응답 대기.</summary>
    private System.Threading.Tasks.TaskCompletionSource<string>? _pendingTcs;
    /// <summary>
    /// Request code of the outstanding server call. OnTcpPacket ignores replies whose second field
    /// differs, and this is reset to empty when the call ends.
    /// </summary>
    private string _pendingRc = "";

    // ── 그리드 ──
    public ObservableCollection<BarPrintItem> Items { get; } = new();

    [ObservableProperty] private BarPrintItem? _selectedItem;
    [ObservableProperty] private decimal _totalGem;   // 합계 — 단가
    [ObservableProperty] private decimal _totalSu;    // 합계 — 수량

    public BarPrintViewModel(TcpClientService tcp, Services.ConnectionService connection)
    {
        _tcp = tcp;
        _connection = connection;
        // Stays subscribed for the view model's lifetime, but replies are ignored unless a request
        // is pending.
        _tcp.PacketReceived += OnTcpPacket;
        // CollectionChanged fires on adds, removes and clears only. Editing a row's Su or Tg does
        // not raise it, so methods that change those fields call UpdateTotals themselves.
        Items.CollectionChanged += (_, _) => UpdateTotals();
    }

    // Delphi FormShow → BAR_LOAD_Click
    public async Task LoadInitialAsync() => await LoadAsync();

    // ─────────────────────────────────────────
    // 명령
    // ─────────────────────────────────────────

    // Delphi DBC-BarCode.dfm:5775-5781 — BAR_LOAD_Click
    // sang JOIN으로 sname/kug/unit을 BaseInfo(sang) 우선으로 보강.
    [RelayCommand]
    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;

        try
        {
            // Delphi는 prt<>1 (인쇄 전 행만) 표시. 인쇄완료된 행은 그리드에서 숨김.
            var dt = await CalrirenDB.DtAsync(
                "SELECT T.no1, T.scode, T.su, T.ig, T.tg, T.prt, T.pbg, " +
                "       COALESCE(S.sname, T.sname) AS sname, " +
                "       COALESCE(S.kug,   T.kug)   AS kug, " +
                "       COALESCE(S.unit,  T.unit)  AS unit " +
                "FROM bar T LEFT JOIN sang S ON T.scode = S.scode " +
                "WHERE T.prt <> 1 ORDER BY T.no1");
            // Rows are replaced only after the query returns, so a failed load leaves the previous
            // grid in place.
            Items.Clear();
            foreach (DataRow r in dt.Rows)
            {
                Items.Add(new BarPrintItem
                {
                    No1 = Calriren.CalrirenInt(r["no1"]),
                    Scode = Calriren.CalrirenInt(r["scode"]),
                    Sname = Calriren.CalrirenNull(r["sname"]),
                    Kug = Calriren.CalrirenNull(r["kug"]),
                    Unit = Calriren.CalrirenNull(r["unit"]),
                    Su = Calriren.CalrirenDec(r["su"]),
                    Ig = Calriren.CalrirenDec(r["ig"]),
                    Tg = Calriren.CalrirenDec(r["tg"]),
                    Prt = Calriren.CalrirenInt(r["prt"]),
                    Pbg = Calriren.CalrirenNull(r["pbg"]),
                });
            }
            UpdateTotals();
            StatusText = $"조회 완료 — {Items.Count} 행";
        }
        catch (Exception ex)
        {
            StatusText = "조회 실패: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>Delphi colList2() (line 6452-) — 선택 인덱스(0=tg, 1~9=gemN)에 따라
    /// sang.gem1~gem9 중 하나 (또는 tg)를 scode별로 일괄 조회 → bar.tg에 set.
    /// 음수 단가는 절대값으로 적용.</summary>
    [RelayCommand]
    public async Task ApplyDanAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            int idx = SelectedDanIndex;
            // Example: index 3 reads sang.gem3, while index 0 or an out-of-range value reads tg.
            string col = idx >= 1 && idx <= 9 ? $"gem{idx}" : "tg";

            // Rows without a product code have no sang row to price from, so they are left
            // untouched.
            var targets = Items.Where(x => x.Scode > 0).ToList();
            if (targets.Count == 0)
            {
                StatusText = "단가적용 대상 없음 (scode=0 행 제외)";
                return;
            }

            // scode 목록 → sang 일괄 조회
            var ids = string.Join(",", targets.Select(x => x.Scode).Distinct());
            // One query prices all rows. The column comes only from the fixed choice above and the
            // list holds distinct integer codes, so codes 12, 12, 40 become IN (12,40).
            var dt = await CalrirenDB.DtAsync($"SELECT scode, {col} AS price FROM sang WHERE scode IN ({ids})");
            var priceMap = dt.AsEnumerable().ToDictionary(
                r => Calriren.CalrirenInt(r["scode"]),
                r => Calriren.CalrirenDec(r["price"]));

            foreach (var row in targets)
            {
                // Rows whose code is missing from sang keep their current Tg. The status count
                // still includes them because it reports targets, not updated rows.
                if (!priceMap.TryGetValue((int)row.Scode, out var price)) continue;
                // For example, a stored price of -1500 is applied as 1500.
                if (price < 0) price = Math.Abs(price);
                row.Tg = price;
            }
            // Needed because changing Tg on a row does not raise CollectionChanged.
            UpdateTotals();
            StatusText = $"단가적용 완료 — {targets.Count} 행 ({col})";
        }
        catch (Exception ex) { StatusText = "단가적용 실패: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>라벨 저장 — Delphi BAR_A_Click (line 6443-6452).
    /// 서버 트랜잭션으로 DELETE bar + INSERT 일괄.</summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        // The connection check comes first, so the not-connected message shows even while busy.
        if (!RequireServer()) return;
        if (IsBusy) return;

        // 빈 행 제외.
        var valid = Items.Where(r =>
            r.Scode > 0
            || !string.IsNullOrWhiteSpace(r.Sname)
            || !string.IsNullOrWhiteSpace(r.Kug)
            || r.Su != 0
            || r.Tg != 0).ToList();

        // A row is kept if any of code, name, kug, Su or Tg is set. Dropped rows stay in Items but
        // are not saved. The list starts with the delete, so the table is replaced as a whole, and
        // an empty list sends the delete alone.
        var sql = new List<string> { "delete from bar" };
        int seq = 0;
        foreach (var row in valid)
        {
            seq++;
            // No1 is renumbered 1 to n over the saved rows and written back to the items. For
            // example, rows 1, blank, 3 are saved as 1 and 2.
            row.No1 = seq;
            // Null text fields are written as empty strings through Calriren.CalrirenStr, while numbers are
            // interpolated directly.
            sql.Add(
                $"insert into bar (no1,scode,sname,kug,unit,su,ig,tg,prt,pbg) values (" +
                $"{row.No1},{row.Scode}," +
                $"{Calriren.CalrirenStr(row.Sname ?? "")}," +
                $"{Calriren.CalrirenStr(row.Kug ?? "")}," +
                $"{Calriren.CalrirenStr(row.Unit ?? "")}," +
                $"{row.Su},{row.Ig},{row.Tg},{row.Prt}," +
                $"{Calriren.CalrirenStr(row.Pbg ?? "")})"
            );
        }

        string packet = BuildExecPacket("BAR_A", "바코드 라벨 저장", "BAR", sql.ToArray());
        await SendAndWaitAsync(packet, "BAR_A", "바코드 라벨 저장", () =>
        {
            // Runs only when the server answers O for BAR_A.
            StatusText = $"저장 완료 — {valid.Count} 행";
            return Task.CompletedTask;
        });
    }

    // Delphi BAR_D_Click (line 6662-6670)
    [RelayCommand]
    public async Task ResetViewAsync()
    {
        if (!RequireServer()) return;
        if (IsBusy) return;
        string packet = BuildExecPacket("BAR_D", "바코드 큐 초기화", "BAR", "delete from bar");
        await SendAndWaitAsync(packet, "BAR_D", "초기화", () =>
        {
            // The grid is cleared only after the server confirms, so on a timeout or an error the
            // rows stay.
            Items.Clear();
            UpdateTotals();
            StatusText = "초기화 완료";
            return Task.CompletedTask;
        });
    }

    [RelayCommand]
    public void AddRow()
    {
        // The next No1 is one above the current maximum, not the count. For example, rows numbered
        // 1, 2, 5 give 6.
        int next = Items.Count > 0 ? Items.Max(x => x.No1) + 1 : 1;
        // 수량 기본값 1.
        var item = new BarPrintItem { No1 = next, Prt = 0, Su = 1 };
        Items.Add(item);
        SelectedItem = item;
    }

    /// <summary>품번 F2 결과 반영. 라벨 단가는 sang 기본단가(tg, 음수는 절대값),
    /// 바코드는 sang 값을 bar.pbg 에 그대로 둔다.</summary>
    public void ApplySang(BarPrintItem item, SangPickerWindow.Row row)
    {
        item.Scode = row.Scode;
        item.Sname = row.Sname ?? "";
        item.Kug = row.Kug ?? "";
        item.Unit = row.Unit ?? "";
        item.Ig = (decimal)row.Ig;

        // Ig is copied as is, while Tg takes the absolute value, so a sang price of -800 is
        // labelled as 800.
        decimal price = (decimal)row.Tg;
        if (price < 0) price = Math.Abs(price);
        item.Tg = price;

        item.Pbg = row.Bar ?? "";
        // prt 컬럼: 바코드가 비었거나 8자리면 0, 그 외는 1.
        item.Prt = (string.IsNullOrEmpty(item.Pbg) || item.Pbg.Length == 8) ? 0 : 1;
        UpdateTotals();
    }

    /// <summary>품번 다중선택 결과 반영 — 선택한 순서대로, current 행부터 순차 채움.
    /// 빈 행을 채우고(부족분만 추가) No1 을 재부여.</summary>
    public void ApplySangMulti(BarPrintItem current, IList<SangPickerWindow.Row> list)
    {
        if (list == null || list.Count == 0) return;
        int idx = Items.IndexOf(current);
        // If current is not in Items, the selection below is counted from the first row.
        if (idx < 0) idx = 0;
        // Passes a factory for new rows, ApplySang to fill each row and a Scode predicate as
        // callbacks. The last callback renumbers No1 from 1 in grid order.
        GridAutoExpand.ApplyMulti(Items, current, list,
            () => new BarPrintItem { No1 = 1, Prt = 0, Su = 1 },
            ApplySang,
            item => item.Scode != 0,
            _ => { },
            () =>
            {
                for (int k = 0; k < Items.Count; k++) Items[k].No1 = k + 1;
            });
        // Selects the row that received the last pick, clamped to the end of the grid. For
        // example, current at index 2 with 3 picks selects index 4.
        SelectedItem = Items[Math.Min(idx + list.Count - 1, Items.Count - 1)];
    }

    [RelayCommand]
    public void RemoveRow()
    {
        if (SelectedItem == null) return;
        int idx = Items.IndexOf(SelectedItem);
        Items.Remove(SelectedItem);
        // Selection moves to the row above the removed one, or to the new first row if the first
        // was removed. When the grid becomes empty, no new selection is set.
        if (Items.Count > 0) SelectedItem = Items[Math.Max(0, idx - 1)];
        UpdateTotals();
    }

    public void UpdateTotals()
    {
        // Sums every row, including blank ones that SaveAsync would skip.
        TotalSu = Items.Sum(x => x.Su);
        TotalGem = Items.Sum(x => x.Gem);
    }

    // ── TCP 권위 모드 헬퍼 ──

    private string BuildExecPacket(string rc, string eMsg, string logGu, params string[] sqls)
    {
        // The message text and log group are joined by one control character, and each SQL
        // statement is prefixed by another. The packet is EXEC, rc and A separated by 0x11, and it
        // ends with the statement separator.
        string body = eMsg + "\x12" + logGu;
        foreach (var s in sqls) body += "\x0E" + s;
        return $"EXEC\u0011{rc}\u0011A\u0011{body}\u000E";
    }

    private async Task SendAndWaitAsync(string packet, string rc, string opLabel,
        Func<Task> onOk)
    {
        IsBusy = true;
        try
        {
            // The pending state is set before sending, so a fast reply is still matched.
            // RunContinuationsAsynchronously keeps the packet handler from running this method's
            // continuation inline.
            _pendingRc = rc;
            _pendingTcs = new System.Threading.Tasks.TaskCompletionSource<string>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp.SendAsync(packet);
            StatusText = $"{opLabel} 요청 전송";

            var task = _pendingTcs.Task;
            // Waits 15 seconds. On timeout, finally clears the pending state, so OnTcpPacket
            // discards any late reply.
            var delayTask = System.Threading.Tasks.Task.Delay(15000);
            var winner = await System.Threading.Tasks.Task.WhenAny(task, delayTask);
            if (winner != task) { StatusText = "⚠ 서버 응답 시간초과"; return; }

            var result = await task;
            // OnTcpPacket resolves with O:0, or with E: followed by the message, so Substring(2)
            // drops the two-character prefix.
            if (result.StartsWith("O:")) { await onOk(); return; }
            StatusText = "❌ " + result.Substring(2);
        }
        catch (Exception ex) { StatusText = $"❌ {opLabel} 실패: {ex.Message}"; }
        finally { _pendingTcs = null; _pendingRc = ""; IsBusy = false; }
    }

    private void OnTcpPacket(string plain)
    {
        if (_pendingTcs == null) return;
        var parts = plain.Split('\x11');
        // Fields split on 0x11: parts[0] is EXEC, parts[1] the request code and parts[2] O or E.
        // Error text is read from parts[4], with a fixed message when it is absent. Any other type
        // leaves the request waiting until the timeout.
        if (parts.Length < 3 || parts[0] != "EXEC") return;
        if (parts[1] != _pendingRc) return;
        string type = parts[2];
        if (type == "O") { _pendingTcs.TrySetResult("O:0"); return; }
        if (type == "E")
        {
            var body = parts.Length > 4 ? parts[4] : "서버 오류";
            _pendingTcs.TrySetResult("E:" + body);
        }
    }

    private bool RequireServer()
    {
        // Save and reset both stop here when the server is not ready.
        if (_connection.IsServerReady) return true;
        StatusText = "⛔ 서버 미연결 — 저장/삭제 불가.";
        return false;
    }

}
