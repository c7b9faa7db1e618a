/*
 * Builds the gable end view: the section outline, vertical gable posts that stop at the roof,
 * horizontal beams clipped to the roof at evenly spaced heights, a centred door outline and a
 * width dimension. Build validates the parameters and draws the single span itself. BuildYeondong
 * instead repeats the posts inside every span and adds a post at each span boundary. Post tops and
 * beam ends come from HouseGeometry, so these lines follow whatever profile it returns.
 */
using Alvolio.House.Cad.Drawing;
using Alvolio.House.Cad.Geometry;

namespace Alvolio.House.Cad.Views;

/// <summary>마구리(짧은쪽) 정면도 (♻ gable_panel.dxf 형상).
/// <para>일자는 가우스 단일 단면. 연동은 마구리 기둥·용마루추량이 각 동의 지붕을 따른다.</para></summary>
public static class GableViewBuilder
{
    public static DrawingModel Build(HouseParams p, PlacementRules rules)
    {
        p.Validate();
        if (!rules.IsSingleSpan) return BuildYeondong(p, rules);

        var dwg = new DrawingModel { Title = $"비닐하우스 마구리 정면도 ({p.Code})" };
        double w = p.Width;
        double hg1 = p.Hg1, hg2 = p.Hg2, rh = hg1 + hg2;

        dwg.Entities.Add(new DxLine(Layer.Ground, -0.5, 0, w + 0.5, 0));

        // 게이블 프로필(마구리 바닥 = 외하폭 w, 기둥 밑단이 놓이는 부분)
        dwg.Entities.Add(new DxPolyline(Layer.Struct, HouseGeometry.SectionProfile(p)));

        int posts = rules.GablePosts;
        for (int k = 1; k <= posts; k++)
        {
            // Posts divide the width evenly without touching either wall: three posts on width 8
            // stand at 2, 4 and 6.
            double x = w * k / (posts + 1);
            double yTop = HouseGeometry.ArchY(p, x);
            dwg.Entities.Add(new DxLine(Layer.Struct, x, 0, x, yTop));
        }

        int beams = rules.GableBeams;
        for (int k = 1; k <= beams; k++)
        {
            // Beam heights split rh evenly, leaving out 0 and rh. ArchXAt gives the left and right
            // roof crossings at each height, and the beam is drawn between them.
            double y = rh * k / (beams + 1);
            var (xl, xr) = HouseGeometry.ArchXAt(p, y);
            dwg.Entities.Add(new DxLine(Layer.Struct, xl, y, xr, y));
        }

        double dw = rules.DoorW, dh = rules.DoorH;
        // The door is centred on the full width and drawn as four separate lines, with its sill
        // lying on the ground line.
        double dl = w / 2 - dw / 2, dr = w / 2 + dw / 2;
        dwg.Entities.Add(new DxLine(Layer.Struct, dl, 0, dl, dh));
        dwg.Entities.Add(new DxLine(Layer.Struct, dr, 0, dr, dh));
        dwg.Entities.Add(new DxLine(Layer.Struct, dl, dh, dr, dh));
        dwg.Entities.Add(new DxLine(Layer.Struct, dl, 0, dr, 0));

        DimHelper.DimH(dwg, 0, w, -0.8, $"폭 {w:0.00}");
        return dwg;
    }

    private static DrawingModel BuildYeondong(HouseParams p, PlacementRules rules)
    {
        var dwg = new DrawingModel { Title = $"비닐하우스 마구리 정면도 ({p.Code})" };
        double w = p.Width, hg1 = p.Hg1, hg2 = p.Hg2, rh = hg1 + hg2;
        double ww = rules.WindWall;
        double sw = HouseGeometry.SpanWidth(p, rules);

        // The ground line is widened by WindWall on both sides so that it reaches past the
        // outermost walls.
        dwg.Entities.Add(new DxLine(Layer.Ground, -ww - 0.5, 0, w + ww + 0.5, 0));

        // 연동 프로필: 동 경계마다 골(shoulder)
        dwg.Entities.Add(new DxPolyline(Layer.Struct, HouseGeometry.SectionProfile(p, rules)));

        // 동 경계마다 마구리 기둥 + 동마다 중간 기둥
        for (int i = 0; i <= rules.Spans; i++)
            dwg.Entities.Add(new DxLine(Layer.Struct, sw * i, 0, sw * i, hg1));
        for (int s = 0; s < rules.Spans; s++)
            for (int k = 1; k <= rules.GablePosts; k++)
            {
                // Posts in span s are offset by sw * s and spaced inside that span like the
                // single-span posts. The boundary posts drawn just above stop at hg1 instead of
                // rising to the roof.
                double x = sw * s + sw * k / (rules.GablePosts + 1);
                dwg.Entities.Add(new DxLine(Layer.Struct, x, 0, x, HouseGeometry.RoofY(p, rules, x)));
            }

        // 용마루 추량 재 — 높이별로 각 동 지붕 안쪽 구간
        for (int k = 1; k <= rules.GableBeams; k++)
        {
            double y = rh * k / (rules.GableBeams + 1);
            // RoofIntervalsAt may return several intervals at one height, and each one becomes a
            // separate beam line.
            foreach (var (xl, xr) in HouseGeometry.RoofIntervalsAt(p, rules, y))
                dwg.Entities.Add(new DxLine(Layer.Struct, xl, y, xr, y));
        }

        double dw = rules.DoorW, dh = rules.DoorH;
        // The door stays centred on the whole width w, not on any single span.
        double dl = w / 2 - dw / 2, dr = w / 2 + dw / 2;
        dwg.Entities.Add(new DxLine(Layer.Struct, dl, 0, dl, dh));
        dwg.Entities.Add(new DxLine(Layer.Struct, dr, 0, dr, dh));
        dwg.Entities.Add(new DxLine(Layer.Struct, dl, dh, dr, dh));
        dwg.Entities.Add(new DxLine(Layer.Struct, dl, 0, dr, 0));

        DimHelper.DimH(dwg, 0, w, -0.8, $"폭 {w:0.00}");
        return dwg;
    }
}
