/*
 * One supplier text item of the print set-up (prtset 공급자 rows with nn > 0), drawn inside the
 * supplier box of printed slips. setx holds Text, X, Y, FontSize, FontBIU (PrtSetService.SplitSetx).
 */
using Alvolio.ERP.Services;

namespace Alvolio.ERP.Models;

public class PrtSetSupplierItem
{
    public string Text { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double FontSize { get; set; }
    public string FontBIU { get; set; } = "";

    public static PrtSetSupplierItem ParseSetx(string setx)
    {
        var f = PrtSetService.SplitSetx(setx, 5);
        return new PrtSetSupplierItem
        {
            Text     = f[0],
            X        = (double)Calriren.CalrirenVal(f[1]),
            Y        = (double)Calriren.CalrirenVal(f[2]),
            FontSize = (double)Calriren.CalrirenVal(f[3]),
            FontBIU  = f[4],
        };
    }
}
