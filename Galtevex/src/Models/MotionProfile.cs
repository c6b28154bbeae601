/*
 * Data classes for a stored profile and its GUI data, shaped for System.Text.Json. Each collection
 * and nested settings object is created per instance, so a profile read from JSON that lacks those
 * properties still has usable empty values. A profile pairs typed settings with an untyped
 * MotionConfig JSON tree. ProfileSnapshot holds nullable copies of the same pieces with a
 * timestamp.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Galtevex.Models;

/// <summary>
/// A saved setup: hardware settings + game + an embedded MotionConfig document.
/// Unknown fields are preserved in <see cref="Extra"/>.
/// </summary>
public sealed class MotionProfile
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Each instance gets a new hyphenated GUID string, so two new profiles never share an Id.
    /// Deserialization overwrites it when the JSON carries one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = "Neues Profil";
    public string? Notes { get; set; } = "";

    /// <summary>
    /// Both stamps are taken in UTC at construction; nothing here updates ModifiedUtc when the
    /// profile changes.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

    public int GameId { get; set; }
    public bool IsPreset { get; set; }
    public bool IsReadOnly { get; set; }
    public HardwareConfig? Hardware { get; set; }
    public EffectsConfig? Effects { get; set; }
    public bool OpenXrEnabled { get; set; }

    public ProfileGuiSettings Gui { get; set; } = new();

    public JsonObject MotionConfig { get; set; } = new();

    /// <summary>
    /// On read, System.Text.Json places each property without a matching member here. On write, it
    /// emits them again next to the known ones.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> Extra { get; set; } = new();
}

public sealed class ProfileGuiSettings
{
    public List<AxisDisplay> Axes { get; set; } = new();
    public TelemetryPrefs Telemetry { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public InputLimitDefaults InputLimits { get; set; } = new();
    public double TuningCurveFactor { get; set; } = 2.5;
    public double WashoutCurveFactor { get; set; } = 40.0;
    public SafetyPresets SafetyPresets { get; set; } = new();
}

/// <summary>
/// Each setting comes as Comfort, Balanced and Sport values. SoftCrop, Brake, SpikeSmooth and
/// SpikeDecay fall from Comfort to Sport (SoftCrop 500, 200, 80), while Accel and SpikeOnJerk rise
/// (Accel 1000, 4000, 8000).
/// </summary>
public sealed class SafetyPresets
{
    public double SoftCropComfortMs { get; set; } = 500;
    public double SoftCropBalancedMs { get; set; } = 200;
    public double SoftCropSportMs { get; set; } = 80;
    public double BrakeComfortMs { get; set; } = 60;
    public double BrakeBalancedMs { get; set; } = 30;
    public double BrakeSportMs { get; set; } = 15;
    public double AccelComfort { get; set; } = 1000;
    public double AccelBalanced { get; set; } = 4000;
    public double AccelSport { get; set; } = 8000;
    public double SpikeOnJerkComfort { get; set; } = 1500;
    public double SpikeOnJerkBalanced { get; set; } = 3000;
    public double SpikeOnJerkSport { get; set; } = 6000;
    public double SpikeSmoothComfort { get; set; } = 2000;
    public double SpikeSmoothBalanced { get; set; } = 1500;
    public double SpikeSmoothSport { get; set; } = 500;
    public double SpikeDecayComfort { get; set; } = 1000;
    public double SpikeDecayBalanced { get; set; } = 500;
    public double SpikeDecaySport { get; set; } = 200;
}

public sealed class InputLimitDefaults
{
    public double Accel { get; set; } = 50;
    public double Velocity { get; set; } = 60;
    public double Angle { get; set; } = 180;
    public double Rate { get; set; } = 30;
}

public sealed class AxisDisplay
{
    public int AxisId { get; set; }
    /// <summary>
    /// Stored as a hex string, with #3080E0 as the default.
    /// </summary>
    public string Color { get; set; } = "#3080E0";
    public bool PinnedInTelemetry { get; set; }
    public bool Visible { get; set; } = true;
}

public sealed class TelemetryPrefs
{
    public double HistorySeconds { get; set; } = 5;
    public bool ShowInputs { get; set; } = true;
    public bool ShowOutputs { get; set; } = true;
}

public sealed class ProfileSnapshot
{
    public DateTime Ts { get; set; } = DateTime.UtcNow;
    public string Name { get; set; } = "";
    public JsonObject? MotionConfig { get; set; }
    public HardwareConfig? Hardware { get; set; }
    public ProfileGuiSettings? Gui { get; set; }
}
