/*
 * Turns one order line item into the text for a numbered form field. A null item or an unknown
 * number gives an empty string.
 */
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Infrastructure;

public static class JumuBindField
{
    public static string Get(int bind, JsanItem? it)
    {
        if (it == null) return "";
        // Numeric zeros print blank. Field 6 keeps up to three decimals, so 1234.5 becomes
        // "1,234.5", while fields 7 and 8 are rounded to whole numbers with group separators.
        return bind switch
        {
            1  => it.No1 == 0 ? "" : it.No1.ToString(),
            2  => it.Sno   ?? "",
            3  => it.Sname  ?? "",
            4  => it.Kug    ?? "",
            5  => it.Unit   ?? "",
            6  => it.Su    == 0 ? "" : it.Su.ToString("#,##0.###"),
            7  => it.Ig    == 0 ? "" : it.Ig.ToString("N0"),
            8  => it.Igem  == 0 ? "" : it.Igem.ToString("N0"),
            9  => it.Pbg    ?? "",
            _  => "",
        };
    }
}
