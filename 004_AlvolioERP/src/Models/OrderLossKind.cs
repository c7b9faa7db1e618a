/*
 * Supplies loss-cause options with integer codes 0 to 3 as a new sequence on each All() call, with
 * ToString giving Name for display.
 */
using System.Collections.Generic;

namespace Alvolio.ERP.Models;

/// <summary>손실 옵션 0~3.</summary>
public class OrderLossKind
{
    public int Code { get; set; }
    public string Name { get; set; } = "";
    public override string ToString() => Name;

    public static IEnumerable<OrderLossKind> All() =>
    [
        new() { Code = 0, Name = "(없음)" },
        new() { Code = 1, Name = "고객과실" },
        new() { Code = 2, Name = "내부과실" },
        new() { Code = 3, Name = "택배과실" },
    ];
}
