/*
 * Converts a 3D house model into meshes. Segments become tube meshes merged into a frame, and
 * Cover faces are fan-triangulated into a roof mesh. Build returns only those two merged meshes.
 * BuildGroups instead buckets segments by part and by explode direction, attaches each bucket's
 * ExplodeRules offset, and so lets each group be moved apart on its own.
 */
using Alvolio.House.Cad.Geometry3D;

namespace Alvolio.House.Cad.Mesh;

public static class HouseMeshBuilder
{
    /// <summary>주부재 메시와 지붕 면 메시를 분리해 반환합니다.</summary>
    public static (Mesh3D Frame, Mesh3D Roof) Build(HouseModel3D m3, double pipeRadius = 0.02)
    {
        // 주부재 세그먼트 → 튜브 메시 합산
        var frame = new Mesh3D();
        foreach (var seg in m3.Segments)
            frame.Append(TubeMesher.Build(seg, pipeRadius));

        // 지붕 경사면 → 삼각분할 메시 합산
        var roof = new Mesh3D();
        foreach (var f in m3.Faces)
        {
            if (f.Part != Part.Cover) continue;
            roof.Append(FaceMesher.Build(f));
        }

        return (frame, roof);
    }

    public static IReadOnlyList<MeshGroup> BuildGroups(
        HouseModel3D m3,
        HouseParams p,
        double pipeRadius = 0.02)
    {
        var buckets = new Dictionary<(Part Part, int Sub), Mesh3D>();
        var firstStart = new Dictionary<(Part Part, int Sub), Pt3>();

        foreach (var seg in m3.Segments)
        {
            var offset = ExplodeRules.Offset(seg.Part, seg.A, p);
            // Sub 0 collects segments whose offset is negative on any axis, and sub 1 holds the
            // rest; e.g. an offset of (-0.5, 0, 0) goes to sub 0.
            int sub = offset.DX < 0 || offset.DY < 0 || offset.DZ < 0 ? 0 : 1;
            var key = (seg.Part, sub);
            if (!buckets.ContainsKey(key))
            {
                buckets[key] = new Mesh3D();
                // The first segment's start point is kept so that one offset is later computed for
                // the whole bucket.
                firstStart[key] = seg.A;
            }
            buckets[key].Append(TubeMesher.Build(seg, pipeRadius));
        }

        var groups = new List<MeshGroup>();
        // Walking enum values with sub 0 before sub 1 gives a fixed group order; Cover is skipped
        // here because its mesh comes from faces.
        foreach (Part part in Enum.GetValues<Part>())
        {
            if (part == Part.Cover) continue;
            foreach (int sub in new[] { 0, 1 })
            {
                var key = (part, sub);
                if (!buckets.TryGetValue(key, out var mesh)) continue;
                var offset = ExplodeRules.Offset(part, firstStart[key], p);
                groups.Add(new MeshGroup(part, sub, mesh, offset));
            }
        }

        var roof = new Mesh3D();
        foreach (var f in m3.Faces.Where(f => f.Part == Part.Cover))
            roof.Append(FaceMesher.Build(f));
        if (roof.Vertices.Count > 0)
        {
            var roofOffset = ExplodeRules.Offset(Part.Cover, new Pt3(0, 0, 0), p);
            // The roof forms a single group under sub 1, offset from the origin, and is added only
            // when some Cover face produced vertices.
            groups.Add(new MeshGroup(Part.Cover, 1, roof, roofOffset));
        }

        return groups;
    }
}
