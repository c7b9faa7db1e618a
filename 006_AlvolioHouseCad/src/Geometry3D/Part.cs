namespace Alvolio.House.Cad.Geometry3D;

/// <summary>3D 파트 종류.</summary>
public enum Part { Rafter, Purlin, Foundation, VentAxis, GablePost, GableBeam, Door, Cover, Column, Truss, WindWall }
