namespace TaldaLor.RigLink.Geometry;

/// <summary>Swing-axis presets of <see cref="RigDesignerSolver.SuggestAxes"/>.</summary>
public enum AxisPreset { Radial, Tangential, PairAxis }
