/*
 * Exposes the BRAKECROP stage of a text document as three bindable numbers and keeps them in sync
 * in both directions. Values are read from the text returned by the get delegate. Each edit to a
 * property rewrites that one parameter and passes the whole new text to the set delegate. The
 * preset commands and the ISafetyStage members derive or classify the maximum acceleration from
 * the soft-start-to-limit distance and a preset time.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Services;

namespace Galtevex.ViewModels;

/// <summary>
/// BRAKECROP: parametry soft-start (index 0), limit (index 1) a maximální zrychlení (index 2).
/// Presety počítají zrychlení z cílového času brzdění: <c>a = 2·(limit − softStart)/t²</c>.
/// </summary>
public partial class FilterBrakeCropVm : ObservableObject, ISafetyStage
{
    /// <summary>
    /// Section name used by every FilterValues lookup and update; all three parameters are stored
    /// under it.
    /// </summary>
    private const string StageName = "BRAKECROP";

    private readonly Func<string> _get;
    private readonly Action<string> _set;
    private readonly bool _init;
    /// <summary>
    /// True only while Refresh copies document values into the properties, so their change handlers
    /// do not write those same values back.
    /// </summary>
    private bool _refreshing;
    private bool _present;

    /// <summary>
    /// Each field generates a public property whose change handler below writes the new value to
    /// the matching document parameter.
    /// </summary>
    [ObservableProperty] private double _softStart;
    [ObservableProperty] private double _limit;
    [ObservableProperty] private double _maxAccel;

    public bool Present
    {
        get => _present;
        private set => SetProperty(ref _present, value);
    }

    /// <summary>
    /// Preset times are read from SafetyPresetValues on every access, not cached.
    /// </summary>
    private static double TSoft=> SafetyPresetValues.BrakeComfortSec;
    private static double TMedium=>SafetyPresetValues.BrakeBalancedSec;
    private static double THard=>SafetyPresetValues.BrakeSportSec;

    /// <summary>Obnoví troje (souborový index 0, 1, 2) a <c>Present</c> z právě načteného dokumentu.</summary>
    public void Refresh()
    {
        _refreshing=true;
        Present = FilterValues.Has(_get(),StageName);
        SoftStart=FilterValues.Param(_get(),StageName,0);
        Limit=FilterValues.Param(_get(),StageName,1);
        MaxAccel=FilterValues.Param(_get(),StageName,2);
        _refreshing=false;
    }


    /// <summary>
    /// Assigns backing fields directly, bypassing the generated setters, so no change handlers run
    /// and nothing is written during construction; _init is set last.
    /// </summary>
    public FilterBrakeCropVm(Func<string> get, Action<string> set)
    {
        _get = get; _set = set;
        _present = FilterValues.Has(get(), StageName);
        _softStart   = FilterValues.Param(get(), StageName, 0);
        _limit  = FilterValues.Param(get(), StageName, 1);
        _maxAccel  = FilterValues.Param(get(), StageName, 2);
        _init = true;
    }

    private void Write(int idx, double v)
    {
        // Edits are dropped while constructing, while refreshing, or while the stage is absent.
        if (!_init || _refreshing || !Present) return;
        // Takes the document text current at write time and hands the whole updated text to the
        // set delegate.
        _set(FilterValues.SetParam(_get(), StageName, idx, v));
    }

    /// <summary>
    /// The generated setters call these only when the value actually changes, so assigning the same
    /// value again writes nothing.
    /// </summary>
    partial void OnSoftStartChanged(double value) => Write(0, value);
    partial void OnLimitChanged(double value)  => Write(1, value);
    partial void OnMaxAccelChanged(double value)  => Write(2, value);

    [RelayCommand]
    private void PresetSoft() => ApplyHardness(TSoft);

    [RelayCommand]
    private void PresetMedium() => ApplyHardness(TMedium);

    [RelayCommand]
    private void PresetHard() => ApplyHardness(THard);

    [RelayCommand]
    private void SoftStart80()
    {
        if (!Present) return;
        // Rounds to a whole number, e.g. Limit 57 gives 45.6, stored as 46. MaxAccel is not
        // recomputed, so Classify may then report Custom.
        SoftStart = Math.Round(0.8 * Limit);
    }

    /// <summary><c>a = 2·d/t²</c>, obráceně od časového vzorce
    /// (<c>t = √(2·d/a)</c>), kde <c>d = Limit − SoftStart</c> a <c>t</c> je čas presetu
    /// <see cref="TSoft"/>/<see cref="TMedium"/>/<see cref="THard"/>.</summary>
    private void ApplyHardness(double t)
    {
        if (!Present) return;
        // Worked example: Limit 100, SoftStart 80 and t 2 give d 20 and a = 2·20/4 = 10. A zero or
        // negative distance or time leaves MaxAccel unchanged.
        double d = Limit - SoftStart;
        if (d <= 0 || t <= 0) return;
        MaxAccel = Math.Round(2 * d / (t * t));
    }

    /// <summary>Co by <c>maxAccel</c> bylo u daného cíleného času; <c>null</c>, není-li dráha nebo čas kladný.</summary>
    private double? ExpectedAccel(double t)
    {
        double d = Limit - SoftStart;
        // The negated comparisons also reject NaN distances or times.
        if (!(d > 0) || !(t > 0)) return null;
        return Math.Round(2d * d / (t * t));
    }

    HardnessLevel ISafetyStage.Classify()
    {
        // Levels are tried as Comfort, Balanced, then Sport, so when two expected accelerations
        // are near MaxAccel the earlier level wins.
        if (!Present) return HardnessLevel.None;
        if (ExpectedAccel(TSoft) is { } aComfort && Hardness.Near(MaxAccel, aComfort)) return HardnessLevel.Comfort;
        if (ExpectedAccel(TMedium)  is { } aBalanced && Hardness.Near(MaxAccel, aBalanced)) return HardnessLevel.Balanced;
        if (ExpectedAccel(THard)  is { } aSport && Hardness.Near(MaxAccel, aSport)) return HardnessLevel.Sport;
        return HardnessLevel.Custom;
    }

    void ISafetyStage.ApplyLevel(HardnessLevel level)
    {
        // None and Custom fall through unchanged; the Present check happens inside ApplyHardness.
        switch (level)
        {
            case HardnessLevel.Comfort: ApplyHardness(TSoft); break;
            case HardnessLevel.Balanced:  ApplyHardness(TMedium); break;
            case HardnessLevel.Sport: ApplyHardness(THard); break;
        }
    }

    /// <summary>
    /// Invariant culture with up to three decimals, e.g. 12.5 gives a=12.5.
    /// </summary>
    string ISafetyStage.CurrentText => "a=" + MaxAccel.ToString("0.###", CultureInfo.InvariantCulture);
}
