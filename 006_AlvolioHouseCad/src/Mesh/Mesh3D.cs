/*
 * Holds an indexed triangle list, a vertex list plus index triples into it, with bounds and
 * merging.
 */
using Alvolio.House.Cad.Geometry3D;

namespace Alvolio.House.Cad.Mesh;

public sealed class Mesh3D
{
    public List<Pt3> Vertices { get; } = new();
    public List<int> Indices { get; } = new();
    public int TriangleCount => Indices.Count / 3;

    public (Pt3 Min, Pt3 Max) Bounds()
    {
        // An empty mesh reports a zero box at the origin instead of the inverted MaxValue/MinValue
        // extremes.
        if (Vertices.Count == 0)
            return (new Pt3(0, 0, 0), new Pt3(0, 0, 0));
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        foreach (var v in Vertices)
        {
            if (v.X < minX) minX = v.X;
            if (v.Y < minY) minY = v.Y;
            if (v.Z < minZ) minZ = v.Z;
            if (v.X > maxX) maxX = v.X;
            if (v.Y > maxY) maxY = v.Y;
            if (v.Z > maxZ) maxZ = v.Z;
        }
        return (new Pt3(minX, minY, minZ), new Pt3(maxX, maxY, maxZ));
    }

    public void Append(Mesh3D other)
    {
        // The other mesh's indices are shifted by this mesh's earlier vertex count; e.g. appending
        // to a 4-vertex mesh turns index 0 into 4.
        int offset = Vertices.Count;
        Vertices.AddRange(other.Vertices);
        foreach (var i in other.Indices)
            Indices.Add(i + offset);
    }
}
