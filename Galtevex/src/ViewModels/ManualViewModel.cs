using System;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Interop;
using Galtevex.Models;

namespace Galtevex.ViewModels;

/// <summary>
/// Manual control page — drives the motion rig WITHOUT the game.
///
/// There are two distinct ways to operate the rig:
///   * Raw Forces  — one slider per simulator force, sent through SetRawForce.
///   * Direct Filtering — six rig-axis channels (sway/surge/heave/yaw/roll/
///                   pitch) each driven through a user-supplied MSF filter
///                   equation.
///
/// Activating switches the engine into Manual/ManualDirect input mode;
/// deactivating zeroes the outputs and returns to game input.
/// </summary>
public partial class ManualViewModel : ViewModelBase
{
    private readonly MotionCoreClient _core;
    private readonly Action<MotionProfile>? _save;
    private MotionProfile? _profile;
    private bool _loading;   // suppress recursive refresh while restoring state
    private DispatcherTimer? _telemetryTimer;

    [ObservableProperty] private bool _isActive;     // manual mode engaged
    [ObservableProperty] private bool _isDirect;     // false = Raw Forces, true = Direct Filtering
    [ObservableProperty] private bool _onGround;

    public ObservableCollection<ForceSlider> Sliders { get; } = new();
    public ObservableCollection<ForceSlider> DirectSliders { get; } = new();

    // Configurable slider ranges: live-apply and persisted to manual.forceRange
    // / manual.directTransRange / manual.directRotRange (profile manual node).
    public ObservableCollection<double> RangePresets { get; } = new() { 10, 25, 50, 100, 200 };
    public ObservableCollection<double> TransPresets { get; } = new() { 50, 100, 180, 250 };
    public ObservableCollection<double> RotPresets { get; } = new() { 10, 20, 30, 45 };

    [ObservableProperty] private double _range = 50;
    [ObservableProperty] private double _transRange = 180;
    [ObservableProperty] private double _rotRange = 30;

    /// <summary>
    /// MSF equation used for the six direct-filtering channels.
    /// </summary>
    [ObservableProperty] private string _directFilter = "EMALP(VALUE;100)";
    [ObservableProperty] private bool _filterValid = true;
    [ObservableProperty] private IBrush _filterBorder = Ok;

    [ObservableProperty] private string _statusText = Galtevex.Localization.Localizer.Instance["Manual_StatusInactive"];

    public ManualViewModel(MotionCoreClient core, Metadata metadata, Action<MotionProfile>? save = null)
    {
        _core = core;
        _save = save;

        // Raw force sliders from metadata (the engine addresses forces by index;
        // for the Manual tab the Id is the index).
        foreach (var f in metadata.RawForces)
        {
            // Internal forces are never shown as sliders.
            if (f.Id == 0 || f.Internal) continue; // id 0 is reserved
            Sliders.Add(new ForceSlider(f.Id,
                f.Label.Length > 0 ? f.Label : f.Name,
                (idx, v) => ApplyForce(idx, v))
            { Min = -Range, Max = Range });
        }

        // Six direct-filtering channels, in rig axis order.
        DirectSliders.Add(new ForceSlider(0, "Sway (mm)", (i, v) => ApplyDirect(i, v)) { Min = -TransRange, Max = TransRange });
        DirectSliders.Add(new ForceSlider(1, "Surge (mm)", (i, v) => ApplyDirect(i, v)) { Min = -TransRange, Max = TransRange });
        DirectSliders.Add(new ForceSlider(2, "Heave (mm)", (i, v) => ApplyDirect(i, v)) { Min = -TransRange, Max = TransRange });
        DirectSliders.Add(new ForceSlider(3, "Yaw (°)", (i, v) => ApplyDirect(i, v)) { Min = -RotRange, Max = RotRange });
        DirectSliders.Add(new ForceSlider(4, "Roll (°)", (i, v) => ApplyDirect(i, v)) { Min = -RotRange, Max = RotRange });
        DirectSliders.Add(new ForceSlider(5, "Pitch (°)", (i, v) => ApplyDirect(i, v)) { Min = -RotRange, Max = RotRange });
    }

    public void SetProfile(MotionProfile profile, bool canEdit = true)
    {
        _profile = profile;
        _canEdit = canEdit;
        // The range and filter handlers still update slider bounds and validate while _loading is
        // set, but skip Reguard and Persist, so loading a profile never writes it back.
        _loading = true;
        // A missing or non-object manual node gives null; each Read* then falls back to its
        // default, and so does a key holding the wrong JSON type.
        var m = profile?.MotionConfig?["manual"] as JsonObject;
        DirectFilter = ReadStr(m, "directFilter", "EMALP(VALUE;100)");
        Range = ReadNum(m, "forceRange", 50);
        TransRange = ReadNum(m, "directTransRange", 180);
        RotRange = ReadNum(m, "directRotRange", 30);
        _loading = false;
        // While loading, OnDirectFilterChanged still validated and sent the filter but did not
        // persist it. This call sends it once more under the current active/direct state, and only
        // when the loaded filter passed validation.
        if (IsActive && IsDirect && FilterValid) TrySetDirectFilter();
        Reguard();
    }

    private void ApplyForce(int index, double value)
    {
        // Engine failures are ignored here so a slider drag never throws out of a property setter.
        try { _core.SetRawForce(index, value); } catch { }
    }

    private void ApplyDirect(int slot, double value)
    {
        try { _core.SetDirectOutput(slot, value); } catch { }
    }

    private void TrySetDirectFilter()
    {
        try { _core.SetDirectFilter(DirectFilter); } catch { }
    }

    /// <summary>
    /// Re-send the long-lived guard marker while manual mode is active, so the
    /// engine keeps the current live slider values.
    /// </summary>
    private void Reguard()
    {
        try { if (IsActive) _core.Reguard(); } catch { }
    }

    private void Apply()
    {
        try
        {
            if (IsActive)
            {
                if (IsDirect)
                {
                    _core.SetInputMode(InputMode.ManualDirect);
                    if (FilterValid) TrySetDirectFilter();
                    // Every channel is re-sent on activation; sliders that kept their values while
                    // inactive would otherwise not reach the engine until moved.
                    foreach (var s in DirectSliders) ApplyDirect(s.Index, s.Value);
                    StatusText = Galtevex.Localization.Localizer.Instance["Manual_StatusDirect"];
                }
                else
                {
                    _core.SetInputMode(InputMode.Manual);
                    _core.SetGroundSignal(OnGround);
                    foreach (var s in Sliders) ApplyForce(s.Index, s.Value);
                    StatusText = Galtevex.Localization.Localizer.Instance["Manual_StatusForces"];
                }
                // Ready is only raised after the input mode, ground signal, filter and current
                // slider values have been sent, so the rig starts from the values the page shows.
                _core.SetReady(true);
                StartTelemetryTimer();
            }
            else
            {
                // Ready is dropped before the timer stops and the outputs are zeroed, so the
                // engine stops acting on manual values first.
                _core.SetReady(false);
                StopTelemetryTimer();
                // ResetAll runs while the input mode is still Manual/ManualDirect, so the zeroed
                // slider values reach the engine before control goes back to the game.
                ResetAll();               // zero outputs before releasing the rig
                _core.SetInputMode(InputMode.Game);
                StatusText = Galtevex.Localization.Localizer.Instance["Manual_StatusInactiveBack"];
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(Galtevex.Localization.Localizer.Instance["Status_Error"], ex.Message);
        }
    }

    [RelayCommand]
    private void ResetAll()
    {
        // Re-send the guard marker BEFORE zeroing so the engine takes the new
        // zero values rather than the old slider values.
        Reguard();
        foreach (var s in Sliders) s.Value = 0;
        foreach (var s in DirectSliders) s.Value = 0;
    }

    private void StartTelemetryTimer()
    {
        // Created once and reused; the Tick handler is removed before it is added so repeated
        // activation never attaches OnTelemetryTick twice. At 40 ms the Actual readouts refresh
        // about 25 times per second.
        _telemetryTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _telemetryTimer.Tick -= OnTelemetryTick;
        _telemetryTimer.Tick += OnTelemetryTick;
        _telemetryTimer.Start();
    }

    private void StopTelemetryTimer()
    {
        _telemetryTimer?.Stop();
        // Readouts are cleared so a stopped page does not show stale feedback from the last tick.
        foreach (var s in Sliders) s.Actual = 0;
        foreach (var s in DirectSliders) s.Actual = 0;
    }

    private void OnTelemetryTick(object? sender, EventArgs e)
    {
        try
        {
            // Fills the fixed buffers in place. Only sliders whose Index fits a buffer (64 forces,
            // 16 channels) get an Actual; the others keep their last value.
            _core.GetTelemetry(_forcesBuf, _channelsBuf);
            foreach (var s in Sliders)
            {
                if (s.Index >= 0 && s.Index < _forcesBuf.Length) s.Actual = _forcesBuf[s.Index];
            }
            foreach (var s in DirectSliders)
            {
                if (s.Index >= 0 && s.Index < _channelsBuf.Length) s.Actual = _channelsBuf[s.Index];
            }
        }
        catch { }
    }

    private bool _canEdit = true;

    private void Persist(string key, JsonNode? value)
    {
        // Read-only profiles (canEdit false) and a page with no profile never change or save
        // anything; the manual node is created on first write.
        if (_profile == null || !_canEdit) return;
        var root = _profile.MotionConfig;
        var node = root["manual"] as JsonObject;
        if (node == null) { node = new JsonObject(); root["manual"] = node; }
        node[key] = value;
        _save?.Invoke(_profile);
    }

    private readonly double[] _forcesBuf = new double[64];
    private readonly double[] _channelsBuf = new double[16];

    private static readonly IBrush Ok = new SolidColorBrush(Color.FromRgb(64, 160, 64));
    private static readonly IBrush Bad = new SolidColorBrush(Color.FromRgb(192, 64, 64));

    private static string ReadStr(JsonObject? m, string key, string def)
        => m != null && m.TryGetPropertyValue(key, out var n) && n is JsonValue v && v.TryGetValue<string>(out var s) ? s : def;

    private static double ReadNum(JsonObject? m, string key, double def)
        => m != null && m.TryGetPropertyValue(key, out var n) && n is JsonValue v && v.TryGetValue<double>(out var d) ? d : def;

    partial void OnIsActiveChanged(bool value) => Apply();
    /// <summary>
    /// Switching mode while inactive only records the choice; it takes effect the next time the
    /// page is activated.
    /// </summary>
    partial void OnIsDirectChanged(bool value) { if (IsActive) Apply(); }

    partial void OnOnGroundChanged(bool value)
    {
        // The ground signal only applies in Raw Forces mode; Apply re-sends it on activation.
        try { if (IsActive && !IsDirect) _core.SetGroundSignal(value); } catch { }
    }

    partial void OnRangeChanged(double value)
    {
        // Bounds are applied even while loading, so the sliders always match the loaded range.
        // Range 50 gives -50..50.
        foreach (var s in Sliders) { s.Min = -value; s.Max = value; }
        if (_loading) return;
        Reguard();
        Persist("forceRange", value);
    }

    partial void OnTransRangeChanged(double value)
    {
        // Slots 0–2 are the translation channels (mm); the bound caps the loop if fewer sliders
        // exist.
        for (int i = 0; i < 3 && i < DirectSliders.Count; i++) { DirectSliders[i].Min = -value; DirectSliders[i].Max = value; }
        if (_loading) return;
        Reguard();
        Persist("directTransRange", value);
    }

    partial void OnRotRangeChanged(double value)
    {
        // Slots 3–5 are the rotation channels (degrees).
        for (int i = 3; i < 6 && i < DirectSliders.Count; i++) { DirectSliders[i].Min = -value; DirectSliders[i].Max = value; }
        if (_loading) return;
        Reguard();
        Persist("directRotRange", value);
    }

    /// <summary>On filter edit: validate live; only valid filters reach the
    /// engine and get persisted.</summary>
    partial void OnDirectFilterChanged(string value)
    {
        bool ok;
        // A validator that throws counts as invalid, so the border goes red and nothing is sent.
        try { ok = _core.ValidateFilter(value); }
        catch { ok = false; }
        FilterValid = ok;
        FilterBorder = ok ? Ok : Bad;
        // An invalid edit is neither sent nor saved, so the engine and profile keep the last valid
        // filter.
        if (!ok) return;   // keep the standing filter on the engine
        TrySetDirectFilter();
        if (!_loading) Persist("directFilter", value);
    }
}

/// <summary>One force slider. Value changes are applied immediately.</summary>
public partial class ForceSlider : ObservableObject
{
    private readonly Action<int, double> _apply;

    public int Index { get; }
    public string Name { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Readout))] private double _value;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Readout))] private double _actual;
    [ObservableProperty] private double _min = -50;   // configurable range (manual.forceRange)
    [ObservableProperty] private double _max = 50;

    public string Readout => $"{Value:0.0} → {Actual:0.0}";

    public ForceSlider(int index, string name, Action<int, double> apply)
    {
        Index = index;
        Name = name;
        _apply = apply;
    }

    /// <summary>
    /// Every Value change is sent at once, including the zeroing done by ResetAll.
    /// </summary>
    partial void OnValueChanged(double value) => _apply(Index, value);
}
