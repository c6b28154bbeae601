/*
 * Runs a test bench for one output channel: it fires a generator pulse, or a chosen section of a
 * loaded recording, into the motion core and shows how the channel's filter stages react. Choosing
 * a slot rebuilds the carrier list, then the stage view models and the core's chain text. Choosing
 * a carrier loads its amplitude preset and rebuilds the stages. Setting IsActive routes everything
 * through Apply, which sets up the core's source, bypass mask, solo isolation and stats, and
 * undoes them when turned off. A 40 ms poll runs while the page is shown and feeds the trace rings
 * and limit flags; a 1 s report timer runs while active; one-shot timers after Fire and Reference
 * read the stats report. The _loading flag mutes change handlers during bulk assignments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Interop;
using Galtevex.Localization;
using Galtevex.Models;
using Galtevex.Services;

namespace Galtevex.ViewModels;

public partial class SpikeLabViewModel : ViewModelBase
{
    private readonly MotionCoreClient _core;
    private readonly ProfileEditorViewModel _editor;
    private readonly SpikeLabSettings _settings;
    private readonly RecordPlaybackSettings _recSettings;
    /// <summary>
    /// Persists settings; called by PersistSettings and after a recording file loads.
    /// </summary>
    private readonly Action _save;
    /// <summary>
    /// Optional; invoked when the page is shown, on each activation in Apply and before a file
    /// load.
    /// </summary>
    private readonly Action? _deactivateOthers;
    /// <summary>
    /// Raw force metadata keyed by id, used for carrier labels and kinds; ToDictionary throws if
    /// two entries share an id.
    /// </summary>
    private readonly Dictionary<int, RawForceInfo> _forceInfo;
    /// <summary>
    /// While true, the change handlers that check it return early: settings are not persisted and
    /// range or speed handlers neither clamp nor push.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Whether the page is shown; SetActive ignores repeated calls with the same value.
    /// </summary>
    private bool _tabActive;
    /// <summary>
    /// Coalesces a burst of TuningSlots changes into one background rebuild.
    /// </summary>
    private bool _rebuildQueued;

    /// <summary>
    /// _pollTimer and _reportTimer are created once and reused; _shotTimer and _refTimer are
    /// replaced on each Fire or Reference.
    /// </summary>
    private DispatcherTimer? _pollTimer, _reportTimer, _shotTimer, _refTimer;
    /// <summary>
    /// Largest absolute pose-axis value seen since the last Fire; raised by the poll tick and shown
    /// in the shot report.
    /// </summary>
    private double _posePeak;

    public ProfileEditorViewModel Editor => _editor;

    public ObservableCollection<SpikeSlotItem> Slots { get; } = [];
    public ObservableCollection<SpikeCarrierItem> Carriers { get; } = [];
    public ObservableCollection<string> PulseWaves { get; } = [];

    [ObservableProperty] private string _fileName = "—";
    [ObservableProperty] private double _recSpeed = 1.0;
    public ObservableCollection<ExampleRecording> Examples { get; } = [];

    /// <summary>
    /// Switching this runs Apply through OnIsActiveChanged and also refreshes whether Fire and
    /// Reference can run.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(FireCommand))][NotifyCanExecuteChangedFor(nameof(ReferenceCommand))] private bool _isActive;
    /// <summary>
    /// True selects the recording band as source, false the pulse generator.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsPulseMode))][NotifyPropertyChangedFor(nameof(IsRecMode))][NotifyCanExecuteChangedFor(nameof(FireCommand))] private bool _recordingMode;
    public bool IsPulseMode => !RecordingMode;
    public bool IsRecMode => RecordingMode;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(FireCommand))] private bool _hasFile;
    /// <summary>
    /// Playback band in seconds; the change handlers keep start no greater than end.
    /// </summary>
    [ObservableProperty] private double _recTotalSec, _recStartSec, _recEndSec;
    /// <summary>
    /// When on and active, only the tuning slot of the selected channel is isolated.
    /// </summary>
    [ObservableProperty] private bool _solo = true;

    // Pulse-Param
    [ObservableProperty] private double _pulseSec = 1.0;
    /// <summary>
    /// Repeat period of pulse or shot; sent only while IntervalOn is set, otherwise 0 is sent.
    /// </summary>
    [ObservableProperty] private double _intervalSec = 3.0;
    [ObservableProperty] private bool _alternate = true;
    [ObservableProperty] private string _ampUnit = "";
    /// <summary>
    /// Computed, so NotifyIntervalNote raises it by hand whenever IntervalOn, IntervalSec or
    /// IsActive changes.
    /// </summary>
    public bool ShowIntervalNote => IntervalOn && IsActive;
    /// <summary>
    /// Formatted with at most one decimal, e.g. 3.0 shows as "3" and 1.5 as "1.5".
    /// </summary>
    public string IntervalNote => string.Format(L("Spike_IntervalNote"), IntervalSec.ToString("0.#", CultureInfo.InvariantCulture));
    /// <summary>
    /// Only in pulse mode; e.g. PulseSec 0.5 sets it, 0.4 does not. Raised by hand from the
    /// pulse-length and mode handlers.
    /// </summary>
    public bool PulseTooSlow => !RecordingMode && PulseSec > 0.4;

    // Aufzeichnung (Mitschnitt zum Auswerten)
    private Recording? _rec;

    /// <summary>
    /// Drives the whole page: carriers, stages, pose axis, stats channel and solo isolation all
    /// follow this slot.
    /// </summary>
    [ObservableProperty] private SpikeSlotItem? _selectedSlot;

    /// <summary>
    /// Carriers are rebuilt first because the stages and the pose axis depend on SelectedCarrier; a
    /// changed carrier also runs its own handler, which rebuilds the stages too.
    /// </summary>
    partial void OnSelectedSlotChanged(SpikeSlotItem? value)
    {
        RebuildCarriers();
        RebuildStages();
        RefreshCoreChain();
        // While active, the newly chosen channel gets the source config and, with Solo on, becomes
        // the isolated slot.
        if (IsActive) { PushActiveConfig(); ApplySolo(); }
    }

    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(FireCommand))][NotifyCanExecuteChangedFor(nameof(ReferenceCommand))] private SpikeCarrierItem? _selectedCarrier;

    partial void OnSelectedCarrierChanged(SpikeCarrierItem? value)
    {
        // The flag keeps PersistSettings from writing the preset back into settings; SetupChanged
        // can still push the generator config while active.
        _loading = true;
        // Amplitude and unit follow the carrier kind, e.g. kind "accel" takes AmpAccel and unit
        // "g".
        if (value != null) { Amplitude = PresetFor(value.Kind); AmpUnit = UnitFor(value.Kind); }
        _loading = false;
        RebuildStages();
        UpdateReadiness();
        // Sends the pulse config regardless of mode so the generator uses the new carrier's force.
        if (IsActive) PushPulseConfig();
    }

    /// <summary>
    /// True for the 3 s of a reference run; blocks Fire, Reference and config pushes from
    /// SetupChanged.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(FireCommand))][NotifyCanExecuteChangedFor(nameof(ReferenceCommand))] private bool _refRunning;
    /// <summary>
    /// Index into PulseWaves, kept at 0 to 2 by the constructor's clamp.
    /// </summary>
    [ObservableProperty] private int _pulseWaveIndex;
    [ObservableProperty] private double _amplitude;
    [ObservableProperty] private bool _intervalOn;

    // Kalibrier-Puls (Generator feuert, egal ob das Mitschnitt-Band läuft)
    [ObservableProperty] private double _refAmplitude;

    // Filter-Stufen: Eingang des Trägers, Ausgang des gewählten Kanals
    [ObservableProperty] private FilterRangeVm? _inCrop;
    [ObservableProperty] private FilterStageVm? _accG;
    private FilterStageVm? _poseSmoothProbe;       // nur lesen: Glättung der erkannten Pose-Stufe
    [ObservableProperty] private bool _hasPoseSmoothing;
    [ObservableProperty] private string _poseAxisName = "";
    [ObservableProperty] private string _poseSmoothText = "";
    [ObservableProperty] private FilterBrakeCropVm? _inBrake;
    [ObservableProperty] private FilterSoftCropVm?  _inSoft;
    [ObservableProperty] private FilterRangeVm? _outRange;
    [ObservableProperty] private FilterBrakeCropVm? _outBrake;
    [ObservableProperty] private FilterSoftCropVm?  _outSoft;
    [ObservableProperty] private FilterStageVm? _outSpeed;
    [ObservableProperty] private FilterStageVm? _outAccel;

    // Durchleitung je Stufe (Bypass)
    [ObservableProperty] private bool _inCropBypass = true;
    [ObservableProperty] private bool _accGBypass;
    [ObservableProperty] private bool _speedBypass;
    [ObservableProperty] private bool _accelBypass;
    [ObservableProperty] private bool _poseBypass;

    // Korridor-Messung: ist der Wert gerade am Ende des erlaubten Bereichs?
    [ObservableProperty] private bool _inCropHit, _inBrakeHit, _inSoftHit, _rangeHit, _outBrakeHit, _outSoftHit;
    [ObservableProperty] private string _outUnit = "";
    // Einheiten für v und a des Kanals
    [ObservableProperty] private string _outSpeedUnit = "";
    [ObservableProperty] private string _outAccelUnit = "";
    [ObservableProperty] private bool _speedHit, _accelHit;
    /// <summary>
    /// Defaults only; RebuildStages recalculates them for each channel.
    /// </summary>
    [ObservableProperty] private double _speedSliderMax = 2000, _accelSliderMax = 20000;
    [ObservableProperty] private string _speedHeadText = "", _accelHeadText = "";
    /// <summary>
    /// Set by UpdateHeadroom when a limiter stage had no hits and its limit is more than twice the
    /// peak.
    /// </summary>
    [ObservableProperty] private bool _speedIdle, _accelIdle;
    /// <summary>
    /// -1 means no baseline yet, so the next report tick only records the current hit count.
    /// </summary>
    private long _prevSpeedHits = -1, _prevAccelHits = -1;

    // LIVE-Nachweis der ausgeführten SINK-Kette (Core-GetConfigJson → slot)
    [ObservableProperty] private string _coreChainText = "";

    [ObservableProperty] private string _bypassText = "";
    [ObservableProperty] private bool _anyBypass;

    // Verlaufslinien (40-ms-Ringe)
    private const int kRingN = 128;
    /// <summary>
    /// Receive buffers for the core reads; entries at or beyond the count a read returns are
    /// ignored.
    /// </summary>
    private readonly double[] _rawBuf = new double[64];
    private readonly double[] _chanBuf = new double[32];
    private readonly double[] _axisBuf = new double[32];
    private readonly double[] _rawRing = new double[kRingN];
    private readonly double[] _outRing = new double[kRingN];
    /// <summary>
    /// Next write index, which is also the oldest sample once the ring has wrapped.
    /// </summary>
    private int _ringPos;
    [ObservableProperty] private Points _rawPoints = [];
    [ObservableProperty] private Points _outPoints = [];

    [ObservableProperty] private string _statusText = Localizer.Instance["Spike_StatusInactive"];
    [ObservableProperty] private string _reportText = "";
    [ObservableProperty] private string _refText = "";
    [ObservableProperty] private bool _refOk, _refBad;

    /// <summary>
    /// Values restored from settings are applied with _loading set, so restoring them does not
    /// persist them again.
    /// </summary>
    public SpikeLabViewModel(MotionCoreClient core, ProfileEditorViewModel editor, Metadata meta,
        SpikeLabSettings settings, RecordPlaybackSettings recSettings, Action save, Action? deactivateOthers = null)
    {
        _core = core;
        _editor = editor;
        _settings = settings;
        _recSettings = recSettings;
        _save = save;
        _deactivateOthers = deactivateOthers;
        // Fails with an exception if the metadata lists a raw force id twice.
        _forceInfo = meta.RawForces.ToDictionary(f => f.Id);

        // The order here defines PulseWaveIndex 0, 1, 2 and the shape values sent in
        // PushPulseConfig.
        PulseWaves.Add(Localizer.Instance["Spike_WaveTri"]);
        PulseWaves.Add(Localizer.Instance["Spike_WaveSine"]);
        PulseWaves.Add(Localizer.Instance["Spike_WaveStep"]);

        LoadExampleList();
        // IsActive is still false at this point, so the handlers triggered below push nothing to
        // the core.
        _loading = true;
        // A stored index outside 0 to 2 is pulled into range, e.g. 5 becomes 2.
        PulseWaveIndex = Math.Clamp(settings.PulseWaveIndex, 0, 2);
        PulseSec = settings.PulseSec;
        IntervalOn = settings.IntervalOn;
        IntervalSec = settings.IntervalSec;
        Alternate = settings.Alternate;
        RefAmplitude = settings.RefAmplitude;
        _loading = false;

        // Profile changes to the tuning slots rebuild the slot list, but only while the page is
        // shown, and deferred.
        editor.TuningSlots.CollectionChanged += (_, _) => QueueRebuild();
    }

    private static string L(string key) => Localizer.Instance[key];
    /// <summary>
    /// Culture-independent number text, by default with up to three decimals, e.g. 1.23456 gives
    /// "1.235".
    /// </summary>
    private static string F(double v, string fmt = "0.###") => v.ToString(fmt, CultureInfo.InvariantCulture);

    // ---------- Start/Stop der Lab-Seite ----------

    public void SetActive(bool active)
    {
        // Showing the page rebuilds the slots and starts the 40 ms poll; hiding it stops the poll
        // and switches the lab off.
        if (_tabActive == active) return;
        _tabActive = active;
        if (active)
        {
            // Other consumers are deactivated before this page starts reading the core.
            _deactivateOthers?.Invoke();
            RebuildSlots();
            StartPoll();
        }
        else
        {
            StopPoll();
            // Clearing IsActive runs Apply, which restores the core's automatic source and
            // releases solo and bypass.
            if (IsActive) IsActive = false;
        }
    }

    private void QueueRebuild()
    {
        // Hidden pages skip this because SetActive rebuilds on show; a pending rebuild absorbs
        // further calls until it runs.
        if (!_tabActive || _rebuildQueued) return;
        _rebuildQueued = true;
        // Background priority lets the collection change finish before the rebuild reads the
        // channels.
        Dispatcher.UIThread.Post(() => { _rebuildQueued = false; RebuildSlots(); }, DispatcherPriority.Background);
    }

    /// <summary>Kanäle des Sinks "JALNERAFrame" mit Slot 0-5, nach Slot sortiert; die bisherige Auswahl bleibt, wenn möglich.</summary>
    public void RebuildSlots()
    {
        // The previous choice is remembered by channel id, because the list is rebuilt with new
        // items.
        int keepChannel = SelectedSlot?.Channel.Id ?? -1;
        // With no "JALNERAFrame" sink option, sink id 0 is used.
        int jalneraSink = _editor.SinkOptions.FirstOrDefault(s => s.Name == "JALNERAFrame")?.Id ?? 0;
        // Only channels of that sink with slot 0 to 5 are listed, in slot order.
        Slots.Clear();
        foreach (var c in _editor.Channels
                     .Where(c => c.Sink == jalneraSink && c.Slot is >= 0 and <= 5)
                     .OrderBy(c => c.Slot))
            Slots.Add(new SpikeSlotItem(c));
        // Falls back to the first slot when the remembered channel is gone; null when no slot
        // qualifies.
        SelectedSlot = Slots.FirstOrDefault(s => s.Channel.Id == keepChannel) ?? Slots.FirstOrDefault();
        UpdateReadiness();
    }

    /// <summary>
    /// The first matching cause wins; when the lab is active and ready, the current status text is
    /// left as it is.
    /// </summary>
    private void UpdateReadiness()
    {
        if (Slots.Count == 0) StatusText = L("Spike_NoProfile");
        else if (RecordingMode && !HasFile) StatusText = L("Spike_NoFile");
        else if (!RecordingMode && SelectedCarrier == null) StatusText = L("Spike_NoCarrier");
        else if (!IsActive) StatusText = L("Spike_StatusInactive");
    }

    // ---------- Stufen-Chips (Filter der gewählten SINK-Kanäle) + Achs-Limits ----------

    /// <summary>Achse des gewählten Kanals, deren Mapping die Force des Trägers enthält; sonst die erste Achse des Kanals.</summary>
    private CfAxis? FindPoseAxis()
    {
        // Axes are found through the routes that feed the selected channel.
        var slot = SelectedSlot;
        if (slot == null) return null;
        var axisIds = _editor.Routes.Where(r => r.Channel == slot.Channel.Id).Select(r => r.Axis).ToHashSet();
        // The carrier's force is the first force whose inputs contain the carrier input; -1
        // without a carrier or a match.
        int carrierForce = SelectedCarrier?.Input is { } ci
                                ? (_editor.Forces.FirstOrDefault(f => f.Inputs.Contains(ci))?.Id ?? -1) : -1;
        var axes = _editor.Axes.Where(a => axisIds.Contains(a.Id)).ToList();
        // An axis whose mapping includes that force is preferred; otherwise the first routed axis
        // is used, or null when none is routed.
        return axes.FirstOrDefault(a => carrierForce >= 0 && a.Mapping.Contains(carrierForce))
               ?? axes.FirstOrDefault();
    }

    /// <summary>Träger-Liste: alle Eingänge der Forces auf den Achsen des gewählten Kanals.
    /// Vorauswahl: der bisherige Träger, sonst der mit dem größten GAIN.</summary>
    private void RebuildCarriers()
    {
        // Kept by raw force id, so the same carrier is selected again after a rebuild when it
        // still exists.
        int keepForce = SelectedCarrier?.ForceId ?? -1;
        Carriers.Clear();
        var slot = SelectedSlot;
        if (slot == null) { SelectedCarrier = null; return; }
        // Collects every force mapped on any axis routed to the selected channel.
        var axisIds = _editor.Routes.Where(r => r.Channel == slot.Channel.Id).Select(r => r.Axis).Distinct().ToHashSet();
        var forceIds = _editor.Axes.Where(a => axisIds.Contains(a.Id)).SelectMany(a => a.Mapping).ToHashSet();
        foreach (var f in _editor.Forces.Where(f => forceIds.Contains(f.Id)))
            foreach (var inp in f.Inputs)
            {
                // An input reachable through several forces is listed once, compared by reference.
                if (Carriers.Any(c => ReferenceEquals(c.Input, inp))) continue;
                var info = _forceInfo.GetValueOrDefault(inp.RawForce);
                // Label if non-empty, else the metadata name, else "force" plus the raw id.
                string label = info?.Label is { Length: > 0 } ? info.Label : info?.Name ?? "force " + inp.RawForce;
                Carriers.Add(new SpikeCarrierItem(inp, inp.RawForce, label, info?.Kind ?? ""));
            }
        // Without a previous carrier, the input with the largest absolute GAIN wins, e.g. gains -3
        // and 2 pick the -3 one; OrderByDescending is stable, so ties go to the earlier carrier.
        SelectedCarrier = Carriers.FirstOrDefault(c => c.ForceId == keepForce)
                          ?? Carriers.OrderByDescending(c => Math.Abs(FilterValues.Param(c.Input.InputFilter, "GAIN", 0, 1))).FirstOrDefault();
    }

    /// <summary>
    /// Every kind other than "accel" and "rate" shares AmpOther, matching the switch in
    /// PersistSettings.
    /// </summary>
    private double PresetFor(string kind) => kind switch
    {
        "accel" => _settings.AmpAccel,
        "rate" => _settings.AmpRate,
        _ => _settings.AmpOther
    };

    /// <summary>
    /// Unknown kinds get an empty unit; "velocity" and "angle" have units but still share the
    /// AmpOther preset.
    /// </summary>
    private static string UnitFor(string kind) => kind switch
    {
        "accel" => "g",
        "rate" => "°/s",
        "velocity" => "m/s",
        "angle" => "°",
        _ => ""
    };

    /// <summary>
    /// Recreates every stage view model for the current carrier and channel; each reads and writes
    /// the filter strings through closures, so edits land directly in the profile objects.
    /// </summary>
    public void RebuildStages()
    {
        var inp = SelectedCarrier?.Input;
        var ch = SelectedSlot?.Channel;

        // Eingangs-Stufen des Trägers
        InCrop = inp == null ? null : new FilterRangeVm(() => inp.InputFilter, f => inp.InputFilter = f, null);
        AccG = inp == null ? null : new FilterStageVm(() => inp.InputFilter, f => inp.InputFilter = f,
            "ACCGLIMIT", 1, false, 0, 0, null, null, null);
        InBrake = inp == null ? null : new FilterBrakeCropVm(() => inp.InputFilter, f => inp.InputFilter = f);
        InSoft  = inp == null ? null : new FilterSoftCropVm (() => inp.InputFilter, f => inp.InputFilter = f);

        // Glättung der Pose-Achse (nur lesen)
        var pose = FindPoseAxis();
        if (pose != null)
        {
            // The ground or air choice is captured now, so a later switch shows only after the
            // next rebuild.
            bool ground = _editor.TuningGround;
            Func<string> poseGet = () => ground ? pose.Ground : pose.Air;
            // A SmoothnessFactor of 0 or less falls back to 2.5.
            double def = _editor.SmoothnessFactor > 0 ? _editor.SmoothnessFactor : 2.5;
            // The setter does nothing, so the pose smoothing is shown but cannot be edited here.
            _poseSmoothProbe = new FilterStageVm(poseGet, _ => { },
                "EMALP", def, true, 1.0, 100, null, null, null);
            HasPoseSmoothing = _poseSmoothProbe.Present;
            PoseAxisName = pose.Name;
            PoseSmoothText = HasPoseSmoothing ? string.Format(L("Spike_PoseSmoothIs"), F(_poseSmoothProbe.Value, "0")) : "";
        }
        else
        {
            _poseSmoothProbe = null; HasPoseSmoothing = false; PoseAxisName = ""; PoseSmoothText = "";
        }

        // Ausgangs-Stufen des Kanals
        if (ch != null)
        {
            Func<string> get = () => ch.OutputFilter;
            Action<string> set = f => ch.OutputFilter = f;
            // Setting the output range also turns on the channel limit with the same min and max.
            OutRange = new FilterRangeVm(get, set,
                (mn, mx) => { ch.LimitActive = true; ch.LimitMin = mn; ch.LimitMax = mx; });
            OutBrake = new FilterBrakeCropVm(get, set);
            OutSoft  = new FilterSoftCropVm (get, set);
            var speed = new FilterStageVm(get, set, "SPEEDLIMIT", 1, false, 0, 0, null, null, null);
            var accel = new FilterStageVm(get, set, "ACCLIMIT", 1, false, 0, 0, null, null, null);
            // Units for speed and acceleration are built from the slot unit, e.g. unit U gives U/s
            // and U/s².
            OutUnit = TuningSlotVm.SlotUnit(ch.Slot).Trim();
            OutSpeedUnit = OutUnit + "/s";
            OutAccelUnit = OutUnit + "/s²";
            // Slots 0–2 are translational and 3–5 rotational. The slider ranges and the defaults
            // in AddSpeed and AddAccel follow that split. A range is set before its stage and covers
            // the stage's value, so the slider never clamps (and writes back) the profile's limit.
            bool trans = ch.Slot <= 2;
            // Example: a rotational slot whose speed stage holds 500 gets a slider max of 500, not
            // 360.
            SpeedSliderMax = Math.Max(trans ? 2000 : 360, speed.Value);
            AccelSliderMax = Math.Max(trans ? 20000 : 12000, accel.Value);
            OutSpeed = speed;
            OutAccel = accel;
        }
        else { OutRange = null; OutBrake = null; OutSoft = null; OutSpeed = null; OutAccel = null; OutSpeedUnit = ""; OutAccelUnit = ""; OutUnit = ""; }

        // Flags and hit baselines are reset so marks from the previous channel or carrier do not
        // carry over.
        InCropHit = InBrakeHit = InSoftHit = RangeHit = OutBrakeHit = OutSoftHit = SpeedHit = AccelHit = false;
        _prevSpeedHits = _prevAccelHits = -1;
        // These values are computed, so they and the command states are refreshed by hand after
        // the stages change.
        OnPropertyChanged(nameof(IsTransSlot));
        OnPropertyChanged(nameof(ApplyAllLabel));
        ApplyLimitsToGroupCommand.NotifyCanExecuteChanged();
        ApplyLimitsToAxisCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Translational slots get 1000 and rotational ones 180; with no slot, AddOutputStage returns
    /// without writing.
    /// </summary>
    [RelayCommand]
    private void AddSpeed() => AddOutputStage("SPEEDLIMIT", SelectedSlot?.Channel.Slot <= 2 ? 1000 : 180);

    /// <summary>
    /// Same split as AddSpeed: 9810 for translational and 6000 for rotational slots.
    /// </summary>
    [RelayCommand]
    private void AddAccel() => AddOutputStage("ACCLIMIT", SelectedSlot?.Channel.Slot <= 2 ? 9810 : 6000);

    /// <summary>
    /// Does nothing in a read-only profile or without a selected slot; after writing, the rebuild
    /// makes the new stage visible.
    /// </summary>
    private void AddOutputStage(string stage, double value)
    {
        if (_editor.ReadOnly || SelectedSlot?.Channel is not { } ch) return;
        ch.OutputFilter = FilterValues.SetScalar(ch.OutputFilter, stage, value);
        RebuildStages();
    }

    // ---------- Limits-Zielgruppen (Schalter nach Kanalgröße: Slot 0-2 = Trans, 3-5 = Rot) ----------

    public bool IsTransSlot => SelectedSlot?.Channel.Slot is >= 0 and <= 2;

    /// <summary>
    /// Names the group the buttons write to, translational or rotational, from the selected slot.
    /// </summary>
    public string ApplyAllLabel => string.Format(L("Spike_ApplyAll"),
        L(IsTransSlot ? "Spike_GroupTrans" : "Spike_GroupRot"));

    /// <summary>
    /// Needs a writable profile, a selected slot and at least one of the speed or acceleration
    /// stages present.
    /// </summary>
    private bool CanApplyAll() => !_editor.ReadOnly && SelectedSlot != null
                                  && ((OutSpeed?.Present ?? false) || (OutAccel?.Present ?? false));

    [RelayCommand(CanExecute = nameof(CanApplyAll))]
    private void ApplyLimitsToAxis()
    {
        // The target channels are all channels fed by the pose axis; WriteLimits narrows them
        // further.
        var axis = FindPoseAxis();
        if (axis == null) return;
        // Ids of every channel that the pose axis routes into.
        var ids = _editor.Routes.Where(r => r.Axis == axis.Id).Select(r => r.Channel).ToHashSet();
        // The count covers matching channels even if none of their stages was written.
        int n = WriteLimits(ch => ids.Contains(ch.Id));
        StatusText = string.Format(L("Spike_AppliedAxis"), axis.Name, n);
    }

    [RelayCommand(CanExecute = nameof(CanApplyAll))]
    private void ApplyLimitsToGroup()
    {
        bool trans = IsTransSlot;
        // Picks every channel in the same group; WriteLimits applies the same test again.
        int n = WriteLimits(ch => (ch.Slot is >= 0 and <= 2) == trans);
        StatusText = string.Format(L("Spike_AppliedTo"), n);
    }

    /// <summary>SPEEDLIMIT-/ACCLIMIT-Wert des Testkanals auf die gewählten Kanäle derselben Gruppe übertragen –
    /// der Testkanal selbst wird übersprungen, geschrieben wird nur in Kanäle, die die Stufe schon haben.
    /// Gezählt wird jeder gewählte Kanal der Gruppe.</summary>
    private int WriteLimits(Func<CfChannel, bool> pick)
    {
        // Without a selected test channel nothing is written and 0 is returned.
        var slot = SelectedSlot;
        if (slot == null) return 0;
        bool trans = IsTransSlot;
        // A missing stage on the test channel gives null, so that limit is not copied.
        double? v = OutSpeed?.Present == true ? OutSpeed.Value : null;
        double? a = OutAccel?.Present == true ? OutAccel.Value : null;
        int n = 0;
        // Only channels in Slots, i.e. the listed sink's channels with slot 0 to 5, are
        // considered.
        foreach (var o in Slots)
        {
            var ch = o.Channel;
            // Skips the test channel, channels of the other group and channels the picker rejects.
            if (ch.Id == slot.Channel.Id || (ch.Slot is >= 0 and <= 2) != trans || !pick(ch)) continue;
            // The value goes into parameter 0 of the existing stage; channels without the stage
            // are left unchanged.
            if (v is { } x && FilterValues.Has(ch.OutputFilter, "SPEEDLIMIT"))
                ch.OutputFilter = FilterValues.SetParam(ch.OutputFilter, "SPEEDLIMIT", 0, x);
            if (a is { } y && FilterValues.Has(ch.OutputFilter, "ACCLIMIT"))
                ch.OutputFilter = FilterValues.SetParam(ch.OutputFilter, "ACCLIMIT", 0, y);
            // Counted even when nothing was written; e.g. with slot 1 selected, ApplyLimitsToGroup
            // counts slots 0 and 2, giving 2.
            n++;
        }
        return n;
    }

    // ---------- Aktivieren: Pfad, Chips/Bypass, Spur solo ----------

    partial void OnIsActiveChanged(bool value) => Apply();

    /// <summary>
    /// PulseTooSlow depends on the mode and is raised before the _loading check.
    /// </summary>
    partial void OnRecordingModeChanged(bool value)
    {
        OnPropertyChanged(nameof(PulseTooSlow));
        if (_loading) return;
        UpdateReadiness();
        // While active, Apply runs again so the core switches between playback and generator.
        if (IsActive) Apply();
    }

    /// <summary>
    /// Order when turning on: deactivate others, game input mode, source config, source choice,
    /// ready, bypass, solo, stats, report timer. An exception skips the remaining steps and shows
    /// its message in the status.
    /// </summary>
    private void Apply()
    {
        NotifyIntervalNote();
        try
        {
            if (IsActive)
            {
                _deactivateOthers?.Invoke();
                _core.SetInputMode(InputMode.Game);
                PushActiveConfig();
                if (RecordingMode) _core.SelectPlayback(); else _core.SelectGenerator();
                _core.SetReady(true);
                ApplyBypass();
                ApplySolo();
                _core.SetStatsEnabled(true);
                StartReportTimer();
                StatusText = L("Spike_StatusActive");
            }
            else
            {
                StopReportTimer();
                // Pending shot and reference timers are stopped so their ticks cannot re-push a
                // source config after switching off.
                _shotTimer?.Stop(); _refTimer?.Stop();
                RefRunning = false;
                // A failure here is ignored so the rest of the teardown still runs.
                try { _core.SetStageBypass(StageBypass.None); } catch { }
                // With IsActive false this clears the bypass note.
                UpdateBypassText();
                ClearSolo();
                _core.SelectAutoSource();
                _core.SetReady(false);
                // Clears all limit marks so stale hits do not stay lit.
                InCropHit = InBrakeHit = InSoftHit = RangeHit = OutBrakeHit = OutSoftHit = SpeedHit = AccelHit = false;
                StatusText = L("Spike_StatusInactive");
            }
        }
        catch (Exception e) { StatusText = string.Format(L("Status_Error"), e.Message); }
    }

    partial void OnInCropBypassChanged(bool value) => ApplyBypass();
    partial void OnAccGBypassChanged(bool value) => ApplyBypass();
    partial void OnSpeedBypassChanged(bool value) => ApplyBypass();
    partial void OnAccelBypassChanged(bool value) => ApplyBypass();
    partial void OnPoseBypassChanged(bool value) => ApplyBypass();

    /// <summary>
    /// The note is always updated; the mask is sent only while active. Example: InCropBypass and
    /// SpeedBypass give InputCrop | SpeedLimit.
    /// </summary>
    private void ApplyBypass()
    {
        UpdateBypassText();
        if (!IsActive) return;
        var mask = StageBypass.None;
        if (InCropBypass) mask |= StageBypass.InputCrop;
        if (AccGBypass) mask |= StageBypass.AccGLimit;
        if (SpeedBypass) mask |= StageBypass.SpeedLimit;
        if (AccelBypass) mask |= StageBypass.AccLimit;
        if (PoseBypass) mask |= StageBypass.Pose;
        try { _core.SetStageBypass(mask); } catch { }
    }

    private void UpdateBypassText()
    {
        // Each bypassed stage adds a label; the input crop entry also lists which crop stages are
        // present, e.g. "(CROP/SOFTCROP)".
        var parts = new List<string>();
        if (InCropBypass)
        {
            var cropped = new List<string>();
            if (InCrop?.Present == true) cropped.Add("CROP");
            if (InBrake?.Present == true) cropped.Add("BRAKECROP");
            if (InSoft?.Present == true) cropped.Add("SOFTCROP");
            parts.Add(cropped.Count > 0 ? L("Spike_StInCrop") + " (" + string.Join("/", cropped) + ")" : L("Spike_StInCrop"));
        }
        if (AccGBypass) parts.Add(L("Spike_StAccG"));
        if (PoseBypass) parts.Add(L("Spike_StPose"));
        if (SpeedBypass) parts.Add(L("Spike_StSpeed"));
        if (AccelBypass) parts.Add(L("Spike_StAccel"));
        // The note only shows while active, matching when the mask is actually sent.
        AnyBypass = parts.Count > 0 && IsActive;
        BypassText = AnyBypass ? string.Format(L("Spike_BypassNote"), string.Join(" · ", parts)) : "";
    }

    partial void OnSoloChanged(bool value)
    {
        if (IsActive) ApplySolo();
    }

    /// <summary>
    /// With Solo on, only the selected channel's tuning slot is isolated; with Solo off, every
    /// slot's flag is cleared.
    /// </summary>
    private void ApplySolo()
    {
        if (!IsActive) return;
        int sel = SelectedSlot?.Channel.Id ?? -1;
        foreach (var t in _editor.TuningSlots) t.Isolated = Solo && t.ChannelId == sel;
    }

    /// <summary>
    /// Called on deactivation so no tuning slot stays isolated.
    /// </summary>
    private void ClearSolo()
    {
        foreach (var t in _editor.TuningSlots) t.Isolated = false;
    }

    // ---------- Mitschnitt-Datei ----------

    public string? LastFolder => _recSettings.LastFolder;

    /// <summary>
    /// Choosing an example loads it like any other file.
    /// </summary>
    [ObservableProperty] private ExampleRecording? _selectedExample;

    partial void OnSelectedExampleChanged(ExampleRecording? value)
    {
        // Ignored during _loading and when the choice is cleared.
        if (_loading || value == null) return;
        LoadFile(value.Path);
    }

    /// <summary>Beispiel-Mitschnitte aus datarecording\crashes – zum Anprobieren ohne Aufnahme.</summary>
    private void LoadExampleList()
    {
        Examples.Clear();
        try
        {
            // The folder is looked up next to the application; if it is missing, the list stays
            // empty.
            string dir = Path.Combine(AppContext.BaseDirectory, "datarecording", "crashes");
            if (!Directory.Exists(dir)) return;
            // Files are sorted by full path; any error ends the scan and leaves whatever was added
            // so far.
            foreach (var f in Directory.EnumerateFiles(dir, "*.m4srec").OrderBy(f => f))
                Examples.Add(new ExampleRecording(f));
        }
        catch { }
    }

    public void LoadFile(string path)
    {
        try
        {
            _deactivateOthers?.Invoke();
            // The shot config is sent once with the previous band and again at the end with the
            // new band of 0 to TotalSec.
            PushShotConfig();
            _rec = RecordingReader.LoadFile(_core, path);
            // The flag keeps the range handlers from clamping against the old end or pushing
            // partial values.
            _loading = true;
            HasFile = true;
            FileName = Path.GetFileName(path);
            RecTotalSec = _rec.TotalSec;
            RecStartSec = 0;
            RecEndSec = _rec.TotalSec;
            _loading = false;
            // The folder is remembered and saved only after a successful load.
            _recSettings.LastFolder = Path.GetDirectoryName(path);
            _save();
            StatusText = string.Format(L("Play_Loaded"), _rec.SampleCount, _rec.TotalSec);
            PushShotConfig();
        }
        catch (Exception e)
        {
            // On failure, everything file-related is reset so Fire stays disabled in recording
            // mode.
            _rec = null; HasFile = false; FileName = "—"; RecStartSec = RecEndSec = RecTotalSec = 0;
            StatusText = string.Format(L("Status_Error"), e.Message);
        }
    }

    /// <summary>
    /// A start past the end is pulled back to the end, e.g. start 12 and end 10 give start 10; the
    /// reassignment re-enters the handler, which then pushes, so this call returns.
    /// </summary>
    partial void OnRecStartSecChanged(double value)
    {
        if (_loading) return;
        if (RecStartSec > RecEndSec) { RecStartSec = RecEndSec; return; }
        if (IsActive) PushShotConfig();
    }

    partial void OnRecEndSecChanged(double value)
    {
        if (_loading) return;
        // Mirror of the start handler: an end before the start is raised to the start.
        if (RecEndSec < RecStartSec) { RecEndSec = RecStartSec; return; }
        if (IsActive) PushShotConfig();
    }

    partial void OnRecSpeedChanged(double value)
    {
        if (_loading) return;
        // Out-of-range speeds are clamped, e.g. 10 becomes 8, and the reassignment re-enters this
        // handler to push.
        double clamped = Math.Clamp(value, 0.1, 8.0);
        if (clamped != value) { RecSpeed = clamped; return; }
        if (IsActive) PushShotConfig();
    }

    /// <summary>Quelle = Puls-Generator.</summary>
    [RelayCommand]
    private void SetPulseMode() => RecordingMode = false;

    [RelayCommand]
    private void SetRecMode() => RecordingMode = true;

    /// <summary>
    /// An interval of 0 is sent when the interval is off; core errors are ignored.
    /// </summary>
    private void PushShotConfig()
    {
        try { _core.SetPlaybackShot(RecStartSec, RecEndSec, RecSpeed, IntervalOn ? IntervalSec : 0); }
        catch { }
    }

    /// <summary>
    /// Needs a carrier, since the signal targets its force id; core or serialization errors are
    /// ignored.
    /// </summary>
    private void PushPulseConfig()
    {
        if (SelectedCarrier == null) return;
        try
        {
            // Wave index 0 to 2 becomes shape 4 to 6; periodSec 0 means no repeat.
            var entry = new
            {
                force = SelectedCarrier.ForceId, enabled = true, shape = 4 + PulseWaveIndex, amplitude = Amplitude,
                periodSec = IntervalOn ? IntervalSec : 0, phase = 0.0, pulseSec = PulseSec, alternate = Alternate
            };
            // Serialized with the anonymous member names as JSON keys: loop plus a one-entry
            // signals array.
            _core.SetGeneratorConfig(JsonSerializer.Serialize(
                new { loop = false, signals = new[] { entry } }));
        }
        catch { }
    }

    /// <summary>Je nach Quelle (Mitschnitt-Band oder Puls).</summary>
    private void PushActiveConfig()
    {
        // Sends whichever config matches the current source.
        if (RecordingMode) PushShotConfig(); else PushPulseConfig();
    }

    /// <summary>
    /// The amplitude is stored under the carrier's kind, mirroring PresetFor, so each kind keeps
    /// its own preset.
    /// </summary>
    private void PersistSettings()
    {
        if (_loading) return;
        _settings.PulseWaveIndex = PulseWaveIndex;
        _settings.PulseSec = PulseSec;
        _settings.IntervalOn = IntervalOn;
        _settings.IntervalSec = IntervalSec;
        _settings.Alternate = Alternate;
        if (SelectedCarrier is { } c)
        {
            switch (c.Kind)
            {
                case "accel": _settings.AmpAccel = Amplitude; break;
                case "rate": _settings.AmpRate = Amplitude; break;
                default: _settings.AmpOther = Amplitude; break;
            }
        }
        _settings.RefAmplitude = RefAmplitude;
        _save();
    }

    /// <summary>
    /// While a reference run owns the generator, nothing is pushed; the reference tick restores the
    /// config afterwards.
    /// </summary>
    private void SetupChanged()
    {
        PersistSettings();
        if (IsActive && !RefRunning) PushActiveConfig();
    }

    partial void OnPulseWaveIndexChanged(int value) => SetupChanged();

    partial void OnAmplitudeChanged(double value) => SetupChanged();

    partial void OnPulseSecChanged(double value)
    {
        OnPropertyChanged(nameof(PulseTooSlow));
        SetupChanged();
    }

    partial void OnIntervalOnChanged(bool value)
    {
        NotifyIntervalNote();
        SetupChanged();
    }

    partial void OnIntervalSecChanged(double value)
    {
        NotifyIntervalNote();
        SetupChanged();
    }

    partial void OnAlternateChanged(bool value) => SetupChanged();

    /// <summary>
    /// Only persisted; the value is used at the next Reference.
    /// </summary>
    partial void OnRefAmplitudeChanged(double value) => PersistSettings();

    private void NotifyIntervalNote()
    {
        OnPropertyChanged(nameof(ShowIntervalNote));
        OnPropertyChanged(nameof(IntervalNote));
    }

    /// <summary>
    /// Does nothing at or near zero so the amplitude cannot shrink toward zero forever.
    /// </summary>
    [RelayCommand]
    private void HalfAmp() { if (Amplitude > 1e-6) Amplitude *= 0.5; }

    /// <summary>
    /// Doubles, e.g. 0.4 becomes 0.8; from about zero it jumps to 0.1 so doubling can start again.
    /// </summary>
    [RelayCommand]
    private void DoubleAmp() => Amplitude = Amplitude > 1e-6 ? Amplitude * 2 : 0.1;

    // ---------- Feuern / Referenz ----------

    private bool CanFire() => IsActive && !RefRunning && (RecordingMode ? HasFile : SelectedCarrier != null);
    /// <summary>
    /// Reference needs a carrier even in recording mode, because it drives the generator on the
    /// carrier's force.
    /// </summary>
    private bool CanReference() => IsActive && !RefRunning && SelectedCarrier != null;

    [RelayCommand(CanExecute = nameof(CanFire))]
    private void Fire()
    {
        // The pose peak and the core stats are reset so the report covers only this shot.
        _posePeak = 0;
        double dur;
        try
        {
            _core.ResetStats();
            // Shot duration: e.g. band 2 to 5 s at speed 1.5 gives 3 / 1.5 = 2 s; pulses take at
            // least 0.1 s.
            if (RecordingMode) { _core.PlaybackTrigger(); dur = Math.Max(0.05, RecEndSec - RecStartSec) / Math.Max(0.1, RecSpeed); }
            else { _core.GeneratorTrigger(); dur = Math.Max(0.1, PulseSec); }
        }
        catch { return; }
        // A new shot replaces any pending report timer, so only the last shot is reported.
        _shotTimer?.Stop();
        // The report is read one second after the shot should have ended.
        _shotTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(dur + 1) };
        // The timer runs once and then reports the shot and refreshes the core chain text.
        _shotTimer.Tick += (_, _) => { _shotTimer.Stop(); PullReport(false); RefreshCoreChain(); };
        _shotTimer.Start();
    }

    [RelayCommand(CanExecute = nameof(CanReference))]
    private void Reference()
    {
        var carrier = SelectedCarrier;
        if (carrier == null) return;
        // RefAmplitude if positive; else half the larger absolute crop bound, e.g. crop -2 to 3
        // gives 1.5; else 1.0.
        double amp = RefAmplitude > 0 ? RefAmplitude
                     : (InCrop?.Present == true ? 0.5 * Math.Max(Math.Abs(InCrop.Min), Math.Abs(InCrop.Max)) : 1.0);
        try
        {
            _core.ResetStats();
            var entries = new[]
            {
                new { force = carrier.ForceId, enabled = true, shape = 0, amplitude = amp,
                      periodSec = Math.Max(0.1, _settings.RefPeriodSec), phase = 0.0 }
            };
            _core.SetGeneratorConfig(JsonSerializer.Serialize(
                new { loop = false, signals = entries }));
            // In recording mode the source is switched to the generator for the run; pulse mode
            // already uses it.
            if (RecordingMode) _core.SelectGenerator();
        }
        catch { return; }
        // Set only after the config was sent; a core error returns before the run starts.
        RefRunning = true;
        _refTimer?.Stop();
        // The verdict is read after a fixed 3 s.
        _refTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _refTimer.Tick += (_, _) =>
        {
            _refTimer.Stop();
            PullReport(true);
            RefRunning = false;
            try
            {
                // Restores the normal source: recording mode gets its shot config, playback
                // source, bypass and solo again; pulse mode gets its pulse config back.
                if (RecordingMode) { PushShotConfig(); _core.SelectPlayback(); ApplyBypass(); ApplySolo(); }
                else PushPulseConfig();
            }
            catch { }
        };
        _refTimer.Start();
    }

    /// <summary>Ausgangs-Filterkette des gewählten Kanals direkt aus dem Core (GetConfigJson).
    /// Leer, wenn der Slot dort fehlt.</summary>
    public void RefreshCoreChain()
    {
        // Without a selected slot the text is cleared.
        int slot = SelectedSlot?.Channel.Slot ?? -1;
        if (slot < 0) { CoreChainText = ""; return; }
        try
        {
            // Any parse or type error, including a non-integer slot value, ends in the catch and
            // clears the text.
            JsonObject? root = JsonNode.Parse(_core.GetConfigJson())?.AsObject();
            if (root?["outputChannels"] is not JsonArray arr) { CoreChainText = ""; return; }
            foreach (var node in arr)
            {
                // The first output channel whose slot matches supplies the text; with no match the
                // text ends up empty.
                if (node is JsonObject o && o["slot"]?.GetValue<int>() == slot)
                {
                    CoreChainText = o["outputFilter"]?.GetValue<string>() ?? "";
                    return;
                }
            }
            CoreChainText = "";
        }
        catch { CoreChainText = ""; }
    }

    /// <summary>
    /// Core errors are ignored and leave the previous texts in place.
    /// </summary>
    private void PullReport(bool reference)
    {
        try
        {
            var rep = _core.GetStatsReport();
            if (reference)
            {
                var ch = FindChannel(rep);
                // Clipped when either limiter counted a hit or the range clipped more than 0.5 %;
                // e.g. 0.3 % with no hits counts as OK.
                bool clipped = (ch?.Limiter?.Speed?.Hits ?? 0) + (ch?.Limiter?.Accel?.Hits ?? 0) > 0
                               || (ch?.ClipPct ?? 0) > 0.5;
                RefOk = !clipped; RefBad = clipped;
                RefText = clipped ? L("Spike_RefClipped") : L("Spike_RefOk");
            }
            else ReportText = BuildReportText(rep);
        }
        catch { }
    }

    private string BuildReportText(StatsReport rep)
    {
        var parts = new List<string>();

        // Anstoß: Sollwert dieses Schusses + Pose-Spitze
        if (SelectedCarrier is { } carrier)
        {
            // The carrier's force is found by Index, which is compared with the raw force id.
            StatsForce? f = rep.Forces.FirstOrDefault(x => x.Index == carrier.ForceId);
            if (f != null)
            {
                // Demand is the larger absolute level, e.g. min -0.8 and max 0.5 give ±0.8.
                double demand = Math.Max(Math.Abs(f.Level.Min), Math.Abs(f.Level.Max));
                parts.Add($"{L("Spike_Demanded")} ±{F(demand, "0.###")} {AmpUnit}");
            }
        }
        // The pose peak shows only with pose smoothing present and a nonzero peak.
        if (HasPoseSmoothing && _posePeak > 0) parts.Add("→ " + L("Spike_Pose") + " " + F(_posePeak, "0.#"));

        // Ausgang: Spitze, Rate, Beschleunigung + Kappungen
        var ch = FindChannel(rep);
        if (ch != null)
        {
            parts.Add($"→ {F(ch.Level.Peak, "0.#")} {OutUnit} · v {F(ch.Rate.Peak, "0")} {OutSpeedUnit} · a {F(ch.Accel.Peak, "0")} {OutAccelUnit}");
            var capped = new List<string>();
            // The cut is the share above the limit: limit 1000 with 250 over gives 250 / 1250 = 20
            // %.
            if (ch.Limiter?.Speed is { Hits: > 0 } sp && sp.Limit + sp.OverMax > 1e-9)
                capped.Add($"Speed −{F(100.0 * sp.OverMax / (sp.Limit + sp.OverMax), "0")} % ({sp.Hits}×)");
            if (ch.Limiter?.Accel is { Hits: > 0 } ac && ac.Limit + ac.OverMax > 1e-9)
                capped.Add($"Accel −{F(100.0 * ac.OverMax / (ac.Limit + ac.OverMax), "0")} % ({ac.Hits}×)");
            // Range clipping below 0.05 % is not listed.
            if (ch.ClipPct > 0.05) capped.Add(L("Spike_StRange") + " " + F(ch.ClipPct, "0.#") + " %");
            parts.Add(capped.Count > 0 ? "| " + L("Spike_Capped") + ": " + string.Join(" · ", capped) : "| " + L("Spike_CappedNone"));
        }

        // Also refreshes the headroom texts from the same report.
        UpdateHeadroom(rep);
        return string.Join("  ", parts);
    }

    private void UpdateHeadroom(StatsReport rep)
    {
        var ch = FindChannel(rep);
        // Both texts are cleared when the report has no channel for the slot.
        if (ch == null) { SpeedHeadText = AccelHeadText = ""; return; }
        (SpeedHeadText, SpeedIdle) = HeadroomText(ch.Limiter?.Speed, ch.Rate.Peak, OutSpeedUnit);
        (AccelHeadText, AccelIdle) = HeadroomText(ch.Limiter?.Accel, ch.Accel.Peak, OutAccelUnit);
    }

    /// <returns>(Anzeige, ohne Wirkung?): Spitze gegen das Limit; ohne Treffer und mit mehr als doppeltem
    /// Abstand zur Spitze gilt die Stufe als wirkungslos.</returns>
    private static (string Text, bool Idle) HeadroomText(StatsLimiterAxis? lim, double measured, string unit)
    {
        // No limiter or a limit of 0 or less gives no text and no idle flag.
        if (lim == null || lim.Limit <= 0) return ("", false);
        // With hits, the peak is taken as limit plus overshoot; without hits, the measured peak.
        double peak = lim.Hits > 0 ? lim.Limit + lim.OverMax : measured;
        string text = $"{F(peak, "0")} {L("Spike_Of")} {F(lim.Limit, "0")} {unit}";
        // Example: limit 1000, peak 400, no hits gives 1000 > 800, so idle; a peak of 0 is never
        // idle.
        bool idle = lim.Hits == 0 && peak > 0 && lim.Limit > peak * 2.0;
        return (idle ? text + " — " + L("Spike_NoEffect") : text, idle);
    }

    // ---------- Berichts-Takt (1 s) und Abtastung (40 ms) ----------

    private void StartReportTimer()
    {
        // The timer is reused; removing the handler before adding it keeps one subscription
        // however often this runs.
        _reportTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _reportTimer.Tick -= OnReportTick;
        _reportTimer.Tick += OnReportTick;
        // New baselines so the first tick does not light the hit flags.
        _prevSpeedHits = _prevAccelHits = -1;
        _reportTimer.Start();
    }

    private void StopReportTimer() => _reportTimer?.Stop();

    /// <summary>1-Hz-Takt: Hit-Flanken der Limit-Stufen, Core-Kette des gewählten Kanals und bei Intervall AN
    /// der Live-Report.</summary>
    private void OnReportTick(object? sender, EventArgs e)
    {
        // Ticks after deactivation do nothing.
        if (!IsActive) return;
        RefreshCoreChain();
        try
        {
            var rep = _core.GetStatsReport();
            var lim = FindChannel(rep)?.Limiter;
            long s = lim?.Speed?.Hits ?? 0, a = lim?.Accel?.Hits ?? 0;
            // A flag lights only on ticks where the count grew, e.g. 3 to 5 lights it, 5 to 5
            // clears it.
            SpeedHit = _prevSpeedHits >= 0 && s > _prevSpeedHits;
            AccelHit = _prevAccelHits >= 0 && a > _prevAccelHits;
            _prevSpeedHits = s;
            _prevAccelHits = a;
            // Live-Report: nur im Interval-AN (bei AUS zählt der Schuss-Bericht)
            if (IntervalOn) ReportText = BuildReportText(rep);
        }
        catch { }
    }

    /// <summary>Stats-Kanal des gewählten Slots (<c>dof</c>), über das slot-Feld gefunden.</summary>
    private StatsChannel? FindChannel(StatsReport rep)
    {
        // With nothing selected, slot -1 is searched for.
        int slot = SelectedSlot?.Channel.Slot ?? -1;
        return rep.Channels.FirstOrDefault(c => c.Dof && c.Slot == slot);
    }

    /// <summary>40-ms-Abtastung für Verlaufslinien und Korridor-Anzeigen; Ringe werden geleert.</summary>
    private void StartPoll()
    {
        // Same reuse and single subscription as the report timer; the rings restart empty each
        // time the page is shown.
        _pollTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _pollTimer.Tick -= OnPollTick;
        _pollTimer.Tick += OnPollTick;
        Array.Clear(_rawRing);
        Array.Clear(_outRing);
        _ringPos = 0;
        _pollTimer.Start();
    }

    private void StopPoll() => _pollTimer?.Stop();

    private void OnPollTick(object? sender, EventArgs e)
    {
        var slot = SelectedSlot;
        if (slot == null) return;
        try
        {
            // The returned counts bound which buffer entries are valid; indices beyond them read
            // as 0.
            int nr = _core.GetRawForces(_rawBuf);
            int nc = _core.GetChannelValues(_chanBuf);

            // Live-Werte für Verlauf und Korridor-Anzeigen
            int carrierIdx = SelectedCarrier?.ForceId ?? -1;
            double raw = carrierIdx >= 0 && carrierIdx < nr ? _rawBuf[carrierIdx] : 0;
            // The channel's position in _editor.Channels is used as its index into the values the
            // core returned.
            int chIdx = _editor.Channels.IndexOf(slot.Channel);
            double val = chIdx >= 0 && chIdx < nc ? _chanBuf[chIdx] : 0;
            int na = _core.GetAxisValues(_axisBuf);
            var poseAxis = FindPoseAxis();
            if (poseAxis is { } pa)
            {
                int ai = _editor.Axes.IndexOf(pa);
                // The pose peak only grows between shots; Fire resets it.
                if (ai >= 0 && ai < na) _posePeak = Math.Max(_posePeak, Math.Abs(_axisBuf[ai]));
            }

            // Write, then advance with wrap, e.g. position 127 moves to 0.
            _rawRing[_ringPos] = raw;
            _outRing[_ringPos] = val;
            _ringPos = (_ringPos + 1) % kRingN;
            RawPoints = BuildPoints(_rawRing);
            OutPoints = BuildPoints(_outRing);

            // Input stage marks are suppressed while the input crop is bypassed; output marks are
            // not tied to a bypass flag.
            InCropHit = !InCropBypass && InCrop?.Present == true && AtLimit(raw, InCrop.Min, InCrop.Max);
            InBrakeHit = !InCropBypass && InBrake?.Present == true && AtLimit(raw, -InBrake.Limit, InBrake.Limit);
            InSoftHit = !InCropBypass && InSoft?.Present == true && AtLimit(raw, -InSoft.Limit, InSoft.Limit);
            RangeHit = OutRange?.Present == true && AtLimit(val, OutRange.Min, OutRange.Max);
            OutBrakeHit = OutBrake?.Present == true && AtLimit(val, -OutBrake.Limit, OutBrake.Limit);
            OutSoftHit = OutSoft?.Present == true && AtLimit(val, -OutSoft.Limit, OutSoft.Limit);
        }
        catch { }
    }

    private static bool AtLimit(double v, double min, double max)
    {
        // Example: range -10 to 10 gives a margin of 0.08; range -1 to 1 gives 0.008, which is
        // raised to the 0.01 floor.
        double eps = Math.Max(0.01, 0.004 * (max - min));  // ~0,4 % der Range – Stufen prägen den Wert nie exakt
        return v >= max - eps || v <= min + eps;
    }

    /// <summary>Linienzug über den Ring (560 px breit, Mittellinie 48, ±46 px), skaliert auf die betragsgrößte
    /// Ring-Spitze (Vorzeichen bleibt).</summary>
    private Points BuildPoints(double[] ring)
    {
        // The 1e-9 floor avoids division by zero, so an all-zero ring draws a flat line at y 48.
        double scale = 1e-9;
        for (int k = 0; k < kRingN; k++) scale = Math.Max(scale, Math.Abs(ring[k]));
        var pts = new Points();
        for (int i = 0; i < kRingN; i++)
        {
            // Starting at _ringPos reads from the oldest sample to the newest.
            double v = ring[(_ringPos + i) % kRingN];  // älteste → jüngste
            // x steps by 560 / 127, about 4.41 px; a value equal to the scale maps to y 2 and its
            // negative to y 94.
            pts.Add(new Point(i * (560.0 / (kRingN - 1)), 48 - (v / scale) * 46));
        }
        return pts;
    }
}
