namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// One mounted collision box (spec 14.1) - an oriented block assembled under the rig
/// (cabin pedestal, posts, ...). Coordinates are in the rig's own *rest* pose (like
/// the rest feet/top), so the box is fixed to the platform and moves with it. The
/// half-sizes are half-width X, half-depth Y and half-height Z; yaw is
/// rotation about Z.
/// </summary>
public readonly record struct CollBox(bool Enable, Vec3 Center, double Hx, double Hy, double Hz, double YawDeg);
