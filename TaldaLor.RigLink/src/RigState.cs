namespace TaldaLor.RigLink;

/// Snapshot of the rig board's state.
public sealed record RigState
{
    /// <summary>
    /// Shared default instance; since the record is immutable, callers derive states from it with
    /// "with" rather than changing it.
    /// </summary>
    public static readonly RigState Disconnected = new();

    public ConnectionState Connection { get; init; } = ConnectionState.Disconnected;

    // Discrete
    public RigPhase Phase       { get; init; } = RigPhase.Unknown;
    public bool     Emergency   { get; init; }
    public bool     FilterOn     { get; init; }
    public bool     SpikeFilterOn { get; init; }
    public bool     SpikeActive  { get; init; }
    public bool     IsOnline     { get; init; }

    // Raw levels
    public int Gain        { get; init; } = RigRanges.Gain.Default;
    /// <summary>
    /// Level defaults come from RigRanges so a fresh snapshot starts inside each level's allowed
    /// range.
    /// </summary>
    public int FilterValue  { get; init; } = RigRanges.Filter.Default;
    public int SpikeLevel  { get; init; } = RigRanges.SpikeLevel.Default;
    public int SpikeWindow { get; init; } = RigRanges.SpikeWindow.Default;

    // LCD
    public string Lcd1      { get; init; } = string.Empty;
    public string Lcd2      { get; init; } = string.Empty;
    public string Firmware  { get; init; } = string.Empty;
    public int    Build     { get; init; }
    public string Branding      { get; init; } = string.Empty;
    /// <summary>
    /// Starts at -1 so a board reporting zero sinks can be told apart from one that has not
    /// reported yet.
    /// </summary>
    public int    DebugLogSinks  { get; init; } = -1;     // -1 = not yet reported
}
