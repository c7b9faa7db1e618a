/*
 * Pairs a shipment kind code with its name and supplies the fixed pick list, headed by an
 * empty-code placeholder prompt.
 */
using System.Collections.ObjectModel;

namespace Alvolio.ERP.Models;

public class ShipKindCode
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// An empty code shows only the name, so the placeholder has no leading space.
    /// </summary>
    public string Display => string.IsNullOrEmpty(Code) ? Name : $"{Code} {Name}";

    public override string ToString() => Display;

    /// <summary>
    /// Each call builds a new collection of new objects.
    /// </summary>
    public static ObservableCollection<ShipKindCode> All() => new(new[]
    {
        new ShipKindCode { Code = "", Name = ">배송구분선택<" },
        new ShipKindCode { Code = "101", Name = "경동택배(대)" },
        new ShipKindCode { Code = "102", Name = "대신화물" },
        new ShipKindCode { Code = "201", Name = "CJ택배" },
        new ShipKindCode { Code = "202", Name = "우체국" },
        new ShipKindCode { Code = "211", Name = "경동택배(소)" },
        new ShipKindCode { Code = "301", Name = "용달배송" },
        new ShipKindCode { Code = "302", Name = "자채배송" }
    });
}
