namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// The motion kind a rig is driven by — the geometric family plus its extensions. The actual
/// stroke math is in <see cref="RigGeometry"/>.
/// </summary>
public readonly record struct RigGeometryKind(RigFamily Family,
                                               bool TriangleTwoFront,
                                               bool HasTractionLoss,
                                               bool IsDoubleTl,
                                               bool HasSurge,
                                               bool Custom = false)
{
    /// <summary>Maps a RigType code to its kind:
    /// 12 → triangle, two-front; 13 → triangle;
    /// 2/3/4/8 → plain corner-four; 5/9 → corner-four + TL; 6/10 → corner-four + TL +
    /// surge; 7/11 → corner-four + dual TL + surge; 99 → Custom (modelled as stewart);
    /// every other code → stewart.</summary>
    public static RigGeometryKind Classify(int code) => code switch
    {
        2 or 3 or 4 or 8 => new(RigFamily.Corner4, false, false, false, false),
        5 or 9 => new(RigFamily.Corner4, false, true, false, false),
        6 or 10 => new(RigFamily.Corner4, false, true, false, true),
        7 or 11 => new(RigFamily.Corner4, false, true, true, true),
        12 => new(RigFamily.Corner3, true, false, false, false),
        13 => new(RigFamily.Corner3, false, false, false, false),
        99 => new(RigFamily.Stewart, false, false, false, false, Custom: true),
        _ => new(RigFamily.Stewart, false, false, false, false),
    };
}
