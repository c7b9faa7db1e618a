/*
 * Gives each part kind an exploded-view displacement that grows linearly with progress t. Roof
 * parts rise along Y and the foundation sinks. Vent axes and wind walls move outward along X, with
 * the sign set by which half of the width the reference point lies in. Gable posts, gable beams
 * and doors move outward along Z, with the sign set by which half of the length the point lies in.
 * Columns stay put. OrderFor picks the assembly sequence that matches the layout.
 */
using System;

namespace Alvolio.House.Cad.Geometry3D;

/// <summary>분해 오프셋 규칙: (부재, 기준점, t) → (ox, oy, oz).</summary>
public static class ExplodeRules
{
    /// <summary>피복재 분리 거리(m).</summary>
    public const double CoverUp = 3.0;
    /// <summary>중도리 분리 거리(m).</summary>
    public const double PurlinUp = 1.2;
    /// <summary>서까래 분리 거리(m).</summary>
    public const double RafterUp = 0.6;
    /// <summary>기초 분리 거리(m).</summary>
    public const double FoundDown = 0.8;
    /// <summary>측창 분리 거리(m).</summary>
    public const double VentSide = 1.0;
    /// <summary>박공 분리 거리(m).</summary>
    public const double GableOut = 2.0;
    /// <summary>트러스 보 분리 거리(m).</summary>
    public const double TrussUp = 0.3;
    /// <summary>내풍면 분리 거리(m).</summary>
    public const double WindOut = 1.5;

    /// <summary>단계별 분해 오프셋.</summary>
    public static (double DX, double DY, double DZ) Offset(Part part, Pt3 a, HouseParams p, double t = 1.0)
    {
        // Any t outside [0, 1] throws. At t = 0 every case returns a zero offset, and at t = 1 it
        // returns the full distance. For example, Cover at t = 0.5 gives (0, 1.5, 0).
        if (t < 0 || t > 1) throw new ArgumentOutOfRangeException(nameof(t));
        var W = p.Width;
        var L = p.Length;
        switch (part)
        {
            case Part.Cover:
                return (0, CoverUp * t, 0);
            case Part.Purlin:
                return (0, PurlinUp * t, 0);
            case Part.Rafter:
                return (0, RafterUp * t, 0);
            case Part.Foundation:
                return (0, -FoundDown * t, 0);
            case Part.VentAxis:
                // A point exactly at W/2 goes to the +X side. With W = 6 and a.X = 2 at t = 1, the
                // result is (-1.0, 0, 0).
                return (a.X < W / 2 ? -VentSide * t : VentSide * t, 0, 0);
            case Part.GablePost:
            case Part.GableBeam:
            case Part.Door:
                // The Z split is at L/2, and a point exactly on it moves toward +Z. A part at the
                // Z = 0 end moves to -Z, and one at the Z = L end moves to +Z.
                return (0, 0, a.Z < L / 2 ? -GableOut * t : GableOut * t);
            case Part.Column:
                return (0, 0, 0);
            case Part.Truss:
                return (0, TrussUp * t, 0);
            case Part.WindWall:
                return (a.X < W / 2 ? -WindOut * t : WindOut * t, 0, 0);
            default:
                return (0, 0, 0);
        }
    }

    /// <summary>조립 순서(연속 단동).</summary>
    public static readonly Part[] AssemblyOrder =
    {
        Part.Foundation, Part.Rafter, Part.Purlin,
        Part.GablePost, Part.GableBeam, Part.Door,
        Part.VentAxis, Part.Cover,
    };

    /// <summary>
    /// The multi-span sequence adds Column, Truss and WindWall, which the single-span sequence
    /// lacks.
    /// </summary>
    private static readonly Part[] YeondongOrder =
    {
        Part.Foundation, Part.Column, Part.Truss, Part.Rafter,
        Part.WindWall, Part.Purlin, Part.GablePost, Part.GableBeam,
        Part.Door, Part.VentAxis, Part.Cover,
    };

    /// <summary>배치 방식에 맞는 조립 순서.</summary>
    public static Part[] OrderFor(PlacementRules r) =>
        r.IsSingleSpan ? AssemblyOrder : YeondongOrder;
}
