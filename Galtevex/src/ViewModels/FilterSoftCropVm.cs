/*
 * Exposes the SOFTCROP stage of a text document as three bindable numbers and keeps them in sync
 * in both directions. Values come from the get delegate. Each changed property rewrites its
 * parameter and passes the full new text to the set delegate. Presets and ISafetyStage levels set
 * the time directly, and classification compares that time against the preset times.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Services;

namespace Galtevex.ViewModels;

/// <summary>
/// SOFTCROP: parametry soft-start (index 0), limit (index 1) a čas v ms (index 2).
/// Presety nastavují přímo čas.
/// </summary>
public partial class FilterSoftCropVm : ObservableObject, ISafetyStage
{
    private const string StageName = "SOFTCROP";

    private readonly Func<string> _get;
    private readonly Action<string> _set;
    private readonly bool _init;
    /// <summary>
    /// Set during Refresh so the change handlers do not echo loaded values back to the document.
    /// </summary>
    private bool _refreshing;
    private bool _present;

    [ObservableProperty] private double _softStart;
    [ObservableProperty] private double _limit;
    /// <summary>
    /// Time in milliseconds, stored as the third parameter.
    /// </summary>
    [ObservableProperty] private double _timeMs;

    public bool Present
    {
        get => _present;
        private set => SetProperty(ref _present, value);
    }

    private static double TSoft=> SafetyPresetValues.SoftCropComfortMs;
    private static double TMedium=>SafetyPresetValues.SoftCropBalancedMs;
    private static double THard=>SafetyPresetValues.SoftCropSportMs;

    /// <summary>Obnoví troje (souborový index 0, 1, 2) a <c>Present</c> z právě načteného dokumentu.</summary>
    public void Refresh()
    {
        _refreshing=true;
        Present = FilterValues.Has(_get(),StageName);
        SoftStart=FilterValues.Param(_get(),StageName,0);
        Limit=FilterValues.Param(_get(),StageName,1);
        TimeMs=FilterValues.Param(_get(),StageName,2);
        _refreshing=false;
    }

    /// <summary>
    /// Fills backing fields directly so construction triggers no writes; _init is set only after
    /// all three values are loaded.
    /// </summary>
    public FilterSoftCropVm(Func<string> get, Action<string> set)
    {
        _get = get; _set = set;
        _present = FilterValues.Has(get(), StageName);
        _softStart   = FilterValues.Param(get(), StageName, 0);
        _limit  = FilterValues.Param(get(), StageName, 1);
        _timeMs  = FilterValues.Param(get(), StageName, 2);
        _init = true;
    }

    private void Write(int idx, double v)
    {
        // Nothing is written while constructing, while refreshing, or while the SOFTCROP section
        // is absent.
        if (!_init || _refreshing || !Present) return;
        _set(FilterValues.SetParam(_get(), StageName, idx, v));
    }

    partial void OnSoftStartChanged(double value) => Write(0, value);
    partial void OnLimitChanged(double value)  => Write(1, value);
    /// <summary>
    /// Presets and ApplyLevel reach the document only through this handler, via the TimeMs setter.
    /// </summary>
    partial void OnTimeMsChanged(double value)  => Write(2, value);

    [RelayCommand]
    private void PresetSoft()
    {
        if (Present) TimeMs = TSoft;
    }

    [RelayCommand]
    private void PresetMedium()
    {
        if (Present) TimeMs = TMedium;
    }

    [RelayCommand]
    private void PresetHard()
    {
        if (Present) TimeMs = THard;
    }

    [RelayCommand]
    private void SoftStart80()
    {
        if (!Present) return;
        // Whole-number result, e.g. Limit 57 gives 45.6, stored as 46. Classify here looks only at
        // TimeMs, so this does not change the level.
        SoftStart = Math.Round(0.8 * Limit);
    }

    HardnessLevel ISafetyStage.Classify()
    {
        if (!Present) return HardnessLevel.None;
        // Comfort is tested first, then Balanced, then Sport, so when tolerances overlap the
        // earliest level wins; any other time is Custom.
        if (Hardness.Near(TimeMs, TSoft)) return HardnessLevel.Comfort;
        if (Hardness.Near(TimeMs, TMedium)) return HardnessLevel.Balanced;
        if (Hardness.Near(TimeMs, THard)) return HardnessLevel.Sport;
        return HardnessLevel.Custom;
    }

    void ISafetyStage.ApplyLevel(HardnessLevel level)
    {
        // None and Custom leave TimeMs as it is.
        if (!Present) return;
        switch (level)
        {
            case HardnessLevel.Comfort: TimeMs = TSoft; break;
            case HardnessLevel.Balanced: TimeMs = TMedium; break;
            case HardnessLevel.Sport: TimeMs = THard; break;
        }
    }

    /// <summary>
    /// Invariant formatting with up to three decimals, e.g. 250 gives 250 ms.
    /// </summary>
    string ISafetyStage.CurrentText => TimeMs.ToString("0.###", CultureInfo.InvariantCulture) + " ms";
}
