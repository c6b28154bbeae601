namespace TaldaLor.RigLink.Geometry;

using System.Collections.Generic;

/// <summary>
/// A rig under design: the platform height, the rotation-centre set, mass properties and
/// the per-leg hard points in <see cref="Legs"/>.
/// </summary>
public sealed class RigDesign
{
    /// <summary>Platform rest height above the base-ring plane (m).</summary>
    public double PlatformHeight { get; set; }

    /// <summary>The rotation centre set of the design; may be absent.</summary>
    public CorSet? Cor { get; set; }

    /// <summary>How the design is solved.</summary>
    public DesignSolveMode Mode { get; set; }

    /// <summary>
    /// Payload mass properties; Cog is the centre of gravity.
    /// </summary>
    public double MassKg { get; set; }
    public Vec3 Cog { get; set; }
    public double RatedForceN { get; set; }

    /// <summary>Per-leg strut radius.</summary>
    public double StrutRadius { get; set; }

    /// <summary>
    /// One entry per leg; order defines leg numbering.
    /// </summary>
    public List<LegDesign> Legs { get; init; } = new();
}
