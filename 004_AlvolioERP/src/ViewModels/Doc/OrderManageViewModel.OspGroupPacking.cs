/*
 * Packs the order lines of one carrier group into numbered shipping boxes or sacks and logs a
 * shipping row for each box or sack. ProcessAutoSg1OspGroupAsync first tries one box for the whole
 * group. Failing that, it classifies each OsanItem as small or oversized, splits the oversized
 * ones by a per-box quantity, and bin-packs the rest with BinPackOspBestFitAsync.
 * ProcessMadaeGroupAsync sacks group 221 by weight and volume limits. Both hand the next box
 * number to AddOrdbgRow and to every OspRow of that box, and return the number after the last one
 * used, so callers chain it from group to group.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio;
using Alvolio.ERP.Common;
using Alvolio.ERP.Models;
using Alvolio.ERP.Views;
using Alvolio.Windows;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Alvolio.ERP.ViewModels.Doc;

/// <summary>
/// 그룹운송방식별 자동 포장 처리.
/// 내부 헬퍼: OSP 그룹 단위 포장 계산/배치.
/// </summary>
public partial class OrderManageViewModel : ObservableObject
{
    /// <summary>
    /// Returns the next unused box number and the OspRows built. Every AddOrdbgRow call uses up
    /// exactly one number, and each OsanItem's Ock is set to the first box it went into.
    /// </summary>
    private async Task<(int NextOck, List<OspRow> Rows)>
        ProcessAutoSg1OspGroupAsync(
            string sg1, List<OspMem> osps,
            Dictionary<long, SangInfo> sangInfo, int nextOck, string dateStr)
    {
        var rows = new List<OspRow>();
        ApplyShipDefaults(sg1);
        // When no ShipKindCode matches, the raw group code is used as the display name.
        string shipName = ShipKindCode.All().FirstOrDefault(s => s.Code == sg1)?.Name ?? sg1;

        // Big-Node 통합 검색: SG1 아래 모든 OSAN(부모 가리지 않고) 합산하여 검색
        var (totalNet, vl, wgt, bkx, bky) = CalcOspGroupRequirements(osps, sangInfo);

        // One search over the summed needs of every osp in the group. A hit packs the whole group
        // into a single box and skips all per-osan logic.
        var totalBox = await FindBestBoxAsync(sg1, totalNet, vl, wgt, bkx, bky);

        // 통합 박스에 다 들어가면 즉시 배정
        if (totalBox.HasValue)
        {
            // 통합 박스 배정 시 해당 Osan 전체(원전표 포함)의 Ock을 동일하게 맞춰 분할 방지
            foreach (var o in osps.Select(p => p.ParentOsan).Distinct())
                o.Ock = nextOck;

            // Only one shipping row is logged on this path, so the whole group uses a single box
            // number.
            AddOrdbgRow(sg1, shipName,
                nextOck, 1, totalBox.Value.Ofgem, dateStr,
                totalBox.Value.Ofname,
                totalBox.Value.Obn,
                totalBox.Value.Obname);

            foreach (var p in osps)
                rows.Add(MakeOspRow(p, nextOck));

            return (nextOck + 1, rows);
        }

        // 통합 박스로 안 맞으면 원전표(OSAN)별로 쪼개서 계산
        var allOsan = osps.Select(p => p.ParentOsan).Distinct().ToList();
        // bigOsans keep the split box found for them and how many osan units fit per box;
        // smallOsans go to bin packing below.
        var bigOsans = new List<(OsanItem osan, BoxFit box, int fitPerBox)>();
        var smallOsans = new List<OsanItem>();
        foreach (var osan in allOsan)
        {
            var ownOsps = osps.Where(p => p.ParentOsan == osan).ToList();
            var (osanNet, osanVl, osanWgt, osanBkx, osanBky) =
                CalcOspGroupRequirements(ownOsps, sangInfo);

            var osanBox = await FindBestBoxAsync(sg1, osanNet, osanVl, osanWgt, osanBkx, osanBky);
            // An osan that fits a box on its own is not boxed alone here; it goes to bin packing
            // so it can share a box with others.
            if (osanBox.HasValue)
            {
                // 빅노드지만 개별 박스도 들어가는 원전표 → 작은 아웃박스에 우선 배치
                smallOsans.Add(osan);
                continue;
            }
            // 개별 박스에도 안 들어가는 대형 원전표 → 박스당 수량 배열 계산
            decimal unitBulk = 0, unitWeight = 0;
            decimal maxBkx = 0, maxBky = 0, maxBkz = 0;
            // unitBulk and unitWeight are the bulk and weight of one osan unit, each product's
            // value times its Ss. The maxima bound the item size the split box must take.
            foreach (var p in ownOsps)
            {
                var si = sangInfo.TryGetValue(p.Ksc, out var v) ? v : SangInfo.Default;
                unitBulk += si.Bulk * p.Ss;
                unitWeight += si.Weight * p.Ss;
                if (si.Bkx > maxBkx) maxBkx = si.Bkx;
                if (si.Bky > maxBky) maxBky = si.Bky;
                if (si.Bkz > maxBkz) maxBkz = si.Bkz;
            }
            var splitBox = await FindBestBoxForSplitAsync(sg1, unitBulk, unitWeight, maxBkx, maxBky, maxBkz);
            if (splitBox.HasValue && unitBulk > 0)
            {
                // perBoxN is how many osan units fit by bulk, and group 201 also applies a weight
                // bound. E.g. Obulk 1000 and unitBulk 300 give 3; Ofw 20 and unitWeight 8 give 2,
                // so fitPerBox is 2.
                int perBoxN = (int)Math.Floor((double)splitBox.Value.Obulk / (double)unitBulk);
                int perBoxFw = (sg1 == "201" && unitWeight > 0 && splitBox.Value.Ofw > 0)
                    ? (int)Math.Floor((double)splitBox.Value.Ofw / (double)unitWeight) : perBoxN;
                // Math.Max keeps at least one unit per box, even when a single unit exceeds the
                // box's bulk or weight.
                int fitPerBox = Math.Max(1, Math.Min(perBoxN, perBoxFw));
                if (fitPerBox >= 1)
                    bigOsans.Add((osan, splitBox.Value, fitPerBox));
                else
                    smallOsans.Add(osan); // 하나도 안 들어가면 bin-pack으로 폴백
            }
            else
                smallOsans.Add(osan); // 대형 박스에도 없으면 bin-pack으로 폴백
        }

        // 대형 원전표: 개별 박스당 수량 배열로 박스 나누어 포장
        foreach (var (osan, box, fitPerBox) in bigOsans)
        {
            var ownOsps = osps.Where(p => p.ParentOsan == osan).ToList();
            // Rounded up so that the remainder gets its own box.
            int boxCount = (int)Math.Ceiling((double)osan.Osu / fitPerBox);
            // The osan records its first box number; its later boxes take the numbers that follow.
            osan.Ock = nextOck;
            // 박스 검색용 치수: 모든 상품의 최대값
            decimal unitWeight = 0, unitBulk = 0, maxBkz = 0;
            // Here unitWeight and unitBulk collect the largest Bkx and Bky among the osan's
            // products. Together with maxBkz they are passed as the size arguments of the per-box
            // search.
            foreach (var p in ownOsps)
            {
                var si = sangInfo.TryGetValue(p.Ksc, out var v) ? v : SangInfo.Default;
                if (si.Bkx > unitWeight) unitWeight = si.Bkx;
                if (si.Bky > unitBulk) unitBulk = si.Bky;
                if (si.Bkz > maxBkz) maxBkz = si.Bkz;
            }

            for (int i = 0; i < boxCount; i++)
            {
                // Every box but the last holds fitPerBox units, and the last takes the rest. E.g.
                // Osu 7 with fitPerBox 3 gives 3, 3 and 1.
                decimal boxOsu = i < boxCount - 1
                    ? fitPerBox
                    : osan.Osu - fitPerBox * (boxCount - 1);

                // 이 박스에 실제 들어가는 수량 기준으로 박스 재선정 (비정상적으로 큰 박스 방지)
                decimal boxNet = 0, boxWeight = 0;
                foreach (var p in ownOsps)
                {
                    var si = sangInfo.TryGetValue(p.Ksc, out var v) ? v : SangInfo.Default;
                    var pi = p.Ss * boxOsu;
                    // The first unit counts at full Bulk and each further unit at Bulk times Bper.
                    // E.g. 4 units of Bulk 100 with Bper 0.5 give 100 + 3×50 = 250.
                    boxNet += (pi - 1) * si.Bulk * si.Bper + si.Bulk;
                    boxWeight += pi * si.Weight;
                }
                // The search is repeated per box, so a lightly filled last box can get a smaller
                // box. If nothing matches, the split box found earlier is used.
                var thisBox = (await FindBestBoxAsync(sg1, boxNet, boxWeight, unitWeight, unitBulk, maxBkz)).GetValueOrDefault(box);

                AddOrdbgRow(sg1, shipName, nextOck, 1,
                    thisBox.Ofgem, dateStr,
                    thisBox.Ofname,
                    thisBox.Obn,
                    thisBox.Obname);

                foreach (var p in ownOsps)
                {
                    // Psu is this product's quantity in this box: Ss times the osan units placed
                    // in it.
                    rows.Add(new OspRow
                    {
                        Okey = p.Okey,
                        Scode = p.ParentOsan.Scode ?? p.Ksc,
                        Xkey = Xkey ?? "",
                        Sn = ++_ospSnCounter,
                        No1 = nextOck,
                        Ksc = p.Ksc,
                        Ss = p.Ss,
                        Osu = p.Osu,
                        Psu = p.Ss * boxOsu,
                        Sg1 = sg1
                    });
                }
                nextOck++;
            }
        }

        // 일반/소형 원전표: bin-pack으로 박스에 담음
        var bins = await BinPackOspBestFitAsync(smallOsans, osps, sangInfo, sg1);
        foreach (var bin in bins)
        {
            foreach (var o in bin.Items)
                o.Ock = nextOck;

            AddOrdbgRow(sg1, shipName, nextOck, 1,
                bin.Box.Value.Ofgem, dateStr,
                bin.Box.Value.Ofname,
                bin.Box.Value.Obn,
                bin.Box.Value.Obname);

            // Rows come from the whole group, filtered by bin membership, so every osp of an osan
            // lands in the same box. An osan that BinPackOspBestFitAsync left out of every bin
            // gets no row here.
            foreach (var p in osps.Where(o => bin.Items.Contains(o.ParentOsan)).ToList())
                rows.Add(MakeOspRow(p, nextOck));

            nextOck++;
        }

        return (nextOck, rows);
    }

    // ---------------------------------------------------------------
    // 경동(마대) 그룹: 아웃박스 없이 마대 단위로만 포장.
    // 마대 하나당 최대 포장력을 넘으면 전표 단위로 쪼개 추가 마대 생성.
    // ---------------------------------------------------------------
    private async Task<(int NextOck, List<OspRow> Rows)>
        ProcessMadaeGroupAsync(
            List<OspMem> osps,
            Dictionary<long, SangInfo> sangInfo, int nextOck, string dateStr)
    {
        var rows = new List<OspRow>();
        ApplyShipDefaults("221");
        // A fixed label is used when 221 is missing from ShipKindCodes.
        string shipName = ShipKindCodes.FirstOrDefault(s => s.Code == "221")?.Name ?? "경동(마대)";

        // Each osan is sacked on its own; osans are never combined into one sack.
        foreach (var grp in osps.GroupBy(p => p.ParentOsan))
        {
            var osan = grp.Key;
            var ownOsps = grp.ToList();

            // 한 마대의 최대 포장력
            const double madaeNetLimit = 25;
            // The sack count is the larger of the weight and volume ratios against these two
            // limits.
            const double madaeVolLimit = 139655;

            // Totals use each osp's Psu. An osp with Psu 0 adds no volume, instead of going
            // through the first-unit formula.
            decimal ownNet = 0, ownVl = 0;
            foreach (var p in ownOsps)
            {
                var si = sangInfo.TryGetValue(p.Ksc, out var v) ? v : SangInfo.Default;
                ownNet += p.Psu * si.Weight;
                ownVl += p.Psu > 0 ? (p.Psu - 1) * si.Bulk * si.Bper + si.Bulk : 0;
            }
            // E.g. ownNet 60 gives ceil(2.4) = 3 by weight, and a small volume gives 1, so 3
            // sacks. Max(1, …) keeps one sack when both totals are zero.
            int madaeCount = Math.Max(1, (int)Math.Max(
                Math.Ceiling((double)ownNet / madaeNetLimit),
                Math.Ceiling((double)ownVl / madaeVolLimit)));

            int osanTotal = (int)osan.Osu;
            madaeCount = Math.Max(1, Math.Min(madaeCount, osanTotal));
            int basePerMadae = osanTotal / madaeCount;
            // Units are spread so that the first remainder sacks get one extra: Osu 10 over 3
            // sacks gives 4, 3, 3. The sack count never exceeds the truncated Osu, so no sack
            // is left empty.
            int remainder = osanTotal % madaeCount;

            osan.Sg1 = "221";
            // The osan records the number of its first sack.
            osan.Ock = nextOck;

            for (int m = 0; m < madaeCount; m++)
            {
                decimal binOsanCount = basePerMadae + (m < remainder ? 1 : 0);
                decimal binNet = 0, binVl = 0;
                foreach (var p in ownOsps)
                {
                    var si = sangInfo.TryGetValue(p.Ksc, out var v) ? v : SangInfo.Default;
                    var pi = binOsanCount * p.Ss;
                    binVl += pi > 0 ? (pi - 1) * si.Bulk * si.Bper + si.Bulk : 0;
                    binNet += pi * si.Weight;
                }
                // The sack is searched with the per-sack volume and weight and no size limits.
                // Without a match, the fixed fee and name below are used and the bundle fields
                // become 0 and empty.
                var madaeBox = await FindBestBoxAsync("221", binVl, binNet, 0, 0, 0);
                decimal madaeFee = madaeBox?.Ofgem ?? 8000;
                string madaeName = madaeBox?.Ofname ?? "마대(대)";

                AddOrdbgRow("221", shipName, nextOck, 1, madaeFee, dateStr, madaeName,
                    madaeBox?.Obn ?? 0, madaeBox?.Obname ?? "");

                foreach (var p in ownOsps)
                {
                    rows.Add(new OspRow
                    {
                        Okey = p.Okey,
                        Scode = osan.Scode ?? p.Ksc,
                        Xkey = Xkey ?? "",
                        Sn = ++_ospSnCounter,
                        No1 = nextOck,
                        Ksc = p.Ksc,
                        Ss = p.Ss,
                        Osu = p.Osu,
                        Psu = binOsanCount * p.Ss,
                        Sg1 = "221"
                    });
                }
                nextOck++;
            }
        }
        return (nextOck, rows);
    }

    // OSP 1행 생성
    private OspRow MakeOspRow(OspMem p, int no1) => new()
    {
        Okey = p.Okey,
        Scode = p.ParentOsan.Scode ?? p.Ksc,
        Xkey = Xkey ?? "",
        Sn = ++_ospSnCounter,
        No1 = no1,
        Ksc = p.Ksc,
        Ss = p.Ss,
        Osu = p.Osu,
        Psu = p.Psu,
        Sg1 = p.Sg1
    };

    /// <summary>
    /// 101 운송그룹: 원전표 1건의 모든 상품이 obfee에 수량별 운임이 있으면
    /// 상품별 obfee MAX(su)를 한도로 묶음 수량을 자동 계산한다.
    /// 원전표 1건 = 아웃박스 1건(묶음)이므로 bundleCount = 박스 수.
    /// 모든 상품에 obfee MAX(su)가 있으면 (true, maxBundles, feePerBundle) 반환.
    /// 하나라도 없으면 (false, 1, 0).
    /// </summary>
    private async Task<(bool HasObfee, int BundleCount, decimal FeePerBundle)>
        Calc101OsanBundlesAsync(IReadOnlyList<OspMem> ownOsps)
    {
        // An empty list reports no fee data.
        if (ownOsps.Count == 0) return (false, 1, 0);

        int maxBundles = 1;
        bool allHaveObfee = true;

        foreach (var p in ownOsps)
        {
            // A product with no positive Ksc, no obfee row for group 101, or a non-positive
            // maximum su stops the scan, and the whole osan then reports no fee data.
            if (p.Ksc <= 0) { allHaveObfee = false; break; }
            long qty = (long)Math.Ceiling(p.Psu);
            var dtMax = await CalrirenDB.DtAsync(
                "SELECT MAX(su) AS mxsu FROM obfee WHERE scode=@ksc AND gcode=101",
                ("@ksc", p.Ksc));
            if (dtMax.Rows.Count == 0 || dtMax.Rows[0]["mxsu"] is DBNull) { allHaveObfee = false; break; }
            long mxSu = Convert.ToInt64(dtMax.Rows[0]["mxsu"]);
            if (mxSu <= 0) { allHaveObfee = false; break; }
            // bundles is how many bundles of at most mxSu this product needs, and the osan takes
            // the largest count across its products. E.g. Psu 25 with max su 10 needs 3, and Psu 8
            // with max su 10 needs 1, so maxBundles is 3.
            int bundles = qty <= mxSu ? 1 : (int)Math.Ceiling((double)qty / mxSu);
            if (bundles > maxBundles) maxBundles = bundles;
        }

        if (!allHaveObfee) return (false, 1, 0);

        decimal feePerBundle = 0;
        foreach (var p in ownOsps)
        {
            // Each product's rounded-up quantity is divided evenly over maxBundles and rounded up
            // again: 25/3 gives 9 and 8/3 gives 3.
            long qtyPerBundle = (long)Math.Ceiling(
                (long)Math.Ceiling(p.Psu) / (double)maxBundles);
            // Takes the gem of the smallest su tier at or above that per-bundle quantity;
            // feePerBundle sums these over all products.
            var dtFee = await CalrirenDB.DtAsync(
                "SELECT gem FROM obfee WHERE scode=@ksc AND gcode=101 AND su>=@qty ORDER BY su LIMIT 1",
                ("@ksc", p.Ksc), ("@qty", qtyPerBundle));
            // If no tier reaches the quantity, the osan reports no fee data.
            if (dtFee.Rows.Count == 0) return (false, 1, 0);
            feePerBundle += Calriren.CalrirenDec(dtFee.Rows[0]["gem"]);
        }

        return (true, maxBundles, feePerBundle);
    }

    // 원전표들을 처음으로 맞는 박스에 배치 (First-Fit Decreasing)
    private async Task<List<AutoBin>> BinPackOspBestFitAsync(
        List<OsanItem> osans,
        List<OspMem> allOsps,
        Dictionary<long, SangInfo> sangInfo,
        string sg1)
    {
        var bins = new List<AutoBin>();

        // 부피가 큰 모델부터 먼저 배치 (First-Fit Decreasing)
        var sorted = osans.OrderByDescending(o =>
            allOsps.Where(p => p.ParentOsan == o).Sum(p => CalcSingleOspBulk(p, sangInfo))
        ).ToList();

        // Osans are handled in descending order of their summed CalcSingleOspBulk values, so
        // larger ones are placed first.
        foreach (var osan in sorted)
        {
            bool placed = false;

            // 현재 만들어진 모든 박스를 순회하면서 넣을 수 있는지 검사
            foreach (var bin in bins)
            {
                // Fit is tested by recomputing the needs of the bin's current osans plus the
                // candidate and searching a box for that combined set. A bin's box can therefore
                // grow as items are added.
                var testOsans = new List<OsanItem>(bin.Items) { osan };
                var ownOsps = allOsps.Where(p => testOsans.Contains(p.ParentOsan)).ToList();
                var (net, vl, wgt, bkx, bky) = CalcOspGroupRequirements(ownOsps, sangInfo);
                var fit = await FindBestBoxAsync(sg1, net, vl, wgt, bkx, bky);

                if (fit.HasValue)
                {
                    bin.Items.Add(osan);
                    // The bin takes the box found for its new contents, so the box always matches
                    // everything already in it.
                    bin.Box = fit.Value; // 새 박스 크기에 맞춰 갱신
                    placed = true;
                    // First fit: the osan goes into the earliest bin that can hold it, and later
                    // bins are not tried.
                    break; // 배치를 마쳤으니 다음 건으로 넘어감
                }
            }

            // 기존 박스 중 어디에도 넣을 수 없다면 해당 건이 들어갈 수 있는 최소 박스를 '새로 개봉'함
            if (!placed)
            {
                // Opens a new bin with the best box for this osan alone.
                var ownOsps = allOsps.Where(p => p.ParentOsan == osan).ToList();
                var (net, vl, wgt, bkx, bky) = CalcOspGroupRequirements(ownOsps, sangInfo);
                var fit = await FindBestBoxAsync(sg1, net, vl, wgt, bkx, bky);
                if (fit.HasValue)
                {
                    bins.Add(new AutoBin { Items = [osan], Box = fit.Value });
                }
                else
                {
                    // When the osan alone fits no box, it gets the group's largest box. If no box
                    // exists at all, the osan is left out of every bin.
                    var largest = await FindLargestBoxAsync(sg1);
                    if (largest.HasValue)
                    {
                        bins.Add(new AutoBin { Items = [osan], Box = largest.Value });
                    }
                }
            }
        }
        // Bins keep the order they were opened in, which becomes the order of box numbers in the
        // caller.
        return bins;
    }
}
