using TaldaLor.RigLink.Geometry;
using Xunit;

namespace RigLink.Tests;

public class DesignerTests
{
    /// <summary>Six legs: base pairs on a 600 mm ring (±15°), tops on a 400 mm ring (±45°), platform 500 mm up.</summary>
    static RigDesign Design(double stroke = 200, double coneBudget = 0)
    {
        // Distribute returns null only for Free, so the other modes can be dereferenced.
        var b = RigDesignerSolver.Distribute(new RingSpec { Mode = RingDistribution.Pair, Radius = 600, PairHalfAngleDeg = 15 })!;
        var t = RigDesignerSolver.Distribute(new RingSpec { Mode = RingDistribution.Pair, Radius = 400, PairHalfAngleDeg = 45 })!;
        var d = new RigDesign { PlatformHeight = 500, Mode = DesignSolveMode.Heights, MassKg = 100, StrutRadius = 20 };
        // A ConeBase1Deg of 0 sets no cone budget; the joint-base case passes 1°, which only
        // warns.
        for (int i = 0; i < 6; i++) d.Legs.Add(new LegDesign { Base = b[i], Top = t[i], Stroke = stroke, ConeBase1Deg = coneBudget });
        return d;
    }

    [Fact]
    public void Compute_solves_lengths_travel_cones_and_statics_of_a_rig()
    {
        var d = Design();
        var r = RigDesignerSolver.Compute(d);
        Assert.False(r.HasError);
        Assert.Equal("ok", r.Issues[0].Code);
        double L = r.RestLengths[0];
        Assert.All(r.RestLengths, l => Assert.Equal(L, l, 6));
        // A stroke of 200 gives a window of L ∓ 100, and the body is the retracted length.
        Assert.Equal((L - 100, L - 100, L + 100, 500.0), (r.BodyLengths[2], r.LegMin[2], r.LegMax[2], r.Height));
        var heave = r.Travel!.Single(a => a.Name == "Heave");
        // Leaning legs need more than 100 mm of their own travel per 100 mm of heave, yet heave
        // still stays below the full stroke.
        Assert.InRange(heave.Pos, 100, 200);                 // leaning legs travel further than the half stroke
        Assert.True(heave.Neg < -100);
        Assert.Equal(6, r.JointCones!.Count);
        Assert.True(r.JointCones[0].Base1.Peak > 0);
        // The legs hold the weight: vertical force components add up to m·g.
        var plat = RigDesignerSolver.EvaluatePose(d, []).Platform;
        // The axial force times the vertical unit component (dz / rest length), summed over the
        // legs, must equal 100 kg · 9.80665 = 980.665 N.
        double up = Enumerable.Range(0, 6).Sum(i => r.Statics!.Forces[i] * (plat[i].Z - d.Legs[i].Base.Z) / r.RestLengths[i]);
        Assert.Equal(100 * 9.80665, up, 6);
        Assert.True(r.Statics!.Stable);
        // The pose is a 50 mm heave; designer rigs report rigType 99.
        var json = RigDesignerSolver.FrameJson(d, r, [0, 0, 50, 0, 0, 0]);
        Assert.Contains("\"rigType\":99", json);
        Assert.Contains("\"jointAxes\":[{\"bA1\"", json);
    }

    [Fact]
    public void Lengths_mode_finds_the_height_back()
    {
        var d = Design();
        var body = RigDesignerSolver.Compute(d).BodyLengths;
        // The body lengths are copied from a Heights solve and the height is zeroed, so Lengths
        // mode must solve the height rather than read it.
        for (int i = 0; i < 6; i++) d.Legs[i].BodyLength = body[i];
        d.Mode = DesignSolveMode.Lengths;
        d.PlatformHeight = 0;
        var r = RigDesignerSolver.Compute(d);
        Assert.Equal((500, 0), (Math.Round(r.Height, 6), Math.Round(r.HeightSpread, 6)));
        // Compute writes the solved height back into the design.
        Assert.Equal(500, d.PlatformHeight, 6);
        Assert.True(r.RetractedHeight < 500 && r.ExtendedHeight > 500);
    }

    [Theory]
    [InlineData("stroke", 0)]
    [InlineData("unreachable", 1)]
    [InlineData("height-spread", 2)]
    [InlineData("legs", 3)]
    [InlineData("joint-base", 4)]
    public void Design_faults_are_reported(string code, int fault)
    {
        // Faults: 0 zeroes one stroke, 1 makes leg 3 too short to reach (100 vs 450), 2 makes leg
        // 3 longer (480) so the heights disagree, 3 leaves two legs, and 4 sets a 1° cone that
        // only warns.
        var d = Design(coneBudget: fault == 4 ? 1 : 0);
        if (fault == 0) d.Legs[1].Stroke = 0;
        if (fault is 1 or 2)
        {
            d.Mode = DesignSolveMode.Lengths;
            for (int i = 0; i < 6; i++) d.Legs[i].BodyLength = 450;
            d.Legs[3].BodyLength = fault == 1 ? 100 : 480;
        }
        if (fault == 3) d.Legs.RemoveRange(2, 4);
        var r = RigDesignerSolver.Compute(d);
        var issue = r.Issues.First(i => i.Code == code);
        Assert.Equal(fault == 4 ? IssueLevel.Warning : IssueLevel.Error, issue.Level);
        Assert.Equal(fault != 4, r.HasError);
    }

    [Theory]
    [InlineData(RingDistribution.Uniform)]
    [InlineData(RingDistribution.Pair)]
    [InlineData(RingDistribution.EllipticalArc)]
    [InlineData(RingDistribution.RectangularArc)]
    [InlineData(RingDistribution.Free)]
    public void Each_designer_distribution_reaches_its_layout(RingDistribution mode)
    {
        var p = RigDesignerSolver.Distribute(new RingSpec
        { Mode = mode, Radius = 500, SemiX = 600, SemiY = 300, Width = 800, Depth = 600, PairHalfAngleDeg = 20, Z = 7 });
        if (mode == RingDistribution.Free) { Assert.Null(p); return; }
        Assert.All(p!, v => Assert.Equal(7, v.Z));
        // Azimuth is measured from +Y toward +X.
        double az0 = Math.Atan2(p![0].X, p[0].Y) * 180 / Math.PI;
        // Each point must lie on its curve: an ellipse with semi-axes 600/300 (600² = 360000, 300²
        // = 90000), a rectangle 800×600 (half sizes 400/300), or the 500 circle.
        Assert.All(p, v => Assert.Equal(1, mode switch
        {
            RingDistribution.EllipticalArc => Math.Sqrt(v.X * v.X / 360000 + v.Y * v.Y / 90000),
            RingDistribution.RectangularArc => Math.Max(Math.Abs(v.X) / 400, Math.Abs(v.Y) / 300),
            _ => Math.Sqrt(v.X * v.X + v.Y * v.Y) / 500,
        }, 9));
        // Uniform starts at 30°, and Pair starts at its half angle of 20°.
        if (mode != RingDistribution.EllipticalArc) Assert.Equal(mode == RingDistribution.Uniform ? 30 : 20, az0, 6);
    }

    [Fact]
    public void Axis_presets_and_mirroring()
    {
        var d = Design();
        // Shifts the azimuth into 0..360 so it can be compared with the preset angles.
        double Az(Vec3 v) => (Math.Atan2(v.X, v.Y) * 180 / Math.PI + 360) % 360;
        var radial = RigDesignerSolver.SuggestAxes(d, AxisPreset.Radial);
        var tangential = RigDesignerSolver.SuggestAxes(d, AxisPreset.Tangential);
        var pair = RigDesignerSolver.SuggestAxes(d, AxisPreset.PairAxis);
        Assert.Equal((Az(d.Legs[4].Base), Az(d.Legs[4].Top)), (radial[4].S1, radial[4].S2));
        // The tangential preset is the radial one turned 90°.
        Assert.Equal(radial[4].S1 + 90, tangential[4].S1, 9);
        Assert.Equal((240.0, 240.0), pair[4]);
        var pts = new List<Vec3> { new(1, 2, 3), new(4, 5, 6), new(7, 8, 9), new(0, 0, 0) };
        // Only the first half survives: the second half is overwritten by the first half mirrored
        // in X, in reverse order.
        RigDesignerSolver.MirrorLeftRight(pts);
        Assert.Equal([new(1, 2, 3), new(4, 5, 6), new(-4, 5, 6), new(-1, 2, 3)], pts);
    }
}
