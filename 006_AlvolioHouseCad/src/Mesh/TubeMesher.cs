using Alvolio.House.Cad.Geometry3D;

namespace Alvolio.House.Cad.Mesh;

/// <summary>
/// 선분을 감싸는 4각 튜브 메쉬 — ExportStl 의 기둥/보 메쉬와 같은 방식.
/// 선분 방향에 직교하는 축으로 사각기둥을 만들고 양 끝면을 잇는다(옆면 4개).
/// </summary>
public static class TubeMesher
{
    /// <param name="radius">기둥 반지름(half 값).</param>
    public static Mesh3D Build(Seg3 seg, double radius)
    {
        // 방향 + 직교 기저
        var ax = seg.B.X - seg.A.X;
        var ay = seg.B.Y - seg.A.Y;
        var az = seg.B.Z - seg.A.Z;
        var len = Math.Sqrt(ax * ax + ay * ay + az * az);
        // Rejects near-zero segments, since the direction divide below would give NaN vertices.
        if (len < 1e-9)
        {
            throw new ArgumentException("선분 길이가 0입니다.", nameof(seg));
        }
        double dx = ax / len, dy = ay / len, dz = az / len;

        // u = dir x ref (ref 는 dir 과 평행하지 않은 기준축)
        double rx, ry, rz;
        // The reference axis is Y unless the direction is mostly along Y (|dy| ≥ 0.9), in which
        // case X is used, so the cross product never collapses.
        if (Math.Abs(dy) < 0.9) { rx = 0; ry = 1; rz = 0; } else { rx = 1; ry = 0; rz = 0; }
        double ux = dy * rz - dz * ry, uy = dz * rx - dx * rz, uz = dx * ry - dy * rx;
        double ul = Math.Sqrt(ux * ux + uy * uy + uz * uz);
        ux /= ul; uy /= ul; uz /= ul;

        // v = u x dir
        double vx = uy * dz - uz * dy, vy = uz * dx - ux * dz, vz = ux * dy - uy * dx;

        var r = radius;
        var mesh = new Mesh3D();
        Pt3 A = seg.A, B = seg.B;

        // Corner offsets are ±radius along u and v, so the square's side is 2·radius, e.g. radius
        // 25 gives a 50×50 section.
        Pt3 P(Pt3 c, double ou, double ov) => new(
            c.X + r * (ou * ux + ov * vx),
            c.Y + r * (ou * uy + ov * vy),
            c.Z + r * (ou * uz + ov * vz));

        // 정점 0..3 = A 끝 단면, 4..7 = B 끝 단면 (사각)
        (double, double)[] sq = { (1, 1), (-1, 1), (-1, -1), (1, -1) };
        foreach (var (ou, ov) in sq) mesh.Vertices.Add(P(A, ou, ov));
        foreach (var (ou, ov) in sq) mesh.Vertices.Add(P(B, ou, ov));

        // Only the four side faces are emitted, as two triangles each, giving 24 indices; the end
        // faces are left open.
        for (var i = 0; i < 4; i++)
        {
            int a0 = i, a1 = (i + 1) % 4, b0 = i + 4, b1 = (i + 1) % 4 + 4;
            mesh.Indices.Add(a0); mesh.Indices.Add(a1); mesh.Indices.Add(b1);
            mesh.Indices.Add(a0); mesh.Indices.Add(b1); mesh.Indices.Add(b0);
        }

        return mesh;
    }
}
