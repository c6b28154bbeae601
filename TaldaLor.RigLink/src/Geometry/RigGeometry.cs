using System.Collections.Generic;

namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// One rig definition, PITCH rest pose - an exact port of Rig.cs + RigGeo.cs.
/// </summary>
public sealed class RigGeometry
{
    /// <summary>
    /// Every per-leg list on this type is indexed by leg number and is expected to hold exactly
    /// this many entries.
    /// </summary>
    public const int Legs = 6;

    /// <summary>
    /// These two flags are set per rig definition and have no effect inside this type; they only
    /// pass through to whatever solves the pose.
    /// </summary>
    public bool Rotating      { get; init; }
    public bool RigidTopFeet  { get; init; }
    /// <summary>
    /// Base and TopRest are paired by index, so leg i runs from Base[i] to TopRest[i] in the rest
    /// pose.
    /// </summary>
    public required IReadOnlyList<Vec3> Base    { get; init; }
    public required IReadOnlyList<Vec3> TopRest { get; init; }
    /// <summary>
    /// Crank and Rod are the single rig-wide values; the per-leg lists below repeat them for each
    /// leg.
    /// </summary>
    public double Crank              { get; init; }
    public double Rod                { get; init; }
    public double StandbyAngleDeg    { get; init; }
    /// <summary>
    /// MountAngleDeg, Reversed and TiltAngleDeg are per leg, so each needs one entry per leg.
    /// </summary>
    public IReadOnlyList<double> MountAngleDeg { get; init; }
    public IReadOnlyList<bool> Reversed { get; init; }
    public IReadOnlyList<double> TiltAngleDeg { get; init; }
    public double XyOrientationDeg   { get; init; }
    public CorSet Cor { get; init; }

    /// <summary>Spec 14.2: cabin-sized collision constraint (SkyNet Virtual Platform and
    /// Stage 6-DOF - full 3D), evaluated per-pose with the same horn-sphere cylinder
    /// model the pool-cylinder test uses inside the IK (spec 14.4). Provisional
    /// mechanically until the cabin geometry is measured (spec 14.2).</summary>
    public RigCollision Collision { get; init; }

    // --- Per-leg parameter sets (all six always the rig's own values in this phase) ---
    public IReadOnlyList<ActuatorKind> Kinds { get; init; }
    /// <summary>
    /// In this phase all six entries equal the rig's own value, so changing one entry alone gives a
    /// mixed rig.
    /// </summary>
    public IReadOnlyList<double>       CrankPerLeg       { get; init; }
    public IReadOnlyList<double>       RodPerLeg         { get; init; }
    public IReadOnlyList<double>       HalfRangePerLeg   { get; init; }
    public IReadOnlyList<double>       MiddlePosPerLeg   { get; init; }

    /// <summary>Per-leg reach amplitudes for the cable-rig demo (spec 11.9.8).</summary>
    public IReadOnlyList<double> DemoAmp { get; init; }

    // --- Stage fixed base frame - all zero / empty on the OTHER rigs ---
    public double StageHeight  { get; init; }       // the co-origin sits on the stage top face (complete-state snapshot)
    /// <summary>
    /// This point is stated in the stage-top frame, not the rest-pose frame, so StageHeight must
    /// not be added to it again.
    /// </summary>
    public Vec3   StagePivot   { get; init; }       // the design pivot stated in that co-origin frame (0 - the manual's "design point")
    /// <summary>
    /// This list is flat: the value for axis a of leg l sits at 3*l + a, so leg 2's Z value is at
    /// index 8.
    /// </summary>
    public IReadOnlyList<double> StageFootprint { get; init; } // XYScreen.html footprint: [3*leg + axis]
    public IReadOnlyList<Vec3>   StageFixed     { get; init; }   // rest base, stage-height applied
    public IReadOnlyList<Vec3>   StageMoving    { get; init; }   // rest top, stage-height applied
}
