/*
 * Fills the packed-item list from either in-memory packing data or server rows, inserting a volume
 * and weight summary row after each group. Refund and Misship turn the loaded order into a new
 * unsaved order that points back to the original. BarLabelAsync sends a bar-table rebuild to the
 * server and waits on _barTcs for the reply. The remaining methods look up products for the
 * selected line, recompute the order total Osg from line amounts, and build a new order from an
 * estimate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Alvolio.ERP.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Views.Dialogs;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class OrderManageViewModel : ObservableObject
{
    // ── osp → OspItem (아코디언 그룹화) ─────────────────────────

    private async Task PopulateOspsFromMemoryAsync(
        List<OspMem> memOsps,
        Dictionary<long, SangInfo> sangInfo)
    {
        // The list is cleared before the empty check, so empty input always leaves Osps empty
        // rather than showing stale rows.
        Osps.Clear();
        if (memOsps.Count == 0) return;

        // 상품명 일괄 조회
        var scodes = memOsps.Select(p => p.Ksc).Distinct().Where(k => k > 0).ToList();
        var nameMap = new Dictionary<long, (string sname, string kug)>();
        // Codes of zero or below are dropped, so rows with no product get no name lookup and show
        // empty name and spec.
        if (scodes.Count > 0)
        {
            var ids = string.Join(",", scodes);
            var nm  = await CalrirenDB.DtAsync("SELECT scode, sname, kug FROM sang WHERE scode IN (" + ids + ")");
            foreach (DataRow nr in nm.Rows)
                nameMap[Calriren.CalrirenInt(nr["scode"])] = (Calriren.CalrirenNull(nr["sname"]), Calriren.CalrirenNull(nr["kug"]));
        }

        // Ock·Sg1·okey 순 정렬 → Ock/Sg1 그룹별 집계행 삽입
        var sorted = memOsps.OrderBy(p => p.ParentOsan.Ock).ThenBy(p => p.Sg1).ThenBy(p => p.Okey).ThenBy(p => p.Sn).ToList();
        // Rows are sorted so that each (Ock, Sg1) pair is contiguous. For example, rows
        // (1,A),(1,A),(1,B) give two items, a summary, one item and a final summary.
        string prevSg1   = "";
        int    prevOcock = -1;
        decimal grpBulkSum = 0, grpWtSum = 0;
        var groupItems = new List<OspItem>();
        bool first = true;

        foreach (var p in sorted)
        {
            var sang   = sangInfo.TryGetValue(p.Ksc, out var si) ? si : SangInfo.Default;
            var (sname, kug) = nameMap.TryGetValue(p.Ksc, out var nn) ? nn : ("", "");

            // A new group's summary is emitted before the first row of the next group, so each
            // summary row follows the items it totals. The running sums are reset only after that
            // summary has been built.
            if (first) { prevSg1 = p.Sg1; prevOcock = p.ParentOsan.Ock; first = false; }
            else if (p.Sg1 != prevSg1 || p.ParentOsan.Ock != prevOcock)
            {
                Osps.Add(await BuildSummaryAsync(prevSg1, prevOcock, grpBulkSum, grpWtSum, groupItems));
                prevSg1 = p.Sg1; prevOcock = p.ParentOsan.Ock;
                grpBulkSum = grpWtSum = 0;
                groupItems.Clear();
            }

            // The first unit counts as full Bulk and each extra unit adds Bulk times Bper. For
            // Psu=3, Bulk=10, Bper=0.5: (3-1)*10*0.5+10 = 20.
            decimal bulkVal = (p.Psu-1)*sang.Bulk*sang.Bper + sang.Bulk;
            grpBulkSum += bulkVal;
            // Weight is plain Psu times Weight, with no Bper factor as volume has.
            grpWtSum   += p.Psu * sang.Weight;

            var item = new OspItem
            {
                IsSummary = false, Sg1 = p.Sg1,
                Ock = p.ParentOsan.Ock, SName = sname, Kug = kug,
                Ksc = p.Ksc, Psu = p.Psu, CkLabel = "준비",
                BulkSum = bulkVal, WeightSum = p.Psu * sang.Weight,
                Bkx = sang.Bkx, Bky = sang.Bky, Bkz = sang.Bkz,
                Bulk = sang.Bulk, Bper = sang.Bper, Weight = sang.Weight
            };
            Osps.Add(item);
            groupItems.Add(item);
        }
        // first stays true only when no row was processed; otherwise the last group has not yet
        // been flushed inside the loop.
        if (!first)
            Osps.Add(await BuildSummaryAsync(prevSg1, prevOcock, grpBulkSum, grpWtSum, groupItems));
    }

    // ── 포장상품 (서버 응답 osps 문자열 경로 — 호환용) ───────────────
    private async Task PopulateOspsFromOspRowsAsync(
        List<OspRow> ospRows,
        Dictionary<long, SangInfo> sangInfo)
    {
        Osps.Clear();
        if (ospRows.Count == 0) return;

        var scodes = ospRows.Select(r => r.Ksc).Distinct().Where(k => k > 0).ToList();
        var nameMap = new Dictionary<long, (string, string)>();
        if (scodes.Count > 0)
        {
            var ids = string.Join(",", scodes);
            var nr  = await CalrirenDB.DtAsync($"SELECT scode,sname,kug FROM sang WHERE scode IN ({ids})");
            foreach (DataRow r in nr.Rows)
                nameMap[Calriren.CalrirenInt(r["scode"])] = (Calriren.CalrirenNull(r["sname"]), Calriren.CalrirenNull(r["kug"]));
        }

        // Grouping here uses No1 alone. The Sg1 passed to the summary is taken from the first row
        // of each No1 group.
        var sorted = ospRows.OrderBy(r => r.No1).ThenBy(r => r.Sn).ToList();
        // A prevNo1 of -1 means no group has started yet, so the check below emits no summary
        // before the first row.
        int prevNo1 = -1; string prevSg1 = "";
        decimal grpBulkSum = 0, grpWtSum = 0;
        var groupItems = new List<OspItem>();
        // SeqNo numbers item rows only, starting at 1. Summary rows do not consume a number.
        int seqNo = 0;

        foreach (var r in sorted)
        {
            var sang  = sangInfo.TryGetValue(r.Ksc, out var si) ? si : SangInfo.Default;
            var (sname, kug) = nameMap.TryGetValue(r.Ksc, out var nn) ? nn : ("", "");

            if (r.No1 != prevNo1)
            {
                if (prevNo1 >= 0)
                    Osps.Add(await BuildSummaryAsync(prevSg1, prevNo1, grpBulkSum, grpWtSum, groupItems));
                prevNo1 = r.No1; prevSg1 = r.Sg1;
                grpBulkSum = grpWtSum = 0;
                groupItems.Clear();
            }
            decimal bulkVal = (r.Psu-1)*sang.Bulk*sang.Bper + sang.Bulk;
            grpBulkSum += bulkVal;
            grpWtSum   += r.Psu * sang.Weight;

            var item = new OspItem
            {
                IsSummary = false, SeqNo = ++seqNo, Sn = r.Sn, Sg1 = r.Sg1,
                Ock = r.No1, No1 = r.No1,
                SName = sname, Kug = kug,
                Ksc = r.Ksc, Psu = r.Psu, CkLabel = "준비",
                BulkSum = bulkVal, WeightSum = r.Psu * sang.Weight,
                Bkx = sang.Bkx, Bky = sang.Bky, Bkz = sang.Bkz,
                Bulk = sang.Bulk, Bper = sang.Bper, Weight = sang.Weight
            };
            Osps.Add(item);
            groupItems.Add(item);
        }
        if (prevNo1 >= 0)
            Osps.Add(await BuildSummaryAsync(prevSg1, prevNo1, grpBulkSum, grpWtSum, groupItems));
    }

    // ── '반품 주문 생성' — ItemsControl 버튼 클릭 핸들러 ──────
    // 비활성 조건: 신규 주문 / 원주문 참조 있음(이미 보강 주문) / 상태 ≠ 2 / 오배송·반품 주문

    private bool CanDoRefundAction() =>
        !IsNew &&
        string.IsNullOrEmpty(OXkey) &&
        SelectedOrderState?.Code == 2 &&
        GereCode != 37 && GereCode != 38;                // 오배송/반품 주문 자체에는 생성 불가

    /// <summary>
    /// The generated command asks CanDoRefundAction before running. Both Refund and Misship share
    /// that rule, so neither is offered on a new order, on one that already has OXkey, or on a
    /// code-37/38 order.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDoRefundAction))]
    public void Refund()
    {
        // "C/F/R 누른 주문 상품 + 상태=반품 + 원주문참조 자동입력 + 새 주문"

        // ① 원주문 정보 보존 (xkey 가 <추가>로 교체되기 전 기억)
        string origXkey    = Xkey;
        // These values are read before Xkey and the other fields are overwritten below, then
        // written into OXkey and OPcode at the end.
        string origPacker  = PackerCode;

        // ② 상태 초기화
        Xkey    = "<추가>";
        IsNew   = true;
        Jdate   = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        Kdate   = "";
        IsPaid  = false;
        IsMtig  = false;

        // ③ 주문지 = 반품(code 38)
        GereCode = 38; GereName = "반품";

        // ④ 금액 리셋 — 운임은 입수 시 재계산
        Oig = Hg = Obg1 = Obg2 = 0;
        Bno = Bigo = Bmsg = "";

        // ⑤ 원주문 참조 금액 초기화
        OSgu   = 0; OSgem = 0; OBgem = 0;

        // ⑥ 상태 = 반품(code 5)
        SelectedOrderState = OrderStates.FirstOrDefault(o => o.Code == 5)
                             ?? OrderStates[0];
        // First() throws if ShipKinds is empty.
        SelectedShipKind = ShipKinds.First();

        // ⑦ 수량 음수 반전 — 금액 계산에서 반품 처리됨
        foreach (var x in Osans)
        {
            // For example, Osu 3 becomes -3, and with Otg 1500 the line amount Otgem is recomputed
            // to -4500.
            x.Osu    = x.Osu * -1.0m;
            x.Otgem  = Math.Round(x.Osu * x.Otg, 0);
            x.Obno   = "";   // 원주문 묶음 참조 제거
            x.Okey   = "";
        }
        // Osg is recomputed from the negated line amounts, so the order total also becomes
        // negative.
        UpdateOsg();

        // ⑧ 부속 데이터 초기화 (포장상품·금액변경이력)
        Mtigs.Clear(); Ordbgs.Clear();
        Osps.Clear();

        // bno 재발행 카운터 리셋 — A,B,C 순서 재시작
        _iObnoChg = 0;

        // ⑨ 원주문 참조 기록 + 손실 등록 패널 열기
        OXkey = origXkey; OPcode = origPacker;
        // Together with IsCheck5Locked, these flags leave the copied order in edit mode with no
        // packed items and the product-modified flag cleared.
        IsLossPanelOpen = true;
        HasOsp = false;
        HasProductModified = false;
        IsEditMode = true;
        IsCheck5Locked = true;
        StatusText = $"↩ 반품생성 — 원주문 [{origXkey}] 참조. 내용 확인 후 F8 저장";
    }

    [RelayCommand(CanExecute = nameof(CanDoRefundAction))]
    public void Misship()
    {
        // "C/F/R 누른 주문 상품 + 상태=입고 + 원주문참조 자동입력 + 새 주문"

        // ① 원주문 정보 보존
        string origXkey   = Xkey;
        // Same sequence as Refund, except the state and code differ and quantities keep their
        // sign.
        string origPacker = PackerCode;

        // ② 상태 초기화 — 잔재 필드 명시 리셋
        Xkey   = "<추가>";
        IsNew  = true;
        Jdate  = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        Kdate  = "";
        IsPaid = false;
        IsMtig = false;

        // ③ 주문지 = 오배송(code 37)
        GereCode = 37; GereName = "오배송";

        // ④ 금액 리셋 — 운임은 입수 시 재계산
        Oig = Hg = Obg1 = Obg2 = 0;
        Bno = Bigo = Bmsg = "";

        // ⑤ 원주문 참조 금액 초기화
        OSgu   = 0; OSgem = 0; OBgem = 0;

        // ⑥ 상태 = 입고(code 1)
        SelectedOrderState = OrderStates.FirstOrDefault(o => o.Code == 1)
                             ?? OrderStates[0];
        SelectedShipKind = ShipKinds.First();

        // ⑦ 수량 부호 유지
        foreach (var x in Osans)
        {
            x.Obno  = "";   // 묶음 참조 제거
            // Otgem is recomputed even though quantity and price are unchanged, so every line
            // amount is rounded to whole units before UpdateOsg sums them.
            x.Otgem = Math.Round(x.Osu * x.Otg, 0);
            x.Okey  = "";   // 원주문 포장상품(Okey)은 복사하지 않음 (포장상품은 새 주문에서 재생성)
        }
        UpdateOsg();

        // ⑧ 부속 데이터 초기화
        Mtigs.Clear(); Ordbgs.Clear();
        Osps.Clear();

        // bno 재발행 카운터 리셋 — A,B,C 순서 재시작
        _iObnoChg = 0;

        // ⑨ 원주문 참조 기록 + 손실 등록 패널 열기
        OXkey = origXkey; OPcode = origPacker;
        IsLossPanelOpen = true;
        HasOsp = false;
        HasProductModified = false;
        IsEditMode = true;
        IsCheck5Locked = true;
        StatusText = $"↪ 오배송생성 — 원주문 [{origXkey}] 참조. 내용 확인 후 F8 저장";
    }

    // ── 라벨인쇄: 바코드 생성 버튼 ───────────────────────────────
    // 서버 BAR_OA 프로시저에 bar 테이블 초기화 + INSERT 명령 전송
    [RelayCommand]
    public async Task BarLabelAsync()
    {
        // A missing connection or an unsaved order stops before any dialog or query runs.
        if (_tcp == null)
        {
            StatusText = "⛔ 서버 미연결 — 라벨인쇄 불가.";
            return;
        }
        if (IsNew || string.IsNullOrEmpty(Xkey) || Xkey == "<추가>")
        {
            StatusText = "⚠ 주문을 먼저 선택하세요.";
            return;
        }

        // Yes deletes every bar row and numbers new rows from 1. No appends after the current
        // highest no1.
        bool clearAll = System.Windows.MessageBox.Show(
            "포장상품내역 바코드 생성.\n기존 바코드 생성 초기화 하시겠습니까?",
            "바코드생성",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question
        ) == System.Windows.MessageBoxResult.Yes;
        IsBusy = true;
        try
        {
            int no1 = 0;
            if (!clearAll)
            {
                // For example, with MAX(no1)=7, two new rows are numbered 8 and 9.
                var mxDt = await CalrirenDB.DtAsync("SELECT IFNULL(MAX(no1),0) AS mx FROM bar");
                if (mxDt.Rows.Count > 0)
                    no1 = Calriren.CalrirenInt(mxDt.Rows[0]["mx"]);
            }

            // ① osp + sang 조회 (ksc=0 스킵)
            var dt = await CalrirenDB.DtAsync(
                @"SELECT P.ksc, P.psu, S.ig, S.tg, S.bar
             FROM (osp P LEFT JOIN osan T ON P.okey = T.okey)
             LEFT JOIN sang S ON P.ksc = S.scode
             WHERE P.xkey = @x
             ORDER BY T.okey",
                ("@x", Xkey));

            var sqls = new List<string>();
            // The delete statement goes first in the list, so it runs ahead of the inserts in the
            // packet.
            if (clearAll) sqls.Add("delete from bar");

            foreach (DataRow r in dt.Rows)
            {
                // A null ksc counts as 0 and is skipped, as are rows whose ksc is 0.
                long scode = r["ksc"] is DBNull ? 0L : Convert.ToInt64(r["ksc"]);
                if (scode == 0) continue;   // ksc=0 스킵

                decimal psu = r["psu"] is DBNull ? 0m : Calriren.CalrirenDec(r["psu"]);
                decimal ig  = r["ig"]  is DBNull ? 0m : Calriren.CalrirenDec(r["ig"]);
                decimal tg  = r["tg"]  is DBNull ? 0m : Calriren.CalrirenDec(r["tg"]);
                string  bar = r["bar"] is DBNull ? "" : r["bar"]?.ToString() ?? "";
                // prt is 0 when the barcode is empty or exactly 8 characters long, and 1 for any
                // other length, such as 13.
                int     prt = bar.Length == 0 || bar.Length == 8 ? 0 : 1;

                no1 += 1;
                sqls.Add(
                    "insert into bar (no1,scode,sname,kug,unit,su,ig,tg,prt,pbg) values (" +
                    $"{no1},{scode},'','','',{psu.ToString(CultureInfo.InvariantCulture)},{ig.ToString(CultureInfo.InvariantCulture)},{tg.ToString(CultureInfo.InvariantCulture)},{prt},{Calriren.CalrirenStr(bar)})"
                );
            }

            // No insert is in the list only when the order has no packed item with a product code.
            // Nothing is sent in that case.
            if (sqls.Count == (clearAll ? 1 : 0))
            {
                StatusText = "⚠ 포장 데이터가 없습니다 (osp ksc=0 스킵됨).";
                return;
            }

            // ② 전문 생성 및 전송
            string body = "바코드 라벨 생성\u0012BAR";
            foreach (var sql in sqls) body += "\u000E" + sql;
            string pkt = "EXEC\u0011BAR_OA\u0011A\u0011" + body + "\u000E";
            // The completion source is created before sending so a reply cannot arrive with
            // nothing to complete. RunContinuationsAsynchronously keeps this method's continuation
            // off the thread that completes it.
            _barTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _tcp!.SendAsync(pkt);
            StatusText = "바코드 라벨 데이터 생성 중...";

            // The wait is capped at 15 seconds. On timeout _barTcs is cleared, so the pending task
            // is dropped.
            if (await Task.WhenAny(_barTcs.Task, Task.Delay(15000)) != _barTcs.Task)
            {
                StatusText = "⚠ 서버 응답 시간초과";
                _barTcs = null;
                IsBusy = false;
                return;
            }

            string resp = await _barTcs.Task;
            _barTcs = null;

            // A reply starting with "E:" carries the server error text after the prefix, which is
            // shown in the status.
            if (resp.StartsWith("E:"))
            {
                StatusText = "❌ " + resp.Substring(2);
                IsBusy = false;
                return;
            }

            StatusText = $"🏷 바코드 라벨 생성 완료 ({no1}행) — 라벨인쇄 탭에서 확인";
            // Listeners are notified only after a successful reply, never on timeout, error or
            // exception.
            BarLabelOpenRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) { StatusText = "❌ 라벨인쇄 실패: " + ex.Message; _barTcs = null; }
        finally
        {
            // IsBusy is reset here on every exit path, including the exception path.
            IsBusy = false;
        }
    }

    // 상품명 이벤트
    public async Task ApplySangAsync(long scode, string sname, string kug, string unit, decimal tg)
    {
        // Execution continues with SelectedOsan!, so AddOsan is expected to leave a selected row.
        if (SelectedOsan == null)
            AddOsan(); // SelectedOsan 이 없으면 자동으로 행 추가

        var osan = SelectedOsan!;
        osan.Scode = scode;
        osan.SName = sname;
        osan.Kug   = kug;
        osan.Unit  = unit;

        string newGc1;
        decimal cjg;
        try
        {
            // The join matches the sangc row for the line's own Cno, so cjg depends on which Cno
            // the line carries.
            var dtSan = await CalrirenDB.DtAsync(
                "SELECT S.gc1, C.cjg FROM sang S" +
                " LEFT JOIN sangc C ON S.scode=C.scode AND C.cno=@cno WHERE S.scode=@s",
                ("@s", scode), ("@cno", osan.Cno));
            if (dtSan.Rows.Count > 0)
            {
                newGc1 = Calriren.CalrirenNull(dtSan.Rows[0]["gc1"]);
                cjg    = Calriren.CalrirenDec(dtSan.Rows[0]["cjg"]);
            }
            else
            {
                newGc1 = ""; cjg = 0;
            }
        }
        catch (Exception ex) { newGc1 = ""; cjg = 0; StatusText = "❌ 상품 정보 조회 실패: " + ex.Message; }

        // sangc.cjg → osan.Cjg, sang.gc1 → osan.Gc1
        // 신규주문·GereCode=30: otg 자동 입력, Sg1 비어 있으면 gc1
        // 그 외: Sg1 비어 있을 때만 gc1
        osan.Cjg = cjg;
        osan.Gc1 = newGc1;
        // Only new orders and code-30 orders take the catalog price tg. Other orders keep their
        // existing Otg and only fill an empty Sg1.
        if (IsNew || GereCode == 30)
        {
            osan.Otg = tg;
            if (string.IsNullOrWhiteSpace(osan.Sg1)) osan.Sg1 = newGc1;
        }
        else if (string.IsNullOrWhiteSpace(osan.Sg1))
        {
            osan.Sg1 = newGc1;
        }
        // The line amount is recomputed after a possible price change and rounded to whole units.
        osan.Otgem = Math.Round(osan.Osu * osan.Otg, 0);

        UpdateOsg();
    }

    // 상품명 텍스트로 sang 자동 조회 (콤보 키입력 지원)
    // - 순수 숫자 5자 → 단품코드(scode)
    // - 순수 숫자 8~14자 → 바코드(bar)
    // 단일 결과(정확히 1건)일 때만 Row 반환, 그 외(0건·복수건·판별불가)는 null → 호출부에서 PopupOpen=true 처리
    public async Task<Views.Dialogs.SangPickerWindow.Row?> TryAutoPickSangAsync(string txt)
    {
        string t = (txt ?? "").Trim();
        if (t.Length == 0) return null;
        // Only ASCII digits pass. Any other character, including full-width digits or a hyphen,
        // returns null.
        foreach (char c in t) if (c < '0' || c > '9') return null;

        string where;
        switch (t.Length)
        {
            // A 5-digit text such as 12345 matches scode=12345. Lengths 8 to 14 match the bar
            // column, and every other length returns null.
            case 5:  where = "scode=" + t;        break;
            case >= 8 and <= 14: where = "bar='" + t + "'"; break;
            default: return null;
        }

        try
        {
            var dtSan = await CalrirenDB.DtAsync(
                "SELECT scode,sname,kug,unit,tg FROM sang WHERE " + where + " LIMIT 2");
            // LIMIT 2 is enough to tell a unique match from an ambiguous one. Two rows or zero
            // rows both return null.
            if (dtSan.Rows.Count != 1) return null;
            var rr = dtSan.Rows[0];
            return new Views.Dialogs.SangPickerWindow.Row {
                Scode = Calriren.CalrirenInt(rr["scode"]), Sname = Calriren.CalrirenNull(rr["sname"]),
                Kug   = Calriren.CalrirenNull(rr["kug"]),  Unit  = Calriren.CalrirenNull(rr["unit"]),
                Tg    = rr["tg"] == DBNull.Value ? 0 : Convert.ToDouble(rr["tg"])
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// The total is the sum of line Otgem values, so an empty list gives 0.
    /// </summary>
    public void UpdateOsg() => Osg = Osans.Sum(x => x.Otgem);

    public void RaiseCloseRequested() => CloseRequested?.Invoke();

    private static string SafeStr(DataRow r, string col)
    {
        // A missing column or a failed conversion returns an empty string instead of throwing.
        try { return Calriren.CalrirenNull(r[col]); } catch { return ""; }
    }

    // ── 견적서 가져오기 ────────────────────────────────────────────────

    // gv(견적) 다이얼로그에서 선택된 견적서 한 건 -> 신규 주문으로 복사
    public async Task InitFromKenfAsync(long kcode)
    {
        var dtK = await CalrirenDB.DtAsync(
            "SELECT G.tel, G.htel, K.bigo2 FROM kenf K" +
            " INNER JOIN gere G ON K.code = G.code WHERE K.kcode=@k", ("@k", kcode));
        if (dtK.Rows.Count == 0)
        {
            System.Windows.MessageBox.Show($"견적서 {kcode} 를 찾을 수 없습니다.",
                "견적 가져오기", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        string bigo2 = Calriren.CalrirenNull(dtK.Rows[0]["bigo2"]);
        string tel   = Calriren.CalrirenNull(dtK.Rows[0]["tel"]);
        string htel  = Calriren.CalrirenNull(dtK.Rows[0]["htel"]);
        // The phone number prefers bigo2, then tel, then htel, taking the first that is not empty.
        string jtel  = !string.IsNullOrEmpty(bigo2) ? bigo2
                     : !string.IsNullOrEmpty(tel)   ? tel
                     : htel;

        // Lines with scode 0 or below are excluded, and the rest keep their no1 order.
        var dtKs = await CalrirenDB.DtAsync(
            "SELECT scode, sname, su, tg FROM ksan WHERE kcode=@k AND scode>0 ORDER BY no1",
            ("@k", kcode));
        var items = dtKs.Rows.Cast<DataRow>()
            .Select(r => new EstimateItem(
                (long)Calriren.CalrirenInt(r["scode"]), Calriren.CalrirenNull(r["sname"]),
                Calriren.CalrirenDec(r["su"]), Calriren.CalrirenDec(r["tg"]))).ToList();

        await InitFromEstimateAsync(jtel, items);
        StatusText = $"견적서 [{kcode}] 에서 품목 복사 — 배송비 생성 후 저장하세요.";
    }

    // 품목 목록으로 신규 주문 데이터 채우기
    public async Task InitFromEstimateAsync(string jtel, IEnumerable<EstimateItem> items)
    {
        // The form is reset before Jtel is set, so the reset cannot clear the copied phone number.
        ResetForNew();

        Jtel = jtel;

        var itemList = items.ToList();
        var sangMap  = new Dictionary<long, (string sname, string kug, string unit, string gc1)>();
        if (itemList.Count > 0)
        {
            string scodeIds = string.Join(",", itemList.Select(i => i.Scode).Distinct());
            var nmDt = await CalrirenDB.DtAsync(
                "SELECT scode, sname, kug, unit, gc1 FROM sang WHERE scode IN (" + scodeIds + ")");
            foreach (DataRow nr in nmDt.Rows)
            {
                long sc = Calriren.CalrirenInt(nr["scode"]);
                sangMap[sc] = (
                    Calriren.CalrirenNull(nr["sname"]),
                    Calriren.CalrirenNull(nr["kug"]),
                    Calriren.CalrirenNull(nr["unit"]),
                    Calriren.CalrirenNull(nr["gc1"]));
            }
        }

        // ── 품목 채우기 (변경 이벤트 억제 → 추후 일괄 리셋) ──
        _suppressOsanModified = true;
        // The suppression flag is always cleared in finally, so an exception while adding lines
        // cannot leave change tracking off.
        try
        {
            foreach (var it in itemList)
            {
                // When a code has no sang row, TryGetValue leaves a default tuple of null strings,
                // which the ?? "" fallbacks turn into empty fields.
                sangMap.TryGetValue(it.Scode, out var nm);
                decimal amount = it.Su * it.Tg;
                Osans.Add(new OsanItem
                {
                    Scode = it.Scode,
                    Osna  = it.Sname,
                    SName = nm.sname ?? "",
                    Kug   = nm.kug   ?? "",
                    Unit  = nm.unit  ?? "",
                    Gc1   = nm.gc1   ?? "",
                    Sg1   = nm.gc1   ?? "",
                    Osu   = it.Su,
                    Otg   = it.Tg,
                    Otgem = amount,
                    Cno   = 1
                });
            }
        }
        finally { _suppressOsanModified = false; }

        // 견적 복사는 실제 입력이 아님 → 수정 플래그 리셋
        HasProductModified = false;
        // Osg is set directly from the copied amounts. IsAutoGenerateAvailable is raised so
        // bindings re-read it after the lines change.
        Osg = Osans.Sum(o => o.Otgem);
        OnPropertyChanged(nameof(IsAutoGenerateAvailable));
        StatusText = $"[견적 복사] 신규 주문 — {Osans.Count}개 품목";
    }
}
