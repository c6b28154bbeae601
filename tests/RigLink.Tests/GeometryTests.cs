using PeterO.Cbor;
using TaldaLor.RigConfig;
using TaldaLor.RigLink.Geometry;
using Xunit;

namespace RigLink.Tests;

public class GeometryTests
{
    /// <summary>A 250 frame of a linear six-leg Stewart rig: sides 200/600 (platform), 300/700 (base), legs 459 ± 90 mm.</summary>
    internal static byte[] Msg250(Action<CBORObject>? edit = null)
    {
        // The rig type code is 1 with 6 actuators; 0x31E0 becomes Cor.PitchZ, and the 0xA010 bytes
        // come back as the serial "AQID".
        var m = CBORObject.NewMap().Add(16, 1).Add(32, 6).Add(0x3030, 200).Add(0x3040, 600).Add(0x3010, 300).Add(0x3020, 700)
            .Add(0x31E0, 100).Add(0xB000, 1).Add(0xA010, new byte[] { 1, 2, 3 });
        // For each leg: kind 0 (linear), a rest length of 459 and a half stroke of 90.
        for (int i = 0; i < 6; i++) m.Add(0x1EA0 + i, 0).Add(0x1D20 + i, 459).Add(0x1D40 + i, 90).Add(0xB010 + i, 1);
        edit?.Invoke(m);
        var body = m.EncodeToBytes();
        // The length is two little-endian bytes, so the CBOR body must stay under 65536 bytes.
        return [0xFA, 0xFA, (byte)body.Length, (byte)(body.Length >> 8), .. body, 0x0A, 0x0D];
    }

    static RigGeometry Rig(Action<CBORObject>? edit = null) => RigGeometryCbor.BuildGeometry(Msg250(edit))!;

    [Fact]
    public void Readback_from_a_250_frame_builds_the_rig_and_its_frame_json()
    {
        var input = RigGeometryCbor.FromMsg250(Msg250())!;
        // CollRadius 30 is not in the map, so it comes from the default.
        Assert.Equal((1, 6, ActuatorKind.Linear, 30.0, 100.0), (input.RigTypeCode, input.Actuators.Count, input.Actuators[0].Kind, input.Actuators[0].CollRadius, input.Cor.PitchZ));
        var g = RigGeometryFactory.Build(input);
        Assert.Equal(6, g.Base.Count);
        for (int i = 0; i < 6; i++) Assert.Equal(459, (g.TopRest[i] - g.Base[i]).Length(), 6);
        // Hexagon with alternating sides a = 300 and b = 700 and 120° symmetry: R = √(a² + b² +
        // ab) / √3 = √790000 / √3 ≈ 513.2 mm.
        Assert.All(g.Base, b => Assert.Equal(Math.Sqrt(300 * 300 + 700 * 700 + 300 * 700) / Math.Sqrt(3), b.Length(), 6));
        // The long sides run 0→1 and the short sides 5→0, on both rings.
        Assert.Equal((700, 300, 600, 200), (Math.Round((g.Base[1] - g.Base[0]).Length(), 6), Math.Round((g.Base[0] - g.Base[5]).Length(), 6),
                                            Math.Round((g.TopRest[1] - g.TopRest[0]).Length(), 6), Math.Round((g.TopRest[0] - g.TopRest[5]).Length(), 6)));
        var json = RigGeometryCbor.FrameJson(Msg250(), [0, 0, 50, 0, 0, 0])!;
        Assert.Contains("\"rigType\":1", json);
        // 459 ∓ 90 gives 369 and 549.
        Assert.Contains("\"legMin\":[369,369,369,369,369,369],\"legMax\":[549,549,549,549,549,549]", json);
        Assert.Contains("\"collision\":{\"enable\":true", json);
        Assert.Equal("AQID", RigGeometryCbor.SerialB64FromMsg250(Msg250()));
    }

    [Theory]
    [InlineData(new byte[] { 0xFA, 0xFA, 1, 0, 0xA0 })]                 // shorter than 6
    [InlineData(new byte[] { 0xFA, 0xF9, 1, 0, 0xA0, 0x0A, 0x0D })]     // prefix
    [InlineData(new byte[] { 0xFA, 0xFA, 0, 0, 0xA0, 0x0A, 0x0D })]     // zero length
    [InlineData(new byte[] { 0xFA, 0xFA, 9, 0, 0xA0, 0x0A, 0x0D })]     // body past the buffer
    [InlineData(new byte[] { 0xFA, 0xFA, 1, 0, 0x05, 0x0A, 0x0D })]     // not a map
    [InlineData(new byte[] { 0xFA, 0xFA, 1, 0, 0xBF, 0x0A, 0x0D })]     // broken CBOR
    public void Bad_250_frames_decode_to_null(byte[] frame)
    {
        Assert.Null(RigGeometryCbor.FromMsg250(frame));
        Assert.Null(RigGeometryCbor.FrameJson(frame));
    }

    [Fact]
    public void Cor_reads_the_new_labels_as_numbers_else_the_legacy_point()
    {
        // Without 0x31E0, the legacy point (1, 2, 3) fills the six CoR values as (2, 3, 1, 3, 1,
        // 2).
        var legacy = RigGeometryCbor.FromMsg250(Msg250(m => { m.Remove(CBORObject.FromObject(0x31E0)); m.Add(0x3180, 1).Add(0x3190, 2).Add(0x31A0, 3); }))!;
        Assert.Equal(new CorSet(2, 3, 1, 3, 1, 2), legacy.Cor);
        // Once the new labels are present the legacy point is ignored, and a non-numeric value
        // ("x") reads as 0.
        var fresh = RigGeometryCbor.FromMsg250(Msg250(m => m.Add(0x31D0, 12.5).Add(0x3210, "x").Add(0x3180, 7)))!;
        Assert.Equal(new CorSet(12.5, 100, 0, 0, 0, 0), fresh.Cor);
    }

    [Fact]
    public void Coverage_walks_each_dof_inside_the_leg_windows()
    {
        var g = Rig();
        var lim = RigGeometryFactory.LegLimits(g)!;
        var cov = RigCoverage.Compute(g, lim);
        // Index 0 is sway, 2 is heave and 4 is roll in the checks below.
        Assert.Equal(["Sway", "Surge", "Heave", "Yaw", "Roll", "Pitch"], cov.Select(a => a.Name));
        Assert.Equal(-cov[0].Neg, cov[0].Pos, 6);                        // left/right symmetric rig
        Assert.InRange(cov[2].Pos, 90, 100);                              // leaning legs: heave > half stroke
        // The heave limit is probed 0.5 mm inside and 0.5 mm outside.
        Assert.True(RigCoverage.IsPoseFeasible(g, lim, [0, 0, cov[2].Pos - 0.5, 0, 0, 0]));
        Assert.False(RigCoverage.IsPoseFeasible(g, lim, [0, 0, cov[2].Pos + 0.5, 0, 0, 0]));
        Assert.False(RigCoverage.IsPoseFeasible(g, lim, [0, 0, 0, 0, cov[4].Neg - 0.5, 0]));
        var held = RigCoverage.Compute(g, lim, holdPose: [0, 0, 60, 0, 0, 0]);
        Assert.True(held[0].Pos < cov[0].Pos && held[4].Pos < cov[4].Pos);   // raised platform: less room elsewhere
        var swings = RigCoverage.JointSwings(g, lim, cov);
        Assert.Equal(6, swings.Count);
        // Legs 0 and 5 mirror each other, so their top swings match.
        Assert.Equal(swings[0].TopDeg, swings[5].TopDeg, 6);
        Assert.All(swings, s => Assert.InRange(s.BaseDeg, 1, 90));
    }

    [Fact]
    public void Collision_boxes_and_joint_cones_stop_the_walk()
    {
        // Box 0 at platform height, wider than the rig: every leg capsule runs into it at rest.
        var boxed = Rig(m => m.Add(0xB080, 1).Add(0xB0B0, 440).Add(0xB0C0, 800).Add(0xB0D0, 800).Add(0xB0E0, 5));
        var lim = RigGeometryFactory.LegLimits(boxed)!;
        var rest = new RigKinematics(boxed).SolveRest();
        Assert.True(RigCollisionCheck.CollidesBoxes(rest));
        // The rest pose already collides, so every axis range collapses to zero.
        Assert.All(RigCoverage.Compute(boxed, lim, checkCollision: true), a => Assert.Equal((0.0, 0.0), (a.Neg, a.Pos)));
        Assert.False(RigCollisionCheck.CollidesBoxes(new RigKinematics(Rig()).SolveRest()));   // no enabled box

        // 30° cones about +X: sway tilts the legs toward the axis until the cone is left.
        var coned = Rig(m => { for (int i = 0; i < 6; i++) m.Add(0xB030 + i, 1).Add(0xB040 + i, 30).Add(0xB060 + i, 90); });
        Assert.False(RigCollisionCheck.ViolatesJoints(new RigKinematics(coned).SolveRest()));
        // A 250 mm sway tilts the legs out of the 30° cone.
        Assert.True(RigCollisionCheck.ViolatesJoints(new RigKinematics(coned).Solve([250, 0, 0, 0, 0, 0])));
        var sway = RigCoverage.Compute(coned, lim, checkJoints: true)[0];
        // The cone must cut at least 10 mm off the free sway range and still leave at least 1 mm.
        Assert.InRange(sway.Pos, 1, RigCoverage.Compute(coned, lim)[0].Pos - 10);
    }

    [Fact]
    public void Leg_windows_follow_the_actuator_kind()
    {
        // Kind 1 with a 180 arm: the window becomes 459 ∓ 180 = 279..639, and the rest leg is
        // √(180² + 459²) ≈ 493.0.
        var rot = Rig(m => { for (int i = 0; i < 6; i++) m.Set(0x1EA0 + i, 1).Add(0x1CE0 + i, 180).Add(0x1D00 + i, 459); });
        Assert.True(rot.Rotating);
        Assert.All(RigGeometryFactory.LegLimits(rot)!, l => Assert.Equal((279.0, 639.0), l));
        Assert.Equal(Math.Sqrt(180 * 180 + 459 * 459), (rot.TopRest[0] - rot.Base[0]).Length(), 6);
        // A zero half stroke on any leg makes LegLimits return null.
        Assert.Null(RigGeometryFactory.LegLimits(Rig(m => m.Set(0x1D40 + 3, 0))));   // a dead leg
    }

    [Fact]
    public void Corner_rig_moves_its_posts_inside_the_half_stroke_band()
    {
        (int x, int y)[] corners = [(-400, 300), (400, 300), (400, -300), (-400, -300)];
        var g = Rig(m =>
        {
            // Rig type 3 with four vertical posts at the corners of an 800×600 rectangle, each
            // with a 50 mm half stroke.
            m.Set(16, 3).Set(32, 4);
            for (int i = 0; i < 4; i++)
                m.Add(0x1DC0 + i, corners[i].x).Add(0x1DE0 + i, corners[i].y).Add(0x1E20 + i, corners[i].x).Add(0x1E40 + i, corners[i].y)
                 .Add(0x1E60 + i, 500).Set(0x1D40 + i, 50);
        });
        Assert.Equal((4, true), (g.Base.Count, g.RigidTopFeet));
        Assert.All(g.Kinds, k => Assert.Equal(ActuatorKind.Vertical, k));
        var cov = RigCoverage.Compute(g, RigGeometryFactory.LegLimits(g)!);
        Assert.Equal((-50, 50), (Math.Round(cov[2].Neg, 3), Math.Round(cov[2].Pos, 3)));
        // Vertical posts cannot move the platform sideways, so sway has no range.
        Assert.Equal((0.0, 0.0), (cov[0].Neg, cov[0].Pos));
        Assert.InRange(cov[4].Pos, 7, 7.2);                               // atan(50 / 400)
    }
}
