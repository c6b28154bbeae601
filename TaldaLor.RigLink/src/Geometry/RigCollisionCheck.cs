namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// World-frame collision checks: the per-leg capsules against the surface-box primitives
/// (<see cref="RigCollision.Boxes"/>), and the per-actuator cone pivot limits
/// (<see cref="RigCollision.Legs"/>).
/// </summary>
/// <remarks>
/// Both checks read the already-computed world poses on <see cref="RigFrame"/>. The
/// body-local-to-world mapping is:
///   xw = R * (xb − CorRest) + Cor.
/// </remarks>
public static class RigCollisionCheck {
    const double DegToRad = Math.PI / 180.0;

    /// <summary>
    /// Leg vs surface-box separating-axis test (15 axes per pair). Each leg is approximated
    /// by a box along the line from base to platform with half-width
    /// <see cref="LegCollision.Radius"/>; each enabled box primitive contributes
    /// an OBB with yaw-only pose.
    /// </summary>
    public static bool CollidesBoxes(RigFrame f) {
        RigCollision c = f.Collision;
        // A frame with no collision data, no legs or no rotation reports no hit rather than
        // throwing. Fewer than nine rotation entries is treated the same way, because RDir and
        // RPoint read R[0]..R[8] as a row-major 3x3 matrix.
        if (c?.Boxes is null || c.Legs is null || f.Rot is null) return false;
        var R = f.Rot; if (R.Count < 9) return false;
        Vec3 CR = f.CorRest, CW = f.Cor;

        // The list stays null until the first enabled box. If every box is disabled, the method
        // returns before any leg OBB is built.
        List<Obb>? boxes = null;
        for (int k = 0; k < c.Boxes.Count; k++) {
            CollBox b = c.Boxes[k];
            if (!b.Enable) continue;
            (boxes ??= new()).Add(new Obb(
                RPoint(R, b.Center, CR, CW),
                RDir(R, Azimuth(b.YawDeg)),
                RDir(R, Azimuth(b.YawDeg + 90.0)),
                RDir(R, new Vec3(0, 0, 1)),
                b.Hx, b.Hy, b.Hz));
        }
        if (boxes is null) return false;

        int n = f.Base.Count;
        // The loop bound is the shortest of Base, Legs and Platform. Extra entries in any of the
        // three are ignored instead of indexing out of range.
        for (int i = 0; i < n && i < c.Legs.Count && i < f.Platform.Count; i++) {
            LegCollision leg = c.Legs[i];
            // A leg is skipped if its capsule is off or its radius is zero or negative.
            if (!leg.CapsuleEnable || leg.Radius <= 0.0) continue;
            Obb capsule = LegObb(f.Base[i], f.Platform[i], leg.Radius);
            foreach (Obb b in boxes)
                if (ObbDepth(in b, in capsule) > 0.0) return true;
        }
        return false;
    }

    /// <summary>
    /// Per-leg pivot joint limits: the leg vector is checked against the base axis and the
    /// platform-rotated top axis, each with its cone angle (a non-positive cone never violates).
    /// </summary>
    public static bool ViolatesJoints(RigFrame f) {
        RigCollision c = f.Collision;
        if (c?.Legs is null || f.Rot is null) return false;
        var R = f.Rot; if (R.Count < 9) return false;
        int n = f.Base.Count;
        for (int i = 0; i < n && i < c.Legs.Count && i < f.Platform.Count; i++) {
            LegCollision leg = c.Legs[i];
            if (!leg.JointLimit) continue;
            Vec3 vec = f.Platform[i] - f.Base[i];
            Vec3 axBase = Azimuth(leg.AxisBaseDeg);
            Vec3 axTop = RDir(R, Azimuth(leg.AxisTopDeg));
            if (JointViol(vec, axBase, leg.ConeBaseDeg)
             || JointViol(vec, axTop, leg.ConeTopDeg)) return true;
        }
        return false;
    }

    static bool JointViol(Vec3 v, Vec3 a, double coneDeg) {
        // A cone of zero or less disables that check.
        if (coneDeg <= 0.0) return false;
        double t = Math.Sin(coneDeg * DegToRad);
        double d = Dot(v, a);
        // The test compares squares, so there is no sqrt, and the leg direction and its reverse
        // are treated alike. It flags |cos θ| > sin(cone), where θ is the angle between leg and
        // axis. With cone = 30°, sin = 0.5, so θ below 60° or above 120° violates.
        return d * d > t * t * Dot(v, v);
    }

    /// <summary>Leg primitive: centred on the segment midpoint, U0 along the leg line,
    /// half-extent = half-length along U0 and <c>r</c> across U1/U2.</summary>
    static Obb LegObb(Vec3 bp, Vec3 tp, double r) {
        Vec3 s = tp - bp;
        double L = s.Length();
        Vec3 c = new(0.5 * (bp.X + tp.X), 0.5 * (bp.Y + tp.Y), 0.5 * (bp.Z + tp.Z));
        // For a zero-length leg the unit vector cannot be formed, so the leg falls back to a cube
        // of half-size r around the midpoint.
        if (L < 1e-6) return new Obb(c, new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1), r, r, r);
        double invL = 1.0 / L;
        Vec3 u0 = new(s.X * invL, s.Y * invL, s.Z * invL);
        // The helper axis is switched when the leg is within about 26° of Z, where |u0.Z| > 0.9.
        // This keeps the cross product with u0 from collapsing toward zero.
        Vec3 u1 = Math.Abs(u0.Z) > 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 0, 1);
        Vec3 u2 = Cross(u0, u1);
        double inv = 1.0 / u2.Length(); u2 = new Vec3(u2.X * inv, u2.Y * inv, u2.Z * inv);
        // u0 and u2 are unit and orthogonal, so u1 comes out unit without renormalising.
        u1 = Cross(u0, u2);
        return new Obb(c, u0, u2, u1, 0.5 * L, r, r);
    }

    /// <summary>Gottschalk 15-axis SAT penetration depth: positive = overlap by that amount
    /// (smallest over all axes), zero or negative = separated.</summary>
    static unsafe double ObbDepth(in Obb A, in Obb B) {
        Span<Vec3> aU = stackalloc Vec3[3] { A.U0, A.U1, A.U2 };
        Span<Vec3> bU = stackalloc Vec3[3] { B.U0, B.U1, B.U2 };
        Span<double> ae = stackalloc double[3] { A.Ex, A.Ey, A.Ez };
        Span<double> be = stackalloc double[3] { B.Ex, B.Ey, B.Ez };
        double[,] rm = new double[3, 3], am = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++) {
                double d = Dot(aU[i], bU[j]);
                rm[i, j] = d;
                // The small bias lets near-parallel box and leg axes still count as overlapping.
                am[i, j] = Math.Abs(d) + 1e-9;   // epsilon guards near-parallel edge axes
            }
        Vec3 t = B.C - A.C;
        Span<double> tl = stackalloc double[3] { Dot(t, aU[0]), Dot(t, aU[1]), Dot(t, aU[2]) };

        double best = 1e30;
        for (int i = 0; i < 3; i++) {
            double s = ae[i] + (be[0] * am[i, 0] + be[1] * am[i, 1] + be[2] * am[i, 2]) - Math.Abs(tl[i]);
            // Any non-positive face-axis margin proves separation, so the method exits at once.
            // Once all face axes have been tested, best is always finite.
            if (s <= 0) return s;
            if (s < best) best = s;
        }
        for (int j = 0; j < 3; j++) {
            double bl = ae[0] * am[0, j] + ae[1] * am[1, j] + ae[2] * am[2, j];
            double tb = tl[0] * rm[0, j] + tl[1] * rm[1, j] + tl[2] * rm[2, j];
            double sj = bl + be[j] - Math.Abs(tb);
            if (sj <= 0) return sj;
            if (sj < best) best = sj;
        }
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++) {
                // The edge-axis terms use the cyclic successors i1, i2 and j1, j2 to expand axis =
                // aU[i] × bU[j] in A's frame.
                int i1 = (i + 1) % 3, i2 = (i + 2) % 3, j1 = (j + 1) % 3, j2 = (j + 2) % 3;
                double rad = ae[i1] * am[i2, j] + ae[i2] * am[i1, j]
                           + be[j1] * am[i, j2] + be[j2] * am[i, j1];
                double rb = tl[i2] * rm[i1, j] - tl[i1] * rm[i2, j];
                var axis = Cross(aU[i], bU[j]);
                double len = Dot(axis, axis);
                // Near-parallel edge pairs give an almost-zero cross product and are already
                // covered by the face axes.
                if (len < 1e-12) continue;            // skip near-parallel edge pairs
                double s = rad - Math.Abs(rb);
                // On a separating edge axis the method returns -1 as a flag, not as the actual
                // gap.
                if (s <= 0) return -1.0;              // separating edge axis
                // The edge axis is not unit length, so the margin is divided by its length to give
                // a distance. For example, a margin of 0.02 on an axis with |axis|² = 0.25 gives
                // 0.04.
                double nd = s / Math.Sqrt(len);
                if (nd < best) best = nd;
            }
        return best;
    }

    static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    static Vec3 Cross(Vec3 a, Vec3 b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);
    /// <summary>Azimuth convention (joint axes, box yaws): 0° = +Ey, +90° = +Ex.</summary>
    static Vec3 Azimuth(double deg) {
        double r = deg * DegToRad;
        // Yaw 0 maps to (0,1,0) and 90° maps to (1,0,0). The box's second axis uses yaw + 90°, so
        // it lies along the X side of the first.
        return new Vec3(Math.Sin(r), Math.Cos(r), 0);
    }
    /// <summary>R · d — body-local direction to world.</summary>
    static Vec3 RDir(IReadOnlyList<double> R, Vec3 d) => new(
        R[0] * d.X + R[1] * d.Y + R[2] * d.Z,
        R[3] * d.X + R[4] * d.Y + R[5] * d.Z,
        R[6] * d.X + R[7] * d.Y + R[8] * d.Z);
    /// <summary>R · (x − cr) + cw — body-local point to world.</summary>
    static Vec3 RPoint(IReadOnlyList<double> R, Vec3 pl, Vec3 cr, Vec3 cw) {
        Vec3 d = pl - cr;
        return new Vec3(
            R[0] * d.X + R[1] * d.Y + R[2] * d.Z + cw.X,
            R[3] * d.X + R[4] * d.Y + R[5] * d.Z + cw.Y,
            R[6] * d.X + R[7] * d.Y + R[8] * d.Z + cw.Z);
    }

    /// <summary>Oriented box: center, three axes, half-extents.</summary>
    readonly record struct Obb(Vec3 C, Vec3 U0, Vec3 U1, Vec3 U2, double Ex, double Ey, double Ez);
}
