/*
 * Sorts material lines into 3D part categories and groups them into ordered rows for display. A
 * part is resolved from the N1 number, which code 200801 reads with its own table; in the legacy
 * path the DN name code is the fallback. Rows gives one row per part in a fixed order, keeping
 * only lines with positive quantity, sorted by N1. A part with no matching lines still gets an
 * empty row. Pt3 and Seg3 hold a two-point segment tagged by part.
 */
namespace Alvolio.House.Cad.Geometry3D;

/// <summary>3D 부품 구분.</summary>
public enum Part
{
    /// <summary>
    /// Declaration order sets row order in the code-specific Rows, which walks Enum.GetValues; the
    /// first eight values match LegacyParts.
    /// </summary>
    Rafter, Purlin, Foundation, VentAxis, GablePost, GableBeam, Door, Cover,
    Column, Truss, WindWall,
}

/// <summary>코드별 부품구분(N1) → 부품 매핑. (200801 외 코드는 DN fallback — 종전 동작)</summary>
public static class PartMap
{
    /// <summary>종전 행 순서.</summary>
    private static readonly Part[] LegacyParts =
        { Part.Rafter, Part.Purlin, Part.Foundation, Part.VentAxis, Part.GablePost, Part.GableBeam, Part.Door, Part.Cover };

    /// <summary>N1(문서 품셈 부품구분) → Part.</summary>
    public static Part? FromN1(int n1) => n1 switch
    {
        1001 => Part.Rafter, 1002 => Part.Purlin, 1003 or 1004 => Part.Foundation,
        1005 => Part.GablePost, 1006 => Part.GableBeam, 1007 => Part.VentAxis, 1023 => Part.Door,
        >= 2001 and <= 2003 => Part.Cover,
        _ => null,
    };

    /// <summary>코드별 N1→Part. 200801은 다른 N1 체계(2000대)이므로 분리한다.</summary>
    public static Part? FromN1(int code, int n1)
    {
        // Here N1 2001 means Column, whereas the general table maps it to Cover; an unmatched N1
        // returns null with no DN fallback.
        if (code == 200801) return n1 switch
        {
            2001 or 2002          => Part.Column,
            2004 or 2005 or 3019  => Part.Truss,
            2010                  => Part.Rafter,
            2012 or 2013 or 2014  => Part.Purlin,
            2018                  => Part.GableBeam,
            2003                  => Part.GablePost,
            3034                  => Part.Door,
            2011                  => Part.WindWall,
            >= 4001 and <= 4005   => Part.Cover,
            >= 5001 and <= 5003   => Part.VentAxis,
            1001                  => Part.Foundation,
            _ => null,
        };
        // Every other code uses the general N1 table.
        return FromN1(n1);
    }

    /// <summary>DN(명칭 코드) → Part.</summary>
    public static Part? FromDn(string? dn) => dn switch
    {
        "PR07" => Part.Rafter, "P072" => Part.Foundation, "P080" => Part.GablePost,
        "P070" => Part.GableBeam, "DOOR" => Part.Door,
        "V011" or "SV01" or "V009" => Part.Cover,
        _ => null,
    };

    /// <summary>
    /// Any value not listed is labelled with its enum name.
    /// </summary>
    public static string Label(Part part) => part switch
    {
        Part.Rafter => "서까래", Part.Purlin => "지붕가로대", Part.Foundation => "줄기초",
        Part.VentAxis => "개폐축", Part.GablePost => "마구리기둥", Part.GableBeam => "마구리횡대",
        Part.Door => "출입문", Part.Cover => "피복(비닐)", Part.Column => "기둥",
        Part.Truss => "트러스·물받이", Part.WindWall => "방풍벽",
        _ => part.ToString(),
    };

    public sealed record PartRow(Part Part, string Label, IReadOnlyList<MaterialLine> Lines);

    public static IReadOnlyList<PartRow> Rows(IReadOnlyList<MaterialLine> mats)
    {
        var rows = new List<PartRow>();
        foreach (var part in LegacyParts)
        {
            // A null list is treated as empty. N1 wins over DN, which is only consulted when N1 is
            // unmapped: N1 1002 with DN "PR07" becomes Purlin. These two maps never yield Column,
            // Truss or WindWall, so the eight legacy parts cover every match.
            var lines = (mats ?? Array.Empty<MaterialLine>())
                .Where(m => (FromN1(m.N1) ?? FromDn(m.Dn)) == part && m.Qty > 0)
                .OrderBy(m => m.N1)
                .ToList();
            rows.Add(new PartRow(part, Label(part), lines));
        }
        return rows;
    }

    /// <summary>코드별 3D 행. 단동형은 종전 행, 그 외는 Part 전체 순서로 코드별 N1 매핑.</summary>
    public static IReadOnlyList<PartRow> Rows(IReadOnlyList<MaterialLine> mats, int code)
    {
        // Single-span codes take the legacy eight rows with DN fallback. Every other code gets one
        // row for each of the eleven Part values, with no DN fallback.
        if (PlacementRules.For(code).IsSingleSpan) return Rows(mats);
        var rows = new List<PartRow>();
        foreach (var part in Enum.GetValues<Part>())
        {
            var lines = (mats ?? Array.Empty<MaterialLine>())
                .Where(m => (FromN1(code, m.N1)) == part && m.Qty > 0)
                .OrderBy(m => m.N1)
                .ToList();
            rows.Add(new PartRow(part, Label(part), lines));
        }
        return rows;
    }
}

/// <summary>3D 좌표.</summary>
public readonly record struct Pt3(double X, double Y, double Z);

/// <summary>한 부품의 3D 세그먼트(2점).</summary>
public sealed record Seg3(Part Part, Pt3 A, Pt3 B);
