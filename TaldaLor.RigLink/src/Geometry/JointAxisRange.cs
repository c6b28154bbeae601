namespace TaldaLor.RigLink.Geometry;

/// <summary>Minimum and maximum deviation from a rest axis, both signed in degrees.</summary>
public readonly record struct JointAxisRange(double Min, double Max)
{
    /// <summary>Largest absolute tilt on either side of the rest axis.</summary>
    public double Peak => Math.Max(Math.Abs(Min), Math.Abs(Max));

    /// <summary>Width of the range: <see cref="Max"/> minus <see cref="Min"/>.</summary>
    public double Span => Max - Min;
}
