/*
 * Top-level saved state: a schema version defaulting to 1, app settings and a game list, both
 * created non-null.
 */
using System.Collections.Generic;

namespace Galtevex.Models;

/// <summary>Root store document.</summary>
public sealed class Workspace
{
    public int SchemaVersion { get; set; } = 1;
    public AppSettings App { get; set; } = new();
    public List<GameEntry> Games { get; set; } = new();
}
