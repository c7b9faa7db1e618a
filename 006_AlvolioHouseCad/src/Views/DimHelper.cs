/*
 * Appends dimension annotations to a DrawingModel's entities on the Dim layer: a measure line, a
 * tick 0.15 either side of each end, and a centred value label.
 */
using Alvolio.House.Cad.Drawing;

namespace Alvolio.House.Cad.Views;

internal static class DimHelper
{
    /// <summary>수평 치수선: 치수선 + 양끝 표시선×2 + 가운데 아래 값.</summary>
    internal static void DimH(DrawingModel m, double x1, double x2, double y, string text, double fontPt = 8)
    {
        m.Entities.Add(new DxLine(Layer.Dim, x1, y, x2, y));
        m.Entities.Add(new DxLine(Layer.Dim, x1, y + 0.15, x1, y - 0.15));
        m.Entities.Add(new DxLine(Layer.Dim, x2, y + 0.15, x2, y - 0.15));
        m.Entities.Add(new DxText(Layer.Dim, (x1 + x2) / 2, y - 0.2, text, fontPt, "M"));
    }

    /// <summary>수직 치수선: 치수선 + 양끝 표시선×2 + 앵커 방향에 따라 좌/우에 값.</summary>
    internal static void DimV(DrawingModel m, double y1, double y2, double x, string text, string anchor, double fontPt = 8)
    {
        m.Entities.Add(new DxLine(Layer.Dim, x, y1, x, y2));
        m.Entities.Add(new DxLine(Layer.Dim, x - 0.15, y1, x + 0.15, y1));
        m.Entities.Add(new DxLine(Layer.Dim, x - 0.15, y2, x + 0.15, y2));
        // With anchor "R" and x=5, text sits at 4.8, left of the line; any other anchor puts it at
        // 5.2.
        double anchorX = anchor == "R" ? x - 0.2 : x + 0.2;
        m.Entities.Add(new DxText(Layer.Dim, anchorX, (y1 + y2) / 2, text, fontPt, anchor));
    }
}
