using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Galtevex.Models;

namespace Galtevex.ViewModels;

public partial class TuningSlotVm : ObservableObject
{
    private readonly CfChannel _channel;
    private readonly System.Action _onIsolationChanged;
    private readonly System.Action<bool> _onExpand;
    private readonly bool _init;

    public string SlotName { get; }
    public string OutUnit { get; }

    public IReadOnlyList<int> AxisIds { get; }

    public IReadOnlyList<TuningAxisVm> Axes { get; }
    public bool HasAxes => Axes.Count > 0;
    public bool SingleAxis => Axes.Count == 1;
    /// <summary>
    /// Null unless there is exactly one axis, including when there are none.
    /// </summary>
    public TuningAxisVm? PrimaryAxis => Axes.Count == 1 ? Axes[0] : null;

    public FilterRangeVm OutRange { get; }
    public FilterStageVm ScaleTo { get; }
    public FilterStageVm OutSpeed { get; }
    public FilterStageVm OutAccel { get; }
    public FilterBrakeCropVm OutBrakeCrop { get; }
    public FilterSoftCropVm OutSoftCrop { get; }
    public FilterSpikeLpVm OutSpikeLp { get; }

    [ObservableProperty] private bool _expanded;
    [ObservableProperty] private bool _outputEnabled;
    [ObservableProperty] private bool _isolated;

    /// <summary>"Isolate axes" is on — while it is, the card shows the slot's
    /// isolation state instead of the plan's output_enabled.</summary>
    [ObservableProperty] private bool _isolationActive;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LiveText))]
    private double _liveValue;

    public TuningSlotVm(CfChannel channel, IReadOnlyList<int> axisIds,
        IReadOnlyList<TuningAxisVm> axes, string unit,
        System.Action onIsolationChanged, bool isolated, bool expanded,
        System.Action<bool> onExpand)
    {
        _channel = channel;
        AxisIds = axisIds;
        Axes = axes;
        OutUnit = unit;
        _onIsolationChanged = onIsolationChanged;
        _onExpand = onExpand;
        SlotName = $"Slot {channel.Slot} · {channel.Name}";
        _isolated = isolated;
        _expanded = expanded;
        _outputEnabled = channel.Active;
        // All filter stages share this getter and setter, so each stage edits its own part of the
        // one OutputFilter string on the channel.
        string Get() => channel.OutputFilter;
        void Set(string f) { channel.OutputFilter = f; }
        OutRange = new FilterRangeVm(Get, Set, (mn, mx) =>
        {
            // Setting a range also switches the channel's limit on, so a chosen range always takes
            // effect.
            channel.LimitActive = true;
            channel.LimitMin = mn;
            channel.LimitMax = mx;
        });
        ScaleTo = new FilterStageVm(Get, Set, "BITSCALE", 1, false);
        OutSpeed = new FilterStageVm(Get, Set, "SPEEDLIMIT", 1, false);
        OutAccel = FilterStageVm.AccLimit(Get, Set);
        OutBrakeCrop = new FilterBrakeCropVm(Get, Set);
        OutSoftCrop = new FilterSoftCropVm(Get, Set);
        OutSpikeLp = new FilterSpikeLpVm(Get, Set);
        // Until this point, property hooks leave the channel and host alone. The fields above are
        // set directly, so building the object raises no change callbacks.
        _init = true;
    }

    /// <summary>Whether this slot is shown as enabled — Active, or its
    /// "Isolate axes" box while isolation is ON. Only Active can be edited here.</summary>
    public bool EnableShown
    {
        get { return IsolationActive ? Isolated : OutputEnabled; }
        set
        {
            // While isolation is active the shown value comes from Isolated and cannot be edited
            // here, so a write is dropped.
            if (!IsolationActive)
            {
                OutputEnabled = value;
            }
        }
    }

    /// <summary>
    /// Trim removes the leading space of " mm", giving "mm/s" rather than " mm/s".
    /// </summary>
    public string OutSpeedUnit { get { return OutUnit.Trim() + "/s"; } }
    public string OutAccelUnit { get { return OutUnit.Trim() + "/s²"; } }
    public int ChannelId { get { return _channel.Id; } }
    public bool IsMotionDof { get { return _channel.Slot is >= 0 and <= 5; } }

    public string LiveText { get { return FormatLive(LiveValue, _channel.Slot); } }

    public static string SlotUnit(int slot)
    {
        if (slot is >= 0 and <= 2)
        {
            // Millimetres carry a leading space; degrees attach directly to the number.
            return " mm";
        }
        if (slot is >= 3 and <= 5)
        {
            return "°";
        }
        return "";
    }

    /// <summary>Live value as it's shown in the table: mm / ° for position slots,
    /// a rounded percentage for slots 6 and 7, plain 0.0 otherwise.</summary>
    public static string FormatLive(double v, int slot)
    {
        if (slot is >= 0 and <= 5)
        {
            return v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + SlotUnit(slot);
        }
        if (slot is 6 or 7)
        {
            // Scales v against uint.MaxValue and rounds to a whole percent, so 2147483647.5 shows
            // as "50 %". Values outside 0 to that number are not clamped.
            return (v / uint.MaxValue * 100.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " %";
        }
        return v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Display unit next to a live-view force value, picked from its name;
    /// yaw / roll / pitch speeds and positions get °-suffixed units.</summary>
    public static string ForceUnit(string? name)
    {
        // A null name is treated as empty and gets no unit.
        name ??= "";
        bool angular = name.StartsWith("yaw") || name.StartsWith("roll") || name.StartsWith("pitch");
        // Accel is checked before the angular test matters, so "yaw_accel" still gets " m/s²".
        // Speed is checked before position, so a name containing both gets a speed unit.
        if (name.Contains("accel"))
        {
            return " m/s²";
        }
        if (name.Contains("speed"))
        {
            return angular ? " °/s" : " m/s";
        }
        if (name.Contains("position") || name.EndsWith("_pos"))
        {
            return angular ? "°" : " mm";
        }
        return "";
    }

    partial void OnExpandedChanged(bool value) => _onExpand?.Invoke(value);

    partial void OnOutputEnabledChanged(bool value)
    {
        // Keeps the enable switch two-way with the plan's active flag.
        if (_init) _channel.Active = value;   // two-way with the plan's "active"
        OnPropertyChanged(nameof(EnableShown));
    }

    partial void OnIsolatedChanged(bool value)
    {
        // Refreshes the shown state first, then tells the host, which may re-read this slot.
        OnPropertyChanged(nameof(EnableShown));
        if (_init) _onIsolationChanged();
    }

    partial void OnIsolationActiveChanged(bool value) => OnPropertyChanged(nameof(EnableShown));
}
