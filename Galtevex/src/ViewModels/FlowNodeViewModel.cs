using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using Galtevex.Models;
using Galtevex.Services;

namespace Galtevex.ViewModels;

/// <summary>A named axis the combine formula can reference in CHANNEL().</summary>
public sealed class FlowDof
{
    public string Name => Axis.Name;
    public CfAxis Axis { get; }
    public FlowDof(CfAxis axis) => Axis = axis;
}

/// <summary>
/// One data-flow source node: a raw input with its filter stages and its combined-id destination;
/// selection drives the highlight of the whole chain.
/// </summary>
public partial class FlowSourceNode : ObservableObject
{
    public int RawIndex { get; }
    public string Name { get; }
    public string Unit { get; }

    /// <summary>Destination Force for the combined id of this source; null if unmapped.</summary>
    public FlowForceNode? Combine { get; set; }

    public CfInput Input { get; }

    [ObservableProperty] private double _live;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _limitHit;
    [ObservableProperty] private double _barWidth;

    public FilterStageVm Gain { get; }            // GAIN — follows the filter text
    public FilterRangeVm Limit { get; }           // MINLIM/MAXLIM — follows the filter text
    public FilterBrakeCropVm BrakeCrop { get; }   // BRAKECROP — follows the filter text
    public FilterSoftCropVm SoftCrop { get; }     // SOFTCROP — follows the filter text
    public FilterSpikeLpVm SpikeLp { get; }       // SPIKELP — follows the filter text

    public FlowSourceNode(CfInput input, string name, string unit)
    {
        Input = input;
        RawIndex = input.RawForce;
        Name = name;
        Unit = unit;
        Gain = new FilterStageVm(() => input.InputFilter, f => input.InputFilter = f, "GAIN", 1, false, 0, 0);
        Limit = new FilterRangeVm(() => input.InputFilter, f => input.InputFilter = f);
        BrakeCrop = new FilterBrakeCropVm(() => input.InputFilter, f => input.InputFilter = f);
        SoftCrop = new FilterSoftCropVm(() => input.InputFilter, f => input.InputFilter = f);
        SpikeLp = new FilterSpikeLpVm(() => input.InputFilter, f => input.InputFilter = f);
        input.PropertyChanged += (_, e) =>
        {
            // All stage view models read the same InputFilter text, so one change must refresh
            // each of them.
            if (e.PropertyName == nameof(CfInput.InputFilter)) { Gain.Refresh(); Limit.Refresh(); BrakeCrop.Refresh(); SoftCrop.Refresh(); SpikeLp.Refresh(); }
        };
    }

    partial void OnLiveChanged(double value)
    {
        // Runs on every Live update and re-reads the current Limit stage, so limit edits take
        // effect on the next sample.
        LimitHit = FlowLimits.Hit(value, Limit);
        BarWidth = FlowLimits.Bar(value, 25);
    }
}

/// <summary>One data-flow Force node: the raw aggregate output of a twin Force (FZ…/MZ), fed by the sources above.</summary>
public partial class FlowForceNode : ObservableObject
{
    public int Index { get; }
    public CfForce Force { get; }
    public string Name { get; }
    public int InputCount { get; }

    [ObservableProperty] private double _live;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private double _barWidth;

    public FlowForceNode(CfForce force, int index)
    {
        Force = force;
        Index = index;
        Name = force.Name;
        // Counted once at construction; inputs added later are not reflected.
        InputCount = force.Inputs.Count;
    }

    partial void OnLiveChanged(double value) => BarWidth = FlowLimits.Bar(value, 25);
}

/// <summary>
/// One data-flow Pose node: a post-combine ground/air axis. Its pose-filter chain — Gain, Smoothness,
/// Washout — drives the filter-impact curves.
/// </summary>
public partial class FlowPoseNode : ObservableObject
{
    public const double CurveW = 150, CurveH = 40;

    private readonly CfAxis _axis;
    private readonly bool _ground;
    private readonly double _smoothFactor, _washFactor;

    public int Index { get; }
    public int AxisId => _axis.Id;
    public bool IsCoFeed { get; set; }
    public string Name { get; }
    public FilterStageVm Gain { get; }
    public FilterStageVm Smoothness { get; }
    public FilterStageVm Washout { get; }

    /// <summary>The chain this node shows — re-reads the axis's current filter on change.</summary>
    public string PoseFilter
    {
        get => _ground ? _axis.Ground : _axis.Air;
        set { if (_ground) _axis.Ground = value; else _axis.Air = value; }
    }

    [ObservableProperty] private double _live;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private double _barWidth;
    [ObservableProperty] private List<Point> _smoothCurve = new();
    [ObservableProperty] private List<Point> _washCurve = new();

    public FlowPoseNode(CfAxis axis, int index, bool ground, double smoothFactor, double washFactor)
    {
        _axis = axis;
        _ground = ground;
        Index = index;
        Name = axis.Name;
        // Given factors are used when present; otherwise fixed fallbacks apply
        _smoothFactor = smoothFactor > 0 ? smoothFactor : 2.5;
        _washFactor = washFactor > 0 ? washFactor : CurveH;
        string? Filter() => ground ? axis.Ground : axis.Air;
        void Set(string s) { if (ground) axis.Ground = s; else axis.Air = s; }
        Gain = new FilterStageVm(Filter, Set, "GAIN", 1, false, 0, 0);
        Smoothness = new FilterStageVm(Filter, Set, "EMALP", _smoothFactor, true, 1, 100);
        Washout = new FilterStageVm(Filter, Set, "EMAHP", _washFactor, true, 1, 100);
        axis.PropertyChanged += (_, e) =>
        {
            // Only the filter this node shows (Ground or Air) triggers a refresh, so editing the
            // other one leaves the curves unchanged.
            if (e.PropertyName == (_ground ? nameof(CfAxis.Ground) : nameof(CfAxis.Air)))
            { OnPropertyChanged(nameof(PoseFilter)); Gain.Refresh(); Smoothness.Refresh(); Washout.Refresh(); RecalcCurves(); }
        };
        // Builds the curves once here, since no change event fires before the first edit.
        RecalcCurves();
    }

    /// <summary>
    /// Recomputes the filter-impact curves: the step response of the chained EMA stages,
    /// iterated 15 samples per column.
    /// </summary>
    private void RecalcCurves()
    {
        var f = PoseFilter ?? "";
        // Stage count is taken from how many EMALP( calls appear in the text, but every stage uses
        // the same slider strength; the strength is Value times _smoothFactor, or 0 (a flat curve)
        // when the stage is absent.
        SmoothCurve = StepCurve(true, Regex.Matches(f, @"\bEMALP\(").Count, Smoothness.Present ? Smoothness.Value * _smoothFactor : 0);
        WashCurve = StepCurve(false, Regex.Matches(f, @"\bEMAHP\(").Count, Washout.Present ? Washout.Value * _washFactor : 0);
    }

    /// <summary>
    /// Runs a unit step through the chained EMA stages and returns n points scaled to CurveW x
    /// CurveH; y is clamped to 0..1 and mapped to pixel rows 2..38, so 1 is drawn at the top.
    /// </summary>
    private static List<Point> StepCurve(bool lowpass, int stages, double strength)
    {
        const int n = 100, steps = 15;
        double Px(int m) => m / (double)(n - 1) * CurveW;
        double Py(double y) => 2 + 36 * (1 - Math.Clamp(y, 0, 1));
        var result = new List<Point>(n);
        // With no matching stage, or a strength below 1 (the divisor would overshoot), the curve
        // is a flat line at full output.
        if (stages <= 0 || strength < 1)
        {
            for (int m = 0; m < n; m++) result.Add(new Point(Px(m), Py(1)));
            return result;
        }
        // Stage state carries over between columns, so column m shows the response after (m+1)*15
        // samples; with 100 columns that is 1500 samples in total.
        var s = new double[stages];
        for (int m = 0; m < n; m++)
        {
            for (int it = 0; it < steps; it++)
            {
                double input = 1;
                // Each stage moves 1/strength of the way toward its input. A lowpass stage passes
                // its state on, a highpass stage passes input minus state. With strength 10 and
                // one lowpass stage, one sample gives 0.1 and 15 samples give 1 - 0.9^15 ≈ 0.79.
                for (int k = 0; k < stages; k++) { s[k] += (input - s[k]) / strength; input = lowpass ? s[k] : input - s[k]; }
            }
            double e = 1;
            // Reads the chain's output back from the stored states without advancing them; for a
            // highpass chain each stage subtracts its state from the running value.
            for (int k = 0; k < stages; k++) e = lowpass ? s[k] : e - s[k];
            result.Add(new Point(Px(m), Py(e)));
        }
        return result;
    }

    partial void OnLiveChanged(double value) => BarWidth = FlowLimits.Bar(value, 120);
}

/// <summary>
/// One data-flow Output node: a channel fed by the poses above, with its
/// Range/Speed/Accel/Crop physics chain.
/// </summary>
public partial class FlowChannelNode : ObservableObject
{
    public int Index { get; }
    public CfChannel Channel { get; }
    public string Name { get; }
    public string Unit { get; }
    public FilterRangeVm OutRange { get; }
    public FilterStageVm OutSpeed { get; }
    public FilterStageVm OutAccel { get; }
    public FilterBrakeCropVm OutBrakeCrop { get; }
    public FilterSoftCropVm OutSoftCrop { get; }
    public FilterSpikeLpVm OutSpikeLp { get; }

    public string SpeedUnit => Unit.Length > 0 ? Unit + "/s" : "";
    public string AccelUnit => Unit.Length > 0 ? Unit + "/s²" : "";
    public bool IsBitscale { get; }

    [ObservableProperty] private double _live;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _limitHit;
    [ObservableProperty] private bool _speedHit;
    [ObservableProperty] private bool _accelHit;
    [ObservableProperty] private double _barWidth;

    public string LiveText => TuningSlotVm.FormatLive(Live, Channel.Slot);

    public FlowChannelNode(CfChannel ch, int index)
    {
        Channel = ch;
        Index = index;
        Name = $"Slot {ch.Slot} · {ch.Name}";
        Unit = TuningSlotVm.SlotUnit(ch.Slot).Trim();
        // Read once at construction, so adding or removing BITSCALE later leaves the bar scaling
        // unchanged.
        IsBitscale = FilterValues.Has(ch.OutputFilter, "BITSCALE");
        OutRange = new FilterRangeVm(() => ch.OutputFilter, f => ch.OutputFilter = f,
            (mn, mx) => { ch.LimitActive = true; ch.LimitMin = mn; ch.LimitMax = mx; });
        OutSpeed = new FilterStageVm(() => ch.OutputFilter, f => ch.OutputFilter = f, "SPEEDLIMIT", 1, false, 0, 0);
        OutAccel = FilterStageVm.AccLimit(() => ch.OutputFilter, f => ch.OutputFilter = f);
        OutBrakeCrop = new FilterBrakeCropVm(() => ch.OutputFilter, f => ch.OutputFilter = f);
        OutSoftCrop = new FilterSoftCropVm(() => ch.OutputFilter, f => ch.OutputFilter = f);
        OutSpikeLp = new FilterSpikeLpVm(() => ch.OutputFilter, f => ch.OutputFilter = f);
        ch.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CfChannel.OutputFilter))
            { OutRange.Refresh(); OutSpeed.Refresh(); OutAccel.Refresh(); OutBrakeCrop.Refresh(); OutSoftCrop.Refresh(); OutSpikeLp.Refresh(); }
        };
    }

    partial void OnLiveChanged(double value)
    {
        // The range hit follows the numeric MINLIM/MAXLIM clip; the speed/accel limits
        // carry no bar marks here.
        LimitHit = FlowLimits.Hit(value, OutRange);
        // A BITSCALE output is scaled against the full unsigned 32-bit range instead of 200.
        BarWidth = FlowLimits.Bar(value, IsBitscale ? uint.MaxValue : 200);
        // LiveText is computed, so it has to be raised by hand whenever Live changes.
        OnPropertyChanged(nameof(LiveText));
    }
}

internal static class FlowLimits
{
    /// <summary>Live value within 0.4% of a range clip (band ≥ 0.01).</summary>
    public static bool Hit(double value, FilterRangeVm range)
    {
        if (!range.Present) return false;
        // The band is 0.4% of the span with a floor of 0.01. A range of -10..10 gives a band of
        // 0.08, so values at or above 9.92 or at or below -9.92 count as hits. If Min exceeds Max,
        // every value counts as a hit.
        double band = Math.Max(0.01, 0.004 * (range.Max - range.Min));
        return value >= range.Max - band || value <= range.Min + band;
    }

    /// <summary>Bar width (px, at most 128) of a live value against a norm.</summary>
    public static double Bar(double value, double norm) => Math.Min(1.0, Math.Abs(value) / norm) * 128;
}
