/*
 * Loads outbound status figures from the database and shapes them into worker-by-courier grids,
 * summary counts and detail lists. LoadAsync awaits the private loaders one after another, and
 * each runs its SQL and writes into one shared OutboundStatus object. FillNames then attaches
 * worker names and courier groups to the rows those loaders produced. The public list methods
 * build their own SQL, optionally narrowed by worker, courier code or hour, and map each returned
 * row to a PendingItem. LoadWorkerRangeAsync returns per-worker counts over a date range. Dates
 * are passed in text formats that match the columns they are compared with, and ToStr, ToInt and
 * ToDec turn database NULLs into blanks or zeros.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Alvolio.Services;

/// <summary>
/// 출고 현황 조회 서비스.
///   담당자 × 업체 매트릭스 — osp(스캔 행)를 기준으로 ordbg(wcode/gcode)와 조인,
///     포장 = u_tm, 상차 = p_tm. 기준일은 배송일(bdate) 또는 스캔 입력일(tm 앞 8자리).
///   요약 카드 — 배송일 기준 ordbg 전표 단위 집계(송장·포장대기·미상차).
///   오전/오후 미출고 — jdate가 정상 포맷이면 jdate, 아니면 a_tm으로 판정.
///   오배송 — ord.code = 37, o_xkey로 원전표 조인.
/// </summary>
public static class OutboundStatusService
{
    /// <summary>
    /// 완료 처리된 가상전표(gu) 값 목록. NOT IN 비교이므로 gu가 NULL인 행은 별도로 포함 처리한다.
    /// </summary>
    private const string GuDoneList = "2,6,7,8,9";

    /// <summary>
    /// jdate 값이 정상 형식('yyyy-MM-dd HH:...')인지 판정하는 REGEXP.
    /// 오전/오후 폴백 판정에 공통으로 쓴다.
    /// </summary>
    private const string JdatePattern = "'^[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9] [0-9][0-9]:'";
    /// <summary>
    /// SQL fragment spliced into the queries as text. A jdate starting with a four-digit year,
    /// two-digit month and day, a space, and a two-digit hour followed by a colon takes the jdate
    /// branch. JdateBad is its exact complement, so every ord row falls into exactly one of the two
    /// branches.
    /// </summary>
    private const string JdateOk = "o.jdate REGEXP '^[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9] [0-9][0-9]:'";
    /// <summary>
    /// Covers NULL as well as non-matching values. A NULL jdate makes REGEXP yield NULL, so it is
    /// tested explicitly and such a row falls to the a_tm branch.
    /// </summary>
    private const string JdateBad = "(o.jdate IS NULL OR o.jdate NOT REGEXP '^[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9] [0-9][0-9]:')";

    /// <summary>정수면 천단위 구분, 소수가 있으면 최대 2자리까지 표시.</summary>
    public static string FormatQty(decimal q) =>
        q == decimal.Truncate(q) ? q.ToString("N0") : q.ToString("#,##0.##");

    /// <summary>
    /// Orders and lines are formatted with N0 and the quantity with FormatQty, so 1234 orders, 5
    /// lines and quantity 2.5 give thousands-grouped 1,234, then 5, then 2.5. Group separators
    /// follow the current culture.
    /// </summary>
    public static string FormatCountLinesQty(int orders, int lines, decimal qty) =>
        $"{orders:N0}건 · {lines:N0}품목 · 수량 {FormatQty(qty)}";

    /// <summary>
    /// Produces the eight-digit form that is compared with the first eight characters of the scan
    /// time columns (u_tm, p_tm, a_tm).
    /// </summary>
    private static string ScanKey(DateTime d) => d.ToString("yyyyMMdd");
    /// <summary>
    /// Produces the dashed form that is compared directly with ordbg.bdate.
    /// </summary>
    private static string BdateKey(DateTime d) => d.ToString("yyyy-MM-dd");
    /// <summary>
    /// Produces the same dashed form as BdateKey, but it is compared with the first ten characters
    /// of ord.jdate rather than with a whole column.
    /// </summary>
    private static string JdateKey(DateTime d) => d.ToString("yyyy-MM-dd");

    // -------------------------------------------------------------------------
    // 메인 로드
    // -------------------------------------------------------------------------

    public static async Task<OutboundStatus> LoadAsync(
        DateTime baseDate,
        OutboundStatusOptions? options = null,
        CancellationToken ct = default)
    {
        // A missing options object falls back to defaults, so callers may pass null.
        var opt = options ?? new OutboundStatusOptions();
        // LoadedAt comes from opt.Now when it is set, so a fixed clock can be injected.
        // LoadBundleSummaryAsync compares this value with the base date and cutoff to decide the
        // imminent window.
        var r = new OutboundStatus { BaseDate = baseDate.Date, LoadedAt = opt.Now ?? DateTime.Now };

        // The worker master must load first, because its retired set filters the assignment map
        // built in the same step.
        await LoadWorkerMasterAsync(r, ct);
        // The loaders in between write separate fields of r (cells and hourly rows, summary card
        // counts, wcode rows, noon counts and misdeliveries), so none of them reads another's
        // output.
        await LoadScanAggregateAsync(r, opt, ct);   // 스캔 집계 — Cells·Hourly
        await LoadBundleSummaryAsync(r, opt, ct);   // 요약 카드 — 배송묶음(b) 전표 단위
        await LoadWcodeAggAsync(r, opt, ct);        // 담당자 × 업체 전표 단위 집계
        await LoadBeforeNoonAsync(r, ct);           // 오전/오후 미출고
        await LoadMisdeliveryAsync(r, opt, ct);

        // FillNames must come after every loader, because it walks Cells, Hourly, WcodeRows and
        // Misdeliveries and looks codes up in WorkerNames.
        FillNames(r, opt);

        // The log line lists each label stored in QueryElapsedMs with its milliseconds, in
        // dictionary enumeration order.
        CalrirenLog.Write(
            $"[OutboundStatus] {ScanKey(r.BaseDate)} 조회 완료 — " +
            string.Join(", ", r.QueryElapsedMs.Select(kv => $"{kv.Key} {kv.Value}ms")) +
            $" / 합계 {r.TotalElapsedMs}ms");
        return r;
    }

    // ── 1. 담당자 마스터 ────────────────────────────────────────────────────
    private static async Task LoadWorkerMasterAsync(OutboundStatus r, CancellationToken ct)
    {
        // One stopwatch covers all three master queries, so they appear under a single label
        // instead of going through TimedDtAsync.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // 사용자 코드→이름 매핑
        var users = await Data.CalrirenDB.DtAsync(
            "SELECT user_code, name FROM rbac_users", ct);
        // If user_code repeats, the later row's name overwrites the earlier one.
        foreach (DataRow row in users.Rows)
            r.WorkerNames[ToInt(row["user_code"])] = ToStr(row["name"]);

        // 퇴사 담당자
        var ret = await Data.CalrirenDB.DtAsync(
            @"SELECT u.user_code
   FROM rbac_users u
   JOIN rbac_user_roles ur ON ur.user_id = u.user_id
   JOIN rbac_roles r       ON r.role_id  = ur.role_id
  WHERE r.name = '퇴사'", ct);
        // RetiredWorkers has to be complete before the assignment loop below, which skips any
        // worker found in it.
        foreach (DataRow row in ret.Rows)
            r.RetiredWorkers.Add(ToInt(row["user_code"]));

        // 담당자-업체 맵
        var wg = await Data.CalrirenDB.DtAsync(
            "SELECT user_code, gcode FROM worker_gcode", ct);
        foreach (DataRow row in wg.Rows)
        {
            var wc = ToInt(row["user_code"]);
            // Retirement only removes assignments. Retired workers still get names and still
            // appear in scan cells if they scanned anything.
            if (r.RetiredWorkers.Contains(wc)) continue;   // 퇴사자 배정 제외
            // Each worker's list is created on first sight. A repeated user_code/gcode pair is
            // added again, so lists can hold duplicates.
            if (!r.WorkerAssignments.TryGetValue(wc, out var list))
                r.WorkerAssignments[wc] = list = new List<string>();
            list.Add(ToStr(row["gcode"]));
        }

        sw.Stop();
        // Elapsed time for the master step, recorded under its own label beside those written by
        // TimedDtAsync.
        r.QueryElapsedMs["담당자마스터"] = sw.ElapsedMilliseconds;
        CalrirenLog.Write($"[OutboundStatus] 퇴사 제외 {r.RetiredWorkers.Count}명");
    }

    // ── 2. 담당자 × 업체 집계 (포장·상차) + 스캔 구간 시간대 ───────────────
    private static async Task LoadScanAggregateAsync(
        OutboundStatus r, OutboundStatusOptions opt, CancellationToken ct)
    {
        // 기준일 — bdate 기준이면 배송일(yyyy-MM-dd), 아니면 스캔 입력일(yyyyMMdd)
        var d = opt.UseBdateBasis ? BdateKey(r.BaseDate) : ScanKey(r.BaseDate);

        // osp(스캔 행)를 기준으로 ordbg와 조인해 포장(u_tm)·상차(p_tm) 스캔을 각각 가져온다.
        var packed = await TimedDtAsync(r, "포장집계",
            ScanAggSql("u_tm", ScanAxisCol(opt.Axis, isLoading: false), opt.UseBdateBasis),
            ct, ("@d", d));
        // Packing and loading are fetched by separate queries over the same date key. The axis
        // column may differ between them in the automatic mode, where packing uses u_code and
        // loading uses p_code.
        var ex = await TimedDtAsync(r, "상차집계",
            ScanAggSql("p_tm", ScanAxisCol(opt.Axis, isLoading: true), opt.UseBdateBasis),
            ct, ("@d", d));

        // 완료는 전표 단위(DISTINCT 묶음키), 품목수·수량은 행 단위.
        var cells = new Dictionary<(int W, string G), WorkerCourierCell>();
        // Cells and hours are shared by both stages, so one (worker, gcode) cell holds packing and
        // loading figures side by side.
        var hours = new Dictionary<(int H, int W, string G), HourlyCell>();
        // Bundle sets are kept per stage and per cell, hour and whole day. Distinct order counts
        // can only be taken after every row is seen.
        var packCellBundles = new Dictionary<(int W, string G), HashSet<string>>();
        var loadCellBundles = new Dictionary<(int W, string G), HashSet<string>>();
        var packHourBundles = new Dictionary<(int H, int W, string G), HashSet<string>>();
        var loadHourBundles = new Dictionary<(int H, int W, string G), HashSet<string>>();
        var packAllBundles = new HashSet<string>();
        var loadAllBundles = new HashSet<string>();
        // Folds one result table into the shared dictionaries. The isLoading flag picks which line
        // and quantity fields grow and which trio of bundle sets collects keys.
        void Fold(DataTable dt, bool isLoading)
        {
            var cellBundles = isLoading ? loadCellBundles : packCellBundles;
            var hourBundles = isLoading ? loadHourBundles : packHourBundles;
            var allBundles = isLoading ? loadAllBundles : packAllBundles;
            foreach (DataRow row in dt.Rows)
            {
                // A NULL axis column becomes 0 through ToInt, and FillNames later labels code 0 as
                // unassigned.
                var wc = ToInt(row["wcode"]);
                var gc = ToStr(row["gcode"]);
                var tm = ToStr(row["tm"]);
                // 전표(묶음) 식별자 — xkey-no1
                var key = $"{ToStr(row["xkey"])}-{ToInt(row["no1"])}";
                var osu = ToDec(row["osu"]);

                // 스캔 시각 tm(yyyyMMddHH...)의 시(HH)
                int hh = tm.Length >= 10 && int.TryParse(tm.Substring(8, 2), out var h) ? h : 0;

                var cellKey = (wc, gc);
                // The cell is created on first use with only its codes set. Names and courier
                // group are filled later by FillNames.
                if (!cells.TryGetValue(cellKey, out var cell))
                    cells[cellKey] = cell = new WorkerCourierCell { WorkerCode = wc, Gcode = gc };
                if (!cellBundles.TryGetValue(cellKey, out var cellSet))
                    cellBundles[cellKey] = cellSet = new HashSet<string>();

                var hourKey = (hh, wc, gc);
                if (!hours.TryGetValue(hourKey, out var hcell))
                    hours[hourKey] = hcell = new HourlyCell { Hour = hh, WorkerCode = wc, Gcode = gc };
                if (!hourBundles.TryGetValue(hourKey, out var hourSet))
                    hourBundles[hourKey] = hourSet = new HashSet<string>();

                // Each row adds one line and its osu quantity to both the cell and the hour
                // bucket, so the hourly lines for a worker and gcode sum to the cell's lines.
                if (isLoading)
                {
                    cell.LoadedLines++; hcell.LoadedLines++;
                    cell.LoadedQty += osu; hcell.LoadedQty += osu;
                }
                else
                {
                    cell.PackedLines++; hcell.PackedLines++;
                    cell.PackedQty += osu; hcell.PackedQty += osu;
                }
                // Adding the same key to a set is a no-op, which is what turns row counts into
                // distinct order counts.
                cellSet.Add(key);
                hourSet.Add(key);
                allBundles.Add(key);
            }
        }

        // Packing and loading touch different fields, so the order of these two calls does not
        // change any result.
        Fold(packed, isLoading: false);
        Fold(ex, isLoading: true);

        // 전표 수를 집계 완료 후 반영
        foreach (var (key, set) in packCellBundles)
            if (cells.TryGetValue(key, out var c)) c.PackedOrders = set.Count;
        // Every key in a bundle dictionary was created together with its cell or hour entry, so
        // these lookups always succeed.
        foreach (var (key, set) in loadCellBundles)
            if (cells.TryGetValue(key, out var c)) c.LoadedOrders = set.Count;
        foreach (var (key, set) in packHourBundles)
            if (hours.TryGetValue(key, out var h)) h.PackedOrders = set.Count;
        foreach (var (key, set) in loadHourBundles)
            if (hours.TryGetValue(key, out var h)) h.LoadedOrders = set.Count;

        // Results are sorted by worker code and then gcode. The hourly list is sorted by hour
        // first.
        r.Cells.AddRange(cells.Values.OrderBy(c => c.WorkerCode).ThenBy(c => c.Gcode));
        r.Hourly.AddRange(hours.Values.OrderBy(h => h.Hour).ThenBy(h => h.WorkerCode).ThenBy(h => h.Gcode));

        // Line and quantity totals are plain sums over cells. Order totals use the day-wide sets
        // instead, because one bundle scanned under two workers or gcodes sits in two cells and
        // would be counted twice by a sum.
        r.Summary.PackedLines = r.Cells.Sum(c => c.PackedLines);
        r.Summary.LoadedLines = r.Cells.Sum(c => c.LoadedLines);
        r.Summary.PackedQty = r.Cells.Sum(c => c.PackedQty);
        r.Summary.LoadedQty = r.Cells.Sum(c => c.LoadedQty);
        r.Summary.PackedOrders = packAllBundles.Count;   // 전체 고유 전표 수 (담당자 합 아님)
        r.Summary.LoadedOrders = loadAllBundles.Count;
    }

    // 스캔 집계의 담당자 컬럼 — 축에 따라 배정(wcode)·포장(u_code)·상차(p_code).
    private static string ScanAxisCol(WorkerAxis axis, bool isLoading) => axis switch
    {
        WorkerAxis.Assigned => "b.wcode",     // 배정 — 단계 무관
        WorkerAxis.Packer   => "p.u_code",    // 포장 — 단계 무관
        WorkerAxis.Loader   => "p.p_code",    // 상차 — 단계 무관
        _                   => isLoading ? "p.p_code" : "p.u_code",   // 자동 — 상차는 p_code, 포장은 u_code
    };

    /// <summary>
    /// Returns bare ordbg column names that callers prefix with b. Every axis other than Packer and
    /// Loader, including the automatic one, uses wcode.
    /// </summary>
    private static string OrdbgAxisCol(WorkerAxis axis) => axis switch
    {
        WorkerAxis.Packer => "u_code",      // 포장
        WorkerAxis.Loader => "p_code",      // 상차
        _ => "wcode",                       // 배정
    };

    // bdate 기준이면 ordbg 배송일로, 아니면 스캔 시각 앞 8자리(yyyyMMdd)로 거른다.
    private static string ScanAggSql(string tmCol, string axisCol, bool useBdate) => $@"
SELECT {axisCol}     AS wcode,
       b.gcode       AS gcode,
       p.{tmCol}     AS tm,
       p.xkey        AS xkey,
       p.no1         AS no1,
       p.osu         AS osu
  FROM osp p
  {(useBdate ? "JOIN" : "LEFT JOIN")} ordbg b ON b.xkey = p.xkey AND b.no1 = p.no1
 WHERE {(useBdate
         ? "b.bdate = @d AND p." + tmCol + " <> ''"
         : "SUBSTRING(p." + tmCol + ", 1, 8) = @d")}";

    // ── 2b. 요약 카드 — 배송일(bdate) 기준 ordbg 전표 단위 ─────────────────
    private static async Task LoadBundleSummaryAsync(
        OutboundStatus r, OutboundStatusOptions opt, CancellationToken ct)
    {
        // Counts ordbg rows for the delivery date. A NULL obno makes <> '' yield NULL, so such
        // rows fall to ELSE 0 and count as not invoiced. The gu list here is typed inline with the
        // same values as GuDoneList, so a change to the constant does not reach this query.
        const string SummarySql = @"
SELECT COUNT(*)                                                             AS bundles,
       SUM(CASE WHEN b.obno <> ''                         THEN 1 ELSE 0 END)  AS invoiced,
       SUM(CASE WHEN b.obno <> '' AND (b.u_tm IS NULL OR b.u_tm = '')
                 AND (o.gu IS NULL OR o.gu NOT IN (2,6,7,8,9))
                                                          THEN 1 ELSE 0 END)  AS pendingpack,
       SUM(CASE WHEN b.p_tm IS NULL OR b.p_tm = ''        THEN 1 ELSE 0 END)  AS notloaded
  FROM ordbg b
  LEFT JOIN ord o ON o.xkey = b.xkey
 WHERE b.bdate = @d";

        // The date is sent in the dashed form that matches bdate.
        var dt = await TimedDtAsync(r, "배송묶음요약", SummarySql, ct, ("@d", BdateKey(r.BaseDate)));
        // An aggregate without GROUP BY normally returns one row. If none comes back, the summary
        // keeps its defaults.
        if (dt.Rows.Count == 0) return;
        var row = dt.Rows[0];

        var s = r.Summary;
        // With no matching rows, SUM returns NULL, and ToInt turns that into 0, while COUNT gives
        // 0 directly.
        s.BundleTotal  = ToInt(row["bundles"]);
        s.Invoiced     = ToInt(row["invoiced"]);
        s.PendingPack  = ToInt(row["pendingpack"]);
        s.NotLoaded    = ToInt(row["notloaded"]);

        // 기준일이 오늘이고 마감 시각 N분 전 이후면 마감 임박 구간
        var now = r.LoadedAt;
        // With a cutoff of 16:00 and 30 minutes before, the window opens at 15:30 on the base
        // date. There is no upper bound, so it stays true after the cutoff, and it is false for
        // any base date other than LoadedAt's date.
        s.IsImminentWindow = now.Date == r.BaseDate
            && now.TimeOfDay >= opt.CutoffTime - TimeSpan.FromMinutes(opt.ImminentBeforeMinutes);
    }

    // ── 2c. 담당자 × 업체 전표 단위 집계 — 배송일 기준, 담당자 컬럼은 축을 따른다 ──
    private static async Task LoadWcodeAggAsync(
        OutboundStatus r, OutboundStatusOptions opt, CancellationToken ct)
    {
        // The column comes from OrdbgAxisCol's fixed set of three names, while the date stays a
        // parameter.
        var col = OrdbgAxisCol(opt.Axis);
        // Groups bundle rows by the chosen worker column and gcode. A NULL worker column forms its
        // own group and becomes code 0 through ToInt.
        var sql = $@"
SELECT b.{col} AS wcode, b.gcode AS gcode,
       SUM(CASE WHEN b.obno <> ''                                     THEN 1 ELSE 0 END) AS invoiced,
       SUM(CASE WHEN b.obno <> '' AND (b.u_tm IS NULL OR b.u_tm = '')
                 AND (o.gu IS NULL OR o.gu NOT IN ({GuDoneList}))     THEN 1 ELSE 0 END) AS pendingpack,
       SUM(CASE WHEN b.p_tm IS NULL OR b.p_tm = ''                    THEN 1 ELSE 0 END) AS notloaded
  FROM ordbg b
  LEFT JOIN ord o ON o.xkey = b.xkey
 WHERE b.bdate = @d
 GROUP BY b.{col}, b.gcode";

        // Each returned group becomes one WcodeRow, in whatever order the database returns groups.
        var dt = await TimedDtAsync(r, "wcode집계", sql, ct, ("@d", BdateKey(r.BaseDate)));
        foreach (DataRow row in dt.Rows)
        {
            r.WcodeRows.Add(new WcodeRow
            {
                Wcode       = ToInt(row["wcode"]),
                Gcode       = ToStr(row["gcode"]),
                Invoiced    = ToInt(row["invoiced"]),
                PendingPack = ToInt(row["pendingpack"]),
                NotLoaded   = ToInt(row["notloaded"])
            });
        }
    }

    // ── 2d. 오전/오후 미출고 — jdate가 정상 포맷이면 jdate, 아니면 a_tm으로 판정 ──
    private static async Task LoadBeforeNoonAsync(OutboundStatus r, CancellationToken ct)
    {
        // Counts uninvoiced rows by half day. With a good jdate, the hour is characters 12 and 13,
        // from the dashed date followed by a space. Otherwise it is characters 9 and 10 of a_tm.
        // Hours are compared as text, so 09 is below 12, and an empty hour also counts as before
        // noon. fallback_rows counts every fallback row whatever its hour. Because of the LEFT
        // JOIN, counts are per joined ord/ordbg row, and an ord row without any ordbg row still
        // counts.
        var sql = $@"
SELECT SUM(CASE WHEN {JdateOk} AND SUBSTRING(o.jdate, 12, 2) <  '12' THEN 1 ELSE 0 END) AS bn_jdate,
       SUM(CASE WHEN {JdateBad} AND SUBSTRING(o.a_tm,   9, 2) <  '12' THEN 1 ELSE 0 END) AS bn_fallback,
       SUM(CASE WHEN {JdateOk} AND SUBSTRING(o.jdate, 12, 2) >= '12' THEN 1 ELSE 0 END) AS an_jdate,
       SUM(CASE WHEN {JdateBad} AND SUBSTRING(o.a_tm,   9, 2) >= '12' THEN 1 ELSE 0 END) AS an_fallback,
       SUM(CASE WHEN {JdateBad} THEN 1 ELSE 0 END)                                       AS fallback_rows
  FROM ord o
  LEFT JOIN ordbg b ON b.xkey = o.xkey
 WHERE ( ({JdateOk}  AND SUBSTRING(o.jdate, 1, 10) = @djd)
      OR ({JdateBad} AND SUBSTRING(o.a_tm,  1,  8) = @dscan) )
   AND (b.obno IS NULL OR b.obno = '')";

        // Two date keys are needed, because jdate is matched in the dashed form and a_tm in the
        // eight-digit form.
        var dt = await TimedDtAsync(r, "미출고(오전오후)", sql, ct,
            ("@djd", JdateKey(r.BaseDate)), ("@dscan", ScanKey(r.BaseDate)));
        // No row leaves the noon counts at their defaults.
        if (dt.Rows.Count == 0) return;
        var row = dt.Rows[0];

        var s = r.Summary;
        s.BeforeNoonFallback     = ToInt(row["bn_fallback"]);
        // This field holds all fallback rows from both halves, not only the before-noon ones.
        s.BeforeNoonFallbackRows = ToInt(row["fallback_rows"]);
        // Each half's total is the jdate-based count plus that half's fallback count.
        s.BeforeNoonUnshipped    = ToInt(row["bn_jdate"]) + s.BeforeNoonFallback;
        s.AfterNoonFallback      = ToInt(row["an_fallback"]);
        s.AfterNoonUnshipped     = ToInt(row["an_jdate"]) + s.AfterNoonFallback;

        // A line is logged only when some rows fell back to a_tm, to show how many day-level
        // counts rest on scan time.
        if (s.BeforeNoonFallbackRows > 0)
            CalrirenLog.Write(
                $"[OutboundStatus] ⚠ jdate 파싱 실패 {s.BeforeNoonFallbackRows}행 → a_tm 폴백" +
                $" (그중 오전 {s.BeforeNoonFallback}건·오후 {s.AfterNoonFallback}건 집계)" +
                $" / 기준일 {JdateKey(r.BaseDate)}");
    }

    /// <summary>
    /// 오배송(code=37) 건 — o_xkey로 원전표(ord)와 원전표 대표행(ordbg no1=1)을 조인한다.
    /// bdate 기준이면 오배송 전표의 배송일로, 없으면 스캔일(a_tm)로 거른다.
    /// </summary>
    private static async Task LoadMisdeliveryAsync(
        OutboundStatus r, OutboundStatusOptions opt, CancellationToken ct)
    {
        // In delivery-date mode, the misdelivery order's own ordbg rows are joined. A row is kept
        // when any of them has the base bdate, or when it has no ordbg row at all and its a_tm
        // date matches. Several ordbg rows per xkey repeat the ord row, which the dedupe below
        // absorbs.
        var ordbgJoinOm = opt.UseBdateBasis
            ? "  LEFT JOIN ordbg mb ON mb.xkey = o.xkey\n"
            : "";
        var filterOm    = opt.UseBdateBasis
            ? "   AND ( mb.bdate = @dbd OR (mb.xkey IS NULL AND SUBSTRING(o.a_tm, 1, 8) = @dscan) )"
            : "   AND SUBSTRING(o.a_tm, 1, 8) = @dscan";

        // The SQL is assembled by concatenation. The join fragment ends in a newline, or is empty
        // in scan-date mode, and the filter is appended after the code condition. The origin is
        // read from its ordbg row with no1 = 1 only.
        var misdeliverySql = @"
SELECT o.xkey                     AS xkey,
       o.o_xkey                   AS oxkey,
       o.bname                    AS bname,
       o.a_tm                     AS atm,
       o.bigo                     AS bigo,
       ob.xkey                    AS origxkey,
       b.gcode                    AS origgcode,
       b.u_code                   AS origucode,
       b.wcode                    AS origwcode,
       b.p_code                   AS origpcode
  FROM ord o
  LEFT JOIN ord   ob ON ob.xkey = o.o_xkey
  LEFT JOIN ordbg b  ON b.xkey  = o.o_xkey AND b.no1 = 1
" + ordbgJoinOm + " WHERE o.code = 37\n" + filterOm;

        // Values are cast to object so both arrays have the (string, object) tuple type that
        // TimedDtAsync takes.
        var misdelParams = opt.UseBdateBasis
            ? new[] { ("@dbd", (object)BdateKey(r.BaseDate)), ("@dscan", (object)ScanKey(r.BaseDate)) }
            : new[] { ("@dscan", (object)ScanKey(r.BaseDate)) };
        var dt = await TimedDtAsync(r, "오배송", misdeliverySql, ct, misdelParams);

        // The mb join can repeat a misdelivery row, and none of the selected columns come from mb,
        // so repeats are identical and the first one is kept.
        var seen = new HashSet<string>();
        foreach (DataRow row in dt.Rows)
        {
            var key = ToStr(row["xkey"]);
            if (!seen.Add(key)) continue;

            // When no origin ordbg row matched, these codes are NULL and become 0, which FillNames
            // shows as unassigned.
            var origUCode = ToInt(row["origucode"]);
            var origWCode = ToInt(row["origwcode"]);
            var origPCode = ToInt(row["origpcode"]);

            // The axis worker follows the same choice as OrdbgAxisCol: pack code for Packer, load
            // code for Loader, and assigned code otherwise.
            var axisWorker = opt.Axis switch
            {
                WorkerAxis.Packer => origUCode,
                WorkerAxis.Loader => origPCode,
                _ => origWCode,
            };

            // OriginFound is true only when the ord self-join found a row with a non-blank xkey
            // for o_xkey.
            r.Misdeliveries.Add(new MisdeliveryItem
            {
                Xkey                   = key,
                OriginXkey             = ToStr(row["oxkey"]),
                OriginFound            = ToStr(row["origxkey"]).Length > 0,
                ReceiverName           = ToStr(row["bname"]),
                OriginGcode            = ToStr(row["origgcode"]),
                OriginPackWorker       = origUCode,
                OriginAssignedWorker   = origWCode,
                OriginLoadWorker       = origPCode,
                AxisWorker             = axisWorker,
                RegisteredAt           = ScanTimeParser.ParseTimePrefix(ToStr(row["atm"])),
                Bigo                   = ToStr(row["bigo"])
            });
        }
        // The card count is taken after dedupe, so it counts distinct misdelivery xkeys.
        r.Summary.Misdelivery = r.Misdeliveries.Count;
    }

    // ── 3. 이름·보조 매핑 채우기 ───────────────────────────────────────────
    private static void FillNames(OutboundStatus r, OutboundStatusOptions opt)
    {
        // Code 0 gives the unassigned label. A known code with a non-empty name gives that name.
        // Anything else gives the code label, so code 15 missing from the map shows as code label
        // plus 15.
        string NameOf(int code) => code == 0 ? "(미지정)" : r.WorkerNames.TryGetValue(code, out var n) && n.Length > 0 ? n : $"코드{code}";

        // Only rows already produced by the loaders are named here, which is why this runs last in
        // LoadAsync.
        foreach (var c in r.Cells)
        {
            c.WorkerName = NameOf(c.WorkerCode);
            // Courier grouping comes from the options object, so the same gcode can fall into
            // different groups under different options.
            c.CourierGroup = opt.GroupOf(c.Gcode);
        }
        foreach (var h in r.Hourly)
            h.WorkerName = NameOf(h.WorkerCode);
        foreach (var w in r.WcodeRows)
        {
            w.WcodeName = NameOf(w.Wcode);
            w.CourierGroup = opt.GroupOf(w.Gcode);
        }
        foreach (var m in r.Misdeliveries)
        {
            m.OriginCourierGroup        = opt.GroupOf(m.OriginGcode);
            m.OriginPackWorkerName      = NameOf(m.OriginPackWorker);
            m.OriginAssignedWorkerName  = NameOf(m.OriginAssignedWorker);
        }
    }

    /// <summary>
    /// 포장대기 목록 — 배송일 기준, 송장이 있고 미포장(u_tm 공백)인 전표. 상차는 보지 않는다.
    /// </summary>
    public static Task<List<PendingItem>> LoadPackPendingAsync(
        DateTime baseDate, OutboundStatusOptions? options = null,
        int wcode = -1, string? gcode = null,
        CancellationToken ct = default)
    {
        // opt is used here only to pick the worker column. The original options value, possibly
        // null, is passed on, and LoadPendingListAsync applies its own default.
        var opt = options ?? new OutboundStatusOptions();
        // 포장대기 = 미포장(u_tm 공백) 건. 완료 처리된 가상전표(gu)는 제외.
        var sb = new System.Text.StringBuilder(@"
SELECT b.xkey, b.no1, b.gcode, b.obno, b.wcode, o.bname, o.a_tm AS atm, b.u_tm AS utm, o.gu
  FROM ordbg b
  LEFT JOIN ord o ON o.xkey = b.xkey
 WHERE b.bdate = @d
   AND b.obno <> ''
   AND (b.u_tm IS NULL OR b.u_tm = '')");
        // The NULL check keeps rows whose ord row is missing or has no gu, which NOT IN alone
        // would drop.
        sb.Append(" AND (o.gu IS NULL OR o.gu NOT IN (" + GuDoneList + "))");

        var prms = new List<(string, object)>();
        // -1 is the no-filter sentinel, so 0 is a real filter that matches rows whose worker
        // column is 0. For gcode, only null means no filter, and an empty string filters on an
        // empty gcode.
        if (wcode >= 0)
        {
            // The column name comes from the fixed axis mapping, and the worker value itself is a
            // parameter.
            sb.Append($" AND b.{OrdbgAxisCol(opt.Axis)} = @w");
            prms.Add(("@w", wcode));
        }
        if (gcode is not null)
        {
            sb.Append(" AND b.gcode = @g");
            prms.Add(("@g", gcode));
        }
        sb.Append(" ORDER BY b.gcode, b.xkey, b.no1");

        // Passing null rather than an empty array when there are no filters lets the callee skip
        // AddRange.
        return LoadPendingListAsync(sb.ToString(), baseDate, options, ct, DateParam.Bdate, prms.Count > 0 ? prms.ToArray() : null);
    }

    /// <summary>상차대기 목록 — 배송일 기준, 미상차(p_tm 공백) 전표.</summary>
    public static Task<List<PendingItem>> LoadLoadPendingAsync(
        DateTime baseDate, OutboundStatusOptions? options = null,
        int wcode = -1, string? gcode = null,
        CancellationToken ct = default)
    {
        // opt is read only for the worker column mapping.
        var opt = options ?? new OutboundStatusOptions();
        // 상차대기 = 미출차(p_tm 공백)
        var sb = new System.Text.StringBuilder(@"
SELECT b.xkey, b.no1, b.gcode, b.obno, b.wcode, o.bname, o.a_tm AS atm, b.u_tm AS utm, o.gu
  FROM ordbg b
  LEFT JOIN ord o ON o.xkey = b.xkey
 WHERE b.bdate = @d
   AND (b.p_tm IS NULL OR b.p_tm = '')");

        var prms = new List<(string, object)>();
        if (wcode >= 0)
        {
            sb.Append($" AND b.{OrdbgAxisCol(opt.Axis)} = @w");
            prms.Add(("@w", wcode));
        }
        if (gcode is not null)
        {
            sb.Append(" AND b.gcode = @g");
            prms.Add(("@g", gcode));
        }
        sb.Append(" ORDER BY b.gcode, b.xkey, b.no1");

        // Only the bdate parameter is added by the callee, and the optional worker and gcode
        // parameters follow it.
        return LoadPendingListAsync(sb.ToString(), baseDate, options, ct, DateParam.Bdate, prms.Count > 0 ? prms.ToArray() : null);
    }

    /// <summary>
    /// 미출고 상세 (도크 오전/오후 클릭) — 송장 없는 전표를 jdate(정상 포맷) 또는
    /// a_tm(폴백) 기준 오전/오후로 나눠 조회한다.
    /// </summary>
    public static async Task<List<PendingItem>> LoadUnshippedPendingAsync(
        DateTime baseDate, bool beforeNoon,
        OutboundStatusOptions? options = null,
        CancellationToken ct = default)
    {
        // The noon operator is a text comparison on the two-digit hour, matching the one
        // LoadBeforeNoonAsync uses for its counts.
        var opt = options ?? new OutboundStatusOptions();
        // The operator is pasted into both the jdate and the a_tm branch, so both sides of the
        // fallback split use the same half.
        var noonOp = beforeNoon ? "< '12'" : ">= '12'";
        // jdate가 정상 포맷이 아니면 a_tm(스캔)의 날짜·시각으로 오전/오후를 판정한다.
        var fn = $@"
SELECT o.xkey, b.no1, b.gcode, b.obno, b.wcode,
       o.jname AS jname, o.bname AS bname, o.code AS site_code, o.osg, o.gu,
       o.jdate AS jdate, o.a_tm AS atm, b.u_tm AS utm,
       MIN(sn.osna) AS osna
  FROM ord o
  LEFT JOIN ordbg b  ON b.xkey  = o.xkey
  LEFT JOIN osan  sn ON sn.xkey = o.xkey
 WHERE ( ({JdateOk}
          AND SUBSTRING(o.jdate,  1, 10) = @djd
          AND SUBSTRING(o.jdate, 12,  2) " + noonOp + @")
      OR (" + JdateBad + @"
          AND SUBSTRING(o.a_tm,   1,  8) = @dscan
          AND SUBSTRING(o.a_tm,   9,  2) " + noonOp + @") )
   AND (b.obno IS NULL OR b.obno = '')
 GROUP BY o.xkey, b.no1, b.gcode, b.obno, b.wcode,
          o.jname, o.bname, o.code, o.osg, o.gu, o.jdate, o.a_tm, b.u_tm
 ORDER BY o.jdate";

        // GROUP BY with MIN(sn.osna) collapses several osan rows for one order into a single row
        // and shows the smallest osna.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The jdate and scan keys differ in format, matching the jdate and a_tm comparisons in the
        // query.
        var d  = new[] { ("@djd", (object)JdateKey(baseDate)), ("@dscan", (object)ScanKey(baseDate)) };
        var dt = await Data.CalrirenDB.DtAsync(fn, ct, d);
        // Names are read again on each call rather than taken from an OutboundStatus, so this
        // method runs independently of LoadAsync.
        var names = await Data.CalrirenDB.DtAsync("SELECT user_code, name FROM rbac_users", ct);
        var dict = new Dictionary<int, string>();
        foreach (DataRow row in names.Rows) dict[ToInt(row["user_code"])] = ToStr(row["name"]);
        var items = new List<PendingItem>(dt.Rows.Count);
        foreach (DataRow row in dt.Rows)
        {
            // Unlike NameOf, a code whose stored name is empty yields an empty name rather than
            // the code label.
            var wc = ToInt(row["wcode"]);
            items.Add(new PendingItem
            {
                Xkey = ToStr(row["xkey"]), No1 = ToInt(row["no1"]),
                Gcode = ToStr(row["gcode"]), CourierGroup = opt.GroupOf(ToStr(row["gcode"])),
                Obno = ToStr(row["obno"]), ReceiverName = ToStr(row["bname"]),
                WorkerCode = wc, WorkerName = wc == 0 ? "(미지정)" : (dict.TryGetValue(wc, out var n) ? n : $"코드{wc}"),
                OrderedAt = OrderDateParser.OrderedAt(ToStr(row["jdate"]), ToStr(row["atm"])),
                PackedAt = ScanTimeParser.ParseTimePrefix(ToStr(row["utm"])),
                Sname = ToStr(row["osna"]),
                OrdererName = ToStr(row["jname"]), SiteCode = ToInt(row["site_code"]),
                TotalAmount = ToDecimal(row["osg"]), Gu = ToInt(row["gu"])
            });
        }
        // Only the list build is timed and logged. Nothing is written to a QueryElapsedMs map.
        sw.Stop();
        var half = beforeNoon ? "오전" : "오후";
        CalrirenLog.Write($"[OutboundStatus] 미출고 상세({half}) {items.Count}건 / {sw.ElapsedMilliseconds}ms");
        return items;
    }

    /// <summary>LoadUnshippedPendingAsync의 오전 고정 판.</summary>
    public static Task<List<PendingItem>> LoadBeforeNoonPendingAsync(
        DateTime baseDate,
        OutboundStatusOptions? options = null,
        CancellationToken ct = default)
        => LoadUnshippedPendingAsync(baseDate, beforeNoon: true, options, ct);

    /// <summary>
    /// 상세 목록 공통 조회 — 날짜 파라미터를 붙여 실행하고 담당자 이름을 채운다.
    /// </summary>
    private static async Task<List<PendingItem>> LoadPendingListAsync(
        string sql, DateTime baseDate,
        OutboundStatusOptions? options,
        CancellationToken ct,
        DateParam dateParam = DateParam.Bdate,
        (string, object)[]? extraPrms = null)
    {
        // Used by the pack, load and invoiced lists, which all pass the bdate form. JdateAndScan
        // instead adds the two keys named in the unshipped query.
        var opt = options ?? new OutboundStatusOptions();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var prms = new List<(string, object)>();
        switch (dateParam)
        {
            case DateParam.JdateAndScan:
                prms.Add(("@djd", JdateKey(baseDate)));
                prms.Add(("@dscan", ScanKey(baseDate)));
                break;
            default:
                prms.Add(("@d", BdateKey(baseDate)));
                break;
        }
        // Extra filter parameters are appended after the date parameters. Their names must match
        // the placeholders already appended to the SQL.
        if (extraPrms is not null) prms.AddRange(extraPrms);
        var dt = await Data.CalrirenDB.DtAsync(sql, ct, prms.ToArray());
        // None of the SQL passed in by the list methods here selects jdate, so OrderedAt comes
        // from a_tm alone for them.
        var hasJdate = dt.Columns.Contains("jdate");
        // Worker names are loaded fresh for each list and indexed by user_code, with a later
        // duplicate winning.
        var names = await Data.CalrirenDB.DtAsync("SELECT user_code, name FROM rbac_users", ct);
        var dict = new Dictionary<int, string>();
        foreach (DataRow row in names.Rows) dict[ToInt(row["user_code"])] = ToStr(row["name"]);
        var items = new List<PendingItem>(dt.Rows.Count);
        foreach (DataRow row in dt.Rows)
        {
            // The worker shown is always ordbg.wcode, even when the filter used the pack or load
            // column.
            var wc = ToInt(row["wcode"]);
            items.Add(new PendingItem
            {
                Xkey = ToStr(row["xkey"]), No1 = ToInt(row["no1"]),
                Gcode = ToStr(row["gcode"]), CourierGroup = opt.GroupOf(ToStr(row["gcode"])),
                Obno = ToStr(row["obno"]), ReceiverName = ToStr(row["bname"]),
                WorkerCode = wc, WorkerName = wc == 0 ? "(미지정)" : (dict.TryGetValue(wc, out var n) ? n : $"코드{wc}"),
                // jdate 컬럼이 없는 쿼리는 a_tm만 파싱한다.
                OrderedAt = hasJdate ? OrderDateParser.OrderedAt(ToStr(row["jdate"]), ToStr(row["atm"])) : ScanTimeParser.ParseTimePrefix(ToStr(row["atm"])),
                PackedAt = ScanTimeParser.ParseTimePrefix(ToStr(row["utm"])),   // u_tm = 포장 스캔 시각
                Gu = dt.Columns.Contains("gu") ? ToInt(row["gu"]) : 0          // gu 컬럼이 없는 쿼리는 0
            });
        }
        // The log line reports the row count and the elapsed time of both queries and the mapping.
        sw.Stop();
        CalrirenLog.Write($"[OutboundStatus] 상세 목록 {items.Count}건 / {sw.ElapsedMilliseconds}ms");
        return items;
    }

    /// <summary>
    /// 송장번호(obno)가 들어간 전표 목록 — 배송일 기준, 담당자·업체 필터는 선택.
    /// </summary>
    public static Task<List<PendingItem>> LoadInvoicedListAsync(
        DateTime baseDate,
        OutboundStatusOptions? options = null,
        int wcode = -1, string? gcode = null,
        CancellationToken ct = default)
    {
        // opt is used only to map the worker filter column.
        var opt = options ?? new OutboundStatusOptions();
        // Lists every invoiced bundle for the delivery date, with no pack, load or gu condition.
        var sb = new System.Text.StringBuilder(@"
SELECT b.xkey, b.no1, b.gcode, b.obno, b.wcode, o.bname, o.a_tm AS atm, b.u_tm AS utm, o.gu
  FROM ordbg b
  LEFT JOIN ord o ON o.xkey = b.xkey
 WHERE b.bdate = @d
   AND b.obno <> ''");
        var prms = new List<(string, object)>();
        if (wcode >= 0)
        {
            sb.Append($" AND b.{OrdbgAxisCol(opt.Axis)} = @w");
            prms.Add(("@w", wcode));
        }
        if (gcode is not null)
        {
            sb.Append(" AND b.gcode = @g");
            prms.Add(("@g", gcode));
        }
        sb.Append(" ORDER BY b.gcode, b.xkey, b.no1");
        // The rows are mapped by LoadPendingListAsync, so Gu comes from the selected o.gu and
        // OrderedAt from a_tm.
        return LoadPendingListAsync(sb.ToString(), baseDate, options, ct, DateParam.Bdate, prms.Count > 0 ? prms.ToArray() : null);
    }

    /// <summary>
    /// 스캔 목록 (매트릭스 항목 클릭) — osp 1행 = 목록 1줄.
    /// </summary>
    /// <param name="stage">스캔 단계 — 포장/출고/상차</param>
    /// <param name="hour">null이면 시간대 무관 전체, 값이 있으면 스캔 시(HH)가 hour인 행만</param>
    public static async Task<List<PendingItem>> LoadScannedListAsync(
        DateTime baseDate, ScanStage stage,
        int workerCode = -1, string? gcode = null, int? hour = null,
        OutboundStatusOptions? options = null,
        CancellationToken ct = default)
    {
        // Warehouse reads a_tm and a_code, Loading reads p_tm and p_code, and every other stage
        // reads the packing pair.
        var (tmCol, axisCol) = stage switch
        {
            ScanStage.Warehouse => ("a_tm", "a_code"),
            ScanStage.Loading => ("p_tm", "p_code"),
            _ => ("u_tm", "u_code"),
        };

        // osp 행 단위, 시간대 = SUBSTRING(tm,9,2).
        var opt = options ?? new OutboundStatusOptions();
        // The bdate basis uses an inner join and needs a non-empty scan time. The scan-date basis
        // keeps scans without an ordbg row, whose gcode, obno and wcode then read as blank or 0.
        var sb = new System.Text.StringBuilder();
        var joinKw = opt.UseBdateBasis ? "JOIN" : "LEFT JOIN";
        var basisCond = opt.UseBdateBasis ? "b.bdate = @d AND p." + tmCol + " <> ''" : "SUBSTRING(p." + tmCol + ", 1, 8) = @d";
        sb.Append($@"
SELECT p.xkey, p.no1, b.gcode, b.obno, b.wcode,
       o.bname, o.jdate, o.a_tm AS atm, o.gu,
       s.osna AS sname, p.osu,
       p.{tmCol} AS scan_tm
  FROM osp p
  {joinKw} ordbg b ON b.xkey = p.xkey AND b.no1 = p.no1
  LEFT JOIN osan  s ON s.okey = p.okey
  LEFT JOIN ord   o ON o.xkey = p.xkey
 WHERE {basisCond}");

        // @d changes format with the basis: dashed for bdate, eight digits for the scan date.
        var prms = new List<(string, object)>
        {
            ("@d", opt.UseBdateBasis ? (object)BdateKey(baseDate) : ScanKey(baseDate)),
        };
        // The worker filter applies to the stage's osp column, while the WorkerCode shown in each
        // item comes from b.wcode.
        if (workerCode >= 0)
        {
            sb.Append($" AND p.{axisCol} = @wcode");
            prms.Add(("@wcode", workerCode));
        }
        // Here both null and empty mean no gcode filter, unlike the pending lists, where only null
        // does.
        if (!string.IsNullOrEmpty(gcode))
        {
            sb.Append(" AND b.gcode = @gcode");
            prms.Add(("@gcode", gcode));
        }
        // The hour is zero-padded, so 9 becomes 09 and matches characters 9 and 10 of the scan
        // time.
        if (hour.HasValue)
        {
            sb.Append($" AND SUBSTRING(p.{tmCol}, 9, 2) = @hh");
            prms.Add(("@hh", hour.Value.ToString("D2")));
        }
        // Each osp row, and each extra osan match through the okey join, becomes one list line.
        sb.Append(" ORDER BY p.xkey, p.no1");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Query time is measured from here, after the SQL and parameters are built.
        var dt = await Data.CalrirenDB.DtAsync(sb.ToString(), ct, prms.ToArray());
        var names = await Data.CalrirenDB.DtAsync("SELECT user_code, name FROM rbac_users", ct);
        var dict = new Dictionary<int, string>();
        foreach (DataRow row in names.Rows) dict[ToInt(row["user_code"])] = ToStr(row["name"]);
        var items = new List<PendingItem>(dt.Rows.Count);
        foreach (DataRow row in dt.Rows)
        {
            // The same parsed scan time fills both PackedAt and ScannedAt, whatever the stage.
            var wc = ToInt(row["wcode"]);
            var scanAt = ScanTimeParser.ParseTimePrefix(ToStr(row["scan_tm"]));
            items.Add(new PendingItem
            {
                Xkey = ToStr(row["xkey"]), No1 = ToInt(row["no1"]),
                Gcode = ToStr(row["gcode"]), CourierGroup = opt.GroupOf(ToStr(row["gcode"])),
                Obno = ToStr(row["obno"]),
                ReceiverName = ToStr(row["bname"]),
                WorkerCode = wc, WorkerName = wc == 0 ? "(미지정)" : (dict.TryGetValue(wc, out var n) ? n : $"코드{wc}"),
                OrderedAt = OrderDateParser.OrderedAt(ToStr(row["jdate"]), ToStr(row["atm"])),
                PackedAt = scanAt,   // 선택한 단계(포장/상차/출고)의 실제 스캔 시각
                Sname = ToStr(row["sname"]),
                Osu = ToDec(row["osu"]),
                ScannedAt = scanAt,
                Gu = ToInt(row["gu"])
            });
        }
        sw.Stop();
        CalrirenLog.Write($"[OutboundStatus] 스캔 완료 목록 {items.Count}건 / {sw.ElapsedMilliseconds}ms stage={stage}");
        return items;
    }

    // ── 담당자별 건수 — 날짜 범위 × 스캔 단계(포장 u_tm / 출고 a_tm / 상차 p_tm) ─────────
    //   • 입력일 기준: 해당 단계 스캔 시각 앞 8자리(yyyyMMdd)가 범위 안인 osp 행.
    //   • 전표일 기준: ord.jdate가 범위 안이고 해당 단계 스캔 시각이 있는 osp 행.
    public static async Task<WorkerRangeResult> LoadWorkerRangeAsync(
        DateTime from, DateTime to, ScanStage stage, RangeBasis basis,
        CancellationToken ct = default)
    {
        // Both bounds are inclusive through BETWEEN. Fixed-width text keeps string order equal to
        // date order, and they are formatted straight into the SQL text.
        var d1 = from.ToString("yyyyMMdd");
        var d2 = to.ToString("yyyyMMdd");
        var iso1 = from.ToString("yyyy-MM-dd");
        var iso2 = to.ToString("yyyy-MM-dd");

        // The stage picks the time column and worker column in the same way as
        // LoadScannedListAsync.
        var (timeCol, codeCol) = stage switch
        {
            ScanStage.Warehouse => ("a_tm", "a_code"),
            ScanStage.Loading => ("p_tm", "p_code"),
            _ => ("u_tm", "u_code"),
        };

        string rowSql, totalSql;
        // ByDate filters osp rows on their own scan date. The other basis starts from ord.jdate
        // and reaches osp through osan, dropping rows without a scan for the stage.
        if (basis == RangeBasis.ByDate)
        {
            // 입력일 기준 — 스캔 시각(yyyyMMdd 앞 8자)이 범위 안인 스캔 행
            rowSql = $@"SELECT p.{codeCol} AS code, MAX(u.name) AS wname,
       COUNT(*) AS linecnt,
       COUNT(DISTINCT CONCAT(p.xkey, '-', p.no1)) AS ordcnt,
       SUM(p.osu) AS su
  FROM osp p
  LEFT JOIN rbac_users u ON u.user_code = p.{codeCol}
 WHERE SUBSTRING(p.{timeCol}, 1, 8) BETWEEN '{d1}' AND '{d2}'
 GROUP BY p.{codeCol}";
            // The totals count distinct xkey-no1 pairs across all workers. A bundle scanned by two
            // workers counts once here but in both worker rows, so summed per-worker orders can
            // exceed the total.
            totalSql = $@"SELECT COUNT(DISTINCT CONCAT(xkey, '-', no1)) AS tot_orders,
       COUNT(*) AS tot_lines,
       SUM(osu) AS tot_su
  FROM osp
 WHERE SUBSTRING({timeCol}, 1, 8) BETWEEN '{d1}' AND '{d2}'";
        }
        else
        {
            // 전표일 기준 — o.jdate가 범위 안이고, 같은 단계의 스캔 시각이 있는 행
            rowSql = $@"SELECT p.{codeCol} AS code, MAX(u.name) AS wname,
       COUNT(*) AS linecnt,
       COUNT(DISTINCT CONCAT(p.xkey, '-', p.no1)) AS ordcnt,
       SUM(p.osu) AS su
  FROM ord o
  LEFT JOIN osan s ON s.xkey = o.xkey
  LEFT JOIN osp p ON p.okey = s.okey
  LEFT JOIN rbac_users u ON u.user_code = p.{codeCol}
 WHERE SUBSTRING(o.jdate, 1, 10) BETWEEN '{iso1}' AND '{iso2}'
   AND p.{timeCol} IS NOT NULL AND p.{timeCol} <> ''
 GROUP BY p.{codeCol}";
            totalSql = $@"SELECT COUNT(DISTINCT CONCAT(p.xkey, '-', p.no1)) AS tot_orders,
       COUNT(*) AS tot_lines,
       SUM(p.osu) AS tot_su
  FROM ord o
  LEFT JOIN osan s ON s.xkey = o.xkey
  LEFT JOIN osp p ON p.okey = s.okey
 WHERE SUBSTRING(o.jdate, 1, 10) BETWEEN '{iso1}' AND '{iso2}'
   AND p.{timeCol} IS NOT NULL AND p.{timeCol} <> ''";
        }

        // Timings go into a separate dictionary on the result, because no OutboundStatus exists in
        // this path.
        var qe = new Dictionary<string, long>();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var dt = await Data.CalrirenDB.DtAsync(rowSql, ct);
        qe["rows"] = sw.ElapsedMilliseconds;

        sw.Restart();
        var tot = await Data.CalrirenDB.DtAsync(totalSql, ct);
        qe["total"] = sw.ElapsedMilliseconds;

        // The totals stay 0 when the total query returns no row, and NULL sums become 0 through
        // the converters.
        int totOrders = 0, totLines = 0;
        decimal totSu = 0;
        if (tot.Rows.Count > 0)
        {
            totOrders = ToInt(tot.Rows[0]["tot_orders"]);
            totLines = ToInt(tot.Rows[0]["tot_lines"]);
            totSu = ToDec(tot.Rows[0]["tot_su"]);
        }

        var rows = new List<WorkerRangeRow>(dt.Rows.Count);
        foreach (DataRow row in dt.Rows)
        {
            // A NULL code group becomes -1 and is flagged as having no scan. Code 0 is kept and
            // flagged as unassigned.
            var hasCode = row["code"] is not DBNull;
            var wcode = hasCode ? ToInt(row["code"]) : -1;
            rows.Add(new WorkerRangeRow
            {
                WorkerCode = wcode,
                WorkerName = ToStr(row["wname"]),
                Lines = ToInt(row["linecnt"]),
                Orders = ToInt(row["ordcnt"]),
                Su = ToDec(row["su"]),
                IsUnassigned = hasCode && wcode == 0,
                IsNoScan = !hasCode,
            });
        }

        // The log reports the worker row count, stage, basis and both query timings.
        CalrirenLog.Write(
            $"[WorkerRange] {rows.Count}담당자 / stage={stage} basis={basis} " +
            $"rows:{qe["rows"]}ms total:{qe["total"]}ms");
        // The result carries the worker rows, the totals and the per-query timings.
        return new WorkerRangeResult
        {
            Rows = rows,
            TotalOrders = totOrders,
            TotalLines = totLines,
            TotalSu = totSu,
            QueryElapsedMs = qe,
        };
    }

    /// <summary>
    /// NULL and DBNull give 0. Decimal, double and float are converted directly, and a double or
    /// float outside the decimal range, or NaN, throws on the cast. Other values are parsed as
    /// invariant text, and a failed parse gives 0.
    /// </summary>
    private static decimal ToDec(object? v)
    {
        if (v is null || v == DBNull.Value) return 0m;
        if (v is decimal d) return d;
        if (v is double dd) return (decimal)dd;
        if (v is float f) return (decimal)f;
        return decimal.TryParse(v.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : 0m;
    }

    /// <summary>
    /// Wraps DtAsync with a stopwatch and stores the time under the label. Reusing a label
    /// overwrites the earlier time.
    /// </summary>
    private static async Task<DataTable> TimedDtAsync(
        OutboundStatus r, string label, string sql, CancellationToken ct,
        params (string, object)[] prms)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var dt = await Data.CalrirenDB.DtAsync(sql, ct, prms);
        sw.Stop();
        r.QueryElapsedMs[label] = sw.ElapsedMilliseconds;
        return dt;
    }

    // -------------------------------------------------------------------------
    // 공통 유틸
    // -------------------------------------------------------------------------
    private static string ToStr(object? v) =>
        v is null || v == DBNull.Value ? "" : (v.ToString() ?? "").Trim();

    /// <summary>
    /// Long is cast without a range check. Decimal truncates toward zero and throws outside the int
    /// range. Text parses with NumberStyles.Any, which accepts a decimal point only when the
    /// fraction is zero, so 12.0 gives 12 while 12.7 fails and gives 0.
    /// </summary>
    private static int ToInt(object? v)
    {
        if (v is null || v == DBNull.Value) return 0;
        if (v is int i) return i;
        if (v is long l) return (int)l;
        if (v is decimal dc) return (int)dc;
        return int.TryParse(v.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : 0;
    }

    /// <summary>
    /// Like ToDec but without the floating-point branches, so doubles go through ToString and then
    /// an invariant parse.
    /// </summary>
    private static decimal ToDecimal(object? v)
    {
        if (v is null || v == DBNull.Value) return 0m;
        if (v is decimal d) return d;
        return decimal.TryParse(v.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : 0m;
    }

    /// <summary>
    /// Chooses which date parameters LoadPendingListAsync adds. Bdate is also the default value.
    /// </summary>
    private enum DateParam
    {
        Bdate = 0,
        JdateAndScan = 1,
    }
}
