/*
 * Supplies shipping-method options for a picker, built fresh on each All() call. The first entry
 * has an empty Code.
 */
using System.Collections.ObjectModel;

namespace Alvolio.ERP.Models;

/// <summary>
/// 운송수단 옵션.
/// </summary>
public class ShipExportKind
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>
    /// An entry with an empty Code shows only its Name. Others show the code and then the name,
    /// e.g. "201 CJ택배".
    /// </summary>
    public override string ToString() =>
        string.IsNullOrEmpty(Code) ? Name : $"{Code} {Name}";

    public static ObservableCollection<ShipExportKind> All() =>
    [
        new() { Code = "", Name = ">전체<" },
        new() { Code = "101", Name = "경동택배(대)" },
        new() { Code = "211", Name = "경동택배(소)" },
        new() { Code = "221", Name = "경동택배(마대)" },
        new() { Code = "102", Name = "대신화물" },
        new() { Code = "201", Name = "CJ택배" },
        new() { Code = "202", Name = "우체국" },
        new() { Code = "301", Name = "용달배송" },
        new() { Code = "302", Name = "자체배송" },
    ];
}
