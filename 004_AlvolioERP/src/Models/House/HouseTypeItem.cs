namespace Alvolio.ERP.Models.House;

/// <summary>하우스 종류 (hname.code, hname.name) — 콤보박스 항목.</summary>
public class HouseTypeItem
{
    public int Code { get; set; }
    public string Name { get; set; } = "";

    public override string ToString() => $"{Code} {Name}";
}
