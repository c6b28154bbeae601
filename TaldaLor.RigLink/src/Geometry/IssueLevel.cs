namespace TaldaLor.RigLink.Geometry;

/// <summary>Severity of a <see cref="DesignIssue"/>.</summary>
public enum IssueLevel { Info, Warning, Error }
