namespace TaldaLor.RigLink.Geometry;

/// <summary>What the designer solves: leg lengths from the platform height, or the height from the leg lengths.</summary>
public enum DesignSolveMode { Heights, Lengths }
