/*
 * Holds a model as two mutable lists, line segments and cover faces, each tagged by part. Bounds
 * scans every segment endpoint and every face vertex to find the axis-aligned bounding box.
 */
using System;
using System.Collections.Generic;

namespace Alvolio.House.Cad.Geometry3D;

/// <summary>축동의 3차원 모형 — 선분 묶음 + 면(피복재) 묶음, 부재별로 태그.</summary>
public sealed class HouseModel3D
{
    /// <summary>선분 묶음.</summary>
    public List<Seg3> Segments { get; } = new();

    /// <summary>면(피복재) 묶음.</summary>
    public List<Face3> Faces { get; } = new();

    /// <summary>모형의 경계 상자(최소·최대 점). 비어 있으면 원점.</summary>
    public (Pt3 Min, Pt3 Max) Bounds()
    {
        // Minimums start at MaxValue and maximums at MinValue, so the first point visited replaces
        // all six.
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var minZ = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var maxZ = double.MinValue;
        void Acc(Pt3 pt)
        {
            minX = Math.Min(minX, pt.X);
            minY = Math.Min(minY, pt.Y);
            minZ = Math.Min(minZ, pt.Z);
            maxX = Math.Max(maxX, pt.X);
            maxY = Math.Max(maxY, pt.Y);
            maxZ = Math.Max(maxZ, pt.Z);
        }
        foreach (var s in Segments) { Acc(s.A); Acc(s.B); }
        foreach (var f in Faces)
            foreach (var pt in f.Points)
                Acc(pt);
        // For an empty model this returns an origin box instead of the inverted sentinel values.
        if (Segments.Count == 0 && Faces.Count == 0) return (new Pt3(0, 0, 0), new Pt3(0, 0, 0));
        return (new Pt3(minX, minY, minZ), new Pt3(maxX, maxY, maxZ));
    }
}
