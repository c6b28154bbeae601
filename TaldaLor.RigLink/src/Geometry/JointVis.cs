namespace TaldaLor.RigLink.Geometry;

/// <summary>A leg's base and top gimbal axes with the swing range of each axis.</summary>
public readonly record struct JointVis(
    Vec3 BaseAxis1,
    Vec3 BaseAxis2,
    JointAxisRange BaseSwing1,
    JointAxisRange BaseSwing2,
    Vec3 TopAxis1,
    Vec3 TopAxis2,
    JointAxisRange TopSwing1,
    JointAxisRange TopSwing2);
