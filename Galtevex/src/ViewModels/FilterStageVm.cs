/*
 * Binds single values and a min/max pair of a filter chain string to editable properties.
 * FilterStageVm and FilterRangeVm read the chain through a getter delegate and parse their block
 * with FilterValues. On each user edit they write a rewritten chain back through a setter
 * delegate. Refresh re-reads the chain after it changed elsewhere, without writing back. Preset
 * values live as mutable statics in SafetyPresetValues and are read through delegates at call
 * time, and Hardness.Near decides which preset the current value matches.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Services;
using System.Globalization;

namespace Galtevex.ViewModels;

internal static class Hardness
{
    /// <summary>
    /// The tolerance is 0.1 % of |b| but at least 0.5. For b = 4000 it is 4, so 4003 matches; for b
    /// = 80 it is 0.5, so 80.6 does not.
    /// </summary>
    public static bool Near(double a, double b) => Math.Abs(a - b) <= Math.Max(0.5, Math.Abs(b) * 0.001);
}

/// <summary>
/// Shared preset values (single source used by the safety presets AND the
/// per-stage preset buttons so they never diverge).
/// </summary>
public static class SafetyPresetValues
{
    public const double DefSoftCropComfortMs = 500, DefSoftCropBalancedMs = 200, DefSoftCropSportMs = 80;  // ms
    public const double DefBrakeComfortMs = 60, DefBrakeBalancedMs = 30, DefBrakeSportMs = 15;              // ms
    public const double DefAccelComfort = 1000, DefAccelBalanced = 4000, DefAccelSport = 8000;              // mm/s²
    public const double DefSpikeOnJerkComfort = 1500, DefSpikeOnJerkBalanced = 3000, DefSpikeOnJerkSport = 6000; // mm/s³
    public const double DefSpikeSmoothComfort = 2000, DefSpikeSmoothBalanced = 1500, DefSpikeSmoothSport = 500;  // ms
    public const double DefSpikeDecayComfort = 1000, DefSpikeDecayBalanced = 500, DefSpikeDecaySport = 200;       // ms

    /// <summary>
    /// The adjustable values start at the Def constants, which stay available as the defaults.
    /// Readers fetch them through delegates, so a change applies to the next preset press or
    /// classification.
    /// </summary>
    public static double SoftCropComfortMs { get; set; } = DefSoftCropComfortMs;
    public static double SoftCropBalancedMs { get; set; } = DefSoftCropBalancedMs;
    public static double SoftCropSportMs { get; set; } = DefSoftCropSportMs;
    public static double BrakeComfortMs { get; set; } = DefBrakeComfortMs;
    public static double BrakeBalancedMs { get; set; } = DefBrakeBalancedMs;
    public static double BrakeSportMs { get; set; } = DefBrakeSportMs;
    /// <summary>
    /// Seconds views of the brake times; 30 ms gives 0.03.
    /// </summary>
    public static double BrakeComfortSec => BrakeComfortMs / 1000.0;
    public static double BrakeBalancedSec => BrakeBalancedMs / 1000.0;
    public static double BrakeSportSec => BrakeSportMs / 1000.0;

    public static double AccelComfort { get; set; } = DefAccelComfort;
    public static double AccelBalanced { get; set; } = DefAccelBalanced;
    public static double AccelSport { get; set; } = DefAccelSport;
    public static double SpikeOnJerkComfort { get; set; } = DefSpikeOnJerkComfort;
    public static double SpikeOnJerkBalanced { get; set; } = DefSpikeOnJerkBalanced;
    public static double SpikeOnJerkSport { get; set; } = DefSpikeOnJerkSport;
    public static double SpikeSmoothComfort { get; set; } = DefSpikeSmoothComfort;
    public static double SpikeSmoothBalanced { get; set; } = DefSpikeSmoothBalanced;
    public static double SpikeSmoothSport { get; set; } = DefSpikeSmoothSport;
    public static double SpikeDecayComfort { get; set; } = DefSpikeDecayComfort;
    public static double SpikeDecayBalanced { get; set; } = DefSpikeDecayBalanced;
    public static double SpikeDecaySport { get; set; } = DefSpikeDecaySport;
}

/// <summary>
/// Liest/setzt einen Filter-Stage und HAT eigene Werte (optional Preset-Knöpfe
/// + Klemmung).
/// </summary>
public partial class FilterStageVm : ObservableObject, ISafetyStage
{
    /// <summary>
    /// _get returns the current chain and _set stores a rewritten one, so the stage never keeps its
    /// own copy of the chain string.
    /// </summary>
    private readonly Func<string> _get;
    private readonly Action<string> _set;
    private readonly string _stage;
    /// <summary>
    /// _scale converts chain units to displayed units: Value is the chain value divided by _scale,
    /// and writes multiply back.
    /// </summary>
    private readonly double _scale;
    private readonly bool _all; // setzt alle Parameter
    private readonly bool _clamp;
    private readonly double _min, _max;
    private readonly Func<double>? _presetSoft, _presetMedium, _presetHard;
    private bool _refreshing;
    private bool _present;
    public bool Present
    {
        get => _present;
        private set => SetProperty(ref _present, value);
    }

    /// <summary>
    /// Factory for the ACCLIMIT stage: unscaled, only parameter 0, no clamping, with presets taken
    /// live from the Accel values.
    /// </summary>
    public static FilterStageVm
        AccLimit(Func<string> get, Action<string> set) =>
        new FilterStageVm(get, set, "ACCLIMIT", 1.0, all: false, presetSoft: () => SafetyPresetValues.AccelComfort, presetMedium: () => SafetyPresetValues.AccelBalanced, presetHard: () => SafetyPresetValues.AccelSport);

    [ObservableProperty]
    private double _value;
    /// <summary>Guard: no feedback writes while the block is being filled from the chain.</summary>
    private readonly bool _init;
    public string Stage => _stage; // key of the stage for per-block policies

    public bool HasPresets => _presetSoft != null; // UI hint: disable preset buttons for stages without presets

    public FilterStageVm(Func<string> get, Action<string> set, string stage, double scale = 1.0, bool all = false,
        double clampMin = 0, double clampMax = 0,
        Func<double>? presetSoft = null, Func<double>? presetMedium = null, Func<double>? presetHard = null)
    {
        _get = get;
        _set = set;
        _stage = stage;
        // A non-positive scale falls back to 1.0, which keeps the divisions by _scale defined.
        _scale = scale > 0 ? scale : 1.0;
        _all = all;
        // Clamping is on only for a real range. The default 0..0 leaves values unclamped and
        // unrounded.
        _clamp = clampMin < clampMax;
        _min = clampMin;
        _max = clampMax;
        _presetSoft = presetSoft;
        _presetMedium = presetMedium;
        _presetHard = presetHard;
        _present = FilterValues.Has(get(), stage);
        var raw = FilterValues.Param(get(), stage, 0, 1.0) / _scale;
        // With clamping the value is rounded first; a range of 1..10 and a chain value of 12.4
        // gives 10. The field is assigned directly, so nothing is written back during
        // construction.
        _value = _clamp ? Math.Clamp(Math.Round(raw), _min, _max) : raw;
        _init = true;
    }

    /// <summary>Read the block state from the chain again (after a save to the backend).</summary>
    public void Refresh()
    {
        Present = FilterValues.Has(_get(), _stage);
        var raw = FilterValues.Param(_get(), _stage, 0, 1.0) / _scale;
        // Uses the same rounding and clamping as the constructor, so a refreshed value matches a
        // freshly built one.
        var v = _clamp ? Math.Clamp(Math.Round(raw), _min, _max) : raw;
        _refreshing = true; // do not write the chain back!
        Value = v;
        _refreshing = false;
    }

    public void Scale(double factor)
    {
        // Absent stages and non-positive factors are ignored. For example, 200 times 1.5 gives
        // 300, which the Value setter then writes to the chain.
        if (!Present || factor <= 0)
            return;
        var v = Value * factor;
        Value = _clamp ? Math.Clamp(Math.Round(v), _min, _max) : v;
    }

    [RelayCommand]
    private void PresetSoft()
    {
        // Preset values are assigned as they are, without the rounding and clamping used when
        // reading.
        if (Present && _presetSoft != null)
            Value = _presetSoft();
    }

    [RelayCommand]
    private void PresetMedium()
    {
        if (Present && _presetMedium != null)
            Value = _presetMedium();
    }

    [RelayCommand]
    private void PresetHard()
    {
        if (Present && _presetHard != null)
            Value = _presetHard();
    }

    // ── ISafetyStage for the safety presets ──
    HardnessLevel ISafetyStage.Classify()
    {
        if (!Present || !HasPresets)
            return HardnessLevel.None;
        // Checks Comfort, then Balanced, then Sport. The first preset within Hardness.Near
        // tolerance wins, and anything else is Custom.
        if (Hardness.Near(Value, _presetSoft!()))
            return HardnessLevel.Comfort;
        if (Hardness.Near(Value, _presetMedium!()))
            return HardnessLevel.Balanced;
        if (Hardness.Near(Value, _presetHard!()))
            return HardnessLevel.Sport;
        return HardnessLevel.Custom;
    }

    void ISafetyStage.ApplyLevel(HardnessLevel level)
    {
        if (!Present || !HasPresets)
            return;
        // None and Custom map to no delegate, so the value stays unchanged.
        var f = level switch
        {
            HardnessLevel.Comfort => _presetSoft,
            HardnessLevel.Balanced => _presetMedium,
            HardnessLevel.Sport => _presetHard,
            _ => null,
        };
        if (f != null)
            Value = f(); // Value-Setter schreibt skaliert in die Kette
    }

    /// <summary>
    /// Uses invariant culture with up to three decimals; 0.25 gives "0.25" and 4000 gives "4000".
    /// </summary>
    string ISafetyStage.CurrentText => Value.ToString("0.###", CultureInfo.InvariantCulture);

    partial void OnValueChanged(double value)
    {
        // Skips writes during construction, during Refresh, and when the stage is absent from the
        // chain, since then there is no block to rewrite.
        if (!_init || _refreshing || !Present)
            return;
        // Converts back to chain units. With _all every parameter of the stage gets the same
        // value; otherwise only parameter 0 changes.
        var w = value * _scale;
        _set(_all
            ? FilterValues.SetAll(_get(), _stage, w)
            : FilterValues.SetParam(_get(), _stage, 0, w));
    }
}

/// <summary>Min/max block (crop) — both params always together via SetCrop.</summary>
public partial class FilterRangeVm : ObservableObject
{
    private readonly Func<string> _get;
    private readonly Action<string> _set;
    /// <summary>
    /// Optional callback that receives min and max after each chain write.
    /// </summary>
    private readonly Action<double, double>? _mirror;
    private readonly bool _init;
    private bool _refreshing;
    public bool Present
    {
        get => _present;
        private set => SetProperty(ref _present, value);
    }

    private bool _present;

    [ObservableProperty]
    private double _min;

    [ObservableProperty]
    private double _max;

    public FilterRangeVm(Func<string> get, Action<string> set, Action<double, double>? mirror = null)
    {
        _get = get;
        _set = set;
        _mirror = mirror;
        var crop = FilterValues.Crop(get());
        // Without a crop block the range stays absent, with Min and Max at 0.
        if (crop != null)
        {
            _present = true;
            (_min, _max) = crop.Value;
        }

        _init = true;
    }

    public void Refresh()
    {
        // Set before Min and Max change, so their change handlers do not write the chain back.
        _refreshing = true;
        var crop = FilterValues.Crop(_get());
        if (crop != null)
        {
            Present = true;
            (Min, Max) = crop.Value;
        }
        else
        {
            // Min and Max keep their last values when the crop block is gone; only Present
            // changes.
            Present = false;
        }

        _refreshing = false;
    }

    private void Write()
    {
        if (!Present)
            return;
        // SetCrop always gets both bounds together, so changing Min alone still writes the current
        // Max as well.
        _set(FilterValues.SetCrop(_get(), Min, Max));
        _mirror?.Invoke(Min, Max);
    }

    partial void OnMinChanged(double value)
    {
        // Setting Min and then Max from code writes the chain twice, once per property.
        if (_init && !_refreshing)
            Write();
    }

    partial void OnMaxChanged(double value)
    {
        if (_init && !_refreshing)
            Write();
    }
}
