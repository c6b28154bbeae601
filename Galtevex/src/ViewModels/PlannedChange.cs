using System;

namespace Galtevex.ViewModels
{
    /// <summary>
    /// A single planned change to a field of a target: the old and new values
    /// as text, and the action that applies it.
    /// </summary>
    public sealed record PlannedChange(
        string Target, string Field, string OldText, string NewText, Action Commit);
}
