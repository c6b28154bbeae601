namespace TaldaLor.RigLink.Geometry;

/// <summary>
/// One issue the design model raised: its level, a code and a readable message.
/// </summary>
public readonly record struct DesignIssue(IssueLevel Level, string Code, string Message);
