namespace TaldaLor.RigLink.Geometry;

/// <summary>How the legs spread around the ring.</summary>
/// <remarks>Uniform, Pair, Ellipse/EllipticalArc and Rectangle/RectangularArc are the solver's and the
/// designer's names; Free keeps the caller's own points.</remarks>
public enum RingDistribution
{
    Even, Pairs, Oval, Antiparallel, SingleSide, Rectangle, Free,
    Uniform = Even, Pair = Pairs, Ellipse = Oval, EllipticalArc = Oval, RectangularArc = Rectangle,
}

public sealed class RingSpec
{
    public RingDistribution Mode { get; init; }
    public double Radius { get; init; }
    public double SemiX { get; init; }
    public double SemiY { get; init; }
    public double Width { get; init; }
    public double Depth { get; init; }
    public double OffsetDeg { get; init; }
    /// <summary>
    /// Defaults to 30° when not set.
    /// </summary>
    public double PairHalfAngleDeg { get; init; } = 30.0;
    /// <summary>
    /// Z height of the ring plane.
    /// </summary>
    public double Z { get; init; }
}
