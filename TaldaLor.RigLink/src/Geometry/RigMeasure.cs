namespace TaldaLor.RigLink.Geometry;

/// <summary>One leg's measured geometry.</summary>
public readonly record struct RigMeasure(
    int Leg,
    double LegTopView,
    double Leg3D,
    double BaseEdge,
    double TopEdge);
