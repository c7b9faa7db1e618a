/*
 * Four enums naming date bases, scan routes, scan stages and worker axes.
 */
namespace Alvolio.Services;

public enum RangeBasis
{
    ScanDate,
    OrderDate
}

public enum ScanRoute
{
    /// <summary>
    /// Zero value, so an unset route reads as Unknown.
    /// </summary>
    Unknown,
    Packing,
    Loading
}

public enum ScanStage
{
    Warehouse,
    Packing,
    Loading
}

public enum WorkerAxis { PerItem, Assigned, Packer, Loader }
