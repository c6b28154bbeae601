/*
 * Plain mirror classes for a stats report: a session summary, per-channel and per-force
 * statistics, and recommendations. Each non-nullable nested object and list starts non-null, so
 * readers can reach them without null checks unless null is assigned. The nullable parts
 * (histogram, limiter, crest, limiter axes, recommendation slot and name) can be absent.
 */
using System.Collections.Generic;

namespace Galtevex.Models;

/// <summary>Mirror of the stats schema (motion-usage diagnostics).</summary>
public sealed class StatsReport
{
    public int Schema { get; set; }
    public bool Active { get; set; }
    public StatsSession Session { get; set; } = new();
    public List<StatsChannel> Channels { get; set; } = [];
    public List<StatsForce> Forces { get; set; } = [];
    public List<StatsRecommendation> Recommendations { get; set; } = [];
}

public sealed class StatsSession
{
    /// <summary>
    /// Starts at -1 rather than 0 until a value is assigned.
    /// </summary>
    public int GameId { get; set; } = -1;
    public string Game { get; set; } = "";
    public double Seconds { get; set; }
    public long Samples { get; set; }
    public double UpdateHz { get; set; }
    public string Mode { get; set; } = "";
}

/// <summary>
/// One shape of summary values, reused for the level, rate, acceleration and jerk of channels and
/// the level and rate of forces.
/// </summary>
public sealed class StatsMoments
{
    public long N { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Mean { get; set; }
    public double Rms { get; set; }
    public double Std { get; set; }
    public double Peak { get; set; }
}

public sealed class StatsLimit
{
    public bool Active { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
}

public sealed class StatsChannel
{
    public int Index { get; set; }
    public int Slot { get; set; }
    public string Sink { get; set; } = "";
    public string Label { get; set; } = "";
    public string Unit { get; set; } = "";
    public bool Dof { get; set; }
    public StatsLimit Limit { get; set; } = new();
    public StatsMoments Level { get; set; } = new();
    public StatsMoments Rate { get; set; } = new();
    public StatsMoments Accel { get; set; } = new();
    public StatsMoments Jerk { get; set; } = new();
    public double UtilizationPct { get; set; }
    public double ClipPct { get; set; }
    public double BiasPct { get; set; }
    /// <summary>
    /// A plain string starting as "na" rather than an enum, so any value the data carries is kept.
    /// </summary>
    public string Verdict { get; set; } = "na";
    public double EnergyPct { get; set; }
    /// <summary>
    /// Optional histogram counts. HistLo and HistHi are separate non-nullable numbers that stay 0
    /// when nothing sets them, whether or not Hist is present.
    /// </summary>
    public List<int>? Hist { get; set; }
    public double HistLo { get; set; }
    public double HistHi { get; set; }
    public StatsLimiter? Limiter { get; set; }
    public StatsCrest? Crest { get; set; }
}

public sealed class StatsCrest
{
    public double Rate { get; set; }
    public double Accel { get; set; }
    public double Jerk { get; set; }
}

/// <summary>
/// Either axis may be null independently of the other.
/// </summary>
public sealed class StatsLimiter
{
    public StatsLimiterAxis? Speed { get; set; }
    public StatsLimiterAxis? Accel { get; set; }
}

public sealed class StatsLimiterAxis
{
    public double Limit { get; set; }
    public double HitPct { get; set; }
    public long Hits { get; set; }
    public double OverMax { get; set; }
    public double OverMean { get; set; }
}

public sealed class StatsForce
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public string Band { get; set; } = "";
    public StatsMoments Level { get; set; } = new();
    public StatsMoments Rate { get; set; } = new();
    /// <summary>
    /// RateCrest and Spiky sit directly on the force, whereas channels carry crest values in the
    /// optional StatsCrest object.
    /// </summary>
    public double RateCrest { get; set; }
    public bool Spiky { get; set; }
}

public sealed class StatsRecommendation
{
    public int Index { get; set; }
    public int? Slot { get; set; }
    public string Target { get; set; } = "";
    public string? Name { get; set; }
    public string Label { get; set; } = "";
    public string Issue { get; set; } = "";
    public string Metric { get; set; } = "";
    public string Suggest { get; set; } = "";

    /// <summary>
    /// Value is a double, while DeltaPct is an integer percentage.
    /// </summary>
    public double Value { get; set; }
    public int DeltaPct { get; set; }
}
