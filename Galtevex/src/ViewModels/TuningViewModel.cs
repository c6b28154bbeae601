/*
 * Wraps configuration objects in editable view models for a tuning tree of axes, forces and
 * inputs. Each filter editor is given a getter and setter lambda over a config string rather than
 * a copy of it, so its writes land directly in the CfInput or CfAxis. Forces and axes keep an
 * Expanded flag, report changes through an optional callback and re-raise the visibility
 * properties derived from it.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Interop;
using Galtevex.Localization;
using Galtevex.Models;
using Galtevex.Services;
using Galtevex.Views;

namespace Galtevex.ViewModels;

/// <summary>
/// One input's filter row. Plain value (NOT ObservableObject).
/// </summary>
public sealed class TuningInputVm
{
    public string Name { get; }
    public string Unit { get; }
    public FilterStageVm Gain { get; }
    public FilterRangeVm Limit { get; }
    public FilterBrakeCropVm BrakeCrop { get; }
    public FilterSoftCropVm SoftCrop { get; }
    public FilterSpikeLpVm SpikeLp { get; }

    public TuningInputVm(CfInput input, string name, string unit)
    {
        Name = name; Unit = unit;
        // All five editors share one getter and setter over input.InputFilter, so they read and
        // write the same filter string.
        Gain = new FilterStageVm(() => input.InputFilter, f => input.InputFilter = f,
            "GAIN", 1.0, all: false, 0, 0);
        Limit = new FilterRangeVm(() => input.InputFilter, f => input.InputFilter = f);
        BrakeCrop = new FilterBrakeCropVm(() => input.InputFilter, f => input.InputFilter = f);
        SoftCrop = new FilterSoftCropVm(() => input.InputFilter, f => input.InputFilter = f);
        SpikeLp = new FilterSpikeLpVm(() => input.InputFilter, f => input.InputFilter = f);
    }
}

/// <summary>One raw force: collapsible section listing its inputs.</summary>
public partial class TuningForceVm : ObservableObject
{
    private readonly Action<bool>? _onExpand;
    public string Name { get; }
    public IReadOnlyList<TuningInputVm> Inputs { get; }

    public bool HasInputs => Inputs.Count > 0;
    /// <summary>Force has exactly one input.</summary>
    public bool SingleInput => Inputs.Count == 1;

    /// <summary>The only input when SingleInput.</summary>
    public TuningInputVm? PrimaryInput => SingleInput ? Inputs[0] : null;
    /// <summary>
    /// Single-input forces never show the list, whatever Expanded is.
    /// </summary>
    public bool ShowInputList => !SingleInput && Expanded;

    [ObservableProperty] private bool _expanded;

    public TuningForceVm(CfForce force, IReadOnlyList<TuningInputVm> inputs, bool expanded, Action<bool>? onExpand)
    {
        Name = force.Name; Inputs = inputs; _expanded = expanded; _onExpand = onExpand;
    }

    partial void OnExpandedChanged(bool value)
    {
        _onExpand?.Invoke(value);
        // ShowInputList derives from Expanded, so its change is raised here by hand or bindings to
        // it would stay stale.
        OnPropertyChanged(nameof(ShowInputList));
    }
}

public partial class TuningAxisVm : ObservableObject
{
    public string AxisName { get; }
    public IReadOnlyList<TuningForceVm> Forces { get; }
    public bool HasForces => Forces.Count > 0;

    [ObservableProperty] private bool _expanded;
    /// <summary>A hoisted axis: its forces are shown without the axis sub-header.</summary>
    private readonly bool _hoisted;
    public bool ShowAxisHeader => !_hoisted;
    /// <summary>
    /// Hoisted axes show their forces regardless of Expanded.
    /// </summary>
    public bool ShowForces => _hoisted || Expanded;

    private readonly Action<bool>? _onExpand;
    private readonly CfAxis _axis;

    public bool Enabled
    {
        get => _axis.Enabled;
        // Writes straight into the config axis and notifies only on an actual change.
        set { if (_axis.Enabled != value) { _axis.Enabled = value; OnPropertyChanged(); } }
    }

    public FilterStageVm Gain { get; }
    public FilterStageVm Smoothness { get; }
    public FilterStageVm Washout { get; }

    public TuningAxisVm(CfAxis axis, bool ground, double smoothFactor, double washFactor, bool hoisted,
        IReadOnlyList<TuningForceVm> forces, bool expanded, Action<bool>? onExpand)
    {
        AxisName = axis.Name; _axis = axis; _hoisted = hoisted;
        Forces = forces; _expanded = expanded; _onExpand = onExpand;

        // Non-positive factors fall back to 2.5 and 40.
        double smooth = smoothFactor > 0 ? smoothFactor : 2.5;
        double wash = washFactor > 0 ? washFactor : 40;
        // ground is fixed at construction, so all three stages edit either the ground or the air
        // string of this axis, never both.
        Func<string> get = () => ground ? axis.Ground : axis.Air;
        Action<string> set = s => { if (ground) axis.Ground = s; else axis.Air = s; };
        Gain = new FilterStageVm(get, set, "GAIN", 1.0, all: false, 0, 0);
        Smoothness = new FilterStageVm(get, set, "EMALP", smooth, all: true, 1, 100);
        Washout = new FilterStageVm(get, set, "EMAHP", wash, all: true, 1, 100);
    }

    partial void OnExpandedChanged(bool value)
    {
        // The callback receives the new state before ShowForces is re-raised.
        _onExpand?.Invoke(value);
        OnPropertyChanged(nameof(ShowForces));
    }
}
