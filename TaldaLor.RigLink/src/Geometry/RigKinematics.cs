namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// Inverse kinematics of a <see cref="RigGeometry"/>: the platform points for a pose and each leg's
/// length from its base joint. Pose order Sway, Surge, Heave (mm), Yaw, Roll, Pitch (deg); missing
/// entries are 0. The rotation and the CoR chain are the designer's (<see cref="RigDesignerSolver.EvaluatePose"/>):
/// platform point = Rot·(top − pitch CoR) + posed pitch CoR, the CoRs stated relative to the platform plane.
/// </summary>
public sealed class RigKinematics
{
    private const double DegToRad = Math.PI / 180.0;
    private readonly RigGeometry _g;
    private readonly Vec3[] _top;       // platform-local rest tops (rest height taken off)
    private readonly double _height;    // rest height of the platform plane: mean rest top Z

    public RigKinematics(RigGeometry geometry)
    {
        _g = geometry;
        int n = geometry.TopRest.Count;
        _height = n > 0 ? geometry.TopRest.Average(t => t.Z) : 0.0;
        _top = geometry.TopRest.Select(t => new Vec3(t.X, t.Y, t.Z - _height)).ToArray();
    }

    public RigFrame SolveRest() => Solve(ReadOnlySpan<double>.Empty);

    public RigFrame Solve(ReadOnlySpan<double> pose)
    {
        Span<double> q = stackalloc double[6];
        for (int i = 0; i < 6 && i < pose.Length; i++) q[i] = pose[i];
        double yaw = q[3], roll = q[4], pitch = q[5];
        double[] R = RigDesignerSolver.RotationMatrix(yaw, roll, pitch);
        var cf = CorChain.Frame(_g.Cor, yaw * DegToRad, roll * DegToRad, q[0], q[1], q[2], _height);
        int n = Math.Min(_g.Base.Count, _top.Length);
        var plat = new Vec3[n];
        var len = new double[n];
        for (int i = 0; i < n; i++)
        {
            var t = _top[i] - cf.Anchor;
            plat[i] = new Vec3(R[0] * t.X + R[1] * t.Y + R[2] * t.Z, R[3] * t.X + R[4] * t.Y + R[5] * t.Z,
                               R[6] * t.X + R[7] * t.Y + R[8] * t.Z) + cf.Offset;
            len[i] = (plat[i] - _g.Base[i]).Length();
        }
        return new RigFrame
        {
            Base = _g.Base, Platform = plat, LegLengths = len, Rot = R,
            // The rest pitch CoR in world space pairs with the posed one (RigCollisionCheck: xw = R·(xb − CorRest) + Cor).
            Cor = cf.PitchWorld, CorRest = cf.Anchor + new Vec3(0, 0, _height),
            CorRollWorld = cf.RollWorld, CorYawWorld = cf.YawWorld, CorAxes = _g.Cor,
            Collision = _g.Collision, RestHeight = _height, Kinds = _g.Kinds,
            Crank = _g.CrankPerLeg, Rod = _g.RodPerLeg, DemoAmp = _g.DemoAmp,
            StageHeight = _g.StageHeight, StagePivot = _g.StagePivot, StageFootprint = _g.StageFootprint,
            StageFixed = _g.StageFixed, StageMoving = _g.StageMoving,
        };
    }
}
