/*
 * Account classes (GubuItem, 1–5) and sub-classes (Gubu1Item, index within its class) for the
 * account screen's combo boxes.
 */
namespace Alvolio.ERP.ViewModels.Code;

public class GubuItem
{
    public int Code { get; set; }
    public string Name { get; set; } = "";
    public override string ToString() => Name;
}

public class Gubu1Item
{
    public int SubIndex { get; set; }
    public string Name { get; set; } = "";
    public override string ToString() => Name;
}
