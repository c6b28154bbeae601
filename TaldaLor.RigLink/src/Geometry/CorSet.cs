namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// Three center-of-rotation points: pitch, roll and yaw.
/// </summary>
public readonly record struct CorSet(double PitchY, double PitchZ, double RollX, double RollZ, double YawX, double YawY)
{
    /// <summary>Pitch COR point (X = 0).</summary>
    public Vec3 Pitch => new(0, PitchY, PitchZ);

    /// <summary>Roll COR point (Y = 0).</summary>
    public Vec3 Roll => new(RollX, 0, RollZ);

    /// <summary>Yaw COR point (Z = 0).</summary>
    public Vec3 Yaw => new(YawX, YawY, 0);

    /// <summary>
    /// Exact comparison: a tiny nonzero component makes this false.
    /// </summary>
    public bool IsZero => PitchY == 0 && PitchZ == 0 && RollX == 0 && RollZ == 0 && YawX == 0 && YawY == 0;

    /// <summary>
    /// One shared point fans out to all three centres, e.g. (1,2,3) gives PitchY=2, PitchZ=3,
    /// RollX=1, RollZ=3, YawX=1, YawY=2.
    /// </summary>
    public static CorSet FromLegacy(double x, double y, double z) => new(y, z, x, z, x, y);
}
