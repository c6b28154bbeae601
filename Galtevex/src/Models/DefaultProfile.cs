/*
 * Plain settable data classes with defaults. A default profile holds a name, notes, optional
 * hardware, GUI settings and a raw motion-config JSON tree, and an effects bundle groups engine,
 * road-texture and turbulence settings. Each nested object and list gets its own instance from its
 * initializer, so two instances never share them, and none is null unless a caller assigns null.
 * The three effect classes follow one pattern: an Enabled flag off by default, frequency and
 * amplitude tuning values, and two integer id lists that start empty.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Galtevex.Models;

public sealed class DefaultProfile
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Nullable, but the initializer gives an empty string, so it is null only when assigned null.
    /// </summary>
    public string? Description { get; set; } = "";
    public string? Notes { get; set; } = "";
    /// <summary>
    /// Left null until assigned, because no default hardware block is created.
    /// </summary>
    public HardwareConfig? Hardware { get; set; }
    public ProfileGuiSettings Gui { get; set; } = new();
    public bool OpenXrEnabled { get; set; }
    /// <summary>
    /// Untyped JSON, so any structure can be held; it starts as an empty object.
    /// </summary>
    public JsonObject MotionConfig { get; set; } = new();
}

public sealed class EffectsConfig
{
    public EngineEffectConfig Engine { get; set; } = new();
    public RoadTextureEffectConfig RoadTexture { get; set; } = new();
    public TurbulenceEffectConfig Turbulence { get; set; } = new();
}

/// <summary>Wind turbulence: low-frequency filtered noise on the output axes.</summary>
public sealed class TurbulenceEffectConfig
{
    public bool Enabled { get; set; }
    public double RateHz { get; set; } = 3.0;
    public double RefSpeed { get; set; } = 60.0;
    public int Octaves { get; set; } = 4;
    public double GustCornerHz { get; set; } = 2.0;
    public double MaxHz { get; set; } = 120.0;
    public int Seed { get; set; } = 1;
    public double TranslationalMm { get; set; } = 6.0;
    public double RotationalDeg { get; set; } = 1.5;
    public double PreviewSpeed { get; set; } = 60.0;
    public List<int> OwnedForceIds { get; set; } = [];
    public List<int> OwnedAxisIds { get; set; } = [];
}

/// <summary>Road / surface texture.</summary>
public sealed class RoadTextureEffectConfig
{
    public bool Enabled { get; set; }
    public double RateHz { get; set; } = 15.0;
    public double RefSpeed { get; set; } = 100.0;
    public double MaxHz { get; set; } = 120.0;
    public int Octaves { get; set; } = 3;
    public double SuspensionHz { get; set; } = 12.0;
    public double SuspensionQ { get; set; } = 0.7;
    public int Seed { get; set; } = 1;
    public double TranslationalMm { get; set; } = 2.0;
    public double RotationalDeg { get; set; } = 0.4;
    public double PreviewSpeed { get; set; } = 100.0;
    public List<int> OwnedForceIds { get; set; } = [];
    public List<int> OwnedAxisIds { get; set; } = [];
}

/// <summary>Engine low-frequency forces.</summary>
public sealed class EngineEffectConfig
{
    public bool Enabled { get; set; }
    public MotorType MotorType { get; set; } = MotorType.LongitudinalInline;
    public int Cylinders { get; set; } = 4;
    public int Strokes { get; set; } = 4;
    public double SmoothAtRpm { get; set; } = 6500.0;
    public int Divider { get; set; } = 8;
    public double MaxHz { get; set; } = 30.0;
    public double TranslationalMm { get; set; } = 0.5;
    public double RotationalDeg { get; set; } = 1.0;
    public double PreviewRpm { get; set; } = 2500.0;
    public List<int> OwnedForceIds { get; set; } = [];
    public List<int> OwnedAxisIds { get; set; } = [];
}
