/*
 * Builds the longitudinal elevation as a DrawingModel of lines. Build validates the parameters,
 * then draws a single-span elevation itself or passes multi-span layouts to BuildYeondong. Both
 * paths draw the ground and base lines, vertical rafter lines at RafterPitch, a line at hg1 times
 * VentAxisRatio and one horizontal line per purlin row. Each path then adds a length dimension
 * below and a height dimension to the right. Purlin heights are read from the cross-section curve
 * in HouseGeometry, so this view follows whatever profile that returns.
 */
using Alvolio.House.Cad.Drawing;
using Alvolio.House.Cad.Geometry;

namespace Alvolio.House.Cad.Views;

/// <summary>종단면도 (길이 방향 단면) — 엔진 일자 / 연동 전 동(♻ plane_section.dxf, section.dxf 형상).
/// <para>일자는 가우스 단일 단면. 연동은 모든 동 + 연결 처마 라인.</para></summary>
public static class ElevationViewBuilder
{
    public static DrawingModel Build(HouseParams p, PlacementRules rules, int rafterCount)
    {
        p.Validate();
        if (!rules.IsSingleSpan) return BuildYeondong(p, rules, rafterCount);

        var dwg = new DrawingModel { Title = $"비닐하우스 종단면도 ({p.Code})" };
        double w = p.Width, len = p.Length;
        double hg1 = p.Hg1, hg2 = p.Hg2, rh = hg1 + hg2;

        dwg.Entities.Add(new DxLine(Layer.Ground, -0.5, 0, len + 0.5, 0));
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, 0, len, 0));
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, rh, len, rh));

        double pitch = rules.RafterPitch;
        var n = rafterCount;
        for (int i = 0; i < n; i++)
        {
            // Rafters sit at i * pitch, clamped to len, and the last one is placed at len. With
            // len 10, pitch 3 and five rafters this gives 0, 3, 6, 9, 10; with four rafters it
            // gives 0, 3, 6, 10.
            double x = (i == n - 1) ? len : System.Math.Min(i * pitch, len);
            dwg.Entities.Add(new DxLine(Layer.Struct, x, 0, x, rh));
        }
        double ytrans = hg1 * rules.VentAxisRatio;
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, ytrans, len, ytrans));
        int rows = rules.PurlinRows;
        double s = w / 2, r = w / 2;
        for (int k = 1; k <= rows; k++)
        {
            // Angles step evenly over a half circle, so the cosine places the sample points closer
            // together near the walls. Three rows on width 8 give xx of about 6.83, 4 and 1.17,
            // and ArchY turns each of these into a height.
            double th = System.Math.PI * k / (rows + 1);
            double xx = s + r * System.Math.Cos(th);
            double yy = HouseGeometry.ArchY(p, xx);
            dwg.Entities.Add(new DxLine(Layer.Struct, 0, yy, len, yy));
        }
        DimHelper.DimH(dwg, 0, len, -0.8, $"길이 {len:0.00}");
        DimHelper.DimV(dwg, 0, rh, len + 0.8, $"높이 {rh:0.00}", "L");
        return dwg;
    }

    private static DrawingModel BuildYeondong(HouseParams p, PlacementRules rules, int rafterCount)
    {
        var dwg = new DrawingModel { Title = $"비닐하우스 종단면도 ({p.Code})" };
        double len = p.Length;
        double hg1 = p.Hg1;
        double rh = hg1 + p.Hg2;                       // 전 동 공통 처마 높이
        double sw = HouseGeometry.SpanWidth(p, rules);

        dwg.Entities.Add(new DxLine(Layer.Ground, -0.5, 0, len + 0.5, 0));
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, 0, len, 0));
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, rh, len, rh));          // 용마루
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, hg1, len, hg1));        // 연결 처마(전 동 공통)

        double pitch = rules.RafterPitch;
        var n = rafterCount;
        for (int i = 0; i < n; i++)
        {
            double x = (i == n - 1) ? len : System.Math.Min(i * pitch, len);
            dwg.Entities.Add(new DxLine(Layer.Struct, x, 0, x, rh));
        }
        double ytrans = hg1 * rules.VentAxisRatio;
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, ytrans, len, ytrans));

        for (int k = 1; k <= rules.PurlinRows; k++)
        {
            double th = System.Math.PI * k / (rules.PurlinRows + 1);
            // Purlin heights are sampled across the first span only, from 0 to sw, with the same
            // cosine spacing; RoofY gives each height.
            double xx = sw / 2 + sw / 2 * System.Math.Cos(th);
            double yy = HouseGeometry.RoofY(p, rules, xx);
            dwg.Entities.Add(new DxLine(Layer.Struct, 0, yy, len, yy));
        }
        DimHelper.DimH(dwg, 0, len, -0.8, $"길이 {len:0.00}");
        DimHelper.DimV(dwg, 0, rh, len + 0.8, $"높이 {rh:0.00}", "L");
        return dwg;
    }
}
