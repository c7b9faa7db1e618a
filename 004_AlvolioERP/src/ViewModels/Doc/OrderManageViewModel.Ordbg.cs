/*
 * Builds, prices and removes the shipping-fee rows (Ordbgs) of an order, and opens a
 * parcel-tracking page in the browser for a courier code. Manual add and delete edit Ordbgs
 * directly and call UpdateObg1 to keep Obg1 in step. GenerateOrdbg only checks the selected
 * packing summary row and raises GenerateOrdbgRequested; ExecuteGenerateAsync then prices n boxes
 * for that row from the rate tables. AutoGenerateOrdbgAsync clears Ordbgs and rebuilds every fee
 * row and pending packing row (_pendingOspRows) by courier code. It hands out Ock group numbers in
 * one continuous sequence, and each row's No must match its Ock.
 */
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Alvolio;
using WpfApp = System.Windows.Application;
using WpfKey = System.Windows.Input.Key;
using System.Windows.Input;
using Microsoft.Win32;
using Alvolio.ERP.Models;
using Alvolio.ERP.Services.License;
using MessageBox = System.Windows.MessageBox;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using QRCoder;
using System.Data;
using System.IO.Packaging;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Net.Http.Json;
using System.Windows.Threading;
using WinPoint = System.Windows.Point;

namespace Alvolio.ERP.ViewModels.Doc;

public partial class OrderManageViewModel : ObservableObject
{
    // ─── 운송장 조회: 택배사별 조회 페이지를 브라우저로 연다 ───
    private static void OpenTrackingUrl(string sg1OrGcode, string obno)
    {
        // An empty or blank number stops here with a notice, so the browser is never opened
        // without a number.
        if (string.IsNullOrWhiteSpace(obno))
        {
            MessageBox.Show("운송장번호가 입력되지 않았습니다.", "운송장조회", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Codes 101 and 211 open the same page. Any code not listed gives null and is reported
        // below.
        string? url = sg1OrGcode switch
        {
            "101" or "211" => "https://kdexp.com/service/delivery/etc/delivery.do?barcode=" + obno,
            "102" => "https://www.ds3211.co.kr/freight/internalFreightSearch.ht?billno=" + obno,
            "201" => "https://www.cjlogistics.com/ko/tool/parcel/tracking?gnbInvcNo=" + obno,
            _ => null,
        };
        if (url == null)
        {
            MessageBox.Show("조회 불가능한 택배사입니다. (코드=" + sg1OrGcode + ")", "운송장조회", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // UseShellExecute must be true so the shell opens the URL in the default browser;
            // without it .NET tries to run the URL as a program.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A launch failure is only shown to the user and is not rethrown.
            MessageBox.Show("브라우저 실행 실패: " + ex.Message, "운송장조회", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    #region 공용 메서드

    [RelayCommand]
    public void AddOrdbg()
    {
        // 신규 행 추가: 콤보에서 선택된 택배사 기본값 자동 적용
        string shipCode = NewOrdbgShipKind?.Code ?? "";
        // This runs before the initializer reads _newOrdbgBgu1/2/4, so any defaults it sets for
        // this courier land in the new row. An empty courier code skips it.
        if (!string.IsNullOrEmpty(shipCode)) ApplyShipDefaults(shipCode);
        // No is Count + 1, so with three rows the new row becomes No 4.
        var row = new OrdbgItem
        {
            No = Ordbgs.Count + 1,
            Gcode = shipCode,
            GName = NewOrdbgShipKind?.Name ?? "",
            Bdate = DateTime.Now.ToString("yyyy-MM-dd"),
            Bgu1 = _newOrdbgBgu1,
            Bgu2 = _newOrdbgBgu2,
            Bgu4 = _newOrdbgBgu4,
        };
        Ordbgs.Add(row);
        SelectedOrdbg = row;
    }

    [RelayCommand]
    public void DeleteOrdbg()
    {
        if (SelectedOrdbg == null) return;
        Ordbgs.Remove(SelectedOrdbg);
        // The selection moves to the last remaining row, or to null when the list is empty. Obg1
        // is then recomputed from what is left.
        SelectedOrdbg = Ordbgs.Count > 0 ? Ordbgs[^1] : (OrdbgItem?)null;
        UpdateObg1();
    }

    // ─── 직접 배송비 생성 (n개) ───
    public event Action? GenerateOrdbgRequested;
    /// <summary>
    /// The selected summary row's bulk and weight are split evenly across n boxes: BulkSum 90 with
    /// n = 3 gives tBulk 30 per box. That per-box size picks the rate. The larger of the two
    /// looked-up rates is charged for every box.
    /// </summary>
    public async Task ExecuteGenerateAsync(int n)
    {
        var sel = SelectedOsp;
        // Only summary rows carry BulkSum and WeightSum, so detail rows are rejected.
        if (sel == null || !sel.IsSummary)
        {
            StatusText = "⚠ 포장탭에서 <N> 요약행을 선택하세요."; return;
        }

        string sg1 = sel.Sg1;
        int ock = sel.Ock;
        decimal totalBulk = sel.BulkSum;
        decimal totalWeight = sel.WeightSum;
        decimal tBulk = totalBulk / n;
        decimal tWeight = totalWeight / n;

        // These are the detail rows of the same courier and packing group. Their Bkx values set
        // the smallest box length the CJ and 211 searches may pick.
        var detailRows = Osps.Where(p => !p.IsSummary && p.Sg1 == sg1 && p.Ock == ock).ToList();

        // ── DB 조회 ──
        decimal baseGem = 0, obwGem = 0;
        string ofname = "";
        string? lookupWarning = null;
        try
        {
            // The query owbw>=@v ORDER BY owbw LIMIT 1 picks the smallest bracket that reaches the
            // value. With brackets 10/20/30 and tBulk 25, the 30 bracket is used. If no bracket is
            // large enough, the rate stays 0.
            if (sg1 == "101") // KDEXP
            {
                // 요율(owgu=1): tBulk로 조회, 최저 4000
                var ssRA = await CalrirenDB.DtAsync("SELECT owgem FROM obw WHERE owgu=1 AND owbw>=@v ORDER BY owbw LIMIT 1", ("@v", tBulk));
                // Both 101 rates are raised to at least 4000.
                if (ssRA.Rows.Count > 0) { baseGem = Calriren.CalrirenDec(ssRA.Rows[0]["owgem"]); if (baseGem < 4000) baseGem = 4000; }

                // 요율(owgu=2): tWeight로 조회, 최저 4000
                var ssRW = await CalrirenDB.DtAsync("SELECT owgem FROM obw WHERE owgu=2 AND owbw>=@v ORDER BY owbw LIMIT 1", ("@v", tWeight));
                if (ssRW.Rows.Count > 0) { obwGem = Calriren.CalrirenDec(ssRW.Rows[0]["owgem"]); if (obwGem < 4000) obwGem = 4000; }
            }
            else if (sg1 == "201") // CJ
            {
                var ossRows = await CalrirenDB.DtAsync(
                    "SELECT F.ofname, F.ofgem, B.obx, B.oby, B.obz, B.obulk, F.ofw " +
                    "FROM ofee F LEFT JOIN obox B ON F.obn=B.obn WHERE F.sg1='201' ORDER BY F.obn");
                foreach (DataRow r in ossRows.Rows)
                {
                    // Boxes are tried in obn order. The first box whose obulk and ofw both cover
                    // the per-box values and whose obx is at least every detail row's Bkx wins.
                    // Its ofname and ofgem become the base rate.
                    if (Calriren.CalrirenDec(r["obulk"]) < tBulk) continue;
                    if (Calriren.CalrirenDec(r["ofw"]) < tWeight) continue;
                    decimal x = Calriren.CalrirenDec(r["obx"]);
                    if (detailRows.All(d => x >= d.Bkx)) { ofname = Calriren.CalrirenNull(r["ofname"]); baseGem = Calriren.CalrirenDec(r["ofgem"]); break; }
                }
            }
            else if (sg1 == "211")
            {
                var ozones = await CalrirenDB.DtAsync(
                    "SELECT F.ofname, F.ofgem, B.obx, B.oby, B.obz, B.obulk " +
                    "FROM ofee F LEFT JOIN obox B ON F.obn=B.obn WHERE F.sg1='211' ORDER BY F.obn");
                foreach (DataRow r in ozones.Rows)
                {
                    // Rule 211 checks only volume and length here. Weight is priced separately
                    // below.
                    if (Calriren.CalrirenDec(r["obulk"]) < tBulk) continue;
                    decimal x = Calriren.CalrirenDec(r["obx"]);
                    if (detailRows.All(d => x >= d.Bkx)) { ofname = Calriren.CalrirenNull(r["ofname"]); baseGem = Calriren.CalrirenDec(r["ofgem"]); break; }
                }
                // 요율(owgu=2)
                var r2 = await CalrirenDB.DtAsync("SELECT owgem FROM obw WHERE owgu=2 AND owbw>=@v ORDER BY owbw LIMIT 1", ("@v", tWeight));
                // Unlike 101, this weight rate has no 4000 floor.
                if (r2.Rows.Count > 0) obwGem = Calriren.CalrirenDec(r2.Rows[0]["owgem"]);
            }
        }
        catch (Exception ex) { lookupWarning = $"⚠ 배송비 요율 조회 실패: {ex.Message} (0원으로 처리)"; StatusText = lookupWarning; }

        // If a lookup failed, both rates stay 0 and the rows are still added at 0. With base 5000
        // and weight rate 6000, each box costs 6000.
        decimal gem = Math.Max(baseGem, obwGem);

        // Fee rows must be filled in Ock order: Ock 3 is accepted only when the highest existing
        // No is 2. The check comes after the lookup, so nothing is added on a mismatch.
        int lastNo = Ordbgs.Count > 0 ? Ordbgs.Max(x => x.No) : 0;
        if (lastNo != ock - 1) { StatusText = $"⚠ No.{ock} 처리 순서 오류 — 먼저 No.{lastNo + 1}을 처리하세요."; return; }
        string name = ShipKindCode.All().FirstOrDefault(s => s.Code == sg1)?.Name ?? sg1;
        var now = DateTime.Now; var timeStr = now.ToString("yyyy-MM-dd");

        ApplyShipDefaults(sg1);

        // n개 Row 추가
        for (int i = 0; i < n; i++)
        {
            // Only the very first row of an empty list takes Obg1 as its Bgem1. Every later row
            // gets 0.
            bool isFirst = Ordbgs.Count == 0 && i == 0;
            var row = new OrdbgItem
            {
                No = ock,
                Gcode = sg1,
                GName = name,
                Bsgem = gem,
                Bgem = gem,
                Bgem1 = isFirst ? Obg1 : 0,
                Bgem2 = 0,
                Bdate = timeStr,
                Igu = true,
                Bex = 0,
                Bsu = 1m,
                Bigo = ofname,
                Bgu1 = _newOrdbgBgu1,
                Bgu2 = ofname,
                Bgu4 = _newOrdbgBgu4,
            };
            Ordbgs.Add(row);
        }

        // ── Bgem2 = Bgem 합계 - Bgem1 합계 ──
        decimal ordbgTotal = Ordbgs.Sum(x => x.Bgem);
        decimal grandTotal = Ordbgs.Sum(x => x.Bgem1);
        // Any surplus of Bgem over Bgem1 goes on the first row's Bgem2. A Bgem total of 12000
        // against a Bgem1 total of 3000 sets it to 9000. No surplus is recorded when the totals do
        // not exceed, or when the ship kind code is 1.
        if (ordbgTotal > grandTotal && Ordbgs.Count > 0 && SelectedShipKind?.Code != 1) // 코드 1은 생략
            Ordbgs[0].Bgem2 = ordbgTotal - grandTotal;

        UpdateObg1();
        SelectedTabIndex = 1;

        StatusText = lookupWarning ?? $"✅ No.{ock} {name} — 상자 {n}개 × {gem:N0}원 = {gem * n:N0}원 추가";
    }

    [RelayCommand]
    public void GenerateOrdbg()
    {
        var sel = SelectedOsp;
        if (sel == null || !sel.IsSummary)
        {
            StatusText = "⚠ 포장탭에서 <N> 요약행을 선택하세요.";
            return;
        }
        // This command does no pricing itself. The work happens only in handlers of this event, so
        // with no subscriber nothing follows.
        GenerateOrdbgRequested?.Invoke();
    }

    [RelayCommand]
    public void AssignOck()
    {
        StatusText = "📦 포장 결정 — 다음 단계 구현";
    }

    #endregion

    // ════════════════════════════════════════════════════════════════
    // ⚡ 자동 배송비 생성 (sg1 기준 그룹핑)
    // ════════════════════════════════════════════════════════════════
    [RelayCommand]
    public async Task AutoGenerateOrdbgAsync()
    {
        // The whole run is a rebuild. It checks product codes, clears Ordbgs, packs 201 and 211
        // lines into boxes, prices 101 and 102 lines one by one, and then fills the packing grid.
        if (!IsAutoGenerateAvailable) return;

        // 상품코드 누락 품목 사전 체크 — 하나라도 있으면 중단 후 안내. 재생성 시에도 적용.
        var missingScode = Osans
            .Select((o, idx) => (Idx: idx, Osan: o))
            .Where(x => !x.Osan.Scode.HasValue || x.Osan.Scode <= 0)
            .ToList();
        // At most three lines are listed, by 1-based row: five missing codes show three rows plus
        // "외 2건".
        if (missingScode.Count > 0)
        {
            string list = string.Join("\n",
                missingScode.Take(3).Select(x => $"  - {x.Idx + 1}행: {x.Osan.Osna}"));
            if (missingScode.Count > 3) list += $"\n  외 {missingScode.Count - 3}건";
            MessageBox.Show(
                $"상품코드가 없는 품목이 있습니다:\n{list}\n\n상품코드를 입력(수정)한 뒤 다시 [자동 배송비 생성]을 실행하세요.",
                "상품코드 누락", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 재생성 시 사용자 확인 + Ock 초기화
        if (IsRegenerateMode)
        {
            // Declining leaves everything untouched. Accepting resets every line's Ock to 0 before
            // the rebuild.
            if (MessageBox.Show("기존 배송비·포장묶음을 초기화하고 다시 생성할까요?",
                    "자동 배송비 재생성", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            foreach (var line in Osans) line.Ock = 0;
        }

        try
        {
            // IsBusy is cleared in finally, even when the run fails.
            IsBusy = true;
            StatusText = "⚡ 자동 배송비 생성 중...";

            // ── 0. sg1='221'은 '201'로 변환 ──
            foreach (var line in Osans)
            {
                // Lines with 221 are rewritten on the Osans items themselves, so they join the 201
                // group for box packing.
                if (line.Sg1 == "221")
                    line.Sg1 = "201";
            }

            // ── 1. 메모리 osp 구성 ──
            var memOsps = await BuildOspInMemoryAsync();

            // ── 2. 상품정보 일괄 조회 + ordbg 초기화 ──
            var skus = memOsps.Select(p => p.Ksc).Where(k => k > 0).Distinct().ToList();
            // Product info is loaded once for every distinct positive Ksc. All the group steps
            // below share it.
            var sangInfo = await LoadSangInfoAsync(skus);
            // 기본배송비: 첫번째 ordbg가 있으면 그 Bgem1, 없으면 Obg1 유지
            decimal obg1In = Ordbgs.Count > 0 ? Ordbgs[0].Bgem1 : Obg1;
            // The first row's Bgem1 is read before Clear and written back to Obg1, so the base fee
            // survives regeneration.
            Ordbgs.Clear();
            Obg1 = obg1In;
            _ospSnCounter = 0;            // 순번 초기화 (테이블 전체 기준)
            _pendingOspRows = new();      // 초기화

            // Only 201 and 211 go through box packing. Codes 101 and 102 are priced afterwards.
            // Other codes, such as 302, get no fee rows.
            string[] sg1Groups = { "201", "211" };

            // ── 3. sg1 그룹별 처리 ──
            int nextOck = 1;
            var now = DateTime.Now;
            string dateStr = now.ToString("yyyy-MM-dd");

            // nextOck is threaded through every group and every simple code, so Ock numbers run on
            // without gaps across couriers.
            foreach (var sg1 in sg1Groups)
            {
                var groupOsps = memOsps.Where(p => p.Sg1 == sg1).ToList();
                if (groupOsps.Count == 0) continue;

                // 201 전용: 1차 박스 산출 후 판매점별 박스 수 확인
                if (sg1 == "201")
                {
                    // The starting Ock and row count are saved so the first pass can be rolled
                    // back.
                    int ockBefore = nextOck;
                    int ordbgCountBefore = Ordbgs.Count;
                    var (cjNextOck, cjRows) = await ProcessAutoSg1OspGroupAsync(
                        sg1, groupOsps, sangInfo, nextOck, dateStr);

                    // osanBoxCounts: 원본(ParentOsan)별 생성된 박스 수 집계
                    var osanBoxCounts = new Dictionary<OsanItem, int>();
                    // Distinct box numbers (No1) are counted per parent line. A line whose rows
                    // fall in boxes 1, 1, 2 and 3 counts 3 boxes.
                    foreach (var grp in groupOsps.GroupBy(p => p.ParentOsan))
                    {
                        var keys = grp.Select(p => p.Okey).ToHashSet();
                        var boxes = cjRows.Where(r => keys.Contains(r.Okey)).Select(r => r.No1).Distinct().Count();
                        osanBoxCounts[grp.Key] = boxes;
                    }

                    // Lines spread over more than two boxes are repriced by
                    // ProcessMadaeGroupAsync.
                    var madaeOsps = groupOsps
                        .Where(p => osanBoxCounts.TryGetValue(p.ParentOsan, out int bc) && bc > 2)
                        .ToList();

                    // 박스 수가 2 이하인 그룹만 있으면 1차 결과를 그대로 채택한다.
                    if (madaeOsps.Count == 0)
                    {
                        // When no line exceeds two boxes, the first-pass rows and Ock numbers are
                        // kept as they are.
                        nextOck = cjNextOck;
                        _pendingOspRows.AddRange(cjRows);
                        continue;
                    }

                    // 1차로 생성한 ordbg Row 제거
                    while (Ordbgs.Count > ordbgCountBefore)
                        Ordbgs.RemoveAt(Ordbgs.Count - 1);
                    // Ock 초기화 후 처음 Ock부터 다시 발급
                    foreach (var kv in groupOsps)
                        kv.ParentOsan.Ock = 0;
                    // The rollback removes the first pass's fee rows, clears the parent lines' Ock
                    // and rewinds nextOck. cjRows is dropped, so none of its rows reach
                    // _pendingOspRows.
                    nextOck = ockBefore;

                    // 2박스 이하 그룹은 일반 박스 계산(ProcessAutoSg1OspGroupAsync)
                    var nonMadaeOsps = groupOsps.Except(madaeOsps).ToList();
                    // Lines of two boxes or fewer are repacked first, so the lines of three or
                    // more boxes receive the later Ock numbers.
                    if (nonMadaeOsps.Count > 0)
                    {
                        var (okAfter, nmRows) = await ProcessAutoSg1OspGroupAsync(
                            sg1, nonMadaeOsps, sangInfo, nextOck, dateStr);
                        nextOck = okAfter;
                        _pendingOspRows.AddRange(nmRows);
                    }

                    // 3박스 이상 그룹은 ProcessMadaeGroupAsync
                    var (nextAfterMadae, madaeRows) = await ProcessMadaeGroupAsync(
                        madaeOsps, sangInfo, nextOck, dateStr);
                    nextOck = nextAfterMadae;
                    _pendingOspRows.AddRange(madaeRows);
                }
                else
                {
                    var (okAfter, rowsAuto) = await ProcessAutoSg1OspGroupAsync(
                        sg1, groupOsps, sangInfo, nextOck, dateStr);
                    nextOck = okAfter;
                    _pendingOspRows.AddRange(rowsAuto);
                }
            }

            // ── 택배사별(101=KDEXP, 102=대신) 단순 계산 ──
            // Osan 1건마다 독립 계산 (101 bar 타입은 묶음 수만큼 ordbg 헤더 생성)
            var simpleCodes = new[] { "101", "102" };
            for (int si = 0; si < simpleCodes.Length; si++)
            {
                string sg1 = simpleCodes[si];
                var osanList = Osans.Where(o => o.Sg1 == sg1).ToList();
                if (osanList.Count == 0) continue;

                ApplyShipDefaults(sg1);
                string name = ShipKindCode.All().FirstOrDefault(s => s.Code == sg1)?.Name ?? sg1;

                foreach (var osan in osanList)
                {
                    // These are the in-memory packing rows built from this one order line.
                    var groupOsps = memOsps.Where(p => p.ParentOsan == osan).ToList();

                    if (sg1 == "101")
                    {
                        // bar 타입: 묶음 수만큼 수량을 나눠 묶음마다 ordbg 1헤더
                        var (isCjBar, cjCount, cjBarLen) = await Calc101OsanBundlesAsync(groupOsps);
                        // Each bar bundle gets its own fee header and Ock. The line's own Ock
                        // holds only the first bundle's number.
                        if (isCjBar && cjCount > 1)
                        {
                            osan.Ock = nextOck;
                            for (int k = 0; k < cjCount; k++)
                            {
                                AddOrdbgRow(sg1, name, nextOck, 1, cjBarLen, dateStr, "", 0, "");
                                foreach (var p in groupOsps)
                                {
                                    // Quantity is split by ceiling with the remainder in the last
                                    // bundle. Psu 10 over three bundles gives 4, 4 and 2.
                                    var total = (long)Math.Ceiling(p.Psu / (decimal)cjCount);
                                    var cnt = k < cjCount - 1 ? total : p.Psu - total * (cjCount - 1);
                                    var r = MakeOspRow(p, nextOck);
                                    r.Psu = cnt;
                                    _pendingOspRows.Add(r);
                                }
                                nextOck++;
                            }
                            continue;
                        }
                        // A single bar bundle still uses the bar price cjBarLen rather than the
                        // weight rate.
                        if (isCjBar)
                        {
                            // 묶음 1개: ordbg 1헤더
                            osan.Ock = nextOck;
                            AddOrdbgRow(sg1, name, nextOck, 1, cjBarLen, dateStr, "", 0, "");
                            foreach (var p in groupOsps) _pendingOspRows.Add(MakeOspRow(p, nextOck));
                            nextOck++;
                            continue;
                        }
                    }

                    // 101 bar 타입 이외 + 102: 요율 계산 후 Osan 1건 = ordbg 1헤더
                    var req = CalcOspGroupRequirements(groupOsps, sangInfo);
                    // The group rows are passed only for 102; 101 passes null.
                    decimal rate = await CalcObwRateAsync(req.Item1, req.Item2, sg1, sg1 == "101" ? null : groupOsps);
                    osan.Ock = nextOck;
                    AddOrdbgRow(sg1, name, nextOck, 1, rate, dateStr, "", 0, "");
                    foreach (var p in groupOsps) _pendingOspRows.Add(MakeOspRow(p, nextOck));
                    nextOck++;
                }
            }

            // ── 4. Bgem2 = Bgem 합계 - Bgem1 합계 ──
            if (Ordbgs.Count > 0)
            {
                decimal obg1 = Ordbgs.Sum(x => x.Bgem);
                decimal obg2 = Ordbgs.Sum(x => x.Bgem1);
                // Same surplus rule as the manual path, applied once after every courier is done.
                if (obg1 > obg2 && SelectedShipKind?.Code != 1) // 코드 1은 생략
                    Ordbgs[0].Bgem2 = obg1 - obg2;
            }
            UpdateObg1();

            // ── 4.5 osp 그리드 채우기 ──
            await PopulateOspsFromOspRowsAsync(_pendingOspRows, sangInfo);

            HasOsp = true;
            // After generation the screen switches to tab 2.
            SelectedTabIndex = 2; // 배송비 생성 후 탭2로 자동전환

            // Lines with 302 are never priced above. They are only counted here as excluded.
            int chaebanUnchanged = Osans.Count(o => o.Sg1 == "302");
            StatusText = $"✅ 자동 배송비 생성 완료 — ordbg {Ordbgs.Count}행, osp {_pendingOspRows.Count}행"
                + (chaebanUnchanged > 0 ? $" (302 자채배송 {chaebanUnchanged}건 제외)" : "");
        }
        catch (Exception ex)
        {
            // Changes made before the failure, such as the cleared Ordbgs and any Ock already set,
            // are not undone.
            StatusText = $"❌ 자동 배송비 생성 실패: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
