namespace TaldaLor.RigLink.Geometry;

/// <summary>A point or direction in rig space (X right, Y forward, Z up).</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    /// <summary>Euclidean length.</summary>
    public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
}
