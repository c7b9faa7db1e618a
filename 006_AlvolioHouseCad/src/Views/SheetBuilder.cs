/*
 * Assembles a drawing sheet for a house. It validates the parameters, picks placement rules by
 * code, derives the rafter count, builds five views and attaches a capped material summary. The
 * rafter count from RafterCount feeds the plan, elevation and 3D model. The QtySource label
 * records whether a material line supplied that count.
 */
using Alvolio.House.Cad.Drawing;
using Alvolio.House.Cad.Geometry3D;
using Alvolio.House.Cad.Quantity;

namespace Alvolio.House.Cad.Views;

/// <summary>코드별 입면·단면 + 평면 시트 조립.</summary>
public static class SheetBuilder
{
    public static DrawingSheet Build(HouseParams p, string typeName,
                                     IReadOnlyList<MaterialLine> mats)
    {
        p.Validate();
        var rules = PlacementRules.For(p.Code);
        int bays = RafterCount(p, mats, rules);

        // This test matches the branch RafterCount takes, so the label agrees with how the count
        // was derived.
        string source = mats.Any(x => x.N1 == rules.RafterN1 && x.Qty > 0)
            ? "계산처리" : "기본공식";

        // 다섯 개의 뷰: 단면 / 마구리 정면 / 평면 / 종단면 / 아이소메트릭 조감도
        var section  = SectionViewBuilder.Build(p, rules);
        var gable    = GableViewBuilder.Build(p, rules);
        var plan     = PlanViewBuilder.Build(p, rules, bays);
        var elev     = ElevationViewBuilder.Build(p, rules, bays);

        // 주요 구조부 수량표 (9종 + 나머지 항목 요약)
        var main = mats.Where(x => x.N1 % 1000 != 0 && x.Qty > 0)
                       .OrderBy(x => x.N1).ToList();
        List<MaterialLine> summary;
        // Up to ten lines are shown as they are. Beyond that, nine are kept and a tenth line
        // counts the rest; e.g. 14 lines give 9 plus "외 5종".
        if (main.Count <= 10)
        {
            summary = main;
        }
        else
        {
            int rest = main.Count - 9;
            summary = main.Take(9).ToList();
            summary.Add(new MaterialLine(0, $"외 {rest}종 — 견적서 참조", "", "", 0, ""));
        }

        var sheet = new DrawingSheet
        {
            Title = typeName,
            QtySource = source,
            RulesNote = rules.Note
        };
        var mh = Geometry3D.HouseGeometry3D.Build(p, rules, bays);
        var iso = IsoViewBuilder.Build(mh, p);

        sheet.Views.Add(new DrawingView("section", "① 횡단면도", section));
        sheet.Views.Add(new DrawingView("gable",   "② 마구리 정면도", gable));
        sheet.Views.Add(new DrawingView("plan",    "③ 평면도", plan));
        sheet.Views.Add(new DrawingView("elevation", "④ 종단면도", elev));
        sheet.Views.Add(new DrawingView("iso", "⑤ 조감도 (아이소메트릭·와이어프레임)", iso));

        sheet.Summary.AddRange(summary);

        return sheet;
    }

    /// <summary>서까래 개수(칸이 아니라 서까래 수).</summary>
    public static int RafterCount(HouseParams p, IReadOnlyList<MaterialLine> mats,
                                  PlacementRules r)
    {
        var found = mats.FirstOrDefault(x => x.N1 == r.RafterN1);
        // A positive rafter quantity is divided by RafterDivisor and rounded; e.g. Qty 40 with
        // divisor 2 gives 20.
        if (found is not null && found.Qty > 0)
            return (int)Math.Round(found.Qty / r.RafterDivisor);

        // Otherwise the count comes from spacing along the length; e.g. length 12 with pitch 0.5
        // gives ceiling(24) + 1 = 25.
        return (int)Math.Ceiling(p.Length / r.RafterPitch) + 1;
    }
}
