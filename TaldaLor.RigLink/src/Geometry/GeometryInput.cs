namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// Per-actuator kinematic parameters fed into <see cref="RigGeometry"/>.
///
/// The geometry-link fields (<see cref="BaseX"/>..<see cref="TopZ"/>) are non-zero
/// only when the host supplies explicit world base/top positions for the bound
/// actuator; the consumer checks <see cref="HasGeometry"/>.
///
/// The DRV-block fields (<see cref="CrankLength"/>..<see cref="CollRadius"/>) carry
/// the bound actuator's per-DOF kinematic and collision values.
/// </summary>
public sealed class ActuatorInput {
    /// <summary>
    /// Nothing here reads the explicit base/top fields directly. Consumers go through HasGeometry,
    /// which counts a pose as supplied when any of the six coordinates is non-zero. A mount whose
    /// base and top both sit exactly at the world origin is therefore treated as not supplied.
    /// </summary>
    public ActuatorKind Kind { get; init; }

    /// <summary>Motor mount in WORLD coords (explicit base, when bound).</summary>
    public double BaseX { get; init; }
    /// <summary>
    /// BaseY and BaseZ join BaseX in the HasGeometry test. A single non-zero component is enough to
    /// take the explicit path, even if the other five are left at zero.
    /// </summary>
    public double BaseY { get; init; }
    public double BaseZ { get; init; }

    /// <summary>Ball pivot in WORLD coords (explicit top, when bound).</summary>
    public double TopX { get; init; }
    /// <summary>
    /// TopY and TopZ count toward HasGeometry in the same way as the base coordinates. Setting only
    /// a top position still marks the actuator as bound.
    /// </summary>
    public double TopY { get; init; }
    public double TopZ { get; init; }

    // ── Per-actuator DRV-block kinematic scalars ─

    /// <summary>Per-actuator <c>CRANK</c>: motor pivot arm length of this DOF's bound actuator.</summary>
    public double CrankLength { get; init; }

    /// <summary>Per-actuator <c>ROD</c>: coupler / conrod length of this DOF's bound actuator.</summary>
    public double RodLength { get; init; }

    /// <summary>Per-actuator <c>MID</c>: neutral stroke midpoint of this DOF's bound actuator.</summary>
    public double MiddlePos { get; init; }

    /// <summary>Per-actuator <c>HALF</c>: half-stroke of this DOF's bound actuator.</summary>
    public double HalfRange { get; init; }

    /// <summary>Per-actuator <c>ZERO</c>: per-motor rotation offset of this DOF's bound actuator.</summary>
    public double MountAngle { get; init; }

    /// <summary>Per-actuator standby yaw (rad) of this DOF's bound actuator.</summary>
    public double StandbyAngle { get; init; }

    /// <summary>Per-actuator <c>TILT</c>: lateral tilt (rad) of the actuator mount.</summary>
    public double TiltAngle { get; init; }

    /// <summary>Per-actuator reverse-motion flag.</summary>
    public bool Reversed { get; init; }

    /// <summary>Per-actuator <c>FLENGTH</c>: leadscrew drive length of this DOF's bound actuator.</summary>
    public double LeadScrewLength { get; init; }

    /// <summary>Per-actuator <c>ROD_SAFETY_TLA</c>: safety clamp on the actuator's rod length.</summary>
    public double LinearSafety { get; init; }

    /// <summary>Per-actuator <c>ROD_JOINT_LIMIT</c>: true when the per-leg pivot-cone
    /// joint limits are enforced for this actuator.</summary>
    public bool CollJointLimit { get; init; }

    /// <summary>Per-actuator <c>CONE0</c>: pivot cone angle (deg) around the base axis.</summary>
    public double CollConeBase { get; init; }

    /// <summary>Per-actuator <c>CONE1</c>: pivot cone angle (deg) around the top axis.</summary>
    public double CollConeTop { get; init; }

    /// <summary>Per-actuator <c>AXIS0</c>: azimuth (deg, 0°=+Ey) of the base cone axis.</summary>
    public double CollAxisBase { get; init; }

    /// <summary>Per-actuator <c>AXIS1</c>: azimuth (deg, 0°=+Ey) of the top cone axis.</summary>
    public double CollAxisTop { get; init; }

    /// <summary>Per-actuator <c>CAPSULE</c>: true enables the leg capsule (radius =
    /// <see cref="CollRadius"/>) for the collision check.</summary>
    public bool CollCapsuleEnable { get; init; }

    /// <summary>Per-actuator leg capsule radius (<c>0</c> = inactive).</summary>
    public double CollRadius { get; init; }

    /// <summary>Set when the host has supplied per-actuator base/top explicitly (any
    /// coordinate non-zero). Consumers gate the explicit-override path on this flag.</summary>
    public bool HasGeometry =>
        BaseX != 0.0 || BaseY != 0.0 || BaseZ != 0.0 ||
        TopX != 0.0  || TopY != 0.0  || TopZ != 0.0;
}

/// <summary>
/// All the inputs that drive <see cref="RigGeometry"/>.
/// </summary>
public sealed class GeometryInput {
    /// <summary>
    /// Nothing in this class derives Kind from RigTypeCode, so the two are set independently.
    /// RigGeometryKind.Classify(RigTypeCode) gives the kind for a code. For example, 6 maps to
    /// Corner4 with traction loss and surge, and 99 maps to a Custom stewart. Actuators and
    /// CollisionBoxes default to empty lists rather than null, so a caller that sets neither gets
    /// zero actuators and zero boxes. The traction-loss and surge anchors all default to 0.0, so a
    /// kind without those extensions can leave them unset.
    /// </summary>
    public RigGeometryKind Kind { get; init; }

    /// <summary>Raw <c>RigType</c> code.</summary>
    public int RigTypeCode { get; init; }

    /// <summary>Arm length L1 (metres).</summary>
    public double L1 { get; init; }
    /// <summary>Arm length L2 (metres).</summary>
    public double L2 { get; init; }
    /// <summary>Arm length L3 (metres).</summary>
    public double L3 { get; init; }
    /// <summary>Arm length L4 (metres).</summary>
    public double L4 { get; init; }

    /// <summary>The COR constants.</summary>
    public CorSet Cor { get; init; }

    /// <summary>XY orientation in degrees. Default 0.</summary>
    public double XyOrientationDeg { get; init; } = 0.0;

    /// <summary>Per-actuator inputs, one per DOF.</summary>
    public IReadOnlyList<ActuatorInput> Actuators { get; init; } = new List<ActuatorInput>();

    /// <summary>Traction-Loss slide axis.</summary>
    public double TlSlidingAxis { get; init; } = 0.0;

    /// <summary>Traction-Loss front fixed anchor, X.</summary>
    public double TlFrontFixX { get; init; } = 0.0;
    /// <summary>Traction-Loss front fixed anchor, Y.</summary>
    public double TlFrontFixY { get; init; } = 0.0;
    /// <summary>Traction-Loss front moving anchor, X.</summary>
    public double TlFrontMovX { get; init; } = 0.0;
    /// <summary>Traction-Loss front moving anchor, Y.</summary>
    public double TlFrontMovY { get; init; } = 0.0;
    /// <summary>Traction-Loss rear fixed anchor, X.</summary>
    public double TlRearFixX { get; init; } = 0.0;
    /// <summary>Traction-Loss rear fixed anchor, Y.</summary>
    public double TlRearFixY { get; init; } = 0.0;
    /// <summary>Traction-Loss rear moving anchor, X.</summary>
    public double TlRearMovX { get; init; } = 0.0;
    /// <summary>Traction-Loss rear moving anchor, Y.</summary>
    public double TlRearMovY { get; init; } = 0.0;

    /// <summary>Surge fixed anchor, X.</summary>
    public double SurgeFixX { get; init; } = 0.0;
    /// <summary>Surge fixed anchor, Y.</summary>
    public double SurgeFixY { get; init; } = 0.0;
    /// <summary>Surge moving anchor, X.</summary>
    public double SurgeMovX { get; init; } = 0.0;
    /// <summary>Surge moving anchor, Y. See <see cref="SurgeMovX"/>.</summary>
    public double SurgeMovY { get; init; } = 0.0;

    /// <summary>Collision-detection enable. Default false.</summary>
    public bool CollisionEnable { get; init; } = false;

    /// <summary>The collision box primitives snapshotted at fire time. Empty by default.</summary>
    public IReadOnlyList<CollisionBoxInput> CollisionBoxes { get; init; } = new List<CollisionBoxInput>();
}

/// <summary>One collision box primitive: enable flag, center, half-extents and yaw.</summary>
public readonly record struct CollisionBoxInput(
    bool Enable,
    double Cx, double Cy, double Cz,
    double Hx, double Hy, double Hz,
    double Yaw)
{
    /// <summary>Per-primitive enable flag.</summary>
    public bool Enable { get; init; } = Enable;

    /// <summary>Center x (m).</summary>
    public double Cx { get; init; } = Cx;
    /// <summary>Center y (m).</summary>
    public double Cy { get; init; } = Cy;
    /// <summary>Center z (m).</summary>
    public double Cz { get; init; } = Cz;
    /// <summary>Half-extent x (m).</summary>
    public double Hx { get; init; } = Hx;
    /// <summary>Half-extent y (m).</summary>
    public double Hy { get; init; } = Hy;
    /// <summary>Half-extent z (m).</summary>
    public double Hz { get; init; } = Hz;
    /// <summary>Yaw about Z (degrees).</summary>
    public double Yaw { get; init; } = Yaw;
}
