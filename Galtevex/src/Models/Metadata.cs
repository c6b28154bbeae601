/*
 * Catalogue data classes: a schema version plus lists of raw forces, games, filter types and sink
 * types, each list starting empty.
 */
using System.Collections.Generic;

namespace Galtevex.Models;

/// <summary>
/// Shared id-and-name base. Only RawForceInfo and GameInfo derive from it; FilterTypeInfo and
/// SinkInfo declare their own fields.
/// </summary>
public class NamedId
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class Metadata
{
    public int SchemaVersion { get; set; }
    public List<RawForceInfo> RawForces { get; set; } = [];
    public List<GameInfo> Games { get; set; } = [];
    public List<FilterTypeInfo> FilterTypes { get; set; } = [];
    public List<SinkInfo> SinkTypes { get; set; } = [];
}

public sealed class RawForceInfo : NamedId
{
    public bool Internal { get; set; }
    public string Label { get; set; } = "";
    public string Band { get; set; } = "";
    public string Kind { get; set; } = "";
}

public sealed class GameInfo : NamedId
{
    public bool Untested { get; set; }
    public string Category { get; set; } = "";
    public List<int> ProvidedForces { get; set; } = [];
}

public sealed class FilterTypeInfo
{
    public string Name { get; set; } = "";
    public List<string> Params { get; set; } = [];
    public string Description { get; set; } = "";
}

public sealed class SinkInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Nullable, so a sink can leave its channel count unset.
    /// </summary>
    public int? Channels { get; set; }
}
