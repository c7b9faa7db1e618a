/*
 * Produces the bird's-eye view by projecting 3D frame segments onto the drawing plane with a fixed
 * isometric formula. Build draws the projected ground rectangle, then every segment of the
 * HouseModel3D, putting vent-axis parts on their own layer.
 */
using Alvolio.House.Cad.Drawing;
using Alvolio.House.Cad.Geometry3D;

namespace Alvolio.House.Cad.Views;

/// <summary>조감도 = 3D 골격 선을 등각투영(cos30/sin30).
/// <para>sx = (x − z)·cos30, sy = y + (x + z)·sin30. 바닥 외곽선 + 골격(비닐축 강조).</para></summary>
public static class IsoViewBuilder
{
    public const double Cos30 = 0.8660254037844387;
    public const double Sin30 = 0.5;

    /// <summary>
    /// A point one unit along x lands at (0.866, 0.5) and one unit along z at (−0.866, 0.5). So x
    /// and z recede in opposite directions while y stays vertical.
    /// </summary>
    public static (double sx, double sy) Project(Pt3 pt) =>
        ((pt.X - pt.Z) * Cos30, pt.Y + (pt.X + pt.Z) * Sin30);

    public static DrawingModel Build(HouseModel3D m3, HouseParams p)
    {
        var dwg = new DrawingModel { Title = $"비닐하우스 조감도 ({p.Code})" };

        // 바닥 외곽선 4변
        var ground = new[]
        {
            new Pt3(0, 0, 0), new Pt3(p.Width, 0, 0),
            new Pt3(p.Width, 0, p.Length), new Pt3(0, 0, p.Length)
        };
        for (int i = 0; i < 4; i++)
        {
            var (x1, y1) = Project(ground[i]);
            // Index (i + 1) % 4 wraps the last corner back to the first, which closes the
            // rectangle.
            var (x2, y2) = Project(ground[(i + 1) % 4]);
            dwg.Entities.Add(new DxLine(Layer.Ground, x1, y1, x2, y2));
        }

        // 골격 선분
        foreach (var seg in m3.Segments)
        {
            var (x1, y1) = Project(seg.A);
            var (x2, y2) = Project(seg.B);
            var layer = seg.Part == Part.VentAxis ? Layer.Vent : Layer.Struct;
            dwg.Entities.Add(new DxLine(layer, x1, y1, x2, y2));
        }
        return dwg;
    }
}
