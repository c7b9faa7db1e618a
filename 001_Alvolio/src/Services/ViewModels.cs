namespace Alvolio.Services;

/// <summary>
/// Page-facing view models. Keeps the sqlpak project boundary:
/// pages receive flat DTOs, never raw ADO.NET readers or a pool.
/// </summary>
public sealed class OutboundStatus
{
    /// <summary>
    /// Set once at construction; pages get a snapshot, not a live view.
    /// </summary>
    public DateTime LoadedAt { get; init; }
    public DateTime BaseDate { get; init; }

    /// <summary>Per-query timing, same shape as sqlpak's LoadTimings.</summary>
    public Dictionary<string, long> QueryElapsedMs { get; } = new();
    /// <summary>
    /// Recomputed on every read from whatever timings are in the dictionary; it is 0 when no query
    /// has been timed.
    /// </summary>
    public long TotalElapsedMs => QueryElapsedMs.Values.Sum();

    public OutboundSummary Summary { get; init; } = new();
    public List<WorkerCourierCell> Cells { get; init; } = new();
    public List<HourlyCell> Hourly { get; init; } = new();
    public List<MisdeliveryItem> Misdeliveries { get; init; } = new();

    // hour → packed lines, for the concurrency strip on the page
    public Dictionary<int, int> PackedLinesByHour() =>
        Hourly.GroupBy(h => h.Hour).ToDictionary(g => g.Key, g => g.Sum(x => x.PackedLines));

    // Worker directory — login page combo + page 2–4 assignment lists.
    public Dictionary<int, string> WorkerNames { get; init; } = new();
    /// <summary>
    /// Keyed by worker code like WorkerNames; a worker can appear in one map without the other.
    /// </summary>
    public Dictionary<int, List<string>> WorkerAssignments { get; init; } = new();
    /// <summary>
    /// Retired codes stay in WorkerNames, so lookups still resolve names for older rows.
    /// </summary>
    public HashSet<int> RetiredWorkers { get; init; } = new();

    // WCODE rows from the prefetch; page 3/4 sets carry their own trimmed WCODE
    // but this lets a VM build the base set without re-querying.
    public List<WcodeRow> WcodeRows { get; init; } = new();
}

/// <summary>One worker's (or the no-scan bucket's) row of the packing report.</summary>
public sealed class WorkerRangeRow
{
    /// <summary>
    /// 0 covers both the unassigned bucket and the no-scan bucket; use IsUnassigned and IsNoScan to
    /// tell them apart.
    /// </summary>
    public int WorkerCode { get; init; }
    public string WorkerName { get; init; } = "";

    /// <summary>Distinct waybill lines (RIDORDERS rows).</summary>
    public int Lines { get; init; }

    /// <summary>Distinct waybill orders (left_sn).</summary>
    public int Orders { get; init; }

    /// <summary>Purchased su, monthly IN table (parts 1+2).</summary>
    public decimal Su { get; init; }

    /// <summary>Defect #3 bucket: in the range, worker 0, not retired.</summary>
    public bool IsUnassigned { get; init; }

    /// <summary>PROJECT-CONTRACT selector: waybills in the range that have no
    /// packing_info_detail row at all (never scanned). Worker cell = "None",
    /// formatted non-bold red by the page.</summary>
    public bool IsNoScan { get; init; }
}

/// <summary>Result bundle for GetWorkerRangeAsync — flat rows plus the same
/// per-query timings the Outbound page surfaces.</summary>
public sealed class WorkerRangeResult
{
    public List<WorkerRangeRow> Rows { get; init; } = new();
    /// <summary>
    /// Totals are stored separately, not summed from Rows on each read.
    /// </summary>
    public int TotalOrders { get; init; }
    public int TotalLines { get; init; }
    public decimal TotalSu { get; init; }
    /// <summary>
    /// Init-only, unlike OutboundStatus, where the dictionary is created by the class and filled
    /// afterwards.
    /// </summary>
    public Dictionary<string, long> QueryElapsedMs { get; init; } = new();
}
