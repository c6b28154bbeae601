namespace TaldaLor.RigLink;

/// <summary>Allowed range and start value of one rig level (the dashboard sliders' bounds).</summary>
public readonly record struct LevelRange(int Min, int Max, int Default)
{
    public int Clamp(int value) => Math.Clamp(value, Min, Max);
}

/// <summary>Ranges of the levels the rig reports on ids 48, 64, 67 and 68.</summary>
public static class RigRanges
{
    public static readonly LevelRange Gain = new(1, 40, 10);
    public static readonly LevelRange Filter = new(1, 200, 75);
    public static readonly LevelRange SpikeLevel = new(1, 60, 24);
    public static readonly LevelRange SpikeWindow = new(1, 60, 24);
}
