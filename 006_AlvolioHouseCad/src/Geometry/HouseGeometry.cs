namespace Alvolio.House.Cad.Geometry;

/// <summary>
/// 2D 단면 좌표(mm). 좌측하단 (0,0) 원점 — STL 의 3D 원점과 별개다.
/// </summary>
public readonly record struct Pt(double X, double Y);

/// <summary>
/// 하우스 단면·풍벽·박공 기하 계산.
///
/// a = 폭 B, Hg1 = 벽체 높이 h, Hg2 = 호 높이.
///   길이 S = πr + 2h, r = √((a²/4 + Hg2²)/2)
///   호: (B/2 + (B/2)·cosφ, h + Hg2·sinφ), φ ∈ [0°,180°] (좌하단 원점)
/// </summary>
public static class HouseGeometry
{
    public static double RafterLength(double width, double hg1, double hg2)
    {
        var a = width;
        var h = hg1;
        var hr = hg2;
        // Example: width 7000, Hg2 1500, Hg1 2000 gives r = √((3500²+1500²)/2) ≈ 2692, so the
        // length ≈ π·2692 + 4000 ≈ 12457.
        return Math.PI * Math.Sqrt((a / 2 * (a / 2) + hr * hr) / 2) + h * 2;
    }

    public static double RafterLength(HouseParams p) => RafterLength(p.Width, p.Hg1, p.Hg2);

    /// <summary>정면 천장 정점 (폭의 중앙, h + Hg2).</summary>
    public static Pt Apex(HouseParams p) => new(p.Width / 2, p.Hg1 + p.Hg2);

    /// <summary>폭 x 에서 지붕 호의 높이 Y.</summary>
    public static double ArchY(HouseParams p, double x)
    {
        double bh = p.Width / 2, h = p.Hg1, a = p.Width / 2, hb = p.Hg2;
        // This is an ellipse with semi-axes Width/2 and Hg2; x outside [0, Width] yields NaN.
        return h + hb * Math.Sqrt(1 - Math.Pow((x - bh) / a, 2));
    }

    /// <summary>높이 y 에서 지붕 호의 폭 구간 (xL, xR) — 단일 호는 양끝 두 점.</summary>
    public static (double xL, double xR) ArchXAt(HouseParams p, double y)
    {
        double bh = p.Width / 2, h = p.Hg1, a = p.Width / 2, hb = p.Hg2;
        // At or below the wall height the full width is covered; above Hg1+Hg2 the square root is
        // NaN.
        if (y <= h) return (0, p.Width);
        double off = Math.Sqrt(1 - Math.Pow((y - h) / hb, 2));
        return (bh - a * off, bh + a * off);
    }

    /// <summary>
    /// 단면 도면 꼭짓점(시계 방향, 좌측하단 원점) — single-span 형상.
    /// (0,0) → (0,h) → 호 (폭 에지 → 꼭짓점 → 폭 에지) → (B,h) → (B,0).
    /// </summary>
    public static IReadOnlyList<Pt> SectionProfile(HouseParams p, int arcSegments = 48)
    {
        p.Validate();
        // The even-count rule puts a vertex exactly at the apex, φ = 90° when i = arcSegments/2.
        if (arcSegments < 4 || arcSegments % 2 != 0)
        {
            throw new ArgumentException("arcSegments 는 4 이상 짝수", nameof(arcSegments));
        }

        var B = p.Width;
        var h = p.Hg1;
        var r = p.Hg2;
        var bh = B / 2; // 좌하단 원점에서 호 원점의 X
        var kh = h;     // 호 원점의 Y
        var a = B / 2;
        var hr = r;

        var list = new List<Pt>(arcSegments + 3) { new(0, 0), new(0, h) };
        // i runs from 1 to arcSegments−1 because the arc endpoints coincide with (0,h) and (B,h),
        // which are added separately.
        for (var i = 1; i < arcSegments; i++)
        {
            var phi = Math.PI - Math.PI * i / arcSegments; // 180° ~ 0°
            list.Add(new Pt(bh + a * Math.Cos(phi), kh + hr * Math.Sin(phi)));
        }

        list.Add(new Pt(B, h));
        list.Add(new Pt(B, 0));
        return list;
    }

    // ---- 양쪽 끝 풍벽 + 다치 지붕 ----

    /// <summary>한 스팬의 폭 = 전폭 / 스팬 수.</summary>
    public static double SpanWidth(HouseParams p, PlacementRules r) => p.Width / r.Spans;

    /// <summary>좌측 풍벽 끝점 — k=0 은 하변 끝 (−WindWall, 0), k=8 은 (0, Hg1). 외측이 두께.</summary>
    public static Pt WindWallLeft(HouseParams p, PlacementRules r, int k)
    {
        var t = Math.PI / 2 * k / 8;
        return new Pt(-r.WindWall * Math.Cos(t), p.Hg1 * Math.Sin(t));
    }

    /// <summary>우측 풍벽 끝점 — k=0 은 (Width, Hg1), k=8 은 하변 끝 (Width + WindWall, 0). 외측이 두께.</summary>
    public static Pt WindWallRight(HouseParams p, PlacementRules r, int k)
    {
        var t = Math.PI / 2 * (1 - k / 8.0);
        return new Pt(p.Width + r.WindWall * Math.Cos(t), p.Hg1 * Math.Sin(t));
    }

    /// <summary>
    /// 폭 x 좌표에서 지붕 천장 높이 — 각 스팬 마루 Hg1+Hg2, 스팬 경계 Hg1.
    /// </summary>
    public static double RoofY(HouseParams p, PlacementRules r, double x)
    {
        var B = SpanWidth(p, r);
        // x is clamped into a valid span index, so x ≤ 0 and x ≥ Width map to the outer spans.
        var i = Math.Min(r.Spans - 1, Math.Max(0, (int)Math.Floor(x / B)));
        // t runs from −1 to 1 across one span, so the valley between spans has height Hg1 and the
        // span centre has Hg1+Hg2.
        var t = Math.Clamp((x - B * (i + 0.5)) / (B / 2), -1, 1);
        return p.Hg1 + p.Hg2 * Math.Sqrt(1 - t * t);
    }

    /// <summary>
    /// 높이 y 에서의 지붕 천장 구간 — 스팬별 마루 (B_i·(i+0.5) + m·cos, Hg1 + Hg2·sin).
    /// Hg1 이하 높이는 전폭.
    /// </summary>
    public static IReadOnlyList<(double xL, double xR)> RoofIntervalsAt(
        HouseParams p, PlacementRules r, double y)
    {
        var list = new List<(double xL, double xR)>();
        var h = p.Hg1;
        var rise = p.Hg2;
        if (y <= h)
        {
            list.Add((0, p.Width));
            return list;
        }
        if (y > h + rise)
        {
            return list; // 마루 위 없음
        }
        var B = SpanWidth(p, r);
        var m = B / 2;
        // Max(0, …) guards against a tiny negative value from rounding near the ridge.
        var off = Math.Sqrt(Math.Max(0, 1 - Math.Pow((y - h) / rise, 2)));
        for (var i = 0; i < r.Spans; i++)
        {
            var c = B * (i + 0.5);
            list.Add((c - m * off, c + m * off));
        }
        return list;
    }

    /// <summary>
    /// 다치(k칸) 단면 — 풍벽은 외측이 두께.
    /// 좌 풍벽(하→상) → 각 스팬(한쪽 끝→마루→다른 끝) → 우 풍벽(상→하).
    /// </summary>
    public static IReadOnlyList<Pt> SectionProfile(HouseParams p, PlacementRules r, int arcPerSpan = 48)
    {
        if (r.IsSingleSpan)
        {
            return SectionProfile(p, arcPerSpan);
        }

        p.Validate();
        if (arcPerSpan < 2)
        {
            throw new ArgumentException("arcPerSpan 은 2 이상", nameof(arcPerSpan));
        }
        var B = SpanWidth(p, r);
        var h = p.Hg1;
        var rise = p.Hg2;
        var list = new List<Pt>();

        if (r.WindWall > 0)
        {
            // The left wind wall runs k = 0..8 and ends at (0, Hg1), which stands in for the
            // (0,0),(0,h) pair used when there is no wall.
            for (int i = 0; i <= PlacementRules.WindWallSegments; i++) list.Add(WindWallLeft(p, r, i));
        }
        else
        {
            list.Add(new Pt(0, 0));
            list.Add(new Pt(0, h));
        }
        for (int i = 0; i < r.Spans; i++)
        {
            var c = B * (i + 0.5);
            var m = B / 2;
            for (var s = 1; s < arcPerSpan; s++)
            {
                var phi = Math.PI * (1 - (double)s / arcPerSpan); // 180° ~ 0°
                list.Add(new Pt(c + m * Math.Cos(phi), h + rise * Math.Sin(phi)));
            }
            // Each span closes at its right valley (B·(i+1), h); the last one is (Width, h), where
            // the right wall starts.
            list.Add(new Pt(B * (i + 1), h));
        }
        if (r.WindWall > 0)
        {
            // Starts at 1 because WindWallRight k=0 is (Width, Hg1), which is already added.
            for (int i = 1; i <= PlacementRules.WindWallSegments; i++) list.Add(WindWallRight(p, r, i));
        }
        else
        {
            list.Add(new Pt(p.Width, 0));
        }
        return list;
    }

    /// <summary>
    /// 박공 조각별 채움 폴리곤 — 좌 풍벽 조각, 스팬마다 하변과 호로 닫힌 조각, 우 풍벽 조각.
    /// 모든 조각은 반시계 방향으로 정렬한다.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Pt>> GablePieces(HouseParams p, PlacementRules r, int arcPerSpan = 24)
    {
        var B = SpanWidth(p, r);
        var h = p.Hg1;
        var rise = p.Hg2;
        var W = p.Width;
        var list = new List<IReadOnlyList<Pt>>();

        if (r.WindWall > 0)
        {
            var tri = new List<Pt> { new(0, 0) };
            for (int k = 0; k <= PlacementRules.WindWallSegments; k++) tri.Add(WindWallLeft(p, r, k));
            list.Add(Ccw(tri));
        }
        for (int i = 0; i < r.Spans; i++)
        {
            var c = B * (i + 0.5);
            var m = B / 2;
            var poly = new List<Pt> { new(B * i, 0), new(B * (i + 1), 0) };
            // s counts down so that the arc runs from the right edge to the left after the two
            // base points, which keeps the polygon simple.
            for (var s = arcPerSpan; s >= 0; s--)
            {
                var phi = Math.PI * (1 - (double)s / arcPerSpan); // 0° ~ 180°
                poly.Add(new Pt(c + m * Math.Cos(phi), h + rise * Math.Sin(phi)));
            }
            list.Add(Ccw(poly));
        }
        if (r.WindWall > 0)
        {
            var tri = new List<Pt> { new(W, 0) };
            for (int k = 0; k <= PlacementRules.WindWallSegments; k++) tri.Add(WindWallRight(p, r, k));
            list.Add(Ccw(tri));
        }
        return list;
    }

    private static IReadOnlyList<Pt> Ccw(List<Pt> poly)
    {
        double area = 0;
        for (var i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            // Shoelace sum (twice the signed area); a negative total means clockwise order.
            area += a.X * b.Y - b.X * a.Y;
        }
        // The list is reversed in place and returned as the same instance.
        if (area < 0) poly.Reverse();
        return poly;
    }
}
