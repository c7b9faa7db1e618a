/*
 * Builds a HouseModel3D made of part-tagged line segments and cover faces. X runs across the width
 * from 0 to W, Y is height, and Z runs along the length from 0 to L, with the gable ends at Z = 0
 * and Z = L. Build validates the inputs and then dispatches. A single-span layout without a column
 * pitch sweeps one section profile along Z. Every other layout repeats a half-ellipse arch per
 * span and adds columns, trusses, wind walls and a widened foundation. Profiles, arch heights and
 * roof intersections all come from HouseGeometry.
 */
using System;
using System.Collections.Generic;
using Alvolio.House.Cad.Geometry;

namespace Alvolio.House.Cad.Geometry3D;

/// <summary>부재 태그가 붙은 면(다각형)의 정점 목록.</summary>
public sealed record Face3(Part Part, IReadOnlyList<Pt3> Points);

/// <summary>축동 3차원 모형 (3B-1c).</summary>
public static class HouseGeometry3D
{
    /// <summary>
    /// 모형 빌드(VBA M3D_Build 미러).
    /// 연속 단동이면 VBA와 좌표까지 동일하고, 연동이면 평면 치수와 동수·열수에
    /// 따라 움직인다(VBA에 없는 연동 확장).
    /// </summary>
    public static HouseModel3D Build(HouseParams p, PlacementRules r, int rafterCount,
        int arcSegments = 24)
    {
        p.Validate();
        // At least two rafters are required so that the first can sit at Z = 0 and the last at Z =
        // L.
        if (rafterCount < 2) throw new ArgumentException("서까래는 2본 이상이어야 합니다.", nameof(rafterCount));
        // The negated test also sends a NaN ColumnPitch to the single-span builder. A single-span
        // layout with a positive column pitch goes to BuildMulti.
        if (r.IsSingleSpan && !(r.ColumnPitch > 0))
            return BuildSingleSpan(p, r, rafterCount, arcSegments);
        // The multi-span path takes its arc resolution from r.ArcSegments3D rather than from the
        // arcSegments argument.
        return BuildMulti(p, r, rafterCount);
    }

    /// <summary>연속 단동 3차원 (VBA 미러).</summary>
    private static HouseModel3D BuildSingleSpan(HouseParams p, PlacementRules r, int rafterCount, int arcSegments)
    {
        var m = new HouseModel3D();
        var W = p.Width;
        var L = p.Length;
        var Hg1 = p.Hg1;
        var Hg2 = p.Hg2;
        // h is the full height from ground to ridge, and the gable beams are spaced within it.
        var h = Hg1 + Hg2;
        // cx, rx, ry1 and h2 define a half-ellipse centred at x = W/2 with horizontal radius W/2,
        // starting at height Hg1 and rising by Hg2. The purlins are placed on this curve.
        var cx = W / 2.0;
        var rx = W / 2.0;
        var ry1 = Hg1;
        var h2 = Hg2;

        var profile = HouseGeometry.SectionProfile(p, arcSegments);

        // 1) 단면 프로필 (서까래와 동일한 곡면) — VBA 라인 385-397
        var step = r.RafterPitch;
        for (var i = 0; i < rafterCount; i++)
        {
            double t;
            // The last rafter is forced to L so the far end is always closed. Earlier rafters are
            // clamped to L. With L = 10, step = 2 and count = 4, the stations are 0, 2, 4, 10. If
            // the step is too large, several rafters stack at L.
            if (i == rafterCount - 1) t = L;
            else t = Math.Min(i * step, L);

            // Each pair of consecutive profile points becomes one segment. A profile with fewer
            // than two points adds nothing.
            for (var j = 0; j < profile.Count - 1; j++)
            {
                m.Segments.Add(new Seg3(Part.Rafter,
                    new Pt3(profile[j].X, profile[j].Y, t),
                    new Pt3(profile[j + 1].X, profile[j + 1].Y, t)));
            }
        }

        // 2) 중도리 — VBA 라인 400-407
        var purlin = r.PurlinRows;
        for (var i = 1; i <= purlin; i++)
        {
            // The angles divide π evenly and exclude both feet. With three rows they are 45°, 90°
            // and 135°, and 90° puts a purlin at the ridge (cx, Hg1 + Hg2).
            var a = Math.PI * i / (purlin + 1);
            var px = cx + rx * Math.Cos(a);
            var py = ry1 + h2 * Math.Sin(a);
            m.Segments.Add(new Seg3(Part.Purlin, new Pt3(px, py, 0), new Pt3(px, py, L)));
        }

        // 3) 기초 4모서리 + 2단면 — VBA 라인 410-420
        m.Segments.Add(new Seg3(Part.Foundation, new Pt3(0, 0, 0), new Pt3(0, 0, L)));
        // Together with the line before it, these four ground lines at Y = 0 outline the 0..W by
        // 0..L footprint.
        m.Segments.Add(new Seg3(Part.Foundation, new Pt3(W, 0, 0), new Pt3(W, 0, L)));
        m.Segments.Add(new Seg3(Part.Foundation, new Pt3(0, 0, 0), new Pt3(W, 0, 0)));
        m.Segments.Add(new Seg3(Part.Foundation, new Pt3(0, 0, L), new Pt3(W, 0, L)));

        // 4) 측가벽·측창축 — VBA 라인 423-429
        var axisY = Hg1 * r.VentAxisRatio;
        // The vent axis height is Hg1 scaled by VentAxisRatio, and it is drawn on both side walls
        // at X = 0 and X = W.
        m.Segments.Add(new Seg3(Part.VentAxis, new Pt3(0, axisY, 0), new Pt3(0, axisY, L)));
        m.Segments.Add(new Seg3(Part.VentAxis, new Pt3(W, axisY, 0), new Pt3(W, axisY, L)));

        // 5) 박공면 기둥 — VBA 라인 432-452
        var n = r.GablePosts;
        foreach (var zEnd in new[] { 0.0, L })
        {
            for (var i = 1; i <= n; i++)
            {
                // Posts divide the width evenly. With W = 8 and n = 3 they sit at x = 2, 4 and 6,
                // each reaching up to the arch height at that x.
                var gx = W * i / (n + 1);
                var gy = HouseGeometry.ArchY(p, gx);
                m.Segments.Add(new Seg3(Part.GablePost, new Pt3(gx, 0, zEnd), new Pt3(gx, gy, zEnd)));
            }
        }

        // 6) 박공면 보 — VBA 라인 456-471
        var n2 = r.GableBeams;
        foreach (var zEnd in new[] { 0.0, L })
        {
            for (var i = 1; i <= n2; i++)
            {
                // Beams divide the full height h evenly. ArchXAt returns the two x values where
                // the arch reaches that height, which become the beam's ends.
                var gy = h * i / (n2 + 1);
                var (gx1, gx2) = HouseGeometry.ArchXAt(p, gy);
                m.Segments.Add(new Seg3(Part.GableBeam, new Pt3(gx1, gy, zEnd), new Pt3(gx2, gy, zEnd)));
            }
        }

        // 7) 출입문 구멍 — VBA 라인 474-488
        var dw = r.DoorW;
        var dh = r.DoorH;
        // The door is centred on the width. With W = 8 and DoorW = 2 it spans x = 3 to 5. Four
        // segments draw its rectangle at each end.
        var doorX1 = W / 2.0 - dw / 2.0;
        var doorX2 = W / 2.0 + dw / 2.0;
        foreach (var zEnd in new[] { 0.0, L })
        {
            m.Segments.Add(new Seg3(Part.Door, new Pt3(doorX1, 0, zEnd), new Pt3(doorX1, dh, zEnd)));
            m.Segments.Add(new Seg3(Part.Door, new Pt3(doorX2, 0, zEnd), new Pt3(doorX2, dh, zEnd)));
            m.Segments.Add(new Seg3(Part.Door, new Pt3(doorX1, dh, zEnd), new Pt3(doorX2, dh, zEnd)));
            m.Segments.Add(new Seg3(Part.Door, new Pt3(doorX1, 0, zEnd), new Pt3(doorX2, 0, zEnd)));
        }

        // 8) 지붕 면(프로필 구간별 사각형) — VBA 라인 492-512
        for (var i = 0; i < profile.Count - 1; i++)
        {
            // Each profile piece is swept from Z = 0 to Z = L as a quad. The vertices are listed i
            // and i+1 at Z = 0, then back along Z = L.
            m.Faces.Add(new Face3(Part.Cover, new List<Pt3>
            {
                new Pt3(profile[i].X, profile[i].Y, 0),
                new Pt3(profile[i + 1].X, profile[i + 1].Y, 0),
                new Pt3(profile[i + 1].X, profile[i + 1].Y, L),
                new Pt3(profile[i].X, profile[i].Y, L)
            }));
        }

        // 9) 박공 면 (XY 평면의 양 끝 면) — VBA 라인 514-533
        m.Faces.Add(new Face3(Part.Cover,
            new List<Pt3>(System.Linq.Enumerable.Select(profile, pt => new Pt3(pt.X, pt.Y, 0)))));
        // The two gable faces are the whole profile polygon, placed at Z = 0 and at Z = L.
        m.Faces.Add(new Face3(Part.Cover,
            new List<Pt3>(System.Linq.Enumerable.Select(profile, pt => new Pt3(pt.X, pt.Y, L)))));

        return m;
    }

    /// <summary>연동 이상 3차원 (VBA에 없는 연동 확장).</summary>
    private static HouseModel3D BuildMulti(HouseParams p, PlacementRules r, int rafterCount)
    {
        var m = new HouseModel3D();
        var W = p.Width;
        var L = p.Length;
        var Hg1 = p.Hg1;
        var Hg2 = p.Hg2;
        var h = Hg1 + Hg2;
        var wi = r.WindWall;
        // spanW is the width of each span, and the spans are laid side by side starting at x = 0.
        var spanW = HouseGeometry.SpanWidth(p, r);
        var arcSegments = r.ArcSegments3D;
        // The wind wall outline is sampled at a fixed 8 steps, so u runs over 0..8.
        var wideSegments = 8;

        // Rafter stations follow the same rule as in the single-span builder: clamped to L, with
        // the last forced to L.
        var rfZ = new List<double>();
        for (var i = 0; i < rafterCount; i++)
            rfZ.Add(i == rafterCount - 1 ? L : Math.Min(i * r.RafterPitch, L));

        var colZ = new List<double>();
        if (r.ColumnPitch > 0)
        {
            // Stations are placed every ColumnPitch, strictly below L. The 1e-9 margin stops L
            // itself from being added here, because L is appended below. With L = 10, a pitch of 4
            // gives 0, 4, 8, 10, and a pitch of 5 gives 0, 5, 10.
            for (var i = 0; i * r.ColumnPitch < L - 1e-9; i++)
                colZ.Add(i * r.ColumnPitch);
        }
        else
        {
            colZ.Add(0);
        }
        colZ.Add(L); // 마지막 동의 끝 단부 줄

        // 1) 각 동의 서까래 곡면
        foreach (var zi in rfZ)
            for (var j = 0; j < r.Spans; j++)
            {
                // Span j is centred at spanW·(j + 0.5), with half the span width as its horizontal
                // radius.
                var cxs = spanW * (j + 0.5);
                var rxs = spanW / 2.0;
                for (var s = 0; s < arcSegments; s++)
                {
                    // ArcPt runs from the left foot at s = 0 to the right foot at s = arcSegments,
                    // so consecutive indices form the arch.
                    m.Segments.Add(new Seg3(Part.Rafter,
                        ArcPt(cxs, rxs, Hg1, Hg2, s, arcSegments, zi),
                        ArcPt(cxs, rxs, Hg1, Hg2, s + 1, arcSegments, zi)));
                }
            }

        // 2) 내풍면 — VBA에 없는 연동 확장
        if (wi > 0)
        {
            // When WindWall is positive, the left and right wind wall outlines are drawn at every
            // rafter station.
            foreach (var zi in rfZ)
            {
                for (var u = 0; u < wideSegments; u++)
                {
                    var pa = HouseGeometry.WindWallLeft(p, r, u);
                    var pb = HouseGeometry.WindWallLeft(p, r, u + 1);
                    m.Segments.Add(new Seg3(Part.WindWall,
                        new Pt3(pa.X, pa.Y, zi), new Pt3(pb.X, pb.Y, zi)));

                    var qa = HouseGeometry.WindWallRight(p, r, u);
                    var qb = HouseGeometry.WindWallRight(p, r, u + 1);
                    m.Segments.Add(new Seg3(Part.WindWall,
                        new Pt3(qa.X, qa.Y, zi), new Pt3(qb.X, qb.Y, zi)));
                }
            }
        }

        // 3) 연동 기둥
        foreach (var zj in colZ)
            for (var k = 0; k <= r.Spans; k++)
            {
                // Spans + 1 column lines stand at every span boundary x = spanW·k, rising from the
                // ground to Hg1.
                m.Segments.Add(new Seg3(Part.Column,
                    new Pt3(spanW * k, 0, zj), new Pt3(spanW * k, Hg1, zj)));
            }

        // 4) 연동 트러스 보(처마높이 보)
        foreach (var zj in colZ)
        {
            // At each column station a full-width beam runs at eave height Hg1. A second chord is
            // drawn TrussDepth lower only when TrussDepth is positive.
            m.Segments.Add(new Seg3(Part.Truss, new Pt3(0, Hg1, zj), new Pt3(W, Hg1, zj)));
            if (r.TrussDepth > 0)
                m.Segments.Add(new Seg3(Part.Truss,
                    new Pt3(0, Hg1 - r.TrussDepth, zj), new Pt3(W, Hg1 - r.TrussDepth, zj)));
        }
        // Longitudinal eave lines run along the valleys between spans, for k = 1..Spans-1. A
        // layout with a single span gets none.
        for (var k = 1; k < r.Spans; k++)
            m.Segments.Add(new Seg3(Part.Truss,
                new Pt3(spanW * k, Hg1, 0), new Pt3(spanW * k, Hg1, L)));

        // 5) 중도리
        for (var j = 0; j < r.Spans; j++)
            for (var i = 1; i <= r.PurlinRows; i++)
            {
                // These are the same purlin angles as in the single-span builder, repeated within
                // each span's own arch.
                var a = Math.PI * i / (r.PurlinRows + 1);
                var px = spanW * (j + 0.5) + (spanW / 2.0) * Math.Cos(a);
                var py = Hg1 + Hg2 * Math.Sin(a);
                m.Segments.Add(new Seg3(Part.Purlin, new Pt3(px, py, 0), new Pt3(px, py, L)));
            }

        // 6) 기초
        var overhang = wi;
        // The foundation is widened outward by the WindWall value on both sides. When that value
        // is 0, the lines at -overhang and W + overhang coincide with those at 0 and W.
        foreach (var x in new[] { -overhang, 0, W, W + overhang })
            m.Segments.Add(new Seg3(Part.Foundation, new Pt3(x, 0, 0), new Pt3(x, 0, L)));
        m.Segments.Add(new Seg3(Part.Foundation, new Pt3(-overhang, 0, 0), new Pt3(W + overhang, 0, 0)));
        m.Segments.Add(new Seg3(Part.Foundation, new Pt3(-overhang, 0, L), new Pt3(W + overhang, 0, L)));

        // 7) 측가벽
        var vy = Hg1 * r.VentAxisRatio;
        // dlen is sqrt(1 − ratio²). With a ratio of 0.6 and an overhang of 1, the vent lines sit
        // at x = −0.8 and W + 0.8. The root needs a ratio between −1 and 1.
        var dlen = Math.Sqrt(1.0 - r.VentAxisRatio * r.VentAxisRatio);
        m.Segments.Add(new Seg3(Part.VentAxis, new Pt3(-overhang * dlen, vy, 0), new Pt3(-overhang * dlen, vy, L)));
        m.Segments.Add(new Seg3(Part.VentAxis, new Pt3(W + overhang * dlen, vy, 0), new Pt3(W + overhang * dlen, vy, L)));

        // 8·9) 박공면
        foreach (var zEnd in new[] { 0.0, L })
        {
            for (var j = 0; j < r.Spans; j++)
            {
                for (var i = 1; i <= r.GablePosts; i++)
                {
                    // Posts are spaced evenly inside each span's own width, offset by spanW·j.
                    // Their height is the roof height at that x.
                    var gx = spanW * j + spanW * i / (r.GablePosts + 1);
                    var gy = HouseGeometry.RoofY(p, r, gx);
                    m.Segments.Add(new Seg3(Part.GablePost, new Pt3(gx, 0, zEnd), new Pt3(gx, gy, zEnd)));
                }
            }
            for (var k = 1; k <= r.GableBeams; k++)
            {
                var gy = h * k / (r.GableBeams + 1);
                // RoofIntervalsAt may yield several x intervals at one height, and one beam is
                // drawn for each interval.
                foreach (var (gx1, gx2) in HouseGeometry.RoofIntervalsAt(p, r, gy))
                    m.Segments.Add(new Seg3(Part.GableBeam, new Pt3(gx1, gy, zEnd), new Pt3(gx2, gy, zEnd)));
            }

            var dw = r.DoorW;
            var dh = r.DoorH;
            // The door is centred on the whole width W, not on any one span.
            var doorX1 = W / 2.0 - dw / 2.0;
            var doorX2 = W / 2.0 + dw / 2.0;
            m.Segments.Add(new Seg3(Part.Door, new Pt3(doorX1, 0, zEnd), new Pt3(doorX1, dh, zEnd)));
            m.Segments.Add(new Seg3(Part.Door, new Pt3(doorX2, 0, zEnd), new Pt3(doorX2, dh, zEnd)));
            m.Segments.Add(new Seg3(Part.Door, new Pt3(doorX1, dh, zEnd), new Pt3(doorX2, dh, zEnd)));
            m.Segments.Add(new Seg3(Part.Door, new Pt3(doorX1, 0, zEnd), new Pt3(doorX2, 0, zEnd)));
        }

        // 10) 지붕 면(단면 프로필 구간별 사각형)
        var profile = HouseGeometry.SectionProfile(p, r, arcSegments);
        // The span-aware SectionProfile overload supplies the profile that is swept along Z into
        // cover quads.
        for (var i = 0; i < profile.Count - 1; i++)
        {
            m.Faces.Add(new Face3(Part.Cover, new List<Pt3>
            {
                new Pt3(profile[i].X, profile[i].Y, 0),
                new Pt3(profile[i + 1].X, profile[i + 1].Y, 0),
                new Pt3(profile[i + 1].X, profile[i + 1].Y, L),
                new Pt3(profile[i].X, profile[i].Y, L)
            }));
        }

        // 11) 박공 면
        foreach (var piece in HouseGeometry.GablePieces(p, r, arcSegments))
        {
            // Each gable piece polygon is placed at both Z = 0 and Z = L.
            foreach (var zEnd in new[] { 0.0, L })
                m.Faces.Add(new Face3(Part.Cover,
                    new List<Pt3>(System.Linq.Enumerable.Select(piece, pt => new Pt3(pt.X, pt.Y, zEnd)))));
        }

        return m;
    }

    /// <summary>
    /// Angle π·(1 − j/n) runs from π to 0. j = 0 gives (cx − rx, h1), j = n/2 gives the crown (cx,
    /// h1 + h2), and j = n gives (cx + rx, h1).
    /// </summary>
    private static Pt3 ArcPt(double cx, double rx, double h1, double h2, int j, int n, double z)
    {
        var a = Math.PI * (1 - (double)j / n);
        return new Pt3(cx + rx * Math.Cos(a), h1 + h2 * Math.Sin(a), z);
    }
}
