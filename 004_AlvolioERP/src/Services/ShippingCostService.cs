/*
 * Shipping rows are built in three stages, all driven by EstimateAsync. Inputs with tier rows in
 * obfee are priced in memory, per gcode group. Every other input goes through BuildOspItemsAsync,
 * which expands it into component rows tagged with the input's index as GroupId.
 * ProcessSg1GroupAsync then tries one box for everything, and otherwise splits oversized groups
 * and bin-packs the rest, returning a box count per group. Groups above two boxes are priced by
 * CalcMadaeAsync, and the other groups are boxed again. Every box lookup queries the ofee/obox
 * tables afresh, and all bulk totals use the same first-unit-plus-Bper formula.
 */
using System.Data;

namespace Alvolio.ERP.Services;

/// <summary>
/// 주문 품목의 택배 박스 수와 배송비 계산 서비스.
///
/// 계산 흐름:
///   1. obfee 등록 품목 → 택배 그룹(gcode)별 수량 구간 요금으로 계산
///   2. obfee 미등록 품목 → sset 구성품 확장 + sang 규격 → CJ택배(201) 박스 계산
///   3. 3박스 이상 필요한 품목 → 마대(221)로 분리 계산
/// </summary>
public class ShippingCostService
{
    /// <summary>
    /// Returns an empty result when no input has a positive Scode. Items with neither bulk nor
    /// weight end up only as names in ExcludedItems, not as rows.
    /// </summary>
    public async Task<ShipEstimateResult> EstimateAsync(IEnumerable<ShipEstimateInputItem> inputItems)
    {
        var result = new ShipEstimateResult();
        // Inputs with Scode zero or below are dropped before any query runs, so they never reach a
        // row or ExcludedItems.
        var valid = inputItems.Where(i => i.Scode > 0).ToList();
        if (valid.Count == 0) return result;

        // ── 1) obfee 등록 품목: 그룹별 요금 계산 ─────────────────────────
        var obfeeData = await LoadObfeeAsync(valid);
        // Both filters test the same dictionary, so every valid input lands in exactly one of hits
        // or misses.
        var hits   = valid.Where(i => obfeeData.ContainsKey(i.Scode)).ToList();
        var misses = valid.Where(i => !obfeeData.ContainsKey(i.Scode)).ToList();

        // The gcode group key is reused as the sg1 code of the produced rows, so each gcode gets
        // its own fee row and its own GetShipName label.
        foreach (var g in hits.GroupBy(i => obfeeData[i.Scode].Gcode))
            result.Rows.AddRange(CalcObfeeGroupInMemory(g.Key, g.ToList(), obfeeData));

        if (misses.Count == 0) return result;

        // ── 2) obfee 미등록 품목: CJ택배 박스 계산 ───────────────────────
        var (osps, sangInfo) = await BuildOspItemsAsync(misses, result.ExcludedItems);
        if (osps.Count == 0) return result;

        var (rows, groupBoxCounts) = await ProcessSg1GroupAsync("201", "CJ택배", osps, sangInfo);
        // A group needs three or more boxes when its count is greater than 2. For example, counts
        // {0:1, 1:4} select only group 1.
        var madaeGids = groupBoxCounts.Where(kv => kv.Value > 2).Select(kv => kv.Key).ToHashSet();
        if (madaeGids.Count == 0)
        {
            result.Rows.AddRange(rows);
            return result;
        }

        // ── 3) 3박스 이상 품목은 마대로 분리 ─────────────────────────────
        var boxOsps = osps.Where(p => !madaeGids.Contains(p.GroupId)).ToList();
        if (boxOsps.Count > 0)
            result.Rows.AddRange((await ProcessSg1GroupAsync("201", "CJ택배", boxOsps, sangInfo)).Rows);

        var madaeOsps = osps.Where(p => madaeGids.Contains(p.GroupId)).ToList();
        result.Rows.AddRange(await CalcMadaeAsync(madaeOsps, sangInfo));

        return result;
    }

    // ── obfee 로드 (품목별 수량 구간 요금) ────────────────────────────────
    private static async Task<Dictionary<long, ObfeeEntry>> LoadObfeeAsync(List<ShipEstimateInputItem> items)
    {
        var result = new Dictionary<long, ObfeeEntry>();
        // Distinct keeps each scode once in the IN list. The early return avoids sending an empty
        // IN () clause.
        var scodes = items.Select(i => i.Scode).Distinct().ToList();
        if (scodes.Count == 0) return result;

        var scodeCsv = string.Join(",", scodes);
        foreach (DataRow r in (await CalrirenDB.DtAsync(
            $"SELECT scode, gcode, su, gem FROM obfee WHERE scode IN ({scodeCsv}) ORDER BY scode, gcode, su")).Rows)
        {
            long scode   = Calriren.CalrirenInt(r["scode"]);
            // gcode is read as an integer and turned into a string so it matches the string sg1
            // codes used by GetShipName and the row Sg1 field.
            string gcode = Calriren.CalrirenInt(r["gcode"]).ToString();
            long su      = Calriren.CalrirenInt(r["su"]);
            decimal gem  = Calriren.CalrirenDec(r["gem"]);
            // The entry's Gcode comes from the first row read for that scode, which is its lowest
            // gcode in the sort order. Tier rows of every gcode for that scode are still appended
            // to the same Rows list.
            if (!result.TryGetValue(scode, out var entry)) { entry = new ObfeeEntry(gcode); result[scode] = entry; }
            entry.Rows.Add((su, gem));
        }
        return result;
    }

    // ── obfee 그룹 요금 계산 ──────────────────────────────────────────────
    private static List<ShipEstimateRow> CalcObfeeGroupInMemory(
        string sg1, List<ShipEstimateInputItem> items, Dictionary<long, ObfeeEntry> obfeeData)
    {
        var rows = new List<ShipEstimateRow>();
        string shipName = GetShipName(sg1);

        // 품목별 최대 등록 수량 기준으로 필요한 박스 수 산출
        int boxCount = 1;
        bool splittable = true;
        foreach (var item in items)
        {
            long qty = (long)Math.Ceiling(item.Su);
            // An item without tiers, or whose largest tier is not positive, stops the box split
            // for the whole group.
            if (!obfeeData.TryGetValue(item.Scode, out var entry) || entry.Rows.Count == 0) { splittable = false; break; }
            long maxSu = entry.Rows.Max(r => r.Su);
            if (maxSu <= 0) { splittable = false; break; }
            // Boxes needed is quantity divided by the largest tier quantity, rounded up. For
            // example, qty 25 with maxSu 10 gives ceil(2.5) = 3 boxes, while qty 8 gives 1.
            int need = qty <= maxSu ? 1 : (int)Math.Ceiling((double)qty / maxSu);
            if (need > boxCount) boxCount = need;
        }

        // Without a split, each item is priced at its full quantity. The results are added into
        // one row with BoxCount 1, and no row is produced when the sum is zero.
        if (!splittable)
        {
            // 분할 불가 → 품목별 요금 합산 1건
            decimal sumFee = 0m;
            foreach (var item in items)
            {
                long qty = (long)Math.Ceiling(item.Su);
                if (!obfeeData.TryGetValue(item.Scode, out var entry) || entry.Rows.Count == 0) continue;
                var tiers = entry.Rows.Where(r => r.Su >= qty).OrderBy(r => r.Su).ToList();
                // The fee is taken from the smallest tier whose Su covers qty, or from the largest
                // tier when none does. With tiers (5, 3000) and (10, 5000), qty 7 and qty 12 both
                // cost 5000.
                sumFee += tiers.Count > 0 ? tiers[0].Gem : entry.Rows.OrderByDescending(r => r.Su).First().Gem;
            }
            if (sumFee > 0m)
                rows.Add(new ShipEstimateRow
                {
                    Sg1 = sg1, ShipName = shipName, BoxCount = 1,
                    FeePerBox = sumFee, BoxName = "", IsObfee = true,
                });
            return rows;
        }

        // 박스당 수량 기준 요금 합산
        decimal feePerBox = 0m;
        foreach (var item in items)
        {
            long qty    = (long)Math.Ceiling(item.Su);
            // Each item's per-box quantity is rounded up. For example, qty 25 over 3 boxes gives 9
            // per box, which is then priced by the smallest tier of at least 9.
            long qtyPer = (long)Math.Ceiling((double)qty / boxCount);
            if (!obfeeData.TryGetValue(item.Scode, out var entry) || entry.Rows.Count == 0) continue;
            var tiers = entry.Rows.Where(r => r.Su >= qtyPer).OrderBy(r => r.Su).ToList();
            feePerBox += tiers.Count > 0 ? tiers[0].Gem : entry.Rows.OrderByDescending(r => r.Su).First().Gem;
        }
        rows.Add(new ShipEstimateRow
        {
            Sg1 = sg1, ShipName = shipName, BoxCount = boxCount,
            FeePerBox = feePerBox, BoxName = "", IsObfee = true,
        });
        return rows;
    }

    // ── 배송 품목 확장 (sset 구성품 + sang 규격) ──────────────────────────
    private static async Task<(List<OspItem> Osps, Dictionary<long, SangInfo> SangInfo)> BuildOspItemsAsync(
        List<ShipEstimateInputItem> items, List<string> excluded)
    {
        // ── 1) sset 로드 (구성품 + 수량) ─────────────────────────────────
        var scodes = items.Select(i => i.Scode).Distinct().ToList();
        // Maps each set scode to its component rows (sn, ksc, ss), read in sn order. Scodes with
        // no sset rows are absent and are later treated as single components.
        var ssetMap = new Dictionary<long, List<(int sn, long ksc, decimal ss)>>();
        var sscodes = string.Join(",", scodes);
        foreach (DataRow r in (await CalrirenDB.DtAsync(
            $"SELECT scode,sn,ksc,ss FROM sset WHERE scode IN ({sscodes}) ORDER BY scode,sn")).Rows)
        {
            long s = Calriren.CalrirenInt(r["scode"]);
            if (!ssetMap.TryGetValue(s, out var lst)) { lst = []; ssetMap[s] = lst; }
            lst.Add((Calriren.CalrirenInt(r["sn"]), Calriren.CalrirenInt(r["ksc"]), Calriren.CalrirenDec(r["ss"])));
        }

        // ── 2) sang 일괄 조회 ─────────────────────────────────────────────
        var allKsc = new HashSet<long>(scodes);
        foreach (var lst in ssetMap.Values)
            foreach (var (_, ksc, _) in lst) allKsc.Add(ksc);
        var sangInfo = new Dictionary<long, SangInfo>();
        if (allKsc.Count > 0)
        {
            var kscCsv = string.Join(",", allKsc);
            foreach (DataRow r in (await CalrirenDB.DtAsync(
                $"SELECT scode,bkx,bky,bkz,bulk,bper,weight FROM sang WHERE scode IN ({kscCsv})")).Rows)
            {
                long k = Calriren.CalrirenInt(r["scode"]);
                sangInfo[k] = new SangInfo
                {
                    Bkx    = Calriren.CalrirenDec(r["bkx"]),
                    Bky    = Calriren.CalrirenDec(r["bky"]),
                    Bkz    = Calriren.CalrirenDec(r["bkz"]),
                    Bulk   = Calriren.CalrirenDec(r["bulk"]),
                    Bper   = Calriren.CalrirenDec(r["bper"]),
                    Weight = Calriren.CalrirenDec(r["weight"]),
                };
            }
        }

        // ── 3) 실제 배송 품목 확장 ───────────────────────────────────────
        var osps = new List<OspItem>();
        for (int inputIdx = 0; inputIdx < items.Count; inputIdx++)
        {
            var item = items[inputIdx];
            List<OspItem> components;
            if (ssetMap.TryGetValue(item.Scode, out var cs))
                components = cs.Select(c => new OspItem { GroupId = inputIdx, Ksc = c.ksc, Ss = c.ss, Su = item.Su, Psu = c.ss * item.Su }).ToList();
            else
                components = [new OspItem { GroupId = inputIdx, Ksc = item.Scode, Ss = 1m, Su = item.Su, Psu = item.Su }];

            // A missing sang row counts as SangInfo.Default, which has zero bulk and weight. An
            // input is kept only if at least one component has positive bulk or weight. Otherwise
            // its name, or "(scode)" when the name is empty, goes to excluded.
            if (components.Any(p =>
                {
                    var sg = sangInfo.TryGetValue(p.Ksc, out var s) ? s : SangInfo.Default;
                    return sg.Bulk > 0m || sg.Weight > 0m;
                }))
                osps.AddRange(components);
            else
                excluded.Add(string.IsNullOrEmpty(item.SName) ? $"({item.Scode})" : item.SName);
        }

        return (osps, sangInfo);
    }

    // ── 품목 규격 ─────────────────────────────────────────────────────────
    private class SangInfo
    {
        /// <summary>
        /// Bulk and Weight are per-unit values. Bper scales the bulk of every unit after the first.
        /// Bkx, Bky and Bkz are compared per axis when taking maxima.
        /// </summary>
        public decimal Bkx, Bky, Bkz, Bulk, Bper, Weight;
        /// <summary>
        /// The property returns a fresh instance on each access, with Bper 1 and all other values
        /// zero, so unknown components add no bulk or weight.
        /// </summary>
        public static SangInfo Default => new() { Bper = 1m };
    }

    // ── SP 계산 OspItem ───────────────────────────────────────────────────
    private class OspItem
    {
        public int GroupId;
        public long Ksc;
        /// <summary>
        /// Ss is the per-set quantity, Su is the ordered quantity of the input, and Psu is Ss times
        /// Su. All components of one input share the same Su.
        /// </summary>
        public decimal Ss=1m, Su, Psu;
    }

    // ── 빈 박스 적송용 bin ────────────────────────────────────────────────
    private class GroupBin
    {
        public BoxFit Box;
        /// <summary>
        /// UsedBulk and UsedWeight are running sums of the groups placed in the bin, and MaxX to
        /// MaxZ are running per-axis maxima. Box is re-chosen whenever a group is added.
        /// </summary>
        public decimal UsedBulk, UsedWeight, MaxX, MaxY, MaxZ;
        public List<int> GroupIds = [];
    }

    // ── obfee 품목 요금 ───────────────────────────────────────────────────
    private sealed class ObfeeEntry
    {
        public string Gcode { get; }
        /// <summary>
        /// Pairs of tier quantity and fee. Lookups pick the smallest Su that covers a quantity.
        /// </summary>
        public List<(long Su, decimal Gem)> Rows { get; } = [];
        public ObfeeEntry(string gcode) { Gcode = gcode; }
    }

    // ── SP 박스 적송 ──────────────────────────────────────────────────────
    private struct BoxFit
    {
        /// <summary>
        /// Values copied from one ofee/obox row: Obulk is the capacity compared against required
        /// bulk, Obx against the largest X, Ofw against weight for "201", and Ofgem is the fee
        /// charged per box.
        /// </summary>
        public decimal Obulk, Obx, Oby, Obz, Ofgem, Ofw;
        public string Ofname;
    }

    // ── SP 그룹 계산 ──────────────────────────────────────────────────────
    private async Task<(List<ShipEstimateRow> Rows, Dictionary<int, int> GroupBoxCounts)> ProcessSg1GroupAsync(
        string sg1, string shipName, List<OspItem> osps, Dictionary<long, SangInfo> sangInfo)
    {
        var rows = new List<ShipEstimateRow>();
        var groupBoxCounts = new Dictionary<int, int>();

        // Requirements of every group combined. If one box holds them, all groups share a single
        // row.
        var (allBulk, allWeight, allMaxX, allMaxY, allMaxZ) = CalcGroupReq(osps, sangInfo);

        // 전체 합산으로 단일 박스에 담기는 경우
        var total = await FindBestBoxAsync(sg1, allBulk, allWeight, allMaxX, allMaxY, allMaxZ);
        if (total.HasValue)
        {
            rows.Add(new ShipEstimateRow
            {
                Sg1      = sg1,
                ShipName = shipName,
                BoxCount = 1,
                FeePerBox = total.Value.Ofgem,
                BoxName   = total.Value.Ofname,
            });
            // Each group is reported with one box, so none of them reaches the sack threshold.
            foreach (var gid in osps.Select(p => p.GroupId).Distinct())
                groupBoxCounts[gid] = 1;
            return (rows, groupBoxCounts);
        }

        // 품목별 처리
        var epGids = osps.Select(p => p.GroupId).Distinct().ToList();
        var bigGroups = new List<(int gid, BoxFit box, int fitPerBox)>();
        var smallGids = new List<int>();

        foreach (var gid in epGids)
        {
            var gOsps            = osps.Where(p => p.GroupId == gid).ToList();
            var (gBulk, gWeight, gMx, gMy, gMz) = CalcGroupReq(gOsps, sangInfo);

            // A group that fits in some box on its own is left for bin packing rather than being
            // split.
            if (await FindBestBoxAsync(sg1, gBulk, gWeight, gMx, gMy, gMz) != null)
            {
                smallGids.Add(gid);
                continue;
            }

            // 품목 단독으로 박스에 못 들어가면 → CJ 분할 방식
            decimal uBulk = 0m, uWeight = 0m, oneMx = 0m, oneMy = 0m, oneMz = 0m;
            foreach (var p in gOsps)
            {
                var sg = sangInfo.TryGetValue(p.Ksc, out var tmp) ? tmp : SangInfo.Default;
                uBulk   += sg.Bulk   * p.Ss;
                uWeight += sg.Weight * p.Ss;
                if (sg.Bkx > oneMx) oneMx = sg.Bkx;
                if (sg.Bky > oneMy) oneMy = sg.Bky;
                if (sg.Bkz > oneMz) oneMz = sg.Bkz;
            }

            var singleBox = await FindBestBoxForSplitAsync(sg1, uBulk, uWeight, oneMx, oneMy, oneMz);
            // uBulk must be positive because the fit count divides by it. Groups with weight but
            // no bulk fall through to bin packing.
            if (singleBox.HasValue && uBulk > 0)
            {
                int byBulk   = (int)Math.Floor(singleBox.Value.Obulk   / uBulk);
                int byWeight = sg1 == "201" && uWeight > 0 && singleBox.Value.Ofw > 0
                    ? (int)Math.Floor(singleBox.Value.Ofw / uWeight)
                    : byBulk;
                // Units per box is the tighter of the bulk and weight ratios, and at least 1. For
                // example, Obulk 60000 with uBulk 7000 gives 8, and Ofw 20 with uWeight 3 gives 6,
                // so 6 are used. The weight ratio applies only for "201".
                int fitPerBox = Math.Max(1, Math.Min(byBulk, byWeight));
                bigGroups.Add((gid, singleBox.Value, fitPerBox));
            }
            else
            {
                // 단일 박스로도 못 담으면 → 혼합 그룹에 위임
                smallGids.Add(gid);
            }
        }

        // 액션 B: 대형 품목 분할
        foreach (var (gid, box, fitPerBox) in bigGroups)
        {
            var gItems = osps.Where(p => p.GroupId == gid).ToList();
            // Every component of a group shares the input's Su, so the maximum is the ordered
            // quantity. The value is 1 only when the group is empty.
            decimal totalSu = gItems.Select(p => p.Su).DefaultIfEmpty(1m).Max();
            int boxCount = (int)Math.Ceiling((double)totalSu / fitPerBox);
            groupBoxCounts[gid] = boxCount;

            for (int bi = 0; bi < boxCount; bi++)
            {
                // All boxes but the last carry fitPerBox units, and the last takes the remainder.
                // For example, Su 20 with fitPerBox 6 gives 4 boxes holding 6, 6, 6 and 2.
                decimal reqSu = bi < boxCount - 1 ? fitPerBox : totalSu - fitPerBox * (boxCount - 1);
                decimal cBulk = 0m, cWeight = 0m, cMx = 0m, cMy = 0m, cMz = 0m;
                foreach (var p in gItems)
                {
                    var sg = sangInfo.TryGetValue(p.Ksc, out var tmp) ? tmp : SangInfo.Default;
                    decimal qty = p.Ss * reqSu;
                    cBulk   += (qty - 1m) * sg.Bulk * sg.Bper + sg.Bulk;
                    cWeight += qty * sg.Weight;
                    if (sg.Bkx > cMx) cMx = sg.Bkx;
                    if (sg.Bky > cMy) cMy = sg.Bky;
                    if (sg.Bkz > cMz) cMz = sg.Bkz;
                }
                // Each chunk is re-fitted to the first box in obn order that holds it. When none
                // does, the large box chosen for the split is used.
                var bx = await FindBestBoxAsync(sg1, cBulk, cWeight, cMx, cMy, cMz) ?? box;
                rows.Add(new ShipEstimateRow { Sg1 = sg1, ShipName = shipName, BoxCount = 1, FeePerBox = bx.Ofgem, BoxName = bx.Ofname });
            }
        }

        // 액션 C: 소형 품목 빈 박스 적송
        var newRows = await BinPackGroupsAsync(smallGids, osps, sangInfo, sg1, shipName);
        rows.AddRange(newRows);
        // Every group handled by bin packing is counted as one box, whatever number of bins the
        // packing used.
        foreach (var gid in smallGids) groupBoxCounts[gid] = 1;

        return (rows, groupBoxCounts);
    }

    // ── 빈 박스 적송 ──────────────────────────────────────────────────────
    private async Task<List<ShipEstimateRow>> BinPackGroupsAsync(
        List<int> groupIds, List<OspItem> allOsps, Dictionary<long, SangInfo> sangInfo,
        string sg1, string shipName)
    {
        var bins = new List<GroupBin>();
        // Groups are sorted by combined bulk, largest first, and each is placed in the first
        // existing bin that can take it.
        var sorted = groupIds.OrderByDescending(gid =>
            CalcGroupReq(allOsps.Where(p => p.GroupId == gid), sangInfo).AccBulk).ToList();

        foreach (var gid in sorted)
        {
            var (gBulk, gWeight, gMx, gMy, gMz) = CalcGroupReq(
                allOsps.Where(p => p.GroupId == gid).ToList(), sangInfo);

            bool placed = false;
            foreach (var bin in bins)
            {
                decimal nb  = bin.UsedBulk   + gBulk;
                decimal nw  = bin.UsedWeight + gWeight;
                decimal nx  = Math.Max(bin.MaxX, gMx);
                if (nb > bin.Box.Obulk) continue;
                // The weight limit is enforced only for "201". Callers use "201" here, so bins
                // keep within the box's Ofw.
                if (sg1 == "201" && nw > bin.Box.Ofw) continue;
                if (nx > bin.Box.Obx) continue;
                // Y and Z are passed as 0 because the box lookup compares only bulk, X length and
                // weight. A bin whose new totals fit can move to a different box in obn order.
                var newBox = await FindBestBoxAsync(sg1, nb, nw, nx, 0, 0);
                if (newBox == null) continue;
                bin.GroupIds.Add(gid);
                bin.UsedBulk = nb; bin.UsedWeight = nw;
                bin.MaxX = nx; bin.MaxY = Math.Max(bin.MaxY, gMy); bin.MaxZ = Math.Max(bin.MaxZ, gMz);
                bin.Box = newBox.Value;
                placed = true;
                break;
            }

            if (!placed)
            {
                // A group that fits no box on its own opens a bin in the largest box. If sg1 has
                // no ofee rows at all, no bin or row is produced for the group.
                var newBox = await FindBestBoxAsync(sg1, gBulk, gWeight, gMx, gMy, gMz)
                          ?? await FindLargestBoxAsync(sg1);
                if (newBox != null)
                    bins.Add(new GroupBin { GroupIds = [gid], Box = newBox.Value,
                        UsedBulk = gBulk, UsedWeight = gWeight, MaxX = gMx, MaxY = gMy, MaxZ = gMz });
            }
        }

        return [.. bins.Select(b => new ShipEstimateRow
        {
            Sg1 = sg1, ShipName = shipName, BoxCount = 1,
            FeePerBox = b.Box.Ofgem, BoxName = b.Box.Ofname,
        })];
    }

    // ── 그룹 소요량 계산 ──────────────────────────────────────────────────
    private static (decimal AccBulk, decimal AccWeight, decimal MaxX, decimal MaxY, decimal MaxZ)
        CalcGroupReq(IEnumerable<OspItem> osps, Dictionary<long, SangInfo> sangInfo)
    {
        decimal ab = 0m, aw = 0m, mx = 0m, my = 0m, mz = 0m;
        foreach (var p in osps)
        {
            var sg = sangInfo.TryGetValue(p.Ksc, out var tmp) ? tmp : SangInfo.Default;
            // The first unit counts its full Bulk, and each further unit counts Bulk times Bper.
            // For example, Bulk 1000, Bper 0.8 and Psu 3 give 2 × 800 + 1000 = 2600. With Bper 1
            // the total is linear.
            ab += (p.Psu - 1m) * sg.Bulk * sg.Bper + sg.Bulk;
            aw += p.Psu * sg.Weight;
            if (sg.Bkx > mx) mx = sg.Bkx;
            if (sg.Bky > my) my = sg.Bky;
            if (sg.Bkz > mz) mz = sg.Bkz;
        }
        return (ab, aw, mx, my, mz);
    }

    // ── 적합 박스 찾기 (obox + ofee) ─────────────────────────────────────
    private async Task<BoxFit?> FindBestBoxAsync(string sg1, decimal needBulk, decimal needWeight,
        decimal maxX, decimal maxY, decimal maxZ)
    {
        // Rows come in obn order, and the first row that passes the checks is returned. Only bulk,
        // X length and, for "201", weight are compared. Returns null when no row passes.
        var dt = await CalrirenDB.DtAsync(
            """
            SELECT F.ofname,F.ofgem,F.ofw,B.obx,B.oby,B.obz,B.obulk
            FROM ofee F LEFT JOIN obox B ON F.obn=B.obn
            WHERE F.sg1=@sg1
            ORDER BY F.obn
            """, ("@sg1", sg1));

        foreach (DataRow r in dt.Rows)
        {
            decimal obulk = Calriren.CalrirenDec(r["obulk"]);
            decimal obx   = Calriren.CalrirenDec(r["obx"]);
            decimal ofw   = Calriren.CalrirenDec(r["ofw"]);
            if ((obulk < needBulk) ||
                (obx < maxX) ||
                (sg1 == "201" && ofw < needWeight))
                continue;

            return new BoxFit
            {
                Obulk = obulk,
                Obx   = obx,
                Oby   = Calriren.CalrirenDec(r["oby"]),
                Obz   = Calriren.CalrirenDec(r["obz"]),
                Ofgem = Calriren.CalrirenDec(r["ofgem"]),
                Ofw   = ofw,
                Ofname = Calriren.CalrirenNull(r["ofname"]),
            };
        }
        return null;
    }

    // ── 분할용 박스 찾기 (큰 박스부터) ───────────────────────────────────
    private async Task<BoxFit?> FindBestBoxForSplitAsync(string sg1, decimal unitBulk, decimal unitWeight,
        decimal maxX, decimal maxY, decimal maxZ)
    {
        // Same checks as FindBestBoxAsync, but with rows ordered by obulk descending. The result
        // is therefore the largest box that can hold one set, which maximizes units per box.
        var dt = await CalrirenDB.DtAsync(
            """
            SELECT F.ofname,F.ofgem,F.ofw,B.obx,B.oby,B.obz,B.obulk
            FROM ofee F LEFT JOIN obox B ON F.obn=B.obn
            WHERE F.sg1=@sg1
            ORDER BY B.obulk DESC
            """, ("@sg1", sg1));

        foreach (DataRow r in dt.Rows)
        {
            decimal obulk = Calriren.CalrirenDec(r["obulk"]);
            decimal obx   = Calriren.CalrirenDec(r["obx"]);
            decimal ofw   = Calriren.CalrirenDec(r["ofw"]);
            if ((obulk < unitBulk) ||
                (obx < maxX) ||
                (sg1 == "201" && ofw < unitWeight))
                continue;

            return new BoxFit
            {
                Obulk = obulk,
                Obx   = obx,
                Oby   = Calriren.CalrirenDec(r["oby"]),
                Obz   = Calriren.CalrirenDec(r["obz"]),
                Ofgem = Calriren.CalrirenDec(r["ofgem"]),
                Ofw   = ofw,
                Ofname = Calriren.CalrirenNull(r["ofname"]),
            };
        }
        return null;
    }

    // ──가장 큰 박스 조회 ─────────────────────────────────────────────────
    private async Task<BoxFit?> FindLargestBoxAsync(string sg1)
    {
        // Returns the single row with the highest obulk for sg1, with no fit check. Returns null
        // only when sg1 has no ofee rows.
        var dt = await CalrirenDB.DtAsync(
            """
            SELECT F.ofname,F.ofgem,F.ofw,B.obx,B.oby,B.obz,B.obulk
            FROM ofee F LEFT JOIN obox B ON F.obn=B.obn
            WHERE F.sg1=@sg1
            ORDER BY B.obulk DESC LIMIT 1
            """, ("@sg1", sg1));
        if (dt.Rows.Count == 0) return null;
        var r = dt.Rows[0];
        return new BoxFit
        {
            Obulk  = Calriren.CalrirenDec(r["obulk"]),
            Obx    = Calriren.CalrirenDec(r["obx"]),  Oby   = Calriren.CalrirenDec(r["oby"]),  Obz   = Calriren.CalrirenDec(r["obz"]),
            Ofgem  = Calriren.CalrirenDec(r["ofgem"]), Ofw  = Calriren.CalrirenDec(r["ofw"]),
            Ofname = Calriren.CalrirenNull(r["ofname"]),
        };
    }

    // ── 마대(221) 계산 ────────────────────────────────────────────────────
    private async Task<List<ShipEstimateRow>> CalcMadaeAsync(
        List<OspItem> osps, Dictionary<long, SangInfo> sangInfo)
    {
        const string sg1 = "221"; // 마대
        const decimal maxWeightPerMadae = 25m;   // 마대 최대 25 Kg
        // The bulk cap per sack, applied together with the weight cap. Whichever limit needs more
        // sacks sets the count.
        const decimal maxBulkPerMadae   = 139655m;

        string shipName = ShippingCostService.GetShipName(sg1);
        var rows = new List<ShipEstimateRow>();

        foreach (var group in osps.GroupBy(p => p.GroupId))
        {
            var gOsps = group.ToList();
            decimal totalWeight = 0m, totalBulk = 0m;

            foreach (var p in gOsps)
            {
                var sg = sangInfo.TryGetValue(p.Ksc, out var tmp) ? tmp : SangInfo.Default;
                totalWeight += p.Psu * sg.Weight;
                // A zero quantity adds no bulk here, so an empty component does not count the
                // first-unit Bulk.
                totalBulk   += p.Psu > 0 ? (p.Psu - 1m) * sg.Bulk * sg.Bper + sg.Bulk : 0m;
            }

            // The sack count is the larger of the weight and bulk ratios, rounded up, and at least
            // 1. For example, a total weight of 60 against 25 gives ceil(2.4) = 3 sacks.
            int madaeCount = Math.Max(1, (int)Math.Max(
                Math.Ceiling((double)totalWeight / (double)maxWeightPerMadae),
                Math.Ceiling((double)totalBulk   / (double)maxBulkPerMadae)));

            int maxSu = (int)Math.Ceiling((double)(gOsps.Select(p => p.Su).DefaultIfEmpty(1m).Max()));
            // Units are spread as evenly as possible, with the earlier sacks taking one extra
            // each. For example, 7 units in 3 sacks gives 3, 2 and 2.
            int basePerMadae = maxSu / madaeCount;
            int remainder    = maxSu % madaeCount;

            for (int mi = 0; mi < madaeCount; mi++)
            {
                decimal madaeSu   = basePerMadae + (mi < remainder ? 1 : 0);
                // When there are more sacks than units, base is 0. The sacks that would get
                // nothing are priced as holding one unit.
                if (madaeSu <= 0) madaeSu = 1;

                decimal mBulk = 0m, mWeight = 0m;
                foreach (var p in gOsps)
                {
                    var sg      = sangInfo.TryGetValue(p.Ksc, out var tmp) ? tmp : SangInfo.Default;
                    decimal qty = p.Ss * madaeSu;
                    mBulk   += qty > 0 ? (qty - 1m) * sg.Bulk * sg.Bper + sg.Bulk : 0m;
                    mWeight += qty * sg.Weight;
                }

                // For "221" the lookup checks bulk only, because weight is compared only for "201"
                // and X is passed as 0. When no box fits, the fixed fee and name below are used.
                var madaeBox    = await FindBestBoxAsync(sg1, mBulk, mWeight, 0, 0, 0);
                decimal fee     = madaeBox?.Ofgem ?? 8000m;
                string boxName  = madaeBox?.Ofname ?? "마대(대)";

                rows.Add(new ShipEstimateRow
                {
                    Sg1 = sg1, ShipName = shipName, BoxCount = 1,
                    FeePerBox = fee, BoxName = boxName,
                });
            }
        }

        return rows;
    }

    // ── 배송 구분 이름 ────────────────────────────────────────────────────
    public static string GetShipName(string sg1) => sg1 switch
    {
        "101" => "경동택배(대)",
        "102" => "대신화물",
        "201" => "CJ택배",
        "202" => "우체국",
        "211" => "경동택배(소)",
        "221" => "경동(마대)",
        "301" => "용달배송",
        "302" => "자체배송",
        _     => sg1,
    };
}
