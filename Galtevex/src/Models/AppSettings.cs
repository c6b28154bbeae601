using System.Collections.Generic;

namespace Galtevex.Models;

/// <summary>Local client state (last selections, window size).</summary>
public sealed class AppSettings
{
    /// <summary>
    /// These defaults apply when a setting is missing from the stored file.
    /// </summary>
    public string Theme { get; set; } = "dark";
    public string Language { get; set; } = "en";
    public int? LastGameId { get; set; }
    public string? LastProfileId { get; set; }
    public bool AutoLoadOnConnect { get; set; } = true;
    public bool StartMinimized { get; set; }
    public bool ShowAllProfiles { get; set; } = true;
    public bool ExpertMode { get; set; }
    public bool TuningSimple { get; set; } = true;
    /// <summary>
    /// Zoom is a scale factor, where 1.0 means 100 %.
    /// </summary>
    public double Zoom { get; set; } = 1.0;
    public bool ZoomEnabled { get; set; } = true;
    public double DebugConsoleHeight { get; set; } = 120;
    public bool DebugConsoleVisible { get; set; } = true;
    /// <summary>Shows what the rig receives rather than the source. Default true.</summary>
    public bool TrueMotionOutput { get; set; } = true;
    public double SourceRawWidth { get; set; } = 400;
    public double SourceTopHeight { get; set; } = 216;
    public double FlowPlusDockHeight { get; set; } = 280;
    /// <summary>Statistics thresholds (percent calibration).</summary>
    public StatsTuning Stats { get; set; } = new();

    public GeneratorSettings Generator { get; set; } = new();
    public RecordPlaybackSettings RecordPlayback { get; set; } = new();
    public SpikeLabSettings SpikeLab { get; set; } = new();
    /// <summary>Dismissed one-time hints.</summary>
    public List<string> DismissedHints { get; set; } = [];
    /// <summary>The source-type hint was dismissed.</summary>
    public bool UntestedSourceHintDismissed { get; set; }
    /// <summary>Show the IMU latency measurement. Default off.</summary>
    public bool EnableImuLatency { get; set; }

    /// <summary>Community author handle used to mark own entries.</summary>
    public string? CommunityAuthorHandle { get; set; }
    public bool CommunityOnlyMyRig { get; set; }
    /// <summary>
    /// Base address of the licence server (activate.php, entitlement.php, entitlement_lan.php,
    /// refresh.php); while unset no licence request is sent and activation is refused.
    /// </summary>
    public string? LicenseServerUrl { get; set; }
}

/// <summary>
/// Adjustable statistics thresholds, calibrated in percent.
/// </summary>
public sealed class StatsTuning
{
    /// <summary>
    /// The values are percentages, so 3 means 3 %. SpikeCrest and JerkCrest are crest ratios, not
    /// percentages.
    /// </summary>
    public double ClipWarnPct { get; set; } = 3;
    public double UnderPct { get; set; } = 55;
    public double TargetUtilPct { get; set; } = 85;
    public double BiasWarnPct { get; set; } = 12;
    public double SpikeCrest { get; set; } = 6;
    public double AccelTightPct { get; set; } = 8;
    public double AccelLoosePct { get; set; } = 0.5;
    public double JerkCrest { get; set; } = 10;
}

public sealed class GeneratorSettings
{
    public bool OnGround { get; set; }
    public List<GeneratorForceSetting> Forces { get; set; } = [];
}

public sealed class RecordPlaybackSettings
{
    public string? LastFolder { get; set; }
    public bool Loop { get; set; }
    /// <summary>
    /// The interval is in milliseconds. 20 ms gives 50 samples per second.
    /// </summary>
    public int IntervalMs { get; set; } = 20;
    /// <summary>
    /// Speed is a multiplier, where 1.0 means real time.
    /// </summary>
    public double Speed { get; set; } = 1.0;
}

public sealed class SpikeLabSettings
{
    public double AmpAccel { get; set; } = 0.5;
    public double AmpRate { get; set; } = 15;
    public double AmpOther { get; set; } = 1;
    /// <summary>
    /// PulseSec and IntervalSec are both in seconds, so the defaults give a 1 s pulse every 3 s.
    /// </summary>
    public double PulseSec { get; set; } = 1;
    public double IntervalSec { get; set; } = 3;
    public bool Alternate { get; set; } = true;
    public int PulseWaveIndex { get; set; }
    public bool IntervalOn { get; set; }
    public double RefAmplitude { get; set; }
    /// <summary>
    /// RefPeriodSec is the reference wave's period in seconds.
    /// </summary>
    public double RefPeriodSec { get; set; } = 1;
}

/// <summary>Local favorite + auto-load profile per game.</summary>
public sealed class GameEntry
{
    public int GameId { get; set; }
    public bool IsFavorite { get; set; }
    public string? AutoLoadProfileId { get; set; }
    /// <summary>Profile ids in custom order.</summary>
    public List<string> ProfileOrder { get; set; } = [];
}

public sealed class GeneratorForceSetting
{
    public int Force { get; set; }
    public bool Enabled { get; set; }
    public int Wave { get; set; }
    public double Amplitude { get; set; }
    /// <summary>
    /// PeriodSec is the wave period in seconds. A default of 1 gives 1 Hz.
    /// </summary>
    public double PeriodSec { get; set; } = 1;
    /// <summary>
    /// PhaseDeg is the phase offset in degrees.
    /// </summary>
    public double PhaseDeg { get; set; }
}
