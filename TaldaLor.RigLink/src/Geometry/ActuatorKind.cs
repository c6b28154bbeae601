namespace TaldaLor.RigLink.Geometry;

/// <summary>How one actuator moves its leg: a linear stroke, a rotating crank with rod, or a vertical post.</summary>
public enum ActuatorKind { Linear, Rotating, Vertical }
