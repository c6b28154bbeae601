using System;
using Dashboard.ViewModels.Config;
using PeterO.Cbor;

namespace Dashboard.Config;

// ═══════════════════════════════════════════════════════════════════════════
//  Generation of the Stewart IK geometry
//  together with the one-time legacy migration for configurations without schema v8.
// ═══════════════════════════════════════════════════════════════════════════
public static class LegacyRigKinematics
{
    // Keys in the config CBOR
    private const int RIG = 0x3000;                 // 12288 RIG section
    /// <summary>
    /// The key is a top-level map key equal to the schema number, so its mere presence marks a v8
    /// config.
    /// </summary>
    private const int K_schemaVersion = 8;          // schema version
    private const int K_standby = RIG + 0x0050;   // 12368 RIG_rigStandby
    private const int K_cJoint = RIG + 0x0060;    // 12384 RIG_cJoint
    private const int K_crank = RIG + 0x0070;      // 12400 RIG_crank
    private const int K_crankAngle = RIG + 0x0080; // 12416 + i
    private const int K_reversed = RIG + 0x0090;   // 12432 + i

    private const double DegToRad = Math.PI / 180.0;
    private const double Sqrt3Inv = 0.577350269189626;
    private const double Cos120 = -0.5;
    private const int StewartLegs = 6;

    /// Loads the geometry into the Rig+Actuator models, wherever possible from the legacy fields of a generation-1 config.
    public static void Apply(CBORObject obj, RigTabViewModel rig, ActuatorTabViewModel actuators, bool legacy = false)
    {
        // A config that carries the schema version is deliberate. Do not overwrite it unless
        // legacy is set (the explicit conversion of a classic .jalnera preset).
        if (!legacy && obj.ContainsKey(K_schemaVersion))
        {
            // A v8 config keeps its stored geometry; regenerating here would overwrite user-edited
            // joint positions.
            return;
        }
        var type = rig.SelectedRigType.Value;
        if (type == RigType.Custom || !RigUiRules.IsStewart(type))
        {
            return; // Custom: no geometry / non-Stewart rigs — nothing to do
        }
        // Geometry is generated first so that the legacy fields below only override the
        // joint-chain values, not the positions.
        GenerateGeometry(rig, actuators);
        if (obj.ContainsKey(K_crank) || obj.ContainsKey(K_cJoint) || obj.ContainsKey(K_standby))
        {
            ApplyLegacy(obj, rig, actuators);
        }
    }

    /// Circle formula — Stewart kinematics.
    private static void GenerateGeometry(RigTabViewModel rig, ActuatorTabViewModel actuators)
    {
        var rotating = RigUiRules.IsRotating(rig.SelectedRigType.Value);

        double a1 = (double)rig.L1, a2 = (double)rig.L2, a3 = (double)rig.L3, a4 = (double)rig.L4;

        // Law of cosines with cos 120° = -0.5, so "- -1 * a3 * a4" adds a3·a4. Example: a3 = a4 =
        // 100 gives 30000, side ≈ 173.2.
        var baseSideSq = a3 * a3 + a4 * a4 - -1 * a3 * a4;           // base sides
        var platformSideSq = a1 * a1 + a2 * a2 - -1 * a1 * a2;           // platform sides
        // A non-positive sum (zero or negative lengths) yields side 0 instead of Sqrt of a
        // negative (NaN).
        double baseSide = baseSideSq > 0 ? Math.Sqrt(baseSideSq) : 0;
        double platformSide = platformSideSq > 0 ? Math.Sqrt(platformSideSq) : 0;

        // Circumradius of an equilateral triangle is side/√3; for side 173.2 that gives a radius
        // of 100.
        double baseRadius = Sqrt3Inv * baseSide;   // base radius
        double platformRadius = Sqrt3Inv * platformSide;   // platform radius
        // Central angle subtended by chord a1 on a circle of radius platformRadius: 2·asin(a1 / (2r)).
        double platformAngleL1 = Asin2(a1, 2 * platformRadius);
        double platformAngleL2 = Asin2(a2, 2 * platformRadius);
        double baseAngleL3 = Asin2(a3, 2 * baseRadius);
        double baseAngleL4 = Asin2(a4, 2 * baseRadius);

        double orient = (double)rig.XyOrientation * DegToRad;
        // Starting at half of one chord angle centres the first leg pair on the orientation axis;
        // the two chord angles then alternate around the circle.
        var accBase = AccumAngles(orient + baseAngleL3 / 2, baseAngleL4, baseAngleL3);
        var accPlat = AccumAngles(orient + platformAngleL1 / 2, platformAngleL2, platformAngleL1);

        var all = actuators.Actuators;
        for (int i = 0; i < all.Count; i++)
        {
            var act = all[i];
            // Only the first six actuators get generated geometry; any beyond six are left
            // untouched apart from IsKinematic = false.
            bool motor = i < StewartLegs;                 // legs 0..5 — all further ones keep their values (extra actuators)
            act.IsKinematic = motor;
            if (!motor)
            {
                continue;
            }
            act.ActType = EnumOptions.Find(ActuatorVm.ActTypeOptions, rotating ? ActuatorType.Rotating : ActuatorType.Linear);
            // Sin feeds X and Cos feeds Y, so angle 0 points along +Y and the angles run clockwise
            // seen from above.
            act.BaseX = Round(Math.Sin(accBase[i]) * baseRadius);
            act.BaseY = Round(Math.Cos(accBase[i]) * baseRadius);
            act.BaseZ = 0;
            act.TopX = Round(Math.Sin(accPlat[i]) * platformRadius);
            act.TopY = Round(Math.Cos(accPlat[i]) * platformRadius);
            act.TopZ = 0;
        }
    }

    /// Overrides the generated joint chains with legacy factory values where the config has them.
    private static void ApplyLegacy(CBORObject obj, RigTabViewModel rig, ActuatorTabViewModel actuators)
    {
        var rotating = RigUiRules.IsRotating(rig.SelectedRigType.Value);
        // Standby, cJoint and crank are single values shared by all six legs; only mount angle and
        // reversed are per leg.
        var standby = ConfigCbor.GetInt(obj, K_standby, 0);
        var cJoint = ConfigCbor.GetInt(obj, K_cJoint, 0);
        var crank = ConfigCbor.GetInt(obj, K_crank, 0);
        var all = actuators.Actuators;
        // Also bounded by Count, so a list shorter than six legs is not indexed out of range.
        for (int i = 0; i < StewartLegs && i < all.Count; i++)
        {
            var act = all[i];
            act.StandbyAngle = standby;
            act.MountAngle = ConfigCbor.GetInt(obj, K_crankAngle + i, 0);
            act.Reversed = ConfigCbor.GetInt(obj, K_reversed + i, 0) != 0;
            // The same two legacy values mean crank/rod length on rotating rigs and half
            // range/middle position on linear rigs.
            if (rotating)
            {
                act.CrankLength = crank;
                act.RodLength = cJoint;
            }
            else
            {
                act.HalfRange = crank;
                act.MiddlePos = cJoint;
            }
        }
    }

    /// <summary>
    /// Returns six angles: r[1] = start + incFirst, r[2] = r[1] + incSecond, alternating after
    /// that.
    /// </summary>
    private static double[] AccumAngles(double start, double incFirst, double incSecond)
    {
        var r = new double[StewartLegs];
        r[0] = start;
        for (int i = 1; i < StewartLegs; i++)
        {
            r[i] = r[i - 1] + ((i % 2 == 1) ? incFirst : incSecond);
        }
        return r;
    }

    private static double Asin2(double num, double den)
    {
        if (den == 0)
        {
            return 0;
        }
        double q = num / den;
        // Clamping keeps Math.Asin from returning NaN when a chord is longer than the diameter.
        if (q > 1) q = 1;
        if (q < -1) q = -1;
        return 2 * Math.Asin(q);
    }

    /// <summary>
    /// decimal rounding uses banker's rounding by default: 2.5 rounds to 2, 3.5 rounds to 4.
    /// </summary>
    private static decimal Round(double v) => Math.Round((decimal)v, 0);
}
