/*
 * Assigns box numbers (Ock) to the order items of one shipment type and appends one freight row
 * per box to Ordbgs. ProcessAutoSg1GroupAsync first tries to fit the whole group into one box
 * using CalcGroupRequirements and FindBestBoxAsync. If that fails, it sorts items into those that
 * need several boxes each and those packed together by BinPackBestFitAsync, passing the running
 * box number along and returning the next free one. Box candidates come from the ofee/obox rows of
 * the shipment type, and item sizes come from the sang map built by LoadSangInfoAsync.
 * CalcObwRateAsync prices a shipment either from per-component obfee tiers over the rows built by
 * BuildOspInMemoryAsync, or from obw volume and weight tiers.
 */
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alvolio.ERP.Models;

namespace Alvolio.ERP.ViewModels.Doc;

// ════════════════════════════════════════════════════════════
// OrderManage — 注文管理 (MVVM)
// ERP 原始參考: oper_12901a.cs (注文管理)
// ════════════════════════════════════════════════════════════

/// <summary>
/// 注文管理 ViewModel。
/// </summary>
public partial class OrderManageViewModel : ObservableObject
{
    // ══════════════════════════════════════════════════════════
    // Private Helper Methods
    // ══════════════════════════════════════════════════════════

    // ════════════════════════════════════════════════════════
    // B-10: AutoAssignByShipTypeAsync (ERP 行 639~751)
    // ERP 原始碼: oper_12901a.cs 行 639~751
    //
    // 流程:
    // ① 整組需求可放進一箱 → 全部同一箱
    // ② 否則逐項檢查: 單項整批放得下 → 小件; 只放得下單個 → 大件 (分多箱)
    // ③ 大件: 1 OSAN = 多箱
    // ④ 小件: BinPackBestFit 裝箱
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// 依 sg1 自動配船 (ERP 行 639~751)。
    /// </summary>
    private async Task<int> ProcessAutoSg1GroupAsync(string sg1, List<OsanItem> items,
        Dictionary<long, SangInfo> sangInfo, int nextOck, string dateStr)
    {
        // ERP 行 711~715: 船種特殊規則
        ApplyShipDefaults(sg1);

        // ERP 行 573: 船種名稱
        string shipName = ShipKindCode.All().FirstOrDefault(s => s.Code == sg1)?.Name ?? sg1;

        // ① (ERP 行 639) 計算整組需求
        var (needBulk, needWeight, maxX, maxY, maxZ) = CalcGroupRequirements(items, sangInfo);

        // ② (ERP 行 644) 找可容納整組的箱子
        var bestForGroup = await FindBestBoxAsync(sg1, needBulk, needWeight, maxX, maxY, maxZ);

        // FindBestBoxAsync returns null when no box of this shipment type passes its volume, width
        // and (for type 201) weight checks, so a non-null result means every item shares box
        // number nextOck.
        if (bestForGroup != null)
        {
            // 整組放得下 → 都在同 1 箱
            foreach (var osan in items)
            {
                osan.Ock = nextOck;
            }
            // One freight row with bsu 1 covers the whole group; its fee is the box's ofgem, and
            // ofname, obn and obname label the row.
            AddOrdbgRow(sg1, shipName, nextOck, bsu: 1,
                g3PerBox: bestForGroup.Value.Ofgem, dateStr: dateStr,
                ofname: bestForGroup.Value.Ofname,
                obn: bestForGroup.Value.Obn, obname: bestForGroup.Value.Obname);
            // Returns the next unused box number so the caller can keep numbering boxes across
            // shipment types.
            return nextOck + 1;
        }

        // ③ (ERP 行 654~683) OSAN 個別檢查 → 大箱 / 小箱分型
        var bigItems   = new List<(OsanItem osan, BoxFit box, int fitPerBox)>();
        var smallItems = new List<OsanItem>();

        // Each item is judged alone: if all its units fit one box it joins the shared packing
        // list, otherwise it is tested for splitting across several boxes.
        foreach (var osan in items)
        {
            // Items with no Scode, or whose Scode has no sang row, fall back to SangInfo.Default.
            var sang = osan.Scode.HasValue && sangInfo.TryGetValue(osan.Scode.Value, out var si)
                ? si : SangInfo.Default;

            // The first unit counts its full Bulk and each further unit adds Bulk×Bper, e.g. Osu
            // 3, Bulk 10, Bper 0.5 gives 2×10×0.5+10 = 20; weight is simply Osu×Weight.
            decimal totalBw = (osan.Osu - 1) * sang.Bulk * sang.Bper + sang.Bulk;
            decimal totalW  = osan.Osu * sang.Weight;

            var box = await FindBestBoxAsync(sg1, totalBw, totalW, sang.Bkx, sang.Bky, sang.Bkz);
            if (box != null)
            {
                smallItems.Add(osan);
            }
            else
            {
                // The whole quantity fits no box, so this looks for the largest box that holds a
                // single unit; that box's obulk then caps how many units go into each box.
                var maxBox = await FindBestBoxForSplitAsync(sg1, sang.Bulk, sang.Weight, sang.Bkx, sang.Bky, sang.Bkz);
                // Items that fit no box even as a single unit still go to smallItems, where
                // BinPackBestFitAsync can fall back to the largest box.
                if (maxBox != null)
                {
                    // A fit of 0 means one unit already exceeds the box's obulk under
                    // CalcFitPerBox's own test, so the item goes back to bin packing instead.
                    int fit = CalcFitPerBox(sang.Bulk, sang.Bper, maxBox.Value.Obulk);
                    if (fit > 0)
                        bigItems.Add((osan, maxBox.Value, fit));
                    else
                        smallItems.Add(osan);
                }
                else
                    smallItems.Add(osan);
            }
        }

        // ④ (ERP 行 686~710) 大箱: 1 OSAN = 多箱
        foreach (var (osan, box, fitPerBox) in bigItems)
        {
            // For example, Osu 10 with fitPerBox 4 gives Ceiling(2.5) = 3 boxes; the row records
            // bsu 3 and nextOck advances by 3, reserving those numbers.
            int boxCount = (int)Math.Ceiling(osan.Osu / (decimal)fitPerBox);
            // The item is stamped with only the first of its reserved box numbers.
            osan.Ock = nextOck;
            AddOrdbgRow(sg1, shipName, nextOck, bsu: boxCount,
                g3PerBox: box.Ofgem, dateStr: dateStr,
                ofname: box.Ofname, obn: box.Obn, obname: box.Obname);
            nextOck += boxCount;
        }

        // ⑤ (ERP 行 713~718) 小箱: BinPackBestFit 裝箱
        var autoBins = await BinPackBestFitAsync(smallItems, sangInfo, sg1);
        // Each bin becomes one box number and one freight row with bsu 1, and all of the bin's
        // items share that number.
        foreach (var bin in autoBins)
        {
            foreach (var osan in bin.Items)
            {
                osan.Ock = nextOck;
            }
            AddOrdbgRow(sg1, shipName, nextOck, bsu: 1,
                g3PerBox: bin.Box.Value.Ofgem, dateStr: dateStr,
                ofname: bin.Box.Value.Ofname, obn: bin.Box.Value.Obn, obname: bin.Box.Value.Obname);
            nextOck++;
        }

        return nextOck;
    }

    // ════════════════════════════════════════════════════════
    // B-12: BinPackBestFitAsync (ERP 行 822~860)
    // ERP 原始碼: oper_12901a.cs 行 822~860
    //
    // 流程: ① 依 bulk 由大到小排序
    //       ② 每個 item 依序試放入既有 bin (放得下即放入並更新箱子)
    //       ③ 無適合 bin → 開新 bin
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// First-Fit Decreasing Bin Packing (ERP 行 822~860).
    /// </summary>
    private async Task<List<AutoBin>> BinPackBestFitAsync(List<OsanItem> items,
        Dictionary<long, SangInfo> sangInfo, string sg1)
    {
        // Bins are tried in creation order, and an item goes into the first bin that can still
        // find a box for its enlarged contents, so earlier bins fill first.
        var bins = new List<AutoBin>();
        // Sort descending by bulk
        var sorted = items
            .OrderByDescending(i => CalcSingleItemBulk(i, sangInfo))
            .ToList();

        // Items are visited largest total volume first, using CalcSingleItemBulk.
        foreach (var item in sorted)
        {
            bool placed = false;
            foreach (var bin in bins)
            {
                // Try adding to this bin
                var testItems = new List<OsanItem>(bin.Items) { item };
                // Requirements are recomputed over the bin's items plus the candidate: summed
                // volume and weight, and the largest single dimensions.
                var (tb, tw, mx, my, mz) = CalcGroupRequirements(testItems, sangInfo);
                var box = await FindBestBoxAsync(sg1, tb, tw, mx, my, mz);
                if (box != null)
                {
                    bin.Items.Add(item);
                    // The bin's box is replaced by the box chosen for the enlarged set, which may
                    // be a different row later in obn order.
                    bin.Box = box.Value;
                    placed   = true;
                    break;
                }
            }

            // No existing bin could take the item, so it starts a new bin.
            if (!placed)
            {
                // New bin: find the best fitting box for this item alone
                var (ib, iw, imx, imy, imz) = CalcGroupRequirements([item], sangInfo);
                var box = await FindBestBoxAsync(sg1, ib, iw, imx, imy, imz);
                if (box != null)
                {
                    bins.Add(new AutoBin { Items = [item], Box = box.Value });
                }
                else
                {
                    // Fallback: use the largest available box of this kind
                    var largest = await FindLargestBoxAsync(sg1);
                    // If the shipment type has no box rows at all, the item joins no bin and so
                    // gets no box number from this method.
                    if (largest != null)
                    {
                        bins.Add(new AutoBin { Items = [item], Box = largest.Value });
                    }
                }
            }
        }

        return bins;
    }

    // ════════════════════════════════════════════════════════
    // B-13: LoadSangInfoAsync
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// 批次讀取賣品規格 (SELECT scode,bkx,bky,bkz,bulk,bper,weight FROM sang WHERE scode IN (...))。
    /// </summary>
    private async Task<Dictionary<long, SangInfo>> LoadSangInfoAsync(List<long> scodes)
    {
        var dict = new Dictionary<long, SangInfo>();
        // An empty code list returns an empty map without querying.
        if (scodes.Count == 0) return dict;

        // The codes go into the IN list as comma-joined numeric text.
        var scodeList = string.Join(",", scodes);
        var dt = await CalrirenDB.DtAsync($"SELECT scode,bkx,bky,bkz,bulk,bper,weight FROM sang WHERE scode IN ({scodeList})");
        foreach (DataRow row in dt.Rows)
        {
            // A repeated scode overwrites the earlier entry; codes with no sang row stay absent,
            // and callers then use SangInfo.Default.
            var scode = Calriren.CalrirenInt(row["scode"]);
            dict[scode] = new SangInfo
            {
                Bkx    = Calriren.CalrirenDec(row["bkx"]),
                Bky    = Calriren.CalrirenDec(row["bky"]),
                Bkz    = Calriren.CalrirenDec(row["bkz"]),
                Bulk   = Calriren.CalrirenDec(row["bulk"]),
                Bper   = Calriren.CalrirenDec(row["bper"]),
                Weight = Calriren.CalrirenDec(row["weight"]),
            };
        }
        return dict;
    }

    // ════════════════════════════════════════════════════════
    // B-14: Pure calculation helpers
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// 單品 bulk (ERP 行 673/678)。
    /// </summary>
    private decimal CalcSingleItemBulk(OsanItem item, Dictionary<long, SangInfo> sangInfo)
    {
        var sang = item.Scode.HasValue && sangInfo.TryGetValue(item.Scode.Value, out var si)
            ? si : SangInfo.Default;
        // Same total-volume formula as in ProcessAutoSg1GroupAsync: Osu 1 yields just Bulk, while
        // Osu 0 yields Bulk×(1−Bper).
        return (item.Osu - 1) * sang.Bulk * sang.Bper + sang.Bulk;
    }

    /// <summary>
    /// 計算群組總需求 (ERP 行 640~648)。
    /// </summary>
    private (decimal needBulk, decimal needWeight, decimal maxX, decimal maxY, decimal maxZ)
        CalcGroupRequirements(IEnumerable<OsanItem> items, Dictionary<long, SangInfo> sangInfo)
    {
        // Volume and weight add up across items, while each dimension keeps only the largest
        // single item's value; an empty list returns all zeros.
        decimal needBulk   = 0;
        decimal needWeight = 0;
        decimal maxX = 0, maxY = 0, maxZ = 0;

        foreach (var osan in items)
        {
            var sang = osan.Scode.HasValue && sangInfo.TryGetValue(osan.Scode.Value, out var si)
                ? si : SangInfo.Default;

            needBulk   += (osan.Osu - 1) * sang.Bulk * sang.Bper + sang.Bulk;
            needWeight += osan.Osu * sang.Weight;
            if (sang.Bkx > maxX) maxX = sang.Bkx;
            if (sang.Bky > maxY) maxY = sang.Bky;
            if (sang.Bkz > maxZ) maxZ = sang.Bkz;
        }

        return (needBulk, needWeight, maxX, maxY, maxZ);
    }

    /// <summary>
    /// 尋找可容納貨品的第一個箱子 (ERP 行 645, 663, 667, 825)。
    /// ORDER BY obn + 體積/長度/重量 filter。
    /// </summary>
    private async Task<BoxFit?> FindBestBoxAsync(string sg1, decimal needBulk,
        decimal needWeight, decimal maxX, decimal maxY, decimal maxZ)
    {
        // Rows come in obn order and the first row that passes the checks is returned, so the
        // chosen box is the lowest obn that fits, not the smallest volume.
        var dtBox = await CalrirenDB.DtAsync(
            "SELECT F.ofname,F.ofgem,F.ofw,B.obn,B.obname,B.obx,B.oby,B.obz,B.obulk FROM ofee F LEFT JOIN obox B ON F.obn=B.obn WHERE F.sg1=@sg1 ORDER BY F.obn",
            ("@sg1", sg1));

        foreach (DataRow box in dtBox.Rows)
        {
            var obulk = Calriren.CalrirenDec(box["obulk"]);
            var obx   = Calriren.CalrirenDec(box["obx"]);
            var oby   = Calriren.CalrirenDec(box["oby"]);
            var obz   = Calriren.CalrirenDec(box["obz"]);
            var ofw   = Calriren.CalrirenDec(box["ofw"]);

            // A box is skipped when its obulk is below the needed volume or its obx is below the
            // largest bkx; weight against ofw is checked only for shipment type 201.
            if (obulk          < needBulk)   continue;
            if (obx            < maxX)        continue;
            if (sg1 == "201" && ofw < needWeight) continue;

            return new BoxFit
            {
                Obulk  = obulk,
                Obx    = obx,
                Oby    = oby,
                Obz    = obz,
                Ofgem  = Calriren.CalrirenDec(box["ofgem"]),
                Ofw    = ofw,
                Ofname = Calriren.CalrirenNull(box["ofname"]),
                Obn    = (int)Calriren.CalrirenDec(box["obn"]),
                Obname = Calriren.CalrirenNull(box["obname"]),
            };
        }

        // Returns null when no row passes, including when the shipment type has no ofee rows.
        return null;
    }

    /// <summary>
    /// 尋找該 sg1 最大的箱子（兜底方案）。
    /// </summary>
    private async Task<BoxFit?> FindLargestBoxAsync(string sg1)
    {
        // Takes the single row with the greatest obulk, whatever the item's size;
        // BinPackBestFitAsync uses it when no box fits.
        var dt = await CalrirenDB.DtAsync(
            "SELECT F.ofname,F.ofgem,F.ofw,B.obn,B.obname,B.obx,B.oby,B.obz,B.obulk FROM ofee F LEFT JOIN obox B ON F.obn=B.obn WHERE F.sg1=@sg1 ORDER BY B.obulk DESC LIMIT 1",
            ("@sg1", sg1));
        if (dt.Rows.Count == 0) return null;
        var row = dt.Rows[0];
        return new BoxFit
        {
            Obulk  = Calriren.CalrirenDec(row["obulk"]),
            Obx    = Calriren.CalrirenDec(row["obx"]),
            Oby    = Calriren.CalrirenDec(row["oby"]),
            Obz    = Calriren.CalrirenDec(row["obz"]),
            Ofgem  = Calriren.CalrirenDec(row["ofgem"]),
            Ofw    = Calriren.CalrirenDec(row["ofw"]),
            Ofname = Calriren.CalrirenNull(row["ofname"]),
            Obn    = (int)Calriren.CalrirenDec(row["obn"]),
            Obname = Calriren.CalrirenNull(row["obname"]),
        };
    }

    /// <summary>
    /// 大箱拆分用的箱子搜尋 (ERP 行 661~679)。
    /// 依 obulk 由大到小，sg1=201 時檢查 ofw。
    /// </summary>
    private async Task<BoxFit?> FindBestBoxForSplitAsync(string sg1, decimal unitBulk,
        decimal unitWeight, decimal maxX, decimal maxY, decimal maxZ)
    {
        // Unlike FindBestBoxAsync, candidates are scanned from the largest obulk down, so the
        // first match is the largest box that fits one unit.
        var dtBox = await CalrirenDB.DtAsync(
            "SELECT F.ofname,F.ofgem,F.ofw,B.obn,B.obname,B.obx,B.oby,B.obz,B.obulk FROM ofee F LEFT JOIN obox B ON F.obn=B.obn WHERE F.sg1=@sg1 ORDER BY B.obulk DESC",
            ("@sg1", sg1));

        foreach (DataRow box in dtBox.Rows)
        {
            var obulk = Calriren.CalrirenDec(box["obulk"]);
            var obx   = Calriren.CalrirenDec(box["obx"]);

            if (obulk < unitBulk) continue;
            if (obx < maxX) continue;
            if (sg1 == "201" && Calriren.CalrirenDec(box["ofw"]) < unitWeight) continue;

            return new BoxFit
            {
                Obulk  = obulk,
                Obx    = obx,
                Oby    = Calriren.CalrirenDec(box["oby"]),
                Obz    = Calriren.CalrirenDec(box["obz"]),
                Ofgem  = Calriren.CalrirenDec(box["ofgem"]),
                Ofw    = Calriren.CalrirenDec(box["ofw"]),
                Ofname = Calriren.CalrirenNull(box["ofname"]),
                Obn    = (int)Calriren.CalrirenDec(box["obn"]),
                Obname = Calriren.CalrirenNull(box["obname"]),
            };
        }
        return null;
    }

    /// <summary>
    /// 計算 obw 運賃 (ERP 行 1203~1219 + 1232~1243)。
    /// </summary>
    // ERP 原始算法: oper_12901a.cs 行 1283~1303 + 1371
    // 依體積與重量分別查 obw，取較大者
    private async Task<decimal> CalcObwRateAsync(decimal totalBulk,
        decimal totalWeight, string sg1, IReadOnlyList<OspMem> ospItems = null)
    {
        // ERP 原始 (行 1283~1284): 從 OBFEE 搜尋
        // 條件: OBFEE.gcode=101 AND OBFEE.su>=總個數 ORDER BY su
        if (sg1 == "101" && ospItems != null && ospItems.Count > 0)
        {
            // The obfee result is the sum of each OSP row's tier fee; if any row cannot be priced,
            // allHaveObfee turns false and the volume/weight obw pricing below is used instead.
            decimal obfeeTotal = 0;
            bool allHaveObfee = true;
            foreach (var p in ospItems)
            {
                // Rows without a positive component code cannot be looked up in obfee.
                if (p.Ksc <= 0) { allHaveObfee = false; break; }
                // Fractional Psu rounds up, e.g. 2.5 becomes 3.
                long qty = (long)Math.Ceiling(p.Psu);
                // Picks the smallest tier whose su is at least qty for this component.
                var dtObFee = await CalrirenDB.DtAsync(
                    "SELECT gem FROM obfee WHERE scode=@ksc AND gcode=101 AND su>=@qty ORDER BY su LIMIT 1",
                    ("@ksc", p.Ksc), ("@qty", qty)
                );
                if (dtObFee.Rows.Count > 0)
                    obfeeTotal += Calriren.CalrirenDec(dtObFee.Rows[0]["gem"]);
                else
                {
                    // ERP 行 1284~1311: qty > OBFEE max su → 分捆後取對應 OBFEE
                    var dtMax = await CalrirenDB.DtAsync(
                        "SELECT MAX(su) AS mxsu FROM obfee WHERE scode=@ksc AND gcode=101",
                        ("@ksc", p.Ksc)
                    );
                    if (dtMax.Rows.Count == 0 || dtMax.Rows[0]["mxsu"] is DBNull)
                    {
                        // 無 su ≥ qty 且無 max → OBFEE 失敗 (ERP line 1294~1297)
                        allHaveObfee = false; break;
                    }
                    long mxsu = Convert.ToInt64(dtMax.Rows[0]["mxsu"]);
                    if (mxsu <= 0)
                    {
                        // ERP line 1293~1300: qty>0 but max su=0 → can't divide → fail
                        allHaveObfee = false; break;
                    }
                    // When qty exceeds every tier, it is split into equal bundles no larger than
                    // the top tier: qty 25 with max su 10 gives 3 bundles of Ceiling(25/3) = 9,
                    // priced at the su≥9 tier and multiplied by 3.
                    int bundles = (int)Math.Ceiling((double)qty / (double)mxsu);
                    long q2 = (long)Math.Ceiling((double)qty / (double)bundles);
                    var dtObFee2 = await CalrirenDB.DtAsync(
                        "SELECT gem FROM obfee WHERE scode=@ksc AND gcode=101 AND su>=@qty ORDER BY su LIMIT 1",
                        ("@ksc", p.Ksc), ("@qty", q2)
                    );
                    if (dtObFee2.Rows.Count == 0) { allHaveObfee = false; break; }
                    obfeeTotal += Calriren.CalrirenDec(dtObFee2.Rows[0]["gem"]) * bundles;
                }
            }
            // Returns the obfee sum only when every row was priced; otherwise control falls
            // through to the obw tables.
            if (allHaveObfee) return obfeeTotal;
            // else fall through to obw regular
        }

        // 體積運賃
        decimal obw1 = 0;
        // 重量運賃
        decimal obw2 = 0;

        // obw for 體積
        var dt1 = await CalrirenDB.DtAsync(
            "SELECT owgem FROM obw WHERE owgu=1 AND owbw>=@v ORDER BY owbw LIMIT 1",
            ("@v", totalBulk));
        // The volume tier is the smallest owbw at or above totalBulk under owgu 1; if totalBulk
        // exceeds every tier, obw1 stays 0 and the 101 floor is not applied.
        if (dt1.Rows.Count > 0)
        {
            obw1 = Calriren.CalrirenDec(dt1.Rows[0]["owgem"]);
            if (sg1 == "101")
            {
                // sg1=101: 運賃最低 4000
                if (obw1 < 4000m) obw1 = 4000m;
            }
            // else sg1=203/301/201: direct obw — no cap
        }

        // obw for 重量
        var dt2 = await CalrirenDB.DtAsync(
            "SELECT owgem FROM obw WHERE owgu=2 AND owbw>=@v ORDER BY owbw LIMIT 1",
            ("@v", totalWeight));
        // The weight tier uses owgu 2 the same way, with the same 4000 floor for type 101 and 0
        // when no tier is large enough.
        if (dt2.Rows.Count > 0)
        {
            obw2 = Calriren.CalrirenDec(dt2.Rows[0]["owgem"]);
            if (sg1 == "101")
            {
                // sg1=101: 運賃最低 4000
                if (obw2 < 4000m) obw2 = 4000m;
            }
        }

        // ERP line 1303, 1371: Max of two calculated rates
        return Math.Max(obw1, obw2);
    }

    /// <summary>
    /// 計算單箱塞得幾個 (ERP 行 663~664, 678~679)。
    /// bulk &lt;= 0 → 99999；否則最大 i 使 (i-1)*bulk*bper+bulk &lt;= boxBulk (上限 99999)。
    /// </summary>
    private int CalcFitPerBox(decimal bulk, decimal bper, decimal boxBulk)
    {
        // Non-positive bulk is treated as unlimited and returns the 99999 cap.
        if (bulk <= 0) return 99999;
        int i = 0;
        // Counts up until the total volume of i units exceeds boxBulk and returns the last count
        // that fit: bulk 10, bper 0.5, boxBulk 25 gives totals 10, 15, 20, 25, 30, so the result
        // is 4; if one unit already exceeds boxBulk, the result is 0.
        while (i < 99999)
        {
            i++;
            decimal tb = (i - 1) * bulk * bper + bulk;
            if (tb > boxBulk)
                return i - 1;
        }
        // Reached only when 99999 units never exceeded boxBulk.
        return i;
    }

    /// <summary>
    /// 加一行到 Ordbgs。
    /// 對應 ERP 行 556~620 sg1box rows。
    /// </summary>
    private void AddOrdbgRow(string sg1, string shipName, int no1, int bsu, decimal g3PerBox,
        string dateStr, string ofname, int obn = 0, string obname = "")
    {
        // No numbers rows 1, 2, 3… from the current count, so rows must be added in sequence; Obg1
        // lands only on the first row of the whole Ordbgs list, not on the first row of each
        // shipment type.
        bool isFirst = Ordbgs.Count == 0;   // obg1 only on the first row
        // Bgem is the per-box fee times the box count, e.g. 1200 × bsu 3 = 3600; Bgu6 stays empty
        // when obn is 0.
        var row = new OrdbgItem
        {
            No     = Ordbgs.Count + 1,
            Gcode  = sg1,                    // ERP line 601
            GName  = shipName,               // ERP line 595
            Bsgem  = g3PerBox,               // ERP line 628
            Bgem   = g3PerBox * bsu,         // ERP line 629
            Bgem1  = isFirst ? this.Obg1 : 0,      // obg1 only on the first row
            Bgem2  = 0,
            Bdate  = dateStr,                // ERP lines 604/611/618
            Igu    = true,                    // ERP line 566
            Bex    = 0,
            Bsu    = bsu,                    // ERP lines 615/622/632
            Bigo   = ofname,                 // ERP line 648: box name
            Bgu1   = _newOrdbgBgu1,
            Bgu2   = ofname,                 // ERP line 605/619
            Bgu4   = _newOrdbgBgu4,
            Bgu6   = obn > 0 ? $"[{obn}] {obname}" : "",  // box number + name
        };
        Ordbgs.Add(row);
    }

    // ════════════════════════════════════════════════════════
    // B-15: OSP 內存建構
    // ERP 原始碼: oper_12901a.cs 行 378~455 (BuildOspAsync)
    //
    // 流程:
    // ① 讀取所有 OSAN scode 的 sset 子項
    // ② 無 scode → 單列 (ksc=0); 有 sset → 每個子項一列; 無 sset → 單列 (ksc=scode)
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// 內存建構 OSP 列表 (ERP 行 378~425)。
    /// </summary>
    private async Task<List<OspMem>> BuildOspInMemoryAsync()
    {
        var result = new List<OspMem>();

        // ① 讀取所有 OSAN scode 的 sset 子項
        var scodes = Osans.Select(o => o.Scode.GetValueOrDefault()).Where(s => s > 0).Distinct().ToList();
        // Maps each scode to its sset component rows (sn, ksc, ss), kept in sn order by the query.
        var ssetMap = new Dictionary<long, List<(int sn, long ksc, decimal ss)>>();
        if (scodes.Count > 0)
        {
            var scodeList = string.Join(",", scodes);
            var dtSset = await CalrirenDB.DtAsync(
                $"SELECT scode, sn, ksc, ss FROM sset WHERE scode IN ({scodeList}) ORDER BY scode, sn");
            foreach (DataRow row in dtSset.Rows)
            {
                var sc = Calriren.CalrirenInt(row["scode"]);
                // Creates the component list on the first row seen for each scode.
                if (!ssetMap.TryGetValue(sc, out var list))
                    ssetMap[sc] = list = [];
                list.Add((Calriren.CalrirenInt(row["sn"]), Calriren.CalrirenInt(row["ksc"]), Calriren.CalrirenDec(row["ss"])));
            }
        }

        // ② 每個 OSAN 依 sset 展開成 OSP 列
        foreach (var osan in Osans)
        {
            long sc = osan.Scode.GetValueOrDefault();
            // Items without a positive Scode become one row with Ksc 0 and Psu equal to Osu.
            if (sc <= 0)
            {
                result.Add(new OspMem
                {
                    ParentOsan = osan,
                    Sg1        = osan.Sg1,
                    Okey       = osan.Okey,
                    Sn         = 0,
                    Ksc        = 0,
                    Ss         = 1,
                    Osu        = osan.Osu,
                    Psu        = osan.Osu,
                });
                continue;
            }

            // A set product expands into one row per component with Psu = ss × Osu, e.g. ss 2 and
            // Osu 3 gives Psu 6.
            if (ssetMap.TryGetValue(sc, out var sets))
            {
                foreach (var c in sets)
                    result.Add(new OspMem
                    {
                        ParentOsan = osan,
                        Sg1        = osan.Sg1,
                        Okey       = osan.Okey,
                        Sn         = c.sn,
                        Ksc        = c.ksc,
                        Ss         = c.ss,
                        Osu        = osan.Osu,
                        Psu        = c.ss * osan.Osu,
                    });
            }
            else
            {
                // A product without sset rows is its own single component: Ksc is the scode itself
                // and Ss is 1.
                result.Add(new OspMem
                {
                    ParentOsan = osan,
                    Sg1        = osan.Sg1,
                    Okey       = osan.Okey,
                    Sn         = 0,
                    Ksc        = sc,
                    Ss         = 1,
                    Osu        = osan.Osu,
                    Psu        = osan.Osu,
                });
            }
        }

        return result;
    }

    // ════════════════════════════════════════════════════════
    // 單品 bulk 內存計算
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// 單品 bulk 內存計算 (ERP 行 464~484)。
    /// </summary>
    private decimal CalcSingleOspBulk(OspMem p, Dictionary<long, SangInfo> sangInfo)
    {
        // Looks up by component code Ksc, so Ksc 0 or an unknown code uses SangInfo.Default; the
        // volume formula matches CalcSingleItemBulk but runs on Psu.
        var sang = sangInfo.TryGetValue(p.Ksc, out var si) ? si : SangInfo.Default;
        return (p.Psu - 1) * sang.Bulk * sang.Bper + sang.Bulk;
    }

    // ════════════════════════════════════════════════════════
    // OSP 群組需求計算
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// OSP 群組總需求 (ERP 行 521~531)。
    /// </summary>
    private (decimal needBulk, decimal needWeight, decimal maxX, decimal maxY, decimal maxZ)
        CalcOspGroupRequirements(IEnumerable<OspMem> osps, Dictionary<long, SangInfo> sangInfo)
    {
        decimal needBulk   = 0;
        decimal needWeight = 0;
        decimal maxX = 0, maxY = 0, maxZ = 0;

        foreach (var p in osps)
        {
            // Same aggregation as CalcGroupRequirements, but each OSP row uses its component's
            // sang entry and Psu rather than the item's Scode and Osu.
            var sang = sangInfo.TryGetValue(p.Ksc, out var si) ? si : SangInfo.Default;
            needBulk   += (p.Psu - 1) * sang.Bulk * sang.Bper + sang.Bulk;
            needWeight += p.Psu * sang.Weight;
            if (sang.Bkx > maxX) maxX = sang.Bkx;
            if (sang.Bky > maxY) maxY = sang.Bky;
            if (sang.Bkz > maxZ) maxZ = sang.Bkz;
        }

        return (needBulk, needWeight, maxX, maxY, maxZ);
    }
}
