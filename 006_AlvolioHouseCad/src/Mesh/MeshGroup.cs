/*
 * Pairs one part's mesh with its sub bucket and explode offset.
 */
using Alvolio.House.Cad.Geometry3D;

namespace Alvolio.House.Cad.Mesh;

public sealed record MeshGroup(
    Part Part,
    int Sub,
    Mesh3D Mesh,
    (double DX, double DY, double DZ) Offset);
