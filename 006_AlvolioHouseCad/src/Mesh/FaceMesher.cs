/*
 * Turns one face's ordered points into a triangle mesh by copying them as vertices and fanning
 * triangles out from the first point.
 */
using Alvolio.House.Cad.Geometry3D;

namespace Alvolio.House.Cad.Mesh;

public static class FaceMesher
{
    public static Mesh3D Build(Face3 face)
    {
        int n = face.Points.Count;
        // Fewer than three points cannot form a triangle, so the face is rejected.
        if (n < 3) throw new ArgumentException("면의 점이 3개 미만입니다.", nameof(face));

        var mesh = new Mesh3D();
        foreach (var p in face.Points)
            mesh.Vertices.Add(p);

        // 팬 삼각분할: v0-v1-v2, v0-v2-v3, ..., v0-v(n-2)-v(n-1)
        for (int i = 1; i <= n - 2; i++)
        {
            mesh.Indices.Add(0);
            mesh.Indices.Add(i);
            mesh.Indices.Add(i + 1);
        }
        return mesh;
    }
}
