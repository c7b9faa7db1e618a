using Alvolio.House.Cad.Geometry;

namespace Alvolio.House.Cad.Drawing;

/// <summary>한 도면의 엔티티 목록. 좌표는 [m].</summary>
public sealed class DrawingModel
{
    public string Title { get; init; } = "";
    public List<DxEntity> Entities { get; } = new();
}

/// <summary>도면 엔티티(선·폴리선·문자)의 공통 바탕.</summary>
public abstract record DxEntity(Layer Layer);

public sealed record DxLine(Layer Layer, double X1, double Y1, double X2, double Y2) : DxEntity(Layer);

public sealed record DxPolyline(Layer Layer, IReadOnlyList<Pt> Points) : DxEntity(Layer);

/// <summary>Anchor: "L", "M"(가운데) 또는 "R".</summary>
public sealed record DxText(Layer Layer, double X, double Y, string Text, double FontPt, string Anchor) : DxEntity(Layer);
