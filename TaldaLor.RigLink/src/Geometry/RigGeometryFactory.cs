namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// Builds the <see cref="RigGeometry"/> of a configured rig from its <see cref="GeometryInput"/> (values in mm/deg):
/// explicit joint positions when the host supplied them, else the Stewart circle layout from L1..L4.
/// </summary>
public static class RigGeometryFactory
{
    private const double DegToRad = Math.PI / 180.0, RadToDeg = 180.0 / Math.PI;

    public static RigGeometry Build(GeometryInput input)
    {
        var kind = input.Kind;
        bool corner = kind.Family != RigFamily.Stewart;
        int legs = kind.Family switch { RigFamily.Corner4 => 4, RigFamily.Corner3 => 3, _ => RigGeometry.Legs };
        var acts = input.Actuators.Take(legs).ToArray();
        int n = acts.Length;
        var bases = new Vec3[n];
        var tops = new Vec3[n];
        bool explicitGeo = acts.Any(a => a.HasGeometry);
        if (explicitGeo)
        {
            // Explicit positions are world coordinates: the tops already sit at their rest height.
            for (int i = 0; i < n; i++)
            {
                bases[i] = new Vec3(acts[i].BaseX, acts[i].BaseY, acts[i].BaseZ);
                tops[i] = new Vec3(acts[i].TopX, acts[i].TopY, acts[i].TopZ);
            }
        }
        else Circle(input, bases, tops);
        // Tops all at Z 0 lie in the base plane (generated circle layout, LegacyRigKinematics): lift them to the rest height.
        if (!explicitGeo || tops.All(t => t.Z == 0))
        {
            // Rest height: linear legs stand at their middle position, a rotating leg with crank and rod at right angles.
            var h = new List<double>();
            for (int i = 0; i < n; i++)
            {
                var a = acts[i];
                double rest = a.Kind == ActuatorKind.Rotating && !corner
                    ? Math.Sqrt(a.CrankLength * a.CrankLength + a.RodLength * a.RodLength) : a.MiddlePos;
                double dx = tops[i].X - bases[i].X, dy = tops[i].Y - bases[i].Y;
                double z2 = rest * rest - dx * dx - dy * dy;
                if (z2 > 0) h.Add(bases[i].Z + Math.Sqrt(z2) - tops[i].Z);
            }
            double height = h.Count > 0 ? h.Average() : 0.0;
            for (int i = 0; i < n; i++) tops[i] += new Vec3(0, 0, height);
        }

        var kinds = acts.Select(a => corner ? ActuatorKind.Vertical : a.Kind).ToArray();
        double half = n > 0 ? acts.Average(a => a.HalfRange) : 0.0;
        double[]? demo = null;
        if (corner && n > 0)
        {
            // Corner rigs heave, roll and pitch on vertical posts: the band is the half stroke, and the
            // tilt amplitudes are the angles that half stroke gives across the rig.
            double spanX = bases.Max(b => Math.Abs(b.X)), spanY = bases.Max(b => Math.Abs(b.Y));
            demo = new[] { 0, 0, half, 0, Math.Atan2(half, spanX) * RadToDeg, Math.Atan2(half, spanY) * RadToDeg };
        }
        return new RigGeometry
        {
            Base = bases, TopRest = tops,
            Rotating = kinds.Any(k => k == ActuatorKind.Rotating),
            RigidTopFeet = corner,
            Crank = n > 0 ? acts[0].CrankLength : 0, Rod = n > 0 ? acts[0].RodLength : 0,
            StandbyAngleDeg = n > 0 ? acts[0].StandbyAngle : 0,
            MountAngleDeg = acts.Select(a => a.MountAngle).ToArray(),
            Reversed = acts.Select(a => a.Reversed).ToArray(),
            TiltAngleDeg = acts.Select(a => a.TiltAngle).ToArray(),
            XyOrientationDeg = input.XyOrientationDeg,
            Cor = input.Cor,
            Collision = new RigCollision
            {
                Enable = input.CollisionEnable,
                Legs = acts.Select(a => new LegCollision(a.CollJointLimit, a.CollConeBase, a.CollConeTop,
                    a.CollAxisBase, a.CollAxisTop, a.CollCapsuleEnable, a.CollRadius)).ToArray(),
                Boxes = input.CollisionBoxes.Select(b => new CollBox(b.Enable, new Vec3(b.Cx, b.Cy, b.Cz),
                    b.Hx, b.Hy, b.Hz, b.Yaw)).ToArray(),
            },
            Kinds = kinds,
            CrankPerLeg = acts.Select(a => a.CrankLength).ToArray(),
            RodPerLeg = acts.Select(a => a.RodLength).ToArray(),
            HalfRangePerLeg = acts.Select(a => a.HalfRange).ToArray(),
            MiddlePosPerLeg = acts.Select(a => a.MiddlePos).ToArray(),
            DemoAmp = demo!,
        };
    }

    /// <summary>
    /// Per-leg (Min, Max) of the base-to-top distance: crank+rod reach for a rotating leg, rest length ± half
    /// stroke otherwise. Null when the rig has no legs or a leg has no travel window.
    /// </summary>
    public static (double Min, double Max)[]? LegLimits(RigGeometry g)
    {
        int n = g.Base.Count;
        if (n == 0) return null;
        var lim = new (double Min, double Max)[n];
        for (int i = 0; i < n; i++)
        {
            bool rot = g.Kinds is { } k && i < k.Count && k[i] == ActuatorKind.Rotating;
            double crank = At(g.CrankPerLeg, i), rod = At(g.RodPerLeg, i);
            double rest = (g.TopRest[i] - g.Base[i]).Length(), half = At(g.HalfRangePerLeg, i);
            lim[i] = rot ? (Math.Abs(rod - crank), rod + crank) : (rest - half, rest + half);
            if (!(lim[i].Max > lim[i].Min)) return null;
        }
        return lim;
    }

    /// <summary>The 3D view's JSON for the rig at <paramref name="pose"/> (rest when null).</summary>
    public static string FrameJson(GeometryInput input, double[]? pose)
    {
        var g = Build(input);
        var f = new RigKinematics(g).Solve(pose ?? Array.Empty<double>());
        var lim = LegLimits(g);
        return RigFrameJson.Serialize(f with
        {
            RigTypeCode = input.RigTypeCode,
            LegMin = lim?.Select(l => l.Min).ToArray()!, LegMax = lim?.Select(l => l.Max).ToArray()!,
        });
    }

    private static double At(IReadOnlyList<double>? list, int i) => list is not null && i < list.Count ? list[i] : 0.0;

    /// <summary>Stewart circle layout (as the dashboard's LegacyRigKinematics): base circle through the side
    /// lengths L3/L4, platform circle through L1/L2, pairs alternating, turned by the XY orientation.</summary>
    private static void Circle(GeometryInput input, Vec3[] bases, Vec3[] tops)
    {
        double a1 = input.L1, a2 = input.L2, a3 = input.L3, a4 = input.L4;
        double rBase = Math.Sqrt(Math.Max(0, a3 * a3 + a4 * a4 + a3 * a4)) / Math.Sqrt(3);
        double rTop = Math.Sqrt(Math.Max(0, a1 * a1 + a2 * a2 + a1 * a2)) / Math.Sqrt(3);
        double orient = input.XyOrientationDeg * DegToRad;
        double b1 = Chord(a3, rBase), b2 = Chord(a4, rBase), t1 = Chord(a1, rTop), t2 = Chord(a2, rTop);
        double ab = orient + b1 / 2, at = orient + t1 / 2;
        for (int i = 0; i < bases.Length; i++)
        {
            if (i > 0) { ab += i % 2 == 1 ? b2 : b1; at += i % 2 == 1 ? t2 : t1; }
            bases[i] = new Vec3(Math.Sin(ab) * rBase, Math.Cos(ab) * rBase, 0);
            tops[i] = new Vec3(Math.Sin(at) * rTop, Math.Cos(at) * rTop, 0);
        }
    }

    private static double Chord(double len, double r) => r == 0 ? 0 : 2 * Math.Asin(Math.Clamp(len / (2 * r), -1, 1));
}
