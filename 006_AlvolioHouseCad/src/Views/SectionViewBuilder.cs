/*
 * Builds the cross-section drawing. The one-argument Build draws a single profile with its centre
 * line and its width and height dimensions. The overload that takes rules sends single-span cases
 * to it. Otherwise it draws the multi-span profile, span boundary lines, an optional truss band,
 * span centre lines and repeated span-width dimensions.
 */
using Alvolio.House.Cad.Drawing;
using Alvolio.House.Cad.Geometry;

namespace Alvolio.House.Cad.Views;

/// <summary>횡단면도 (♻ section.dxf 형상). 엔진 = 단일 하우스.
/// <para>일자는 가우스 단일 단면. 연동은 전 동 단면 + 동폭·방풍 치수.</para></summary>
public static class SectionViewBuilder
{
    public static DrawingModel Build(HouseParams p)
    {
        p.Validate();
        var dwg = new DrawingModel { Title = $"비닐하우스 횡단면도 ({p.Code})" };
        double w = p.Width;
        double hg1 = p.Hg1;
        double hg2 = p.Hg2;
        double rh = hg1 + hg2;

        dwg.Entities.Add(new DxLine(Layer.Ground, -1, 0, w + 1, 0));
        dwg.Entities.Add(new DxPolyline(Layer.Struct, HouseGeometry.SectionProfile(p)));
        dwg.Entities.Add(new DxLine(Layer.Center, w / 2, -0.3, w / 2, rh + 0.3));
        DimHelper.DimH(dwg, 0, w, -0.8, $"폭 {w:0.00}");
        // The two stacked dimensions on the left, 0 to hg1 and hg1 to rh, add up to the total
        // height dimension drawn on the right.
        DimHelper.DimV(dwg, 0, hg1, -0.8, $"측벽 {hg1:0.00}", "R");
        DimHelper.DimV(dwg, hg1, rh, -0.8, $"어깨 {hg2:0.00}", "R");
        DimHelper.DimV(dwg, 0, rh, w + 0.8, $"높이 {rh:0.00}", "L");
        return dwg;
    }

    public static DrawingModel Build(HouseParams p, PlacementRules rules)
    {
        // For the single-span case, validation happens inside Build(p).
        if (rules.IsSingleSpan) return Build(p);

        p.Validate();
        var dwg = new DrawingModel { Title = $"비닐하우스 횡단면도 ({p.Code})" };
        double w = p.Width;
        double hg1 = p.Hg1;
        double hg2 = p.Hg2;
        double rh = hg1 + hg2;
        double ww = rules.WindWall;
        double sw = HouseGeometry.SpanWidth(p, rules);

        dwg.Entities.Add(new DxLine(Layer.Ground, -ww - 1, 0, w + ww + 1, 0));
        dwg.Entities.Add(new DxPolyline(Layer.Struct, HouseGeometry.SectionProfile(p, rules)));

        // 동 경계(추량축) + 동 중심선
        for (int i = 0; i <= rules.Spans; i++)
            dwg.Entities.Add(new DxLine(Layer.Struct, sw * i, 0, sw * i, hg1));
        // With a positive TrussDepth, two lines across the full width mark a band from hg1 down by
        // TrussDepth. A depth of zero or less draws no band.
        if (rules.TrussDepth > 0)
        {
            dwg.Entities.Add(new DxLine(Layer.Struct, 0, hg1, w, hg1));
            dwg.Entities.Add(new DxLine(Layer.Struct, 0, hg1 - rules.TrussDepth, w, hg1 - rules.TrussDepth));
        }
        for (int s = 0; s < rules.Spans; s++)
            dwg.Entities.Add(new DxLine(Layer.Center, sw * (s + 0.5), -0.3, sw * (s + 0.5), rh + 0.3));

        // 치수: 폭, 동폭(반복)
        DimHelper.DimH(dwg, 0, w, -0.8, $"폭 {w:0.00}");
        // One span-width dimension per span sits on a second row at −1.6, below the overall width
        // dimension.
        for (int s = 0; s < rules.Spans; s++)
            DimHelper.DimH(dwg, sw * s, sw * (s + 1), -1.6, $"동폭 {sw:0.00}");
        // The wind-wall dimension is drawn only when WindWall is positive, on a third row to the
        // left of x = 0.
        if (ww > 0) DimHelper.DimH(dwg, -ww, 0, -2.4, $"방풍 {ww:0.00}");
        DimHelper.DimV(dwg, 0, hg1, -ww - 0.8, $"측벽 {hg1:0.00}", "R");
        DimHelper.DimV(dwg, hg1, rh, -ww - 0.8, $"어깨 {hg2:0.00}", "R");
        DimHelper.DimV(dwg, 0, rh, w + ww + 0.8, $"높이 {rh:0.00}", "L");
        return dwg;
    }
}
