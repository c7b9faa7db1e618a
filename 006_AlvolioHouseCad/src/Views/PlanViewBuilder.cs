/*
 * Builds the plan view, with length along x and width along y. Build validates the parameters and
 * draws the single-span outline, rafter centre lines, purlin rows and door ticks. BuildYeondong
 * adds the wind-wall outline, span boundaries, per-span purlin rows and a cross mark for each
 * intermediate column. Purlin rows use the elevation's cosine spacing, but only their plan
 * position is needed, so no height is computed. Length and width dimensions finish each drawing.
 */
using System.Collections.Generic;
using Alvolio.House.Cad.Drawing;
using Alvolio.House.Cad.Geometry;

namespace Alvolio.House.Cad.Views;

/// <summary>평면도 (♻ plan.dxf (확정) 형상).
/// <para>일자는 가우스 단일 단면. 연동은 전 동을 있는 그대로 — 사이 기둥은 라인이 아닌 기둥
/// 그림. 출입문은 양쪽 마구리의 전체 폭 가운데에 표시한다.</para></summary>
public static class PlanViewBuilder
{
    public static DrawingModel Build(HouseParams p, PlacementRules rules, int rafterCount)
    {
        p.Validate();
        if (!rules.IsSingleSpan) return BuildYeondong(p, rules, rafterCount);

        var dwg = new DrawingModel { Title = $"비닐하우스 평면도 ({p.Code})" };
        double w = p.Width;
        double len = p.Length;

        dwg.Entities.Add(new DxLine(Layer.Struct, 0, 0, len, 0));
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, w, len, w));
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, 0, 0, w));
        dwg.Entities.Add(new DxLine(Layer.Struct, len, 0, len, w));

        double pitch = rules.RafterPitch;
        var n = rafterCount;
        for (int i = 0; i < n; i++)
        {
            // Rafter positions follow the elevation rule: i * pitch clamped to len, with the last
            // one placed at len.
            double x = (i == n - 1) ? len : System.Math.Min(i * pitch, len);
            dwg.Entities.Add(new DxLine(Layer.Center, x, 0, x, w));
        }

        int rows = rules.PurlinRows;
        double s = w / 2, r = w / 2;
        for (int k = 1; k <= rows; k++)
        {
            double th = System.Math.PI * k / (rows + 1);
            // Row positions across the width are w/2 + w/2·cos(θ); three rows on width 8 fall at
            // about 6.83, 4 and 1.17.
            double yy = s + r * System.Math.Cos(th);
            dwg.Entities.Add(new DxLine(Layer.Struct, 0, yy, len, yy));
        }

        double dw = rules.DoorW;
        double dl = w / 2 - dw / 2, dr = w / 2 + dw / 2;
        // Each door jamb is a tick 0.6 long that straddles the gable line, at both x = 0 and x =
        // len.
        dwg.Entities.Add(new DxLine(Layer.Struct, -0.3, dl, 0.3, dl));
        dwg.Entities.Add(new DxLine(Layer.Struct, -0.3, dr, 0.3, dr));
        dwg.Entities.Add(new DxLine(Layer.Struct, len - 0.3, dl, len + 0.3, dl));
        dwg.Entities.Add(new DxLine(Layer.Struct, len - 0.3, dr, len + 0.3, dr));

        DimHelper.DimH(dwg, 0, len, -1.2, $"길이 {len:0.00}");
        DimHelper.DimV(dwg, 0, w, -1.2, $"폭 {w:0.00}", "R");
        return dwg;
    }

    private static DrawingModel BuildYeondong(HouseParams p, PlacementRules rules, int rafterCount)
    {
        var dwg = new DrawingModel { Title = $"비닐하우스 평면도 ({p.Code})" };
        double w = p.Width;
        double len = p.Length;
        double ww = rules.WindWall;
        double sw = HouseGeometry.SpanWidth(p, rules);

        // 하우스 외곽(맨 바깥 측벽)
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, -ww, len, -ww));
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, w + ww, len, w + ww));
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, -ww, 0, w + ww));
        dwg.Entities.Add(new DxLine(Layer.Struct, len, -ww, len, w + ww));

        // 각 동 측벽
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, 0, len, 0));
        // When WindWall is zero, these side-wall lines coincide with the outer outline.
        dwg.Entities.Add(new DxLine(Layer.Struct, 0, w, len, w));

        double pitch = rules.RafterPitch;
        var n = rafterCount;
        for (int i = 0; i < n; i++)
        {
            double x = (i == n - 1) ? len : System.Math.Min(i * pitch, len);
            dwg.Entities.Add(new DxLine(Layer.Center, x, 0, x, w));
        }
        // Only interior boundaries are drawn, j from 1 to Spans − 1, because 0 and w are already
        // side walls.
        for (int j = 1; j < rules.Spans; j++)
            dwg.Entities.Add(new DxLine(Layer.Center, 0, sw * j, len, sw * j));   // 동 경계

        // 동마다 도리 줄
        for (int s = 0; s < rules.Spans; s++)
            for (int k = 1; k <= rules.PurlinRows; k++)
            {
                double th = System.Math.PI * k / (rules.PurlinRows + 1);
                // Each span's rows are centred at sw·(s + 0.5) with half-width sw/2, so every span
                // repeats the single-span pattern at its own offset.
                double yy = sw * (s + 0.5) + sw / 2 * System.Math.Cos(th);
                dwg.Entities.Add(new DxLine(Layer.Struct, 0, yy, len, yy));
            }

        // 사이 기둥 — 선이 아닌 기둥 그림(+ 표시)
        var cols = new List<double>();
        if (rules.ColumnPitch > 0)
            for (int i = 0; i * rules.ColumnPitch < len - 1e-9; i++) cols.Add(i * rules.ColumnPitch);
        cols.Add(len);
        foreach (double x in cols)
            for (int j = 0; j <= rules.Spans; j++)
            {
                // Each column is marked at every span boundary, including both side walls, as a
                // cross 0.6 wide and 0.6 tall.
                double y = sw * j;
                dwg.Entities.Add(new DxLine(Layer.Struct, x - 0.3, y, x + 0.3, y));
                dwg.Entities.Add(new DxLine(Layer.Struct, x, y - 0.3, x, y + 0.3));
            }

        double dw = rules.DoorW;
        double dl = w / 2 - dw / 2, dr = w / 2 + dw / 2;
        dwg.Entities.Add(new DxLine(Layer.Struct, -0.3, dl, 0.3, dl));
        dwg.Entities.Add(new DxLine(Layer.Struct, -0.3, dr, 0.3, dr));
        dwg.Entities.Add(new DxLine(Layer.Struct, len - 0.3, dl, len + 0.3, dl));
        dwg.Entities.Add(new DxLine(Layer.Struct, len - 0.3, dr, len + 0.3, dr));

        // The dimensions below the outline are pushed out by WindWall so they clear the outer
        // wall. The column-pitch dimension spans only the first bay.
        DimHelper.DimH(dwg, 0, len, -(ww + 0.8), $"길이 {len:0.00}");
        DimHelper.DimH(dwg, 0, rules.ColumnPitch, -(ww + 1.6), $"기둥간격 {rules.ColumnPitch:0.00}");
        DimHelper.DimV(dwg, 0, w, -1.2, $"폭 {w:0.00}", "R");
        return dwg;
    }
}
