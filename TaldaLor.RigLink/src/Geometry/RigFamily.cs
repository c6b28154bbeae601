namespace TaldaLor.RigLink.Geometry;

/// <summary>Geometric family of a rig type, see <see cref="RigGeometryKind.Classify"/>.</summary>
public enum RigFamily { Stewart, Corner4, Corner3 }
