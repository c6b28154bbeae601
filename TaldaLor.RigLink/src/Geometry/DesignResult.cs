namespace TaldaLor.RigLink.Geometry;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Static load result of one design solve.
/// </summary>
public sealed class StaticResult
{
    /// <summary>Axial forces per leg in payload-weight units.</summary>
    public required double[] Forces { get; init; }

    /// <summary>Kinematic matrix determinant (→ 0 at singularity).</summary>
    public double Determinant { get; init; }

    /// <summary>Kinematic matrix condition number.</summary>
    public double Condition { get; init; }

    /// <summary>True when every leg carries positive axial load.</summary>
    public bool Stable { get; init; }
}

/// <summary>
/// Outcome of one design solve; the optional sections stay null when that analysis was not run.
/// </summary>
public sealed class DesignResult
{
    /// <summary>Rest length per leg.</summary>
    public required double[] RestLengths { get; init; }

    /// <summary>Body length per leg.</summary>
    public required double[] BodyLengths { get; init; }

    /// <summary>Design feasibility height per leg (m).</summary>
    public required double[] HeightPerLeg { get; init; }

    /// <summary>Design feasibility height (m).</summary>
    public double Height { get; init; }

    /// <summary>Max minus min of <see cref="HeightPerLeg"/>.</summary>
    public double HeightSpread { get; init; }

    /// <summary>Retracted height (m).</summary>
    public double RetractedHeight { get; init; }

    /// <summary>Extended height (m).</summary>
    public double ExtendedHeight { get; init; }

    /// <summary>Per-leg retracted height (m).</summary>
    public required double[] LegMin { get; init; }

    /// <summary>Per-leg extended height (m).</summary>
    public required double[] LegMax { get; init; }

    /// <summary>Travel per DoF; each axis carries its unit, <c>"mm"</c> (linear DoFs) or <c>"°"</c> (rotations).</summary>
    public IReadOnlyList<CoverageAxis>? Travel { get; init; }

    /// <summary>Joint cones of the design.</summary>
    public IReadOnlyList<JointCone>? JointCones { get; init; }

    /// <summary>Per-joint visual data for <see cref="JointCones"/>.</summary>
    public IReadOnlyList<JointVis>? JointVisuals { get; init; }

    /// <summary>Measured dimensions of the design.</summary>
    public IReadOnlyList<RigMeasure>? Measures { get; init; }

    /// <summary>Statics of the design, when computed.</summary>
    public StaticResult? Statics { get; init; }

    /// <summary>Messages from the model.</summary>
    public required List<DesignIssue> Issues { get; init; }

    /// <summary>True when any issue is an error.</summary>
    public bool HasError => Issues.Any(i => i.Level == IssueLevel.Error);

    /// <summary>Minimum leg clearance; NaN when not computed.</summary>
    public double MinLegClearance { get; init; } = double.NaN;
}
