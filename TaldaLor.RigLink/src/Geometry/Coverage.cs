using System.Runtime.CompilerServices;

namespace TaldaLor.RigLink.Geometry;

/// <summary>One axis of the <see cref="RigCoverage"/> result.</summary>
public readonly record struct CoverageAxis(string Name, double Neg, double Pos, string Unit);

/// <summary>One leg's joint swing about its base and its top, max |deg| over the
/// coverage walk, <see cref="RigCoverage.JointSwings"/>.</summary>
public readonly record struct JointSwing(int Leg, double BaseDeg, double TopDeg);

/// <summary>
/// Safe-envelope estimate: the largest excursion per DoF that stays inside every leg's
/// stroke window, each degree of freedom walked on its own with all others held.
/// </summary>
public static class RigCoverage
{
    /// <summary>
    /// Index order is the pose order: 0..2 translations in mm, 3..5 rotations in degrees; the "d
    /// &gt;= 3" unit split and the corner DoF set {2, 4, 5} depend on it.
    /// </summary>
    private static readonly string[] DofNames = { "Sway", "Surge", "Heave", "Yaw", "Roll", "Pitch" };

    /// <summary>
    /// Largest excursion per DoF from the hold pose (zero where absent) that keeps every leg
    /// length inside <paramref name="legLimits"/>. Under <paramref name="checkCollision"/> a DoF
    /// also stops where boxes collide; <paramref name="checkJoints"/> additionally stops it at
    /// a joint violation. The corner archetype is handled by its own path.
    /// </summary>
    public static IReadOnlyList<CoverageAxis> Compute(
        RigGeometry geometry,
        IReadOnlyList<(double Min, double Max)> legLimits,
        IReadOnlyList<double>? holdPose = null,
        bool checkCollision = false,
        bool checkJoints = false)
    {
        var kin = new RigKinematics(geometry);
        int n = geometry.Base.Count;

        // The corner archetype bypasses legLimits entirely and bounds platform heights instead.
        if (IsCorner(geometry, kin, out double halfRange, out double[] restZ))
        {
            return ComputeCorner(geometry, kin, n, halfRange, restZ, holdPose, checkCollision, checkJoints);
        }

        var pose = new double[6];
        // Rewrites the shared pose buffer on every call, so the DoF walked last never leaks into
        // the next one; hold-pose entries past its Count read as 0.
        bool Feasible(int dof, double v)
        {
            for (int i = 0; i < 6; i++) pose[i] = holdPose is not null && i < holdPose.Count ? holdPose[i] : 0.0;
            pose[dof] = v;
            var f = kin.Solve(pose);
            if (!WithinLimits(f, legLimits, n)) return false;
            if (checkCollision && RigCollisionCheck.CollidesBoxes(f)) return false;
            if (checkJoints && RigCollisionCheck.ViolatesJoints(f)) return false;
            return true;
        }
        var axes = new CoverageAxis[6];
        for (int d = 0; d < 6; d++)
        {
            bool rot = d >= 3;
            // The walk stops here even when still feasible, so an axis never reports more than
            // 2000 mm or 90°.
            double limit = rot ? 90.0 : 2000.0;       // deg / mm — a loose feasibility cap
            double step = rot ? 0.25 : 2.0;           // 0.25° / 2 mm
            // FindEdge returns a magnitude, so the negative side is negated back here to give a
            // signed Neg.
            double neg = FindEdge(d, -step, -limit, Feasible);
            double pos = FindEdge(d, step, limit, Feasible);
            axes[d] = new CoverageAxis(DofNames[d], -neg, pos, rot ? "°" : "mm");
        }
        return axes;
    }

    /// <summary>True when <paramref name="pose"/> keeps every leg inside its limits (or, for the
    /// corner archetype, every platform point inside its vertical band).</summary>
    public static bool IsPoseFeasible(
        RigGeometry geometry,
        IReadOnlyList<(double Min, double Max)> legLimits,
        ReadOnlySpan<double> pose)
    {
        var kin = new RigKinematics(geometry);
        if (IsCorner(geometry, kin, out double halfRange, out double[] restZ))
        {
            return CornerDzFeasible(kin.Solve(pose), restZ, halfRange, geometry.Base.Count);
        }
        return WithinLimits(kin.Solve(pose), legLimits, geometry.Base.Count);
    }

    /// <summary>Corner archetype: Heave, Roll and Pitch with a demo amplitude are walked
    /// against the ±halfRange band about each platform point's rest height (plus the optional
    /// collision and joint screens); every other DoF reports its demo amplitude as a
    /// symmetric band.</summary>
    private static IReadOnlyList<CoverageAxis> ComputeCorner(
        RigGeometry g, RigKinematics kin, int n, double halfRange, double[] restZ,
        IReadOnlyList<double>? holdPose, bool checkCollision, bool checkJoints)
    {
        var demo = g.DemoAmp!;
        var pose = new double[6];
        bool Feasible(int dof, double v)
        {
            for (int i = 0; i < 6; i++) pose[i] = holdPose is not null && i < holdPose.Count ? holdPose[i] : 0.0;
            pose[dof] = v;
            var f = kin.Solve(pose);
            if (!CornerDzFeasible(f, restZ, halfRange, n)) return false;
            if (checkCollision && RigCollisionCheck.CollidesBoxes(f)) return false;
            if (checkJoints && RigCollisionCheck.ViolatesJoints(f)) return false;
            return true;
        }
        var axes = new CoverageAxis[6];
        for (int d = 0; d < 6; d++)
        {
            bool rot = d >= 3;
            string unit = rot ? "°" : "mm";
            // Only Heave, Roll and Pitch are walked, and only with a positive demo amplitude;
            // Sway, Surge and Yaw report their demo value, or zero when it is not positive.
            if ((d is 2 or 4 or 5) && demo[d] > 1e-9)
            {
                double limit = rot ? 90.0 : 2000.0;
                double step = rot ? 0.25 : 2.0;
                double neg = FindEdge(d, -step, -limit, Feasible);
                double pos = FindEdge(d, step, limit, Feasible);
                axes[d] = new CoverageAxis(DofNames[d], -neg, pos, unit);
            }
            else
            {
                double v = demo[d] > 1e-9 ? demo[d] : 0.0;
                axes[d] = new CoverageAxis(DofNames[d], -v, v, unit);
            }
        }
        return axes;
    }

    /// <summary>True for the corner archetype: rigid top feet, every actuator vertical and a
    /// positive heave demo amplitude (demo[2]), which becomes the half-range; the rest
    /// platform heights are returned alongside.</summary>
    private static bool IsCorner(RigGeometry g, RigKinematics kin,
                                 out double halfRange, out double[] restZ)
    {
        halfRange = 0.0;
        restZ = Array.Empty<double>();
        // DemoAmp needs at least six entries because index 2 is read here and ComputeCorner reads
        // every index 0..5.
        if (!g.RigidTopFeet || g.Kinds is not { Count: > 0 } kinds
            || g.DemoAmp is not { Count: >= 6 } demo) return false;
        for (int i = 0; i < kinds.Count; i++) if (kinds[i] != ActuatorKind.Vertical) return false;
        halfRange = demo[2];
        // A non-positive heave amplitude would give an empty band, so such a rig falls back to the
        // leg-limit path.
        if (halfRange <= 1e-9) return false;
        var rest = kin.SolveRest();
        restZ = new double[g.Base.Count];
        for (int i = 0; i < restZ.Length; i++) restZ[i] = rest.Platform[i].Z;
        return true;
    }

    /// <summary>Corner DoF feasibility: every platform point's Z must stay within
    /// ± halfRange of its rest height.</summary>
    private static bool CornerDzFeasible(RigFrame f, double[] restZ, double halfRange, int n)
    {
        for (int i = 0; i < n && i < restZ.Length; i++)
            if (Math.Abs(f.Platform[i].Z - restZ[i]) > halfRange + 1e-6) return false;
        return true;
    }

    /// <summary>Each leg's length inside its (Min, Max) window.</summary>
    private static bool WithinLimits(RigFrame f, IReadOnlyList<(double Min, double Max)> legLimits, int n)
    {
        for (int i = 0; i < n && i < legLimits.Count; i++)
        {
            double len = f.LegLengths[i];
            // Same 1e-6 slack on both ends of each window; legs past legLimits.Count go unchecked.
            if (len < legLimits[i].Min - 1e-6 || len > legLimits[i].Max + 1e-6) return false;
        }
        return true;
    }

    /// <summary>Walk <paramref name="step"/> outward (signed) while feasibility holds, then
    /// bisect the first infeasible bracket. Starting infeasible, edge = 0.</summary>
    private static double FindEdge(int dof, double step, double limit, Func<int, double, bool> feasible)
    {
        // An infeasible start pose yields 0 on that side rather than searching for a disjoint
        // feasible interval.
        if (!feasible(dof, 0)) return 0.0;             // start already infeasible
        double edge = 0.0, bad = double.NaN;
        for (double v = step; Math.Abs(v) <= Math.Abs(limit) + 1e-9; v += step)
        {
            // Stops at the first infeasible sample, so feasible regions beyond a gap are never
            // reached; a step of 2 mm or 0.25° can also skip a gap narrower than the step.
            if (feasible(dof, v)) edge = v; else { bad = v; break; }
        }
        if (double.IsNaN(bad)) return Math.Abs(edge);  // feasible through the whole limit
        // Forty halvings of a 2 mm bracket leave about 2e-12 mm of uncertainty; the returned edge
        // is always a feasible sample.
        for (int it = 0; it < 40; it++)
        {
            double m = 0.5 * (edge + bad);
            if (feasible(dof, m)) edge = m; else bad = m;
        }
        return Math.Abs(edge);
    }

    /// <summary>
    /// Each leg's peak swing about its base (leg axis against its rest direction) and about
    /// its top (leg axis against the rest axis rotated with the platform), over the 729
    /// corners of the coverage box — every DoF at 0, Neg or Pos of <paramref name="coverage"/>
    /// (computed when absent). An infeasible corner is bisected along its own ray to its
    /// feasible extent and sampled there.
    /// </summary>
    public static IReadOnlyList<JointSwing> JointSwings(
        RigGeometry geometry,
        IReadOnlyList<(double Min, double Max)> legLimits,
        IReadOnlyList<CoverageAxis>? coverage = null)
    {
        var kin = new RigKinematics(geometry);
        int n = geometry.Base.Count;
        var rest = kin.SolveRest();
        var baseRef = new Vec3[n];
        var topRef0 = new Vec3[n];
        for (int i = 0; i < n; i++)
        {
            baseRef[i] = rest.Platform[i] - rest.Base[i];
            // The top reference points the other way, from platform toward base, matching the
            // top-joint leg direction used in Eval.
            topRef0[i] = rest.Base[i] - rest.Platform[i];
        }

        // When no coverage is passed it is computed with no hold pose and no collision or joint
        // screens, so swings then span the leg-limit envelope only.
        var cov = coverage ?? Compute(geometry, legLimits);
        var maxB = new double[n];
        var maxT = new double[n];
        bool corner = IsCorner(geometry, kin, out double halfRange, out double[] restZ);
        bool Feasible(double[] q) => corner
            ? CornerDzFeasible(kin.Solve(q), restZ, halfRange, n)
            : WithinLimits(kin.Solve(q), legLimits, n);
        void Eval(double[] q)
        {
            var f = kin.Solve(q);
            var R = f.Rot;
            for (int i = 0; i < n; i++)
            {
                double vb = AngleDeg(f.Platform[i] - f.Base[i], baseRef[i]);
                if (vb > maxB[i]) maxB[i] = vb;
                // A null rotation is treated as identity, leaving the rest top axis unrotated.
                Vec3 bp = R is null ? topRef0[i] : RDir(R, topRef0[i]);   // rest top axis, rotated with the platform
                double vt = AngleDeg(f.Base[i] - f.Platform[i], bp);
                if (vt > maxT[i]) maxT[i] = vt;
            }
        }

        var q = new double[6];
        var scaled = new double[6];
        // 3^6 = 729 combinations; for example s = 5 gives digits 2,1,0,... so Sway = Pos, Surge =
        // Neg, all others 0.
        for (int s = 0; s < 729; s++)                      // base-3: dof d -> (s / 3^d) % 3
        {
            int m = s;
            for (int d = 0; d < 6; d++)
            {
                int digit = m % 3; m /= 3;
                q[d] = digit == 0 ? 0.0 : (digit == 1 ? cov[d].Neg : cov[d].Pos);
            }
            if (Feasible(q)) { Eval(q); continue; }
            // Infeasible corner: bisect along its own ray to the feasible extent.
            double lo = 0.0, hi = 1.0;
            for (int it = 0; it < 24; it++)
            {
                double mid = 0.5 * (lo + hi);
                for (int d = 0; d < 6; d++) scaled[d] = q[d] * mid;
                if (Feasible(scaled)) lo = mid; else hi = mid;
            }
            for (int d = 0; d < 6; d++) scaled[d] = q[d] * lo;
            Eval(scaled);
        }

        var jointSwings = new JointSwing[n];
        for (int i = 0; i < n; i++) jointSwings[i] = new JointSwing(i + 1, maxB[i], maxT[i]);
        return jointSwings;
    }

    /// <summary>Angle in degrees between two free vectors, clamped for acos.</summary>
    private static double AngleDeg(Vec3 a, Vec3 b)
    {
        double la = a.Length(), lb = b.Length();
        // A zero-length vector has no direction, so its swing counts as 0 instead of NaN.
        if (la < 1e-9 || lb < 1e-9) return 0.0;
        double c = (a.X * b.X + a.Y * b.Y + a.Z * b.Z) / (la * lb);
        // Rounding can push the cosine of parallel vectors just past ±1, where Acos returns NaN.
        if (c > 1.0) c = 1.0; else if (c < -1.0) c = -1.0;
        return Math.Acos(c) * 180.0 / Math.PI;
    }

    /// <summary>Rotate a rest-frame direction by the row-major frame matrix.</summary>
    private static Vec3 RDir(IReadOnlyList<double> R, Vec3 d) => new(
        R[0] * d.X + R[1] * d.Y + R[2] * d.Z,
        R[3] * d.X + R[4] * d.Y + R[5] * d.Z,
        R[6] * d.X + R[7] * d.Y + R[8] * d.Z);
}
