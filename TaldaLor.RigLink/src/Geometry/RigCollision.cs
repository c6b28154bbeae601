using System.Collections.Generic;

namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// Self-collision settings a rig type brings along from its definition:
/// <b>per-leg virtual-leg collision</b> (3D, applied to every rig type - each leg's
/// rest top is assumed the far end of an extended virtual leg, with its body placed
/// within 80% of the legal stroke so there is always a modest margin; when an animation
/// would move any leg past that - at which real TRAVEL collision occurs - the whole
/// motion is uniformly scaled back, DOF by DOF, to keep that margin), per-leg collision
/// settings, and mounted collision boxes -
/// the self-collision abstraction, 3D project spec chapters 14.2 and 14.3, which demand
/// the abstraction be reduced to the level the concrete rig actually needs (SkyNet
/// Virtual Platform collides in 3D; a 6-DOF has no risk at all). Whether it is *enabled*
/// is <see cref="RigVersion"/>'s concern (spec 14.1); rig definitions only declare what
/// their mechanics support. Transferred from the Delta-Pool <c>ActuatorZones.cs</c> design (spec
/// 1.2.1) and generalized: any number of toggleable boxes instead of one fixed pole.
/// </summary>
public sealed class RigCollision
{
    /// <summary>Per-leg virtual-leg travel collision - available for every rig type (GPU
    /// licence gate, spec 6.4). Default off: a GPU port must not silently change another
    /// product's motion behaviour.</summary>
    public bool Enable { get; init; }

    /// <summary>Per-leg collision settings; rides along in the per-pose sample (spec 14.2).</summary>
    public IReadOnlyList<LegCollision> Legs { get; init; }

    /// <summary>Mounted collision boxes (spec 14.3 control panel - full 3D), evaluated
    /// coupled with the candidate cylinder arcs (spec 14.4 - not swept-volume). A rig
    /// that declares none contributes no box constraint, so this
    /// field changes no motion against a capture of the same rig without boxes.</summary>
    public IReadOnlyList<CollBox> Boxes { get; init; }
}
