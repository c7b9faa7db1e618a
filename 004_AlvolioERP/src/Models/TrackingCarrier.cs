/*
 * Supplies the carrier choices as a fresh collection on each All() call, and ToString returns only
 * Name so list controls show the carrier name.
 */
using System.Collections.ObjectModel;

namespace Alvolio.ERP.Models;

/// <summary>
/// 인터넷배송설정 화물사 목록.
/// </summary>
public class TrackingCarrier
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    /// <summary>
    /// Index runs from 1 to 5 in list order, separate from Code.
    /// </summary>
    public int Index { get; set; }

    public override string ToString() => Name;

    public static ObservableCollection<TrackingCarrier> All() =>
    [
        new() { Index = 1, Name = "경동택배(대)", Code = "101" },
        new() { Index = 2, Name = "대신택배", Code = "102" },
        new() { Index = 3, Name = "CJ택배", Code = "201" },
        new() { Index = 4, Name = "경동택배(소)", Code = "211" },
        new() { Index = 5, Name = "경동(마대)", Code = "221" },
    ];
}
