/*
 * Outcome of setting a config: an Ok flag plus separate error and warning lists, each entry a path
 * and a message.
 */
using System.Collections.Generic;

namespace Galtevex.Models;

public sealed class SetConfigResult
{
    public bool Ok { get; set; }
    public List<ConfigIssue> Errors { get; set; } = new();
    public List<ConfigIssue> Warnings { get; set; } = new();
}

public sealed class ConfigIssue
{
    public string Path { get; set; } = "";
    public string Msg { get; set; } = "";
}
