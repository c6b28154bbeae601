namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// Places the pitch, roll and yaw centres in world space for a pose, chaining pitch under roll
/// under yaw.
/// </summary>
public static class CorChain
{
    /// <summary>
    /// Angles are in radians; rzRad turns about Z about the yaw centre, ryRad about Y. heightZ adds
    /// to tz.
    /// </summary>
    public static CorFrame Frame(
        CorSet cor, double rzRad, double ryRad, double tx, double ty, double tz, double heightZ)
    {
        var p = cor.Pitch;
        var r = cor.Roll;
        var psiAxis = cor.Yaw;

        // d and s are the lever arms from roll to pitch and from yaw to roll in the rest pose.
        var d = p - r;
        var s = r - psiAxis;

        double cP = Math.Cos(rzRad), sP = Math.Sin(rzRad);
        double cR = Math.Cos(ryRad), sR = Math.Sin(ryRad);

        // The pitch arm is turned by ryRad about Y, then the roll arm is added; both are turned by
        // rzRad below.
        double dpx = cR * d.X + sR * d.Z + s.X;
        double dpy = d.Y + s.Y;
        double dpz = -sR * d.X + cR * d.Z + s.Z;

        double drx = cP * s.X - sP * s.Y;
        double dry = sP * s.X + cP * s.Y;
        double drz = s.Z;

        // The yaw centre only translates, so it becomes the origin of the chain.
        var off = new Vec3(psiAxis.X + tx, psiAxis.Y + ty, psiAxis.Z + tz + heightZ);

        var pitch = new Vec3(
            cP * dpx - sP * dpy + off.X,
            sP * dpx + cP * dpy + off.Y,
            dpz + off.Z);
        var roll = new Vec3(drx + off.X, dry + off.Y, drz + off.Z);
        var yaw = off;
        // Offset and PitchWorld receive the same value; Anchor is the rest pitch centre.
        return new CorFrame(p, pitch, pitch, roll, yaw);
    }
}

public readonly record struct CorFrame(
    Vec3 Anchor, Vec3 Offset,
    Vec3 PitchWorld, Vec3 RollWorld, Vec3 YawWorld);
