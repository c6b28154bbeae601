namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// One leg's four gimbal angular bounds, two at the base joint and two at the top joint.
/// </summary>
public readonly record struct JointCone(
    int Leg,
    JointAxisRange Base1,
    JointAxisRange Base2,
    JointAxisRange Top1,
    JointAxisRange Top2);
