namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// Per-leg joint cone and capsule limits; angles in degrees, written out unchanged.
/// </summary>
public readonly record struct LegCollision(
    bool JointLimit,
    double ConeBaseDeg, double ConeTopDeg,
    double AxisBaseDeg, double AxisTopDeg,
    bool CapsuleEnable, double Radius);
