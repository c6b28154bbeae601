using System.Collections.Generic;

namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// One pose of a Rig, in the native axis convention (Z up, metres, radians) - exact
/// port of Rig.cs <c>FrameState</c> + <c>Rig.Solve</c>'s header-driven assembly.
/// </summary>
public sealed record RigFrame
{
    /// <summary>
    /// Base and Platform are paired by leg index, like the rest lists on RigGeometry.
    /// </summary>
    public required IReadOnlyList<Vec3> Base     { get; init; }
    public required IReadOnlyList<Vec3> Platform { get; init; }

    /// <summary>The platform's orientation datum transformed to the posed platform - what
    /// the model draws (the CoR crosshairs, the to-scale hardware, the chains), and what a
    /// bare CoR move displaces (spec 14.5: where Rot is non-zero it is a tool-tip
    /// excursion, not a CoR rotation).</summary>
    public Vec3 Cor         { get; init; }

    /// <summary>The platform point the orientation datum pressed, before any rotation.</summary>
    public Vec3 CorRest     { get; init; }

    /// <summary>Spec 14.5: the WORLD direction of the posed platform's client x and y
    /// axes - the ENU east/north vectors of the roll/yaw axis models. The cabin pedestal
    /// is turned about these.</summary>
    public Vec3 CorRollWorld { get; init; }
    /// <summary>
    /// This is the world direction of the posed platform's y axis, pairing with CorRollWorld for
    /// the x axis.
    /// </summary>
    public Vec3 CorYawWorld  { get; init; }

    /// <summary>The client server's own roll/yaw CoR axis transforms for this pose, these
    /// rods (its cabin pedestal turns the model about them, bit-exactly).</summary>
    public CorSet CorAxes   { get; init; }

    /// <summary>The platform's actual orientation, ZYX Euler radians. Yaw is meant to
    /// remain zero. Reported for the rigs the driver hallucinates on - SkyNet, Stage,
    /// Lift X/Y (Critical behaviours) - and null for the slider rigs, whose own equation
    /// is an exact identity function (no tilt to solve, no hallucination to band-aid),
    /// which explains why invalid slider positions go unreported while an invalid
    /// 6-DOF/TriHex/Dynafly position reports a spurious Leg Violation (Manual section
    /// 4.C.2).</summary>
    public IReadOnlyList<double> Rot      { get; init; }

    /// <summary>The rig's self-collision settings, carried along with this pose.</summary>
    public RigCollision Collision { get; init; }

    /// <summary>Spec 14.2 constraint (3a): reach - each leg's length against its rig's
    /// crank+rod range. The one self-collision test every one of the nine rigs shares.</summary>
    public required IReadOnlyList<double> LegLengths { get; init; }
    /// <summary>
    /// LegMin and LegMax line up with LegLengths by index, and the reach test compares each length
    /// against its own entry.
    /// </summary>
    public IReadOnlyList<double> LegMin { get; init; }
    public IReadOnlyList<double> LegMax { get; init; }
    /// <summary>
    /// Coverage, like the other per-pose lists, is filled by the solver and is not worked out here.
    /// </summary>
    public IReadOnlyList<CoverageAxis> Coverage { get; init; }
    public double RestHeight { get; init; }
    public bool Wireframe   { get; init; }   // own draw-control toggle in the CLIENT server

    public IReadOnlyList<JointVis> JointAxes { get; init; }
    /// <summary>
    /// This value is sent even when the Joints toggle is off, so receivers can rely on it being
    /// present.
    /// </summary>
    public int RigTypeCode { get; init; }     // the client server's RigType enum (0..8), sent even with the Joints toggle off
    public IReadOnlyList<ActuatorKind> Kinds { get; init; }
    public IReadOnlyList<double> BodyLens { get; init; }
    /// <summary>
    /// These are per-leg values; each list lines up by index with LegLengths.
    /// </summary>
    public IReadOnlyList<double> Crank   { get; init; }
    public IReadOnlyList<double> Rod     { get; init; }
    /// <summary>
    /// Horn and Up each hold one vector per leg, indexed like Platform.
    /// </summary>
    public IReadOnlyList<Vec3> Horn          { get; init; }
    public IReadOnlyList<Vec3> Up            { get; init; }
    public IReadOnlyList<double> DemoAmp     { get; init; }

    // --- Stage fixed base frame - all zero / empty on the OTHER rigs ---
    public double StageHeight { get; init; }
    /// <summary>
    /// As on RigGeometry, the stage fields are all zero or empty on every rig except Stage.
    /// </summary>
    public Vec3   StagePivot  { get; init; }
    public IReadOnlyList<double> StageFootprint { get; init; }
    public IReadOnlyList<Vec3>   StageFixed     { get; init; }
    public IReadOnlyList<Vec3>   StageMoving    { get; init; }
}
