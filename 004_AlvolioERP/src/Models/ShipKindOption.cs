/*
 * Supplies shipping-fee type options with codes 0 and 1 as a new collection on each All() call,
 * and they display by Name.
 */
using System.Collections.ObjectModel;

namespace Alvolio.ERP.Models;

/// <summary>배송비구분 옵션 0~1.</summary>
public class ShipKindOption
{
    public int Code { get; set; }
    public string Name { get; set; } = "";
    public override string ToString() => Name;

    public static ObservableCollection<ShipKindOption> All() =>
    [
        new() { Code = 0, Name = "0 - 일반" },
        new() { Code = 1, Name = "1 - 무료" },
    ];
}
