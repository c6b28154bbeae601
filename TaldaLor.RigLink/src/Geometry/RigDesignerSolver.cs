namespace TaldaLor.RigLink.Geometry;

/// <summary>Design solver for the rig: ring layout of the anchor points, inverse kinematics, workspace and joint-cone
/// checks, statics, the design diagnosis and the frame JSON for the shared 3D scene (<see cref="RigFrameJson"/>).</summary>
public static class RigDesignerSolver
{
    private const double DegToRad = Math.PI / 180.0, RadToDeg = 180.0 / Math.PI, G = 9.80665;

    /// <summary>Maximum height spread (mm) tolerated between legs at the rest pose before the design is rejected
    /// ("leg heights differ").</summary>
    public const double HeightTolerance = 1.0;

    /// <summary>n/2 pair centres evenly spaced, each pair left/right.</summary>
    public static double[] PairAzimuthsDeg(double halfAngleDeg, double offsetDeg = 0, int n = 6)
    {
        if (n < 2 || n % 2 != 0)
            throw new ArgumentException("n muss gerade und ≥ 2 sein.", nameof(n));
        int pairs = n / 2;
        double spacing = 360.0 / pairs;
        var az = new double[n];
        for (int k = 0; k < pairs; k++)
        {
            // Azimuth is measured from +y toward +x, matching x = r·sin and y = r·cos below.
            az[2 * k] = offsetDeg + k * spacing + halfAngleDeg;       // left of the pair
            az[2 * k + 1] = offsetDeg + (k + 1) * spacing - halfAngleDeg; // right of the pair
        }
        return az;
    }

    /// <summary>Distributes <paramref name="n"/> points along the ring described by <paramref name="spec"/> at height
    /// <c>spec.Z</c>. Returns null for <see cref="RingDistribution.Free"/> — the caller keeps its free-form coordinates.</summary>
    public static Vec3[]? Distribute(RingSpec spec, int n = 6)
    {
        if (spec is null) throw new ArgumentNullException(nameof(spec));
        if (spec.Mode == RingDistribution.Free) return null;

        // Uniform mode uses a pair half-angle of 180/n, which spaces all n points evenly; for n =
        // 6 that is 30°, so the points fall at 30°, 90°, 150°, and so on.
        double[] az = PairAzimuthsDeg(spec.Mode == RingDistribution.Uniform ? 180.0 / n : spec.PairHalfAngleDeg, spec.OffsetDeg, n);
        var pts = new Vec3[n];
        for (int i = 0; i < n; i++)
        {
            double a = az[i] * DegToRad;
            double s = Math.Sin(a), c = Math.Cos(a);
            double x, y;
            switch (spec.Mode)
            {
                case RingDistribution.Ellipse:
                    x = spec.SemiX * s; y = spec.SemiY * c;
                    break;
                case RingDistribution.Rectangle:
                    double hw = spec.Width / 2, hd = spec.Depth / 2;
                    // Ray-box hit: the distance along the azimuth ray to the nearer of the
                    // vertical (x = ±hw) and horizontal (y = ±hd) edges; an axis the ray runs
                    // parallel to gives an infinite distance, so it never wins.
                    double tS = Math.Abs(s) > 1e-12 ? hw / Math.Abs(s) : double.PositiveInfinity;
                    double tC = Math.Abs(c) > 1e-12 ? hd / Math.Abs(c) : double.PositiveInfinity;
                    double t = Math.Min(tS, tC);
                    x = t * s; y = t * c;
                    break;
                default: // Circle / Uniform
                    x = spec.Radius * s; y = spec.Radius * c;
                    break;
            }
            pts[i] = new Vec3(x, y, spec.Z);
        }
        return pts;
    }

    /// <summary>Symmetrise action: mirrors the first half of the points onto the second half (x → −x), point
    /// <c>i</c> onto point <c>n−1−i</c>.</summary>
    public static void MirrorLeftRight(System.Collections.Generic.IList<Vec3> pts)
    {
        if (pts is null) throw new ArgumentNullException(nameof(pts));
        int n = pts.Count;
        // For odd n the middle point is left untouched; points in the first half are the source
        // and are never changed.
        for (int i = 0; i < n / 2; i++)
        {
            var a = pts[i];
            pts[n - 1 - i] = new Vec3(-a.X, a.Y, a.Z);
        }
    }

    /// <summary>
    /// Leg rest length L for a given platform height:
    /// <c>sqrt((top.x−base.x)² + (top.y−base.y)² + (top.z+height−base.z)²)</c>.
    /// </summary>
    public static double RestLengthAt(LegDesign leg, double height)
    {
        double dx = leg.Top.X - leg.Base.X, dy = leg.Top.Y - leg.Base.Y;
        double dz = leg.Top.Z + height - leg.Base.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Height for a given leg length: the inverse of <see cref="RestLengthAt"/>,
    /// <c>height = base.z + sqrt(L² − dx² − dy²) − top.z</c>. Used for length-mode legs. Returns NaN when the leg
    /// can't reach (L² &lt; horizontal offset²).
    /// </summary>
    public static double HeightFor(LegDesign leg, double restLength)
    {
        double dx = leg.Top.X - leg.Base.X, dy = leg.Top.Y - leg.Base.Y;
        double rem = restLength * restLength - dx * dx - dy * dy;   // z² — must be > 0
        // Zero is rejected as well, so a leg exactly as long as its horizontal offset also reports
        // NaN.
        if (rem <= 0) return double.NaN;
        return leg.Base.Z + Math.Sqrt(rem) - leg.Top.Z;
    }

    /// <summary>Rotation matrix with entries <c>R[r,c]</c> (row-major, length 9) — <c>Rot = Rz(yaw)·Rx(roll)·Ry(pitch)</c>.</summary>
    internal static double[] RotationMatrix(double yawDeg, double rollDeg, double pitchDeg)
    {
        double ay = yawDeg * DegToRad, ar = rollDeg * DegToRad, ap = pitchDeg * DegToRad;
        double cp = Math.Cos(ap), sp = Math.Sin(ap), cr = Math.Cos(ar), sr = Math.Sin(ar), cy = Math.Cos(ay), sy = Math.Sin(ay);
        // Row-major product Rz(yaw)·Rx(roll)·Ry(pitch); the order of factors matters, since
        // changing it gives a different pose for the same angles.
        return new[] { cr * cy, sp * sr * cy - cp * sy, cp * sr * cy + sp * sy,
                       cr * sy, sp * sr * sy + cp * cy, cp * sr * sy - sp * cy,
                       -sr, sp * cr, cp * cr };
    }

    /// <summary>Inverse kinematics for the legs: platform point = <c>Rot·(top − anchor) + offset</c>, with anchor and
    /// offset taken from the CoR chain at the rest height; leg length = dist(base, platform).</summary>
    public static (Vec3[] Platform, double[] Lengths) EvaluatePose(RigDesign design, ReadOnlySpan<double> pose)
    {
        if (design is null) throw new ArgumentNullException(nameof(design));
        int n = design.Legs.Count;
        // Missing pose entries count as 0, so an empty span evaluates the rest pose; entry order
        // is x, y, z, yaw, roll, pitch.
        double px = pose.Length > 0 ? pose[0] : 0, py = pose.Length > 1 ? pose[1] : 0, pz = pose.Length > 2 ? pose[2] : 0;
        double yawDeg = pose.Length > 3 ? pose[3] : 0, rollDeg = pose.Length > 4 ? pose[4] : 0, pitchDeg = pose.Length > 5 ? pose[5] : 0;
        double[] R = RotationMatrix(yawDeg, rollDeg, pitchDeg);
        double restHeight = design.PlatformHeight;

        // Yaw and roll go to the CoR chain, but pitch does not; pitch enters only through the
        // rotation matrix.
        CorFrame corF = CorChain.Frame(design.Cor ?? default, yawDeg * DegToRad, rollDeg * DegToRad,
            px, py, pz, restHeight);
        Vec3 anchorW = corF.Anchor;
        Vec3 offW = corF.Offset;

        var pts = new Vec3[n];
        var lengths = new double[n];
        for (int i = 0; i < n; i++)
        {
            var lg = design.Legs[i];
            double tx = lg.Top.X - anchorW.X, ty = lg.Top.Y - anchorW.Y, tz = lg.Top.Z - anchorW.Z;
            var p = new Vec3(
                R[0] * tx + R[1] * ty + R[2] * tz + offW.X,
                R[3] * tx + R[4] * ty + R[5] * tz + offW.Y,
                R[6] * tx + R[7] * ty + R[8] * tz + offW.Z);
            pts[i] = p;
            lengths[i] = (p - lg.Base).Length();
        }
        return (pts, lengths);
    }

    /// <summary>Whether every leg length at this pose lies within its [min, max].</summary>
    private static bool PoseFeasible(RigDesign design, ReadOnlySpan<double> pose, double[] min, double[] max)
    {
        var (_, lengths) = EvaluatePose(design, pose);
        for (int i = 0; i < lengths.Length; i++)
            if (lengths[i] < min[i] - 1e-9 || lengths[i] > max[i] + 1e-9) return false;
        return true;
    }

    /// <summary>
    /// Whether a straight-line sweep from the rest pose to <paramref name="pose"/> stays feasible at every one of
    /// <paramref name="steps"/> steps.
    /// </summary>
    private static bool PoseReachable(RigDesign design, double[] pose, double[] min, double[] max, int steps = 24)
    {
        var p = new double[6];
        for (int i = 1; i <= steps; i++)
        {
            double t = (double)i / steps;
            // The sweep scales every axis together from the rest pose (t = 0 is skipped, since
            // callers check rest separately), so a pose counts only if the straight path to it
            // stays within the leg limits, not just its end point.
            for (int j = 0; j < 6; j++) p[j] = pose[j] * t;
            if (!PoseFeasible(design, p, min, max)) return false;
        }
        return true;
    }

    /// <summary>Largest feasible excursion per axis: a coarse scan from the rest pose, then bisection on the IK.</summary>
    public static System.Collections.Generic.IReadOnlyList<CoverageAxis> ComputeTravel(
        RigDesign design, double[] min, double[] max)
    {
        string[] names = { "Sway", "Surge", "Heave", "Yaw", "Roll", "Pitch" };
        string[] units = { "mm", "mm", "mm", "°", "°", "°" };
        double[] limit = { 1000, 1000, 1000, 90, 90, 90 };
        var axes = new CoverageAxis[6];
        for (int a = 0; a < 6; a++)
        {
            double pos = FindEdge(design, a, +1, limit[a], min, max);
            double neg = FindEdge(design, a, -1, limit[a], min, max);
            axes[a] = new CoverageAxis(names[a], neg, pos, units[a]);
        }
        return axes;
    }

    private static double FindEdge(RigDesign design, int axis, int sign, double limit, double[] min, double[] max)
    {
        var probe = new double[6];
        // A rest pose that is already out of range yields 0 on both sides, so every axis reports
        // zero travel instead of a scan that starts out of range.
        if (!PoseFeasible(design, probe, min, max)) return 0;   // rest infeasible — no excursion at all
        const int samples = 96;
        // Coarse scan in 96 equal steps up to the axis limit; with a 1000 mm limit that is about
        // 10.4 mm per step, with 90° about 0.94° per step.
        double step = limit / samples;
        double lo = 0, hi = double.NaN;
        for (int k = 1; k <= samples; k++)
        {
            double v = k * step;
            probe[axis] = sign * v;
            // The scan stops at the first infeasible sample, so a feasible region further out,
            // past a gap, is never reported.
            if (PoseFeasible(design, probe, min, max)) lo = v; else { hi = v; break; }
        }
        // No sample failed: the axis is treated as free up to its limit, and the limit itself is
        // returned.
        if (double.IsNaN(hi)) return sign * limit;
        // 40 bisection halvings shrink the bracket of one coarse step far below any useful
        // resolution; lo always stays on the feasible side.
        for (int it = 0; it < 40; it++)
        {
            double mid = 0.5 * (lo + hi);
            probe[axis] = sign * mid;
            if (PoseFeasible(design, probe, min, max)) lo = mid; else hi = mid;
        }
        return sign * lo;
    }

    /// <summary>Swing axes of a leg's universal joint from its strut direction: <c>n = strutHat</c>,
    /// Swing1 = the horizontal direction at <c>azimuthDeg</c> projected perpendicular to n, Swing2 = n × Swing1.
    /// Degenerate cases fall back to a fixed perpendicular.</summary>
    public static (Vec3 Swing1, Vec3 Swing2) JointAxes(Vec3 strut, double azimuthDeg)
    {
        var n = Normalize(strut);
        double az = azimuthDeg * DegToRad;
        var c1 = ProjectPerp(new Vec3(Math.Sin(az), Math.Cos(az), 0), n);
        // The horizontal azimuth direction collapses when the strut is itself horizontal along
        // that azimuth; the fallback is vertical, or x when the strut is near vertical.
        if (c1.Length() < 1e-6)
            c1 = ProjectPerp(Math.Abs(n.Z) < 0.9 ? new Vec3(0, 0, 1) : new Vec3(1, 0, 0), n);
        c1 = Normalize(c1);
        var c2 = Normalize(Cross(n, c1));
        return (c1, c2);
    }

    /// <summary>
    /// Per-joint signed swing range (°) on both axes of the base and top joints over the reachable envelope: every
    /// combination of 0 / negative / positive travel on the six axes that can be reached by a straight sweep.
    /// Also returns the joint axes and ranges for the cone figure.
    /// </summary>
    public static (JointCone[] Cones, JointVis[] Vis) ComputeJointCones(
        RigDesign design, System.Collections.Generic.IReadOnlyList<CoverageAxis> travel, double[] min, double[] max)
    {
        int n = design.Legs.Count;
        var rest = EvaluatePose(design, ReadOnlySpan<double>.Empty).Platform;
        var sB1 = new Vec3[n]; var sB2 = new Vec3[n]; var baseN = new Vec3[n];
        var topN = new Vec3[n]; var topS1 = new Vec3[n]; var topS2 = new Vec3[n];
        for (int i = 0; i < n; i++)
        {
            var lg = design.Legs[i];
            baseN[i] = Normalize(rest[i] - lg.Base);                    // strut direction at the base joint
            (sB1[i], sB2[i]) = JointAxes(baseN[i], lg.AxisBaseDeg);
            topN[i] = Normalize(lg.Base - rest[i]);                     // strut direction at the top joint
            (topS1[i], topS2[i]) = JointAxes(topN[i], lg.AxisTopDeg);
        }

        // signed swing extremes per leg and joint axis
        var minB1 = new double[n]; var maxB1 = new double[n]; var minB2 = new double[n]; var maxB2 = new double[n];
        var mnT1 = new double[n]; var mxT1 = new double[n]; var mnT2 = new double[n]; var mxT2 = new double[n];

        var levels = new double[6][];
        // Each axis gets three levels, indexed 0 = rest, 1 = negative edge, 2 = positive edge,
        // taken from the travel already found per axis.
        for (int a = 0; a < 6; a++) levels[a] = new[] { 0.0, travel[a].Neg, travel[a].Pos };
        var extreme = new double[6];

        // enumerate the extreme envelope: 3^6 = 729 poses, every axis at 0/−/+
        foreach (int code in Enumerable.Range(0, 729))
        {
            int rem = code;
            // Decodes the pose index in base 3, one digit per axis with axis 0 as the lowest
            // digit; for example, code 5 = 2 + 1·3 gives axis 0 at +, axis 1 at −, and the rest at
            // 0.
            for (int a = 0; a < 6; a++) { extreme[a] = levels[a][rem % 3]; rem /= 3; }
            // Corner poses whose straight sweep leaves the leg limits are skipped, so the cones
            // cover only what the per-axis travel can reach together.
            if (!PoseReachable(design, extreme, min, max, 24)) continue;
            var plat = EvaluatePose(design, extreme).Platform;
            var R = RotationMatrix(extreme[3], extreme[4], extreme[5]);
            for (int i = 0; i < n; i++)
            {
                var strut = plat[i] - design.Legs[i].Base;
                if (strut.Length() < 1e-9) continue;
                var (b1, b2) = SwingAngles(strut, baseN[i], sB1[i], sB2[i]);
                minB1[i] = Math.Min(minB1[i], b1); maxB1[i] = Math.Max(maxB1[i], b1);
                minB2[i] = Math.Min(minB2[i], b2); maxB2[i] = Math.Max(maxB2[i], b2);
                // The top joint moves with the platform, so the strut is rotated back into the
                // platform frame before it is measured against the rest-pose top axes.
                var back = MulTranspose(R, design.Legs[i].Base - plat[i]);
                var (t1, t2) = SwingAngles(back, topN[i], topS1[i], topS2[i]);
                mnT1[i] = Math.Min(mnT1[i], t1); mxT1[i] = Math.Max(mxT1[i], t1);
                mnT2[i] = Math.Min(mnT2[i], t2); mxT2[i] = Math.Max(mxT2[i], t2);
            }
        }

        var cones = new JointCone[n];
        var vis = new JointVis[n];
        for (int i = 0; i < n; i++)
        {
            var b1 = new JointAxisRange(minB1[i], maxB1[i]); var b2 = new JointAxisRange(minB2[i], maxB2[i]);
            var t1 = new JointAxisRange(mnT1[i], mxT1[i]); var t2 = new JointAxisRange(mnT2[i], mxT2[i]);
            cones[i] = new JointCone(i, b1, b2, t1, t2);
            vis[i] = new JointVis(sB1[i], sB2[i], b1, b2, topS1[i], topS2[i], t1, t2);
        }

        return (cones, vis);
    }

    /// <summary>(swing about <paramref name="sw1"/> [°], swing about <paramref name="sw2"/> [°]) of <paramref name="v"/>
    /// w.r.t. the cone axis <paramref name="n"/>, arctan per axis.</summary>
    private static (double Sw1, double Sw2) SwingAngles(Vec3 v, Vec3 n, Vec3 sw1, Vec3 sw2)
    {
        double dn = Dot(v, n), d1 = Dot(v, sw1), d2 = Dot(v, sw2);
        // The first value uses the Swing2 component and the second uses the Swing1 component: a
        // swing about an axis tilts the strut along the other perpendicular axis.
        return (Math.Atan2(d2, dn) * RadToDeg, Math.Atan2(d1, dn) * RadToDeg);
    }

    /// <summary>The three swing-axis presets. Returns per leg the swing-1 azimuths (base, top) in degrees.</summary>
    public static (double S1, double S2)[] SuggestAxes(RigDesign design, AxisPreset preset)
    {
        int n = design.Legs.Count;
        // The pose result is discarded here.
        EvaluatePose(design, ReadOnlySpan<double>.Empty);
        var axes = new (double S1, double S2)[n];
        for (int i = 0; i < n; i++)
        {
            var lg = design.Legs[i];
            double azB = AzimuthOf(lg.Base.X, lg.Base.Y);
            double azT = AzimuthOf(lg.Top.X, lg.Top.Y);
            switch (preset)
            {
                case AxisPreset.Tangential: axes[i] = (azB + 90, azT + 90); break;
                // pair-axis: both joints of a pair share the pair's azimuth (pairs 120° apart)
                case AxisPreset.PairAxis: var az = (i / 2) * 120.0; axes[i] = (az, az); break;
                default: axes[i] = (azB, azT); break;          // neutral: swing-1 along the leg's own radius
            }
        }
        return axes;
    }

    /// <summary>Per-leg read-out: horizontal base-to-top offset, leg length at the platform height and the spacing
    /// to the next leg's base and top.</summary>
    public static RigMeasure[] Measure(RigDesign design)
    {
        int n = design.Legs.Count;
        var result = new RigMeasure[n];
        for (int i = 0; i < n; i++)
        {
            var baseI = design.Legs[i].Base;
            var topI = design.Legs[i].Top;
            double dx = topI.X - baseI.X, dy = topI.Y - baseI.Y, dz = (topI.Z + design.PlatformHeight) - baseI.Z;
            double base2d = Math.Sqrt(dx * dx + dy * dy);
            double leg3d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            var baseNext = design.Legs[(i + 1) % n].Base;
            var topNext = design.Legs[(i + 1) % n].Top;
            double nextBase = (baseNext - baseI).Length();
            double nextTop = (topNext - topI).Length();
            result[i] = new RigMeasure(i, base2d, leg3d, nextBase, nextTop);
        }
        return result;
    }

    private static double AzimuthOf(double x, double y)
    {
        double a = Math.Atan2(x, y) * RadToDeg;
        // The result is mapped to [0, 360) with the same +y-toward-+x convention as the ring
        // layout.
        return a < 0 ? a + 360 : a;
    }

    /// <summary>Mechanical budget check: reports a warning when a joint needs more than its construction limit on
    /// the given axis. A limit ≤ 0 means "no constraint".</summary>
    private static void CheckCone(System.Collections.Generic.List<DesignIssue> issues, string code, int leg,
        string which, int axis, JointAxisRange range, double budget)
    {
        // The check is skipped when the budget is 0 or less, which means no limit, or when the
        // peak swing fits within it.
        if (budget <= 0 || range.Peak <= budget) return;
        issues.Add(new DesignIssue(IssueLevel.Warning, code,
            $"Bein {leg + 1}: {which} Gelenk braucht Achse {axis} {range.Min:0.0}…{range.Max:0.0}° (±{range.Peak:0.0}°) von {budget:0.0}° Budget."));
    }

    // ─── small 3-D helpers ──────────────────────────────────────────────────────

    private static Vec3 ProjectPerp(Vec3 v, Vec3 unitN)
    {
        double d = Dot(v, unitN);
        return new Vec3(v.X - d * unitN.X, v.Y - d * unitN.Y, v.Z - d * unitN.Z);
    }

    private static Vec3 Normalize(Vec3 v)
    {
        double len = v.Length();
        return len < 1e-12 ? v : new Vec3(v.X / len, v.Y / len, v.Z / len);
    }

    private static Vec3 Cross(Vec3 a, Vec3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>Multiplies vector by the transpose of a row-major 3×3 matrix (the inverse rotation for orthogonal R)
    /// — used to evaluate strut directions in the platform frame.</summary>
    private static Vec3 MulTranspose(double[] m, Vec3 x) =>
        new(m[0] * x.X + m[3] * x.Y + m[6] * x.Z,
            m[1] * x.X + m[4] * x.Y + m[7] * x.Z,
            m[2] * x.X + m[5] * x.Y + m[8] * x.Z);

    /// <summary>
    /// Minimum distance between any two leg struts (base to platform joint) at the rest pose.
    /// <c>NaN</c> if fewer than 2 legs.
    /// </summary>
    public static double MinLegClearance(RigDesign design)
    {
        var plat = EvaluatePose(design, ReadOnlySpan<double>.Empty).Platform;
        int n = design.Legs.Count;
        double best = double.PositiveInfinity;
        for (int a = 0; a < n; a++)
            for (int b = a + 1; b < n; b++)
                best = Math.Min(best, SegmentDistance(
                    design.Legs[a].Base, plat[a],
                    design.Legs[b].Base, plat[b]));
        // With fewer than two legs the pair loop never runs, so the infinite value becomes NaN.
        return double.IsPositiveInfinity(best) ? double.NaN : best;
    }

    /// <summary>Minimum distance between two 3-D segments (Ericson's closest-point-of-two-segments).</summary>
    private static double SegmentDistance(Vec3 p1, Vec3 q1, Vec3 p2, Vec3 q2)
    {
        var d1 = q1 - p1;
        var d2 = q2 - p2;
        var r = p1 - p2;
        double a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r);
        double s, t;
        // Degenerate segments of near-zero length are treated as points, so the closest point is
        // clamped on the other segment alone.
        if (a <= 1e-9 && e <= 1e-9) { s = 0; t = 0; }
        else if (a <= 1e-9) { s = 0; t = Math.Clamp(f / e, 0, 1); }
        else
        {
            double c = Dot(d1, r);
            if (e <= 1e-9) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
            else
            {
                double b = Dot(d1, d2);
                double denom = a * e - b * b;
                // Parallel segments (denom ≈ 0) take any s; 0 is picked and t is then clamped.
                s = denom > 1e-9 ? Math.Clamp((b * f - c * e) / denom, 0, 1) : 0;
                t = (b * s + f) / e;
                if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
            }
        }
        var c1 = new Vec3(p1.X + d1.X * s, p1.Y + d1.Y * s, p1.Z + d1.Z * s);
        var c2 = new Vec3(p2.X + d2.X * t, p2.Y + d2.Y * t, p2.Z + d2.Z * t);
        return (c1 - c2).Length();
    }

    private static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// Solves the 6x7 augmented linear system of the statics via Gauss elimination with partial pivoting;
    /// returns null when the matrix is (nearly) singular.
    /// </summary>
    private static double[]? SolveLinearSystem(double[][] m, out double determinant, out double condition)
    {
        int n = m.Length;
        determinant = 1;
        double maxPivot = 0, minPivot = double.PositiveInfinity;
        for (int col = 0; col < n; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < n; r++)
                if (Math.Abs(m[r][col]) > Math.Abs(m[pivot][col])) pivot = r;
            double pv = Math.Abs(m[pivot][col]);
            maxPivot = Math.Max(maxPivot, pv); minPivot = Math.Min(minPivot, pv);
            // The pivot is tiny once the best available row is below 1e-12; the system is reported
            // singular with an infinite condition.
            if (pv < 1e-12) { determinant = 0; condition = double.PositiveInfinity; return null; }   // singular
            if (pivot != col) { (m[col], m[pivot]) = (m[pivot], m[col]); determinant = -determinant; }
            determinant *= m[col][col];
            // Gauss–Jordan: every row other than the pivot row is cleared, so the solution is read
            // directly as rhs/diagonal afterwards.
            for (int r = 0; r < n; r++)
            {
                if (r == col) continue;
                double factor = m[r][col] / m[col][col];
                if (factor == 0) continue;
                for (int c = col; c <= n; c++) m[r][c] -= factor * m[col][c];
            }
        }
        var x = new double[n];
        for (int i = 0; i < n; i++) x[i] = m[i][n] / m[i][i];
        // The pivot ratio serves as a cheap conditioning estimate, not the true matrix condition
        // number.
        condition = minPivot > 0 ? maxPivot / minPivot : double.PositiveInfinity;
        return x;
    }

    /// <summary>Static analysis: equilibrium of all six legs against the weight at the rest pose. Null when
    /// mass == 0 (disabled), leg count != 6, or a leg length is ~0.</summary>
    public static StaticResult? ComputeStatics(RigDesign design)
    {
        if (design.Legs.Count != 6 || design.MassKg <= 0) return null;
        var (plat, lens) = EvaluatePose(design, ReadOnlySpan<double>.Empty);
        double force = design.MassKg * G;
        var m = new double[6][];
        for (int r = 0; r < 6; r++) m[r] = new double[7];
        for (int i = 0; i < 6; i++)
        {
            var leg = design.Legs[i];
            if (lens[i] < 1e-9) return null;
            double ux = (plat[i].X - leg.Base.X) / lens[i], uy = (plat[i].Y - leg.Base.Y) / lens[i], uz = (plat[i].Z - leg.Base.Z) / lens[i];
            var top = leg.Top; // platform-local
            m[0][i] = ux; m[1][i] = uy; m[2][i] = uz;
            // Moment rows take the cross product of the platform-local top point and the leg
            // direction, top × u, in matching x, y, z order.
            m[3][i] = top.Y * uz - top.Z * uy;
            m[4][i] = top.Z * ux - top.X * uz;
            m[5][i] = top.X * uy - top.Y * ux;
        }
        var cog = design.Cog; // platform-local, model coords
        m[0][6] = 0; m[1][6] = 0; m[2][6] = force;
        // The weight acts along +z at the CoG; its moment is cog × (0, 0, F) = (cog.y·F, −cog.x·F,
        // 0).
        m[3][6] = cog.Y * force; m[4][6] = -cog.X * force; m[5][6] = 0;

        // The solver reorders and changes m in place; m is not used again after this call.
        var f = SolveLinearSystem(m, out double det, out double cond);
        if (f is null)
            return new StaticResult { Forces = new double[6], Determinant = 0, Condition = double.PositiveInfinity, Stable = false };
        // The forces are stable only when the determinant is clearly non-zero and the pivot ratio
        // stays below 1e6.
        return new StaticResult { Forces = f, Determinant = det, Condition = cond, Stable = Math.Abs(det) > 1e-6 && cond < 1e6 };
    }

    /// <summary>The design check: per-leg rest lengths, the diagnosis list, and (when the design has no errors) the
    /// travel per axis, the joint cones, strut clearance and statics.</summary>
    public static DesignResult Compute(RigDesign design)
    {
        if (design is null) throw new ArgumentNullException(nameof(design));
        int n = design.Legs.Count;
        var issues = new System.Collections.Generic.List<DesignIssue>();
        if (n < 3)
            return new DesignResult
            {
                RestLengths = Array.Empty<double>(), BodyLengths = Array.Empty<double>(), HeightPerLeg = Array.Empty<double>(),
                LegMin = Array.Empty<double>(), LegMax = Array.Empty<double>(),
                Issues = new System.Collections.Generic.List<DesignIssue> { new DesignIssue(IssueLevel.Error, "legs", $"Mindestens 3 Beine nötig, {n} vorhanden.") }
            };

        var restLengths = new double[n];
        var body = new double[n];
        var heightPerLeg = new double[n];
        var legMin = new double[n];
        var legMax = new double[n];

        if (design.Mode == DesignSolveMode.Heights)
        {
            for (int i = 0; i < n; i++)
            {
                var leg = design.Legs[i];
                // Here the rest length sits mid-stroke: body = L − stroke/2, so the leg spans [L −
                // stroke/2, L + stroke/2]; for example, L = 600 with stroke 100 gives the range
                // 550–650.
                double L = RestLengthAt(leg, design.PlatformHeight);
                restLengths[i] = L;
                body[i] = L - leg.Stroke / 2;
                heightPerLeg[i] = design.PlatformHeight;
                legMin[i] = body[i];
                legMax[i] = body[i] + leg.Stroke;
                if (leg.Stroke <= 0)
                    issues.Add(new DesignIssue(IssueLevel.Error, "stroke", $"Bein {i + 1}: Verfahrweg muss > 0 sein."));
                else if (leg.Stroke < 2.0)
                    issues.Add(new DesignIssue(IssueLevel.Warning, "stroke-small", $"Bein {i + 1}: Verfahrweg unter 2 mm — Firmware behandelt halfRange 0 als totes Bein."));
                if (body[i] <= 0)
                    issues.Add(new DesignIssue(IssueLevel.Error, "body", $"Bein {i + 1}: benötigte Konstruktionslänge wäre {body[i]:0} mm (≤ 0) — Höhe oder Hub anpassen."));
            }
        }
        else
        {
            for (int i = 0; i < n; i++)
            {
                var leg = design.Legs[i];
                restLengths[i] = leg.RestLength;
                body[i] = leg.BodyLength;
                heightPerLeg[i] = HeightFor(leg, leg.RestLength);
                legMin[i] = leg.MinLength;
                legMax[i] = leg.MaxLength;
                if (double.IsNaN(heightPerLeg[i]))
                    issues.Add(new DesignIssue(IssueLevel.Error, "unreachable", $"Bein {i + 1}: Ruhelänge {leg.RestLength:0} mm überbrückt den horizontalen Abstand nicht."));
            }
            // adopt the mean of the reachable per-leg heights as the design height (unchanged when none is reachable)
            var valid = heightPerLeg.Where(v => !double.IsNaN(v)).ToArray();
            // This writes the average back into the design, so later travel, frames and Measure
            // use the adjusted height.
            if (valid.Length > 0) design.PlatformHeight = valid.Average();
        }

        // Unreachable legs are left out; if none is reachable, the design height is used.
        double commonHeight = heightPerLeg.Where(v => !double.IsNaN(v)).DefaultIfEmpty(design.PlatformHeight).Average(); // design height (Height mode: uniform by construction)
        double[] reachHeights = heightPerLeg.Where(v => !double.IsNaN(v)).ToArray();
        double heightSpread = reachHeights.Length > 1 ? reachHeights.Max() - reachHeights.Min() : 0;
        double retracted = design.Legs.Select(l => HeightFor(l, l.MinLength)).Where(v => !double.IsNaN(v)).DefaultIfEmpty(double.NaN).Average();
        double extended = design.Legs.Select(l => HeightFor(l, l.MaxLength)).Where(v => !double.IsNaN(v)).DefaultIfEmpty(double.NaN).Average();
        if (heightSpread > HeightTolerance)
            issues.Add(new DesignIssue(IssueLevel.Error, "height-spread",
                $"Bein-Höhen weichen um {heightSpread:0.0} mm ab (Firmware-Toleranz {HeightTolerance:0.0} mm) — der Controller meldet „leg heights differ“."));
        if (design.Legs.Any(l => Math.Abs(l.Base.Z) > 1e-6 || Math.Abs(l.Top.Z) > 1e-6))
            issues.Add(new DesignIssue(IssueLevel.Info, "non-planar", "Nicht-planare Gelenke (z ≠ 0): Firmware-Höhenrechnung vor dem Export verifizieren."));

        // every joint coordinate, rest length and body length must fit the Int16 range
        for (int i = 0; i < n; i++)
        {
            var lg = design.Legs[i];
            var values = new[] { lg.Base.X, lg.Base.Y, lg.Base.Z, lg.Top.X, lg.Top.Y, lg.Top.Z, restLengths[i], body[i] };
            // 32767 is the Int16 maximum; values are compared by absolute size, so −32768 is also
            // rejected.
            if (values.Any(v => Math.Abs(v) > 32767))
                issues.Add(new DesignIssue(IssueLevel.Error, "int16", $"Bein {i + 1}: ein Wert liegt außerhalb des Int16-Bereichs (±32767)."));
        }

        StaticResult? statics = null;
        bool hasErrors = issues.Any(x => x.Level == IssueLevel.Error);

        (JointCone[] Cones, JointVis[] Vis)? coned = null;
        double minClear = double.NaN;
        System.Collections.Generic.IReadOnlyList<CoverageAxis>? travel = null;
        // Travel, cones, clearance and statics run only on designs without errors, because they
        // rely on reachable heights and positive lengths.
        if (!hasErrors)
        {
            travel = ComputeTravel(design, legMin, legMax);
            coned = ComputeJointCones(design, travel, legMin, legMax);
            foreach (var jc in coned.Value.Cones)
            {
                var lg = design.Legs[jc.Leg];
                CheckCone(issues, "joint-base", jc.Leg, "unteres", 1, jc.Base1, lg.ConeBase1Deg);
                CheckCone(issues, "joint-base", jc.Leg, "unteres", 2, jc.Base2, lg.ConeBase2Deg);
                CheckCone(issues, "joint-top", jc.Leg, "oberes", 1, jc.Top1, lg.ConeTop1Deg);
                CheckCone(issues, "joint-top", jc.Leg, "oberes", 2, jc.Top2, lg.ConeTop2Deg);
            }
            if (design.StrutRadius > 0)
            {
                minClear = MinLegClearance(design);
                if (!double.IsNaN(minClear) && minClear < 2 * design.StrutRadius)
                    issues.Add(new DesignIssue(IssueLevel.Warning, "leg-clearance",
                        $"Kleinster Strebenabstand {minClear:0} mm < 2 × Kapselradius ({2 * design.StrutRadius:0} mm)."));
            }

            statics = ComputeStatics(design);
            if (statics is not null)
            {
                if (!statics.Stable)
                    issues.Add(new DesignIssue(IssueLevel.Error, "singular", "Anordnung ist statisch singulär (Determinante ≈ 0) — die Plattform ist in mindestens einer Richtung nicht gehalten."));
                if (design.RatedForceN > 0)
                {
                    double maxAbs = statics.Forces.Select(Math.Abs).Max();
                    if (maxAbs > design.RatedForceN)
                        issues.Add(new DesignIssue(IssueLevel.Error, "overload", $"Höchste Beinkraft {maxAbs:0} N übersteigt die Nennkraft {design.RatedForceN:0} N."));
                    else if (maxAbs > 0.8 * design.RatedForceN)
                        issues.Add(new DesignIssue(IssueLevel.Warning, "load-high", $"Höchste Beinkraft {maxAbs:0} N = {100 * maxAbs / design.RatedForceN:0} % der Nennkraft."));
                }
            }
        }

        // The "ok" note is placed first and only when no error is present; warnings can still
        // follow it.
        if (!issues.Any(x => x.Level == IssueLevel.Error))
            issues.Insert(0, new DesignIssue(IssueLevel.Info, "ok", $"Entwurf gerechnet: Höhe {commonHeight:0} mm, Beinlängen {restLengths.Min():0}–{restLengths.Max():0} mm."));

        return new DesignResult
        {
            RestLengths = restLengths, BodyLengths = body, HeightPerLeg = heightPerLeg, Height = commonHeight,
            HeightSpread = heightSpread, RetractedHeight = retracted, ExtendedHeight = extended,
            LegMin = legMin, LegMax = legMax,
            Travel = travel, JointCones = coned?.Cones, JointVisuals = coned?.Vis,
            Measures = Measure(design), MinLegClearance = minClear, Statics = statics, Issues = issues
        };
    }

    /// <summary>Assembles the frame snapshot for the 3D view at the rest or a selected pose: wireframe legs, CoR
    /// chain, per-leg min/max, coverage, joint visuals and per-leg collision settings.</summary>
    public static RigFrame BuildFrame(RigDesign design, DesignResult result, double[]? pose = null)
    {
        int n = design.Legs.Count;
        // BuildFrame reads pose with the same index meaning and zero defaults as EvaluatePose, so
        // the frame and the legs agree.
        var (plat, lens) = EvaluatePose(design, pose ?? System.Array.Empty<double>());
        double yawDeg = pose is { Length: > 3 } ? pose[3] : 0, rollDeg = pose is { Length: > 4 } ? pose[4] : 0, pitchDeg = pose is { Length: > 5 } ? pose[5] : 0;
        var R = RotationMatrix(yawDeg, rollDeg, pitchDeg);
        var cor = CorChain.Frame(design.Cor ?? default, yawDeg * DegToRad, rollDeg * DegToRad,
            pose is { Length: > 0 } ? pose[0] : 0, pose is { Length: > 1 } ? pose[1] : 0, pose is { Length: > 2 } ? pose[2] : 0, design.PlatformHeight);
        var kinds = new ActuatorKind[n];
        var bodyLens = new double[n];
        var coll = new LegCollision[n];
        for (int i = 0; i < n; i++)
        {
            kinds[i] = ActuatorKind.Linear;
            // result must come from Compute on this design; with fewer than 3 legs its arrays are
            // empty, and this index would go out of range.
            bodyLens[i] = result.BodyLengths[i];
            var lg = design.Legs[i];
            coll[i] = new LegCollision(lg.HasConeBudget, Math.Max(lg.ConeBase1Deg, lg.ConeBase2Deg),
                Math.Max(lg.ConeTop1Deg, lg.ConeTop2Deg), lg.AxisBaseDeg, lg.AxisTopDeg, false, design.StrutRadius);
        }
        return new RigFrame
        {
            Base = design.Legs.Select(l => l.Base).ToArray(),
            Platform = plat,
            Cor = cor.PitchWorld, CorRest = cor.Anchor, CorRollWorld = cor.RollWorld, CorYawWorld = cor.YawWorld,
            CorAxes = design.Cor ?? default, Rot = R, LegLengths = lens,
            LegMin = result.LegMin, LegMax = result.LegMax, Coverage = result.Travel,
            RestHeight = design.PlatformHeight, RigTypeCode = 99,
            Kinds = kinds, BodyLens = bodyLens, Wireframe = true,
            JointAxes = result.JointVisuals,
            Collision = new RigCollision { Enable = false, Legs = coll }
        };
    }

    /// <summary>Frame JSON for the 3D view. <c>pose</c> may be null or empty for the rest pose.</summary>
    public static string FrameJson(RigDesign design, DesignResult result, double[]? pose = null) =>
        RigFrameJson.Serialize(BuildFrame(design, result, pose));
}
