/*
 * Loads a MotionProfile's JSON motion config into observable collections of forces, axes, output
 * channels and routes, plus scalar fields for transition, manual, input limits, safety presets and
 * hardware. ToJson and the Build helpers write these back out. SetProfile fills everything while
 * _loading is set, picks a sink, rebuilds the derived lists (AxisForces, ChannelRows, TuningSlots)
 * and starts two dispatcher timers. The 250 ms timer compares a Signature string against the last
 * seen and last saved values; once an edit has held for one tick, Persist saves the profile and
 * pushes the config to MotionCoreClient. The 80 ms timer copies live channel values onto rows and
 * slots, while hardware commands, safety presets and slot isolation call the core directly.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Galtevex.Interop;
using Galtevex.Models;
using Galtevex.Localization;
using Galtevex.Services;

namespace Galtevex.ViewModels;

/// <summary>
/// Editor of a loaded Config profile — same shape as TelemetryFilter SettingsTab:
/// edit forces/axes/channels/transition/manual/limits/hardware, save back into the
/// profile, and apply to the running pipeline via Core.setConfig (validated in E++).
/// </summary>
public partial class ProfileEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Target of every config, isolation, OpenXR, filter-validation and rig call made here. Each of
    /// those calls sits inside a try/catch, so a core that is not ready turns into a status text, a
    /// log line or a fallback value rather than an exception.
    /// </summary>
    private readonly MotionCoreClient _core;
    /// <summary>
    /// Application-wide settings. The only field written here is TuningSimple, kept as the inverse
    /// of ShowAdvanced; Stats is handed to each new stats panel.
    /// </summary>
    private readonly AppSettings _app;
    /// <summary>
    /// Called with the same MotionProfile instance on every Persist and on each OpenXR toggle of an
    /// editable profile; the instance is mutated in place before the call.
    /// </summary>
    private readonly Action<MotionProfile> _save;
    /// <summary>
    /// Optional; invoked only when TuningSimple actually changes value, so the app settings get
    /// stored.
    /// </summary>
    private readonly Action? _saveApp;
    private readonly Action _copyToEdit;
    /// <summary>
    /// Raw force Id mapped to its kind string, built once from metadata. DefaultInputFilter reads
    /// it to pick which limit caps an input. Unlike ForceOptions, it keeps internal forces and Id
    /// 0.
    /// </summary>
    private readonly Dictionary<int, string> _forceKind;
    /// <summary>
    /// The profile being edited, held by reference: Persist overwrites its fields in place. Null
    /// means no profile, which empties the editor, yields no tuning slots and stops persisting.
    /// </summary>
    private MotionProfile? _profile;

    /// <summary>
    /// Selects which pose filter the tuning axes show: false is airborne, true is ground. Every
    /// change rebuilds all tuning slots, because each axis view model receives this value at
    /// construction.
    /// </summary>
    [ObservableProperty] private bool _tuningGround;
    /// <summary>
    /// Initialized from the inverse of TuningSimple in the constructor. Each later change is
    /// written back to the app settings.
    /// </summary>
    [ObservableProperty] private bool _showAdvanced;
    /// <summary>
    /// True only for the "flight" category. It decides whether axes keep an independent ground pose
    /// filter or have ground copied from air on both load and save.
    /// </summary>
    [ObservableProperty] private bool _isFlightSource;
    [ObservableProperty] private CfForce? _selectedForce;
    [ObservableProperty] private CfAxis? _selectedAxis;
    /// <summary>
    /// Sink whose channels are listed and tuned. A change rebuilds the channel rows, the JALNERA
    /// counters and the tuning slots, in that order.
    /// </summary>
    [ObservableProperty] private SinkInfo? _selectedSinkOption;
    [ObservableProperty] private bool _channelsEmpty;

    /// <summary>
    /// Handed in by the creator and exposed for binding; nothing in this class reads it.
    /// </summary>
    public RigReadback Readback { get; }

    [ObservableProperty] private bool _canUsePremium = true;

    /// <summary>
    /// Editable model of the config arrays. ToJson writes them back in collection order, so the
    /// order here is the saved order.
    /// </summary>
    public ObservableCollection<CfForce> Forces { get; } = new();
    public ObservableCollection<CfAxis> Axes { get; } = new();
    public ObservableCollection<CfChannel> Channels { get; } = new();
    public ObservableCollection<CfRoute> Routes { get; } = new();
    /// <summary>
    /// Derived views, each cleared and refilled from the collections above: AxisForces by
    /// RebuildAxisForces, ChannelRows by RebuildChannelRows, TuningSlots by RebuildTuning. State
    /// that must survive a rebuild is kept outside the row objects, in _expand and
    /// _isolatedChannelIds.
    /// </summary>
    public ObservableCollection<AxisForceToggle> AxisForces { get; } = new();
    public ObservableCollection<ChannelRow> ChannelRows { get; } = new();
    public ObservableCollection<TuningSlotVm> TuningSlots { get; } = new();

    // Curve visualization factors (LayoutMerge.cpp). Fed to the Smooth/Gain
    // comfort mini-curves and the LIVE preview.
    [ObservableProperty] private double _smoothnessFactor = 2.5;
    /// <summary>
    /// Both factors are saved in the profile's Gui section. On load, a missing, zero or negative
    /// value falls back to the 2.5 and 40 defaults. Each change rebuilds the tuning slots, because
    /// TuningAxisVm takes the factors as constructor values.
    /// </summary>
    [ObservableProperty] private double _washoutFactor = 40.0;

    /// <summary>Remembered Advanced-row expansion per forcetype/segment/forcegroup key
    /// (kept across rebuilds like the Wpf toggle state).</summary>
    private readonly Dictionary<string, bool> _expand = new();
    /// <summary>
    /// Transition timings mirror the config's transition object. SetProfile reads them with
    /// defaults of 2, 1 and 4 seconds when a key is missing, and ToJson always writes all three.
    /// </summary>
    [ObservableProperty] private double _airGroundSeconds = 2;
    [ObservableProperty] private double _guardSeconds = 1;
    [ObservableProperty] private double _lostRecenterSeconds = 4;
    /// <summary>
    /// Manual-mode fields mirror the config's manual object, with the same defaults on load as
    /// these initializers.
    /// </summary>
    [ObservableProperty] private string _directFilter = "EMALP(VALUE;100)";
    [ObservableProperty] private double _forceRange = 50;
    [ObservableProperty] private double _directTransRange = 180;
    [ObservableProperty] private double _directRotRange = 30;
    /// <summary>
    /// Per-kind input caps, saved as Gui.InputLimits. DefaultInputFilter turns a positive cap into
    /// a symmetric CROP for inputs of that kind; zero or below means no crop.
    /// </summary>
    [ObservableProperty] private double _limAccel = 50;
    [ObservableProperty] private double _limVelocity = 60;
    [ObservableProperty] private double _limAngle = 180;
    [ObservableProperty] private double _limRate = 30;

    // Safety-stage preset durations (ms) — edited in Settings, pushed to
    // SafetyPresetValues at load / per edit.
    [ObservableProperty] private double _softCropComfortMs = SafetyPresetValues.DefSoftCropComfortMs;
    [ObservableProperty] private double _softCropBalancedMs = SafetyPresetValues.DefSoftCropBalancedMs;
    [ObservableProperty] private double _softCropSportMs = SafetyPresetValues.DefSoftCropSportMs;
    [ObservableProperty] private double _brakeComfortMs = SafetyPresetValues.DefBrakeComfortMs;
    [ObservableProperty] private double _brakeBalancedMs = SafetyPresetValues.DefBrakeBalancedMs;
    [ObservableProperty] private double _brakeSportMs = SafetyPresetValues.DefBrakeSportMs;
    /// <summary>
    /// Acceleration and spike presets follow the same Comfort/Balanced/Sport pattern as the
    /// durations above. All eighteen values are saved raw as Gui.SafetyPresets; a zero or negative
    /// value is replaced by its Def constant only in the copy pushed to SafetyPresetValues, never
    /// in these fields.
    /// </summary>
    [ObservableProperty] private double _accelComfort = SafetyPresetValues.DefAccelComfort;
    [ObservableProperty] private double _accelBalanced = SafetyPresetValues.DefAccelBalanced;
    [ObservableProperty] private double _accelSport = SafetyPresetValues.DefAccelSport;
    [ObservableProperty] private double _spikeOnJerkComfort = SafetyPresetValues.DefSpikeOnJerkComfort;
    [ObservableProperty] private double _spikeOnJerkBalanced = SafetyPresetValues.DefSpikeOnJerkBalanced;
    [ObservableProperty] private double _spikeOnJerkSport = SafetyPresetValues.DefSpikeOnJerkSport;
    [ObservableProperty] private double _spikeSmoothComfort = SafetyPresetValues.DefSpikeSmoothComfort;
    [ObservableProperty] private double _spikeSmoothBalanced = SafetyPresetValues.DefSpikeSmoothBalanced;
    [ObservableProperty] private double _spikeSmoothSport = SafetyPresetValues.DefSpikeSmoothSport;
    [ObservableProperty] private double _spikeDecayComfort = SafetyPresetValues.DefSpikeDecayComfort;
    [ObservableProperty] private double _spikeDecayBalanced = SafetyPresetValues.DefSpikeDecayBalanced;
    [ObservableProperty] private double _spikeDecaySport = SafetyPresetValues.DefSpikeDecaySport;

    // Hardware
    [ObservableProperty] private bool _hwAutoConnect = true;
    /// <summary>
    /// Hardware fields round-trip through HardwareConfig. SetProfile copies them in, and
    /// BuildHardware copies them out for the save, the signature and the rig command builder.
    /// </summary>
    [ObservableProperty] private bool _hwAutoGoOnline;
    [ObservableProperty] private bool _hwAutoSendSettings;
    [ObservableProperty] private bool _hwAutoOfflineOnExit;
    [ObservableProperty] private bool _hwAutoParkOnExit;
    /// <summary>
    /// Raw tenths value, saved and sent to the rig as stored. It is clamped to 1..10 only when read
    /// through HwMasterGainPercent.
    /// </summary>
    [ObservableProperty] private int _hwMasterGain = 1;

    /// <summary>10%–100% master-gain dropdown; binds the tenths byte.</summary>
    public IReadOnlyList<int> GainPercents { get; } = new[] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };
    /// <summary>
    /// Besides the rig settings, this value is also sent with every SetOpenXr call, together with
    /// the gain percent.
    /// </summary>
    [ObservableProperty] private int _hwEmalp = 50;
    [ObservableProperty] private int _hwSpikeStrength = 25;
    [ObservableProperty] private int _hwSpikeWindow = 18;
    [ObservableProperty] private int _hwSpikeSmooth = 10;
    [ObservableProperty] private int _hwBeltRetreat = 3000;
    /// <summary>
    /// When this is on and the firmware reports legacy, SendHwSettings shows a distinct status
    /// text.
    /// </summary>
    [ObservableProperty] private bool _hwCorEnabled;
    [ObservableProperty] private int _hwCorPitchFwd = 100;
    [ObservableProperty] private int _hwCorPitchUp = 100;
    [ObservableProperty] private int _hwCorRollSide = 100;
    [ObservableProperty] private int _hwCorRollUp = 100;
    [ObservableProperty] private int _hwCorYawSide = 100;
    [ObservableProperty] private int _hwCorYawFwd = 100;
    /// <summary>
    /// Free-text hex entered by the user. It is parsed by RigCommands.ParseHex before sending or
    /// storing, and cleared once it is stored as a command.
    /// </summary>
    [ObservableProperty] private string _hwCustomBytes = "";
    /// <summary>
    /// Result line for the hardware actions: a localized message, or "send failed" with the
    /// exception text.
    /// </summary>
    [ObservableProperty] private string _hwStatus = "";

    /// <summary>Personal command library — toolbar shortcuts right next to Send.
    /// Backed by the hardware config so it persists with the profile.</summary>
    public ObservableCollection<CfCustomCommand> CustomCommands { get; } = new();

    /// <summary>
    /// Mirrors whether SetProfile received a non-null profile.
    /// </summary>
    [ObservableProperty] private bool _hasProfile;
    /// <summary>
    /// Outcome of the last Persist: saved, saved-only when the live gate refuses, the first two
    /// validation errors, or the apply exception text.
    /// </summary>
    [ObservableProperty] private string _status = "";
    /// <summary>Auto-persist state (mirrors the Wpf
    /// SettingsTab precedent: 250 ms change poll + signature diff +
    /// save + live apply, with a read-only E++ diagnostic line).</summary>
    private DispatcherTimer? _autoTimer;
    /// <summary>
    /// _lastSeen is the signature from the previous tick and delays saving until an edit settles;
    /// _lastPersisted is the last saved signature and prevents saving the same state twice.
    /// </summary>
    private string _lastSeen = "";
    private string _lastPersisted = "";
    /// <summary>Set while a profile is being loaded, so OpenXR toggles are neither
    /// applied nor saved.</summary>
    private bool _loading;
    /// <summary>
    /// Created on first use and reused across profiles.
    /// </summary>
    private DispatcherTimer? _liveTimer;
    /// <summary>Editor input-monitor poll (~12.5 Hz): value per channel Id.</summary>
    private readonly double[] _liveBuf = new double[16];
    /// <summary>
    /// Cleared and refilled each tick, so a channel that received no value shows 0 through
    /// GetValueOrDefault.
    /// </summary>
    private readonly Dictionary<int, double> _liveById = new();
    /// <summary>
    /// Channel Ids whose slots are isolated. The set outlives RebuildTuning, so the recreated
    /// TuningSlotVm instances start with the same isolation; SetProfile clears it.
    /// </summary>
    private readonly HashSet<int> _isolatedChannelIds = new();

    private const int JalneraWireSlots = 8;

    /// <summary>
    /// Constructed with this editor and loaded in SetProfile. Its Build output is both saved and
    /// part of the signature.
    /// </summary>
    public EffectsViewModel Effects { get; }

    /// <summary>
    /// EnsureLoaded is called on it whenever UpdateJalneraUi finds the OpenXR sink selected.
    /// </summary>
    public OxrmcIniViewModel Oxrmc { get; } = new();

    /// <summary>Canonical names of the JALNERA slots: 8 motion/belt/wind slots plus 8 effects.</summary>
    private static readonly string[] JalneraSlotNames = new[]
    {
        "Sway", "Surge", "Heave", "Yaw", "Roll", "Pitch", "Belt", "Wind",
        "Effect 1", "Effect 2", "Effect 3", "Effect 4", "Effect 5", "Effect 6", "Effect 7", "Effect 8",
    };

    /// <summary>
    /// Captures callbacks and metadata only. No profile is loaded and no timer runs until
    /// SetProfile. ForceOptions drops internal forces and Id 0, so these cannot be picked as
    /// inputs, while _forceKind keeps all of them.
    /// </summary>
    public ProfileEditorViewModel(MotionCoreClient core, Metadata meta, AppSettings app,
                                  Action<MotionProfile> save, Action copyToEdit,
                                  RigReadback readback, Action? saveApp = null)
    {
        _core = core;
        _app = app;
        _save = save;
        _copyToEdit = copyToEdit;
        _saveApp = saveApp;
        // Assigning the backing field skips OnShowAdvancedChanged, so construction neither writes
        // TuningSimple back nor calls _saveApp.
        _showAdvanced = !app.TuningSimple;
        Readback = readback;
        _forceKind = meta.RawForces.ToDictionary(f => f.Id, f => f.Kind);
        ForceOptions = meta.RawForces.Where(f => !f.Internal && f.Id != 0).ToList();
        SinkOptions = meta.SinkTypes;
        Effects = new EffectsViewModel(this);
    }

    /// <summary>Build the Stats panel on demand (it subscribes to the core callback,
    /// so it must not exist while the editor isn't shown).</summary>
    public StatsViewModel CreateStats() => new(_core, _app.Stats);

    /// <summary>Live Output Analysis bound to this editor — follows the profile's
    /// channel layout (follows the tab, Wpf parity).</summary>
    public AnalysisViewModel CreateLiveAnalysis()
        => new(_core, _core.GetMetadata(), this, CreateStats(), _app);

    /// <summary>Collection-safe default filter for a raw input: mirror the KIND's
    /// own limiter settings (Edit-tab limit placeholders). Dormant (no limit set)
    /// → GAIN-only; active → CROP(GAIN;…) with that limit, so a raw force can never
    /// leave the axis unbounded and ramp by itself. Changing the kind re-applies it.</summary>
    private string DefaultInputFilter(int rawForceId)
    {
        // Invariant culture with at most three decimals keeps the filter text the same in every
        // locale; for example, 12.5 stays "12.5" and never becomes "12,5".
        string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        // An Id with no kind entry yields an empty kind, which selects no cap.
        var kind = _forceKind.TryGetValue(rawForceId, out var k) ? k : "";
        // Example: an "accel" input with LimAccel 50 yields CROP(GAIN(VALUE;1);-50;50). With
        // LimAccel 0, the next check returns GAIN(VALUE;1).
        double cap = kind switch
        {
            "accel" => LimAccel,
            "velocity" => LimVelocity,
            "angle" => LimAngle,
            "rate" => LimRate,
            _ => 0,
        };
        if (cap <= 0) return "GAIN(VALUE;1)";
        return $"CROP(GAIN(VALUE;1);{F(-cap)};{F(cap)})";
    }

    /// <summary>Per-input PropertyChanged that re-applies the kind default whenever the
    /// raw force changes. Attached on AddInput and after loading a profile.</summary>
    private void WireInput(CfInput inp)
    {
        // The handler is never removed and lives as long as the input object. Any RawForce change
        // replaces whatever filter text the input had with the new kind's default.
        inp.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CfInput.RawForce))
                inp.InputFilter = DefaultInputFilter(inp.RawForce);
        };
    }

    /// <summary>
    /// Raw forces offered to the user, excluding internal ones and Id 0. AddInput takes the first
    /// entry as its starting raw force.
    /// </summary>
    public List<RawForceInfo> ForceOptions { get; }
    public List<SinkInfo> SinkOptions { get; }

    /// <summary>
    /// Radio-button pair with TuningGround. Setting true clears TuningGround; setting false does
    /// nothing, leaving the other button's binding to decide.
    /// </summary>
    public bool TuningPrimary
    {
        get => !TuningGround; // AIRBORNE first
        set { if (value) TuningGround = false; }
    }

    /// <summary>The UI/E++ vocabulary is "Advanced" (Wpf precedent:
    /// "Advanced view" on ProfileEditor/ForceEditor, 2026-07-01),
    /// opposite of the inherited "Simple" bool: true ⇒ simple.</summary>
    public bool IsSimpleView
    {
        // Same radio-button pattern as TuningPrimary: only a true value acts, by clearing
        // ShowAdvanced.
        get => !ShowAdvanced;
        set { if (value) ShowAdvanced = false; }
    }

    /// <summary>
    /// TuningPrimary is computed, so it needs its own notification whenever the backing flag moves.
    /// </summary>
    partial void OnTuningGroundChanged(bool value)
    {
        OnPropertyChanged(nameof(TuningPrimary));
        RebuildTuning();
    }

    partial void OnShowAdvancedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSimpleView));
        // Skips the write when the settings already agree, which avoids a redundant _saveApp call.
        if (_app.TuningSimple == !value) return;
        _app.TuningSimple = !value;
        _saveApp?.Invoke();
    }

    /// <summary>
    /// Smoothness and washout factors are baked into each tuning axis view model, so either change
    /// rebuilds all slots.
    /// </summary>
    partial void OnSmoothnessFactorChanged(double value) => RebuildTuning();
    partial void OnWashoutFactorChanged(double value) => RebuildTuning();
    /// <summary>
    /// The toggle list always reflects the mapping of the currently selected axis.
    /// </summary>
    partial void OnSelectedAxisChanged(CfAxis? value) => RebuildAxisForces();

    /// <summary>
    /// Order matters. RebuildChannelRows may add JALNERA channels, which UpdateJalneraUi then
    /// counts and RebuildTuning turns into slots.
    /// </summary>
    partial void OnSelectedSinkOptionChanged(SinkInfo? value)
    {
        RebuildChannelRows();
        UpdateJalneraUi();
        RebuildTuning();
    }

    /// <summary>
    /// Returns the remembered expansion for a key, or def the first time. The keys have the form
    /// S&lt;channel&gt;, S&lt;channel&gt;/A&lt;axis&gt; and
    /// S&lt;channel&gt;/A&lt;axis&gt;/F&lt;force&gt;.
    /// </summary>
    private bool ExpandInit(string key, bool def) => _expand.TryGetValue(key, out var e) ? e : def;

    /// <summary>Raw settings edits ⇒ the engine's mutable preset duplicates.</summary>
    private void PushSafetyPresets()
    {
        // NaN also fails v > 0. A field left at 0 stays 0 in the editor and is saved as 0, while
        // the engine receives the Def value.
        double P(double v, double def) => v > 0 ? v : def; // reject 0/garbage
        SafetyPresetValues.SoftCropComfortMs = P(SoftCropComfortMs, SafetyPresetValues.DefSoftCropComfortMs);
        SafetyPresetValues.SoftCropBalancedMs = P(SoftCropBalancedMs, SafetyPresetValues.DefSoftCropBalancedMs);
        SafetyPresetValues.SoftCropSportMs = P(SoftCropSportMs, SafetyPresetValues.DefSoftCropSportMs);
        SafetyPresetValues.BrakeComfortMs = P(BrakeComfortMs, SafetyPresetValues.DefBrakeComfortMs);
        SafetyPresetValues.BrakeBalancedMs = P(BrakeBalancedMs, SafetyPresetValues.DefBrakeBalancedMs);
        SafetyPresetValues.BrakeSportMs = P(BrakeSportMs, SafetyPresetValues.DefBrakeSportMs);
        SafetyPresetValues.AccelComfort = P(AccelComfort, SafetyPresetValues.DefAccelComfort);
        SafetyPresetValues.AccelBalanced = P(AccelBalanced, SafetyPresetValues.DefAccelBalanced);
        SafetyPresetValues.AccelSport = P(AccelSport, SafetyPresetValues.DefAccelSport);
        SafetyPresetValues.SpikeOnJerkComfort = P(SpikeOnJerkComfort, SafetyPresetValues.DefSpikeOnJerkComfort);
        SafetyPresetValues.SpikeOnJerkBalanced = P(SpikeOnJerkBalanced, SafetyPresetValues.DefSpikeOnJerkBalanced);
        SafetyPresetValues.SpikeOnJerkSport = P(SpikeOnJerkSport, SafetyPresetValues.DefSpikeOnJerkSport);
        SafetyPresetValues.SpikeSmoothComfort = P(SpikeSmoothComfort, SafetyPresetValues.DefSpikeSmoothComfort);
        SafetyPresetValues.SpikeSmoothBalanced = P(SpikeSmoothBalanced, SafetyPresetValues.DefSpikeSmoothBalanced);
        SafetyPresetValues.SpikeSmoothSport = P(SpikeSmoothSport, SafetyPresetValues.DefSpikeSmoothSport);
        SafetyPresetValues.SpikeDecayComfort = P(SpikeDecayComfort, SafetyPresetValues.DefSpikeDecayComfort);
        SafetyPresetValues.SpikeDecayBalanced = P(SpikeDecayBalanced, SafetyPresetValues.DefSpikeDecayBalanced);
        SafetyPresetValues.SpikeDecaySport = P(SpikeDecaySport, SafetyPresetValues.DefSpikeDecaySport);
    }

    /// <summary>
    /// Each hook pushes all eighteen values, not only the changed one. During SetProfile this fires
    /// once per field whose value changes.
    /// </summary>
    partial void OnSoftCropComfortMsChanged(double value) => PushSafetyPresets();
    partial void OnSoftCropBalancedMsChanged(double value) => PushSafetyPresets();
    partial void OnSoftCropSportMsChanged(double value) => PushSafetyPresets();
    partial void OnBrakeComfortMsChanged(double value) => PushSafetyPresets();
    partial void OnBrakeBalancedMsChanged(double value) => PushSafetyPresets();
    partial void OnBrakeSportMsChanged(double value) => PushSafetyPresets();
    partial void OnAccelComfortChanged(double value) => PushSafetyPresets();
    partial void OnAccelBalancedChanged(double value) => PushSafetyPresets();
    partial void OnAccelSportChanged(double value) => PushSafetyPresets();
    partial void OnSpikeOnJerkComfortChanged(double value) => PushSafetyPresets();
    partial void OnSpikeOnJerkBalancedChanged(double value) => PushSafetyPresets();
    partial void OnSpikeOnJerkSportChanged(double value) => PushSafetyPresets();
    partial void OnSpikeSmoothComfortChanged(double value) => PushSafetyPresets();
    partial void OnSpikeSmoothBalancedChanged(double value) => PushSafetyPresets();
    partial void OnSpikeSmoothSportChanged(double value) => PushSafetyPresets();
    partial void OnSpikeDecayComfortChanged(double value) => PushSafetyPresets();
    partial void OnSpikeDecayBalancedChanged(double value) => PushSafetyPresets();
    partial void OnSpikeDecaySportChanged(double value) => PushSafetyPresets();

    /// <summary>
    /// Copies the raw field values, without the positive fallback that PushSafetyPresets applies.
    /// </summary>
    private SafetyPresets BuildSafetyPresets() => new()
    {
        SoftCropComfortMs = SoftCropComfortMs,
        SoftCropBalancedMs = SoftCropBalancedMs,
        SoftCropSportMs = SoftCropSportMs,
        BrakeComfortMs = BrakeComfortMs,
        BrakeBalancedMs = BrakeBalancedMs,
        BrakeSportMs = BrakeSportMs,
        AccelComfort = AccelComfort,
        AccelBalanced = AccelBalanced,
        AccelSport = AccelSport,
        SpikeOnJerkComfort = SpikeOnJerkComfort,
        SpikeOnJerkBalanced = SpikeOnJerkBalanced,
        SpikeOnJerkSport = SpikeOnJerkSport,
        SpikeSmoothComfort = SpikeSmoothComfort,
        SpikeSmoothBalanced = SpikeSmoothBalanced,
        SpikeSmoothSport = SpikeSmoothSport,
        SpikeDecayComfort = SpikeDecayComfort,
        SpikeDecayBalanced = SpikeDecayBalanced,
        SpikeDecaySport = SpikeDecaySport,
    };

    /// <summary>The controller's master gain is a tenths byte (1..10 = 10%..100%);
    /// the dropdown is percent → bind the bridging property to <see cref="HwMasterGain"/>.</summary>
    public int HwMasterGainPercent
    {
        // Example: HwMasterGain 7 reads as 70. An out-of-range 0 reads as 10, and 15 reads as 100.
        get => Math.Clamp(HwMasterGain, 1, 10) * 10;
        // Integer division truncates: 75 becomes 7 (70%), and 5 becomes 0, which clamps up to 1.
        set => HwMasterGain = Math.Clamp(value / 10, 1, 10);
    }

    /// <summary>
    /// HwMasterGainPercent is computed from this field, so every change must raise its notification
    /// too.
    /// </summary>
    partial void OnHwMasterGainChanged(int value) => OnPropertyChanged(nameof(HwMasterGainPercent));

    /// <summary>Editing is allowed unless the profile is shown read-only.</summary>
    public bool CanEdit => !ReadOnly;

    /// <summary>
    /// Saved immediately by OnOpenXrEnabledChanged and again in Persist. It is not part of
    /// Signature, so toggling it alone never triggers the timer save.
    /// </summary>
    [ObservableProperty] private bool _openXrEnabled;
    /// <summary>
    /// Both sink flags are derived by UpdateJalneraUi from the selected sink's name.
    /// </summary>
    [ObservableProperty] private bool _isJalneraSink;
    [ObservableProperty] private bool _isOpenXrSink;
    /// <summary>
    /// Shows "count / max" for the JALNERA sink and is empty for any other sink.
    /// </summary>
    [ObservableProperty] private string _jalneraSlotStatus = "";
    [ObservableProperty] private bool _readOnly;

    /// <summary>
    /// CanEdit is computed from ReadOnly, so it needs its own notification.
    /// </summary>
    partial void OnReadOnlyChanged(bool value) => OnPropertyChanged(nameof(CanEdit));

    partial void OnOpenXrEnabledChanged(bool value)
    {
        // During SetProfile the stored value is assigned here and must neither be applied nor
        // saved back.
        if (_loading) return;
        // The toggle is sent to the core even for a read-only profile; only the save is gated.
        ApplyOpenXr();
        if (_profile is not null && !ReadOnly)
        {
            _profile.OpenXrEnabled = value;
            _save(_profile);
        }
    }

    /// <summary>Load a profile into the editor. The category picks the FlightData vs
    /// GroundData source: whether air and ground pose filters are kept apart.</summary>
    public void SetProfile(MotionProfile? p, bool canEdit = true, string category = "")
    {
        // Set first, so the OpenXrEnabled assignment further down neither applies nor saves.
        _loading = true;
        // A null profile is never read-only, which keeps CanEdit true for an empty editor.
        ReadOnly = p is not null && !canEdit;
        IsFlightSource = string.Equals(category, "flight", StringComparison.OrdinalIgnoreCase);
        // Tuning-mode sessions lock to ground; stale ground lock must not leak into a
        // flight profile by itself (user can still toggle). The reverse is sticky:
        // entering a GroundData profile keeps TuningGround (Wpf precedent 2026-07-01).
        if (!IsFlightSource && TuningGround) TuningGround = false;
        _profile = p;
        // Collections are cleared before the null check, so SetProfile(null) leaves an empty
        // editor. The 250 ms timer then stops on its next tick, because _profile is null.
        Forces.Clear(); Axes.Clear(); Channels.Clear(); Routes.Clear();
        AxisForces.Clear(); TuningSlots.Clear();
        // Expansion memory is per profile; the keys built from Ids would otherwise match unrelated
        // items in the next profile.
        _expand.Clear();
        _isolatedChannelIds.Clear();
        Status = "";
        HasProfile = p is not null;
        if (p is null) return;

        var cfg = p.MotionConfig;
        // Each section is optional. A missing or non-array key leaves its collection empty, and
        // non-object items are skipped by OfType.
        if (cfg["combinedForces"] is JsonArray cf)
        {
            foreach (var node in cf.OfType<JsonObject>())
            {
                // GetInt accepts both numbers and numeric strings. A missing or non-numeric id
                // becomes 0, and a missing combineFilter becomes VALUE.
                var f = new CfForce { Id = GetInt(node, "id"), Name = GetStr(node, "name"),
                    CombineFilter = GetStr(node, "combineFilter", "VALUE") };
                if (node["inputs"] is JsonArray ins)
                    foreach (var inNode in ins.OfType<JsonObject>())
                    {
                        var inp = new CfInput { RawForce = GetInt(inNode, "rawForce"),
                            InputFilter = GetStr(inNode, "inputFilter", "VALUE") };
                        f.Inputs.Add(inp);
                        // Wired after the stored filter is assigned, so loading keeps the saved
                        // text; only later RawForce edits replace it.
                        WireInput(inp);
                    }
                Forces.Add(f);
            }
        }

        if (cfg["axes"] is JsonArray ax)
        {
            foreach (var node in ax.OfType<JsonObject>())
            {
                var a = new CfAxis { Id = GetInt(node, "id"), Name = GetStr(node, "name"),
                    Enabled = GetBool(node, "enabled", true) };
                if (node["poseFilter"] is JsonObject pf)
                { a.Air = GetStr(pf, "air", "VALUE"); a.Ground = GetStr(pf, "ground", "VALUE"); }
                if (node["mapping"] is JsonArray m)
                    foreach (var v in m) if (v is not null) a.Mapping.Add(v.GetValue<int>());
                // Ground source: air==ground on save (already loaded for display).
                if (!IsFlightSource) a.Ground = a.Air;
                Axes.Add(a);
            }
        }

        if (cfg["outputChannels"] is JsonArray ch)
        {
            foreach (var node in ch.OfType<JsonObject>())
            {
                var c = new CfChannel { Id = GetInt(node, "id"), Name = GetStr(node, "name"),
                    Sink = GetInt(node, "sink"), Slot = GetInt(node, "slot"),
                    OutputFilter = GetStr(node, "outputFilter"), Active = GetBool(node, "active", true) };
                // Without a limits object, the channel keeps CfChannel's own limit defaults. Limit
                // active defaults to false, while the channel's active flag defaults to true.
                if (node["limits"] is JsonObject lim)
                { c.LimitMin = GetDbl(lim, "min"); c.LimitMax = GetDbl(lim, "max"); c.LimitActive = GetBool(lim, "active", false); }
                Channels.Add(c);
            }
        }

        // Each route links one axis Id to one channel Id; several routes may target the same
        // channel.
        if (cfg["outputs"] is JsonArray outs)
            foreach (var node in outs.OfType<JsonObject>())
                Routes.Add(new CfRoute { Axis = GetInt(node, "axis"), Channel = GetInt(node, "channel") });

        // Assigned only when the transition object exists; each key falls back to the same default
        // as the initializers.
        if (cfg["transition"] is JsonObject tr)
        { AirGroundSeconds = GetDbl(tr, "airGroundSeconds", 2); GuardSeconds = GetDbl(tr, "guardSeconds", 1);
          LostRecenterSeconds = GetDbl(tr, "lostRecenterSeconds", 4); }

        if (cfg["manual"] is JsonObject man)
        { DirectFilter = GetStr(man, "directFilter", "EMALP(VALUE;100)"); ForceRange = GetDbl(man, "forceRange", 50);
          DirectTransRange = GetDbl(man, "directTransRange", 180); DirectRotRange = GetDbl(man, "directRotRange", 30); }

        // A profile without hardware settings loads the HardwareConfig defaults.
        var hw = p.Hardware ?? new HardwareConfig();
        HwAutoConnect = hw.AutoConnect; HwAutoGoOnline = hw.AutoGoOnline; HwAutoSendSettings = hw.AutoSendSettings;
        HwAutoOfflineOnExit = hw.AutoOfflineOnExit; HwAutoParkOnExit = hw.AutoParkOnExit;
        HwMasterGain = hw.MasterGain; HwEmalp = hw.Emalp; HwSpikeStrength = hw.SpikeStrength;
        HwSpikeWindow = hw.SpikeWindow; HwSpikeSmooth = hw.SpikeSmooth; HwBeltRetreat = hw.BeltRetreat;
        HwCorEnabled = hw.CorEnabled; HwCorPitchFwd = hw.CorPitchFwd; HwCorPitchUp = hw.CorPitchUp;
        HwCorRollSide = hw.CorRollSide; HwCorRollUp = hw.CorRollUp; HwCorYawSide = hw.CorYawSide; HwCorYawFwd = hw.CorYawFwd;
        // Copied into editor objects, so edits touch the profile only when BuildHardware copies
        // them back.
        CustomCommands.Clear();
        foreach (var c in hw.CustomCommands)
            CustomCommands.Add(new CfCustomCommand { Name = c.Name, Bytes = c.Bytes });
        HwCustomBytes = ""; HwStatus = "";
        // Assigned while _loading is true, so its change hook neither applies nor saves.
        OpenXrEnabled = p.OpenXrEnabled;
        // Without a Gui section or stored limits, the InputLimitDefaults values are used.
        var il = p.Gui?.InputLimits ?? new InputLimitDefaults();
        LimAccel = il.Accel; LimVelocity = il.Velocity; LimAngle = il.Angle; LimRate = il.Rate;
        var sp = p.Gui?.SafetyPresets ?? new SafetyPresets();
        SoftCropComfortMs = sp.SoftCropComfortMs; SoftCropBalancedMs = sp.SoftCropBalancedMs;
        SoftCropSportMs = sp.SoftCropSportMs; BrakeComfortMs = sp.BrakeComfortMs;
        BrakeBalancedMs = sp.BrakeBalancedMs; BrakeSportMs = sp.BrakeSportMs;
        AccelComfort = sp.AccelComfort; AccelBalanced = sp.AccelBalanced; AccelSport = sp.AccelSport;
        SpikeOnJerkComfort = sp.SpikeOnJerkComfort; SpikeOnJerkBalanced = sp.SpikeOnJerkBalanced;
        SpikeOnJerkSport = sp.SpikeOnJerkSport; SpikeSmoothComfort = sp.SpikeSmoothComfort;
        SpikeSmoothBalanced = sp.SpikeSmoothBalanced; SpikeSmoothSport = sp.SpikeSmoothSport;
        SpikeDecayComfort = sp.SpikeDecayComfort; SpikeDecayBalanced = sp.SpikeDecayBalanced;
        SpikeDecaySport = sp.SpikeDecaySport;
        // The explicit push covers the case where no preset field changed value, in which case no
        // change hook fired.
        PushSafetyPresets();
        // Zero, negative or missing factors fall back to the defaults 2.5 and 40.0.
        var sm = p.Gui?.TuningCurveFactor ?? 0;
        SmoothnessFactor = sm > 0 ? sm : 2.5;
        var wa = p.Gui?.WashoutCurveFactor ?? 0;
        WashoutFactor = wa > 0 ? wa : 40.0;
        // A profile without effects loads an empty EffectsConfig.
        Effects.Load(p.Effects ?? new EffectsConfig());

        // Setting SelectedAxis further down rebuilds AxisForces through its change hook.
        SelectedForce = Forces.FirstOrDefault();
        SelectedAxis = Axes.FirstOrDefault();
        // Prefers the JALNERAFrame sink, then any sink that already has channels, then the first sink;
        // null only when SinkOptions is empty.
        SelectedSinkOption = SinkOptions.FirstOrDefault(s => s.Name == "JALNERAFrame") ?? SinkOptions.FirstOrDefault(s => Channels.Any(c => c.Sink == s.Id)) ?? SinkOptions.FirstOrDefault();
        // If the chosen sink equals the previous one, no change hook fires, hence the explicit
        // rebuilds here.
        RebuildChannelRows();
        UpdateJalneraUi();
        RebuildTuning();
        _loading = false;
        // Takes the baseline signature from the fully loaded state, so loading itself never counts
        // as an edit.
        StartAutoPersist();
    }

    /// <summary>250 ms change poll → save + re-set pipeline.</summary>
    private void StartAutoPersist()
    {
        // The live poll runs for read-only profiles too; only saving needs an editable profile.
        StartLivePoll(_profile is not null);
        var basePersist = _profile is not null && !ReadOnly;
        // Both baselines start equal to the current signature, or empty when nothing will be
        // persisted.
        _lastSeen = _lastPersisted = basePersist ? Signature() : "";
        if (!basePersist) { _autoTimer?.Stop(); return; }
        // Timers are created once and reused. Removing the handler before adding it keeps exactly
        // one subscription across repeated SetProfile calls.
        _autoTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _autoTimer.Tick -= OnAutoTick;
        _autoTimer.Tick += OnAutoTick;
        _autoTimer.Start();
    }

    private void StartLivePoll(bool on)
    {
        if (!on) { _liveTimer?.Stop(); return; }
        // 80 ms ≈ 12.5 Hz — Wpf 2026-06-29: native editor monitor poll raised to
        // ~12 Hz, dots stay readable (config-independent, in-process E++ call).
        _liveTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        _liveTimer.Tick -= OnLiveTick;
        _liveTimer.Tick += OnLiveTick;
        _liveTimer.Start();
    }

    /// <summary>Wpf-style editor input monitor: current channel values, mapped by
    /// channel Id onto the channel rows and tuning slots.</summary>
    private void OnLiveTick(object? sender, EventArgs e)
    {
        try
        {
            // n is the count the core reports. Only the first min(n, Channels.Count) values are
            // mapped, each onto the channel at the same list position.
            int n = _core.GetChannelValues(_liveBuf);
            _liveById.Clear();
            for (int i = 0; i < Math.Min(n, Channels.Count); i++)
                _liveById[Channels[i].Id] = _liveBuf[i];
            // A row whose channel received no value this tick shows 0.
            foreach (var r in ChannelRows) r.LiveValue = _liveById.GetValueOrDefault(r.Channel.Id);
            foreach (var t in TuningSlots) t.LiveValue = _liveById.GetValueOrDefault(t.ChannelId);
        }
        catch { /* core not initialized yet / no pipeline */ }
    }

    private void OnAutoTick(object? sender, EventArgs e)
    {
        // Stops itself when the profile was cleared or turned read-only, so no save happens in
        // that state.
        if (_profile is null || ReadOnly) { _autoTimer?.Stop(); return; }
        string sig;
        // If the signature cannot be built, this tick is skipped and the next one tries again.
        try { sig = Signature(); } catch { return; }
        // Example: an edit at t=0 is recorded by the tick at 250 ms. The tick at 500 ms sees the
        // same signature and saves. Continued typing keeps moving _lastSeen, so nothing is saved
        // mid-edit.
        if (sig != _lastSeen) { _lastSeen = sig; return; } // let typing settle
        if (sig == _lastPersisted) return;
        // Recorded before Persist runs, so the same state is not saved again on the following
        // ticks.
        _lastPersisted = sig;
        Persist();
    }

    /// <summary>
    /// Raised only after the core accepts the config, never for saved-only or rejected saves.
    /// </summary>
    public event Action<MotionProfile>? ConfigApplied;

    /// <summary>TuningData gate: false = saved only, no live-apply, no ConfigApplied.</summary>
    public Func<MotionProfile, bool>? CanApplyLive { get; set; }

    /// <summary>
    /// Writes every editor field into the profile, saves it, then sends the motion JSON to the core
    /// unless the gate refuses. The save always comes first, so a config the core rejects is still
    /// passed to _save.
    /// </summary>
    private void Persist()
    {
        if (_profile is null) return;
        // ToJson reads the current MotionConfig as its base before this assignment replaces it.
        _profile.MotionConfig = ToJson();
        _profile.Hardware = BuildHardware();
        _profile.OpenXrEnabled = OpenXrEnabled;
        _profile.Gui.InputLimits = BuildInputLimits();
        _profile.Gui.SafetyPresets = BuildSafetyPresets();
        _profile.Gui.TuningCurveFactor = SmoothnessFactor;
        _profile.Gui.WashoutCurveFactor = WashoutFactor;
        _profile.Effects = Effects.Build();
        // Stamped in UTC on every timer-driven save.
        _profile.ModifiedUtc = DateTime.UtcNow;
        _save(_profile);
        // A gate returning false stops after saving: no SetConfig, no ConfigApplied, no isolation
        // or OpenXR push.
        if (CanApplyLive is { } gate && !gate(_profile)) { Status = L("Edit_SavedOnly"); return; }
        try
        {
            // The core validates the JSON and returns either Ok or a list of errors.
            var r = _core.SetConfig(_profile.MotionConfig.ToJsonString());
            // Example: with three errors, the status shows the localized prefix followed by the
            // first two messages joined by " · ".
            Status = r.Ok ? L("Edit_Saved") : L("Edit_Errors") + " " + string.Join(" · ", r.Errors.Take(2).Select(x => x.Msg));
            if (r.Ok) ConfigApplied?.Invoke(_profile); // fresh meta → live UI follows new channels
            // Runs whether or not the config was accepted, and only when at least one slot is
            // isolated.
            if (TuningSlots.Any(s => s.Isolated)) ApplyIsolation(); // re-push advanced plan to the pipeline
            ApplyOpenXr();
        }
        catch (Exception ex) { Status = "apply failed: " + ex.Message; }
    }

    /// <summary>
    /// Concatenates the motion JSON, a separator character, and the JSON or invariant-culture text
    /// of every other saved part. Any difference in this string counts as an edit; OpenXrEnabled
    /// and isolation are not included.
    /// </summary>
    private string Signature() => ToJson().ToJsonString() + "\u0001"
        + JsonSerializer.Serialize(BuildHardware()) + JsonSerializer.Serialize(BuildInputLimits())
        + SmoothnessFactor.ToString(CultureInfo.InvariantCulture)
        + WashoutFactor.ToString(CultureInfo.InvariantCulture)
        + JsonSerializer.Serialize(BuildSafetyPresets())
        + JsonSerializer.Serialize(Effects.Build());

    /// <summary>
    /// Fresh object on each call; used for the save and the signature, and nowhere else.
    /// </summary>
    private InputLimitDefaults BuildInputLimits() =>
        new() { Accel = LimAccel, Velocity = LimVelocity, Angle = LimAngle, Rate = LimRate };

    /// <summary>
    /// Fresh object on each call, with copies of the custom commands. It feeds the save, the
    /// signature and SendHwSettings.
    /// </summary>
    private HardwareConfig BuildHardware() => new()
    {
        AutoConnect = HwAutoConnect, AutoGoOnline = HwAutoGoOnline, AutoSendSettings = HwAutoSendSettings,
        AutoOfflineOnExit = HwAutoOfflineOnExit, AutoParkOnExit = HwAutoParkOnExit,
        MasterGain = HwMasterGain, Emalp = HwEmalp, SpikeStrength = HwSpikeStrength,
        SpikeWindow = HwSpikeWindow, SpikeSmooth = HwSpikeSmooth, BeltRetreat = HwBeltRetreat,
        CorEnabled = HwCorEnabled, CorPitchFwd = HwCorPitchFwd, CorPitchUp = HwCorPitchUp,
        CorRollSide = HwCorRollSide, CorRollUp = HwCorRollUp, CorYawSide = HwCorYawSide, CorYawFwd = HwCorYawFwd,
        CustomCommands = CustomCommands.Select(c => new CustomCommand { Name = c.Name, Bytes = c.Bytes }).ToList()
    };

    // ---------------- tuning panel (connected mode) ---------------------

    /// <summary>Force on/off toggles of the selected axis.</summary>
    private void RebuildAxisForces()
    {
        // Without a selected axis the list stays empty.
        AxisForces.Clear();
        var ax = SelectedAxis;
        if (ax is null) return;
        // One toggle per force, on when the selected axis's Mapping lists that force Id.
        foreach (var f in Forces)
            AxisForces.Add(new AxisForceToggle(ax, f) { IsOn = ax.Mapping.Contains(f.Id) });
    }

    private void RebuildChannelRows()
    {
        ChannelRows.Clear();
        // With no sink selected, the list is empty and ChannelsEmpty is true.
        if (SelectedSinkOption is not { } sink) { ChannelsEmpty = true; return; }
        // The JALNERA sink always gets at least its 8 base slots, added as channels in the profile
        // before rows are built.
        if (sink.Name == "JALNERAFrame") EnsureJalneraChannels(sink.Id, 8);
        // Rows follow slot order, not the order of the channel list.
        foreach (var ch in Channels.Where(c => c.Sink == sink.Id).OrderBy(c => c.Slot))
        {
            var row = new ChannelRow(ch, this);
            // Rows share the CfRoute objects with Routes, so editing a route through a row edits
            // the saved route.
            foreach (var r in Routes.Where(r => r.Channel == ch.Id)) row.Routes.Add(r);
            ChannelRows.Add(row);
        }
        ChannelsEmpty = ChannelRows.Count == 0;
    }

    /// <summary>Regenerate the per-channel tuning slots (JALNERA generic columns) from
    /// Channels x Routes x Forces x Axes.</summary>
    public void RebuildTuning()
    {
        // With no profile nothing is built. With no sink selected, every channel of every sink
        // gets a slot.
        TuningSlots.Clear();
        if (_profile is null) return;
        var sink = SelectedSinkOption;
        foreach (var ch in (sink is not null
                     ? Channels.Where(c => c.Sink == sink.Id) : Channels).OrderBy(c => c.Slot))
        {
            // Axes reached from this channel through routes, with duplicate routes collapsed.
            var axisIds = Routes.Where(r => r.Channel == ch.Id).Select(r => r.Axis).Distinct().ToList();
            var axes = Axes.Where(a => axisIds.Contains(a.Id)).ToList();
            // Prefix of every expansion key under this slot.
            string slotKey = "S" + ch.Id;
            // hoisted is true only when the channel has exactly one routed axis.
            var axisVms = axes.Select(a => BuildAxisVm(a, slotKey, axes.Count == 1)).ToList();
            // ApplyIsolation is passed in as the toggle callback. Earlier isolation comes from
            // _isolatedChannelIds, and a slot with more than one axis starts expanded on first
            // sight.
            TuningSlots.Add(new TuningSlotVm(ch,
                axes.Select(a => a.Id).ToList(), axisVms,
                TuningSlotVm.SlotUnit(ch.Slot), ApplyIsolation,
                _isolatedChannelIds.Contains(ch.Id),
                ExpandInit(slotKey, axes.Count > 1),
                v => _expand[slotKey] = v));
        }
        // Re-sends isolation after every rebuild, which also re-reads _isolatedChannelIds from the
        // new slots.
        ApplyIsolation();
    }

    /// <summary>Advanced-Tuning slot isolation: push the axes of ISOLATED
    /// channels to the live pipeline (all revert when none are isolated).
    /// Not persisted with the profile.</summary>
    public void ApplyIsolation()
    {
        // Rebuilt from the slots, so the set reflects the latest toggles and outlives the slot
        // objects.
        _isolatedChannelIds.Clear();
        foreach (var s in TuningSlots.Where(s => s.Isolated)) _isolatedChannelIds.Add(s.ChannelId);
        bool any = TuningSlots.Any(s => s.Isolated);
        // Every slot learns whether any isolation is in effect, not only the isolated ones.
        foreach (var t in TuningSlots) t.IsolationActive = any;
        // Example: isolating one channel routed to axes 1 and 3 and another routed to axis 3 sends
        // [1, 3]. With none isolated, an empty array is sent.
        var ids = TuningSlots.Where(s => s.Isolated).SelectMany(s => s.AxisIds).Distinct().ToArray();
        // A failure is only logged; the slots still show the isolation state.
        try { _core.SetAxisIsolation(ids); }
        catch (Exception ex) { DebugLog.Instance.Warn("Isolation failed: " + ex.Message); }
    }

    /// <summary>Push the OpenXR source + sink (feature-flag gated, de-scoped:
    /// Config enableXR + XR_Settings whole-group toggling come separately).</summary>
    public void ApplyOpenXr()
    {
        // Sends the current toggle with the gain as a percent and HwEmalp. Errors are logged, not
        // shown.
        try { _core.SetOpenXr(OpenXrEnabled, HwMasterGainPercent, HwEmalp); }
        catch (Exception ex) { DebugLog.Instance.Warn("OpenXR apply failed: " + ex.Message); }
    }

    private TuningAxisVm BuildAxisVm(CfAxis a, string slotKey, bool hoisted)
    {
        // Example keys for channel 5, axis 2, force 7: S5/A2 for the axis and S5/A2/F7 for the
        // force.
        string axisKey = slotKey + "/A" + a.Id;
        var forces = Forces.Where(f => a.Mapping.Contains(f.Id)).Select(f =>
        {
            string forceKey = axisKey + "/F" + f.Id;
            var inputs = f.Inputs.Select(inp =>
            {
                var rawKey = RawForceKey(inp.RawForce);
                // Prefers the label. It falls back to the raw force's name, or to empty text for
                // an Id absent from ForceOptions.
                var rawName = ForceOptions.FirstOrDefault(o => o.Id == inp.RawForce)?.Label ?? rawKey;
                return new TuningInputVm(inp, rawName, TuningSlotVm.ForceUnit(rawKey));
            }).ToList();
            return new TuningForceVm(f, inputs, ExpandInit(forceKey, false), v => _expand[forceKey] = v);
        }).ToList();
        // TuningGround and both curve factors are passed as plain values, which is why changing
        // any of them rebuilds every slot.
        return new TuningAxisVm(a, TuningGround, SmoothnessFactor, WashoutFactor,
            hoisted, forces, ExpandInit(axisKey, false), v => _expand[axisKey] = v);
    }

    // ---------------- Safety Spikes -Setup (advanced) ---------------

    /// <summary>±10% on every available Smooth/Gain value (Advanced Tuning
    /// command bar). Reuses the LIFETIME controls (Scale mutates their
    /// values); stays free.</summary>
    [RelayCommand]
    private void SmoothUp() => ScaleAllPose(smooth: true, 1.10);

    [RelayCommand]
    private void SmoothDown() => ScaleAllPose(smooth: true, 0.90);

    [RelayCommand]
    private void GainUp() => ScaleAllPose(smooth: false, 1.10);

    [RelayCommand]
    private void GainDown() => ScaleAllPose(smooth: false, 0.90);

    /// <summary>
    /// Only slots with IsMotionDof are scaled; each axis control applies the factor itself.
    /// Example: a Gain of 2.0 becomes 2.2 after GainUp, and GainDown then gives 1.98, not 2.0.
    /// </summary>
    private void ScaleAllPose(bool smooth, double factor)
    {
        // Read-only profiles ignore the four scale commands.
        if (ReadOnly) return;
        foreach (var s in TuningSlots)
            if (s.IsMotionDof)
                foreach (var a in s.Axes)
                    (smooth ? a.Smoothness : a.Gain).Scale(factor);
    }

    /// <summary>Every available limiter control in the profile, in traverse
    /// order, behind its semantic interface (mirrors TuningContext — one
    /// source for both commands and the plan).</summary>
    private IEnumerable<(string Who, string What, ISafetyStage Stage)>
        SafetyStages()
    {
        // Per slot, three output stages come first, then three input stages for every input of
        // every force of every routed axis. Stages are yielded whether present or not; callers
        // filter on Present.
        foreach (var slot in TuningSlots)
        {
            yield return (slot.SlotName, "ACCLIMIT·out", slot.OutAccel);
            yield return (slot.SlotName, "BRAKECROP·out", slot.OutBrakeCrop);
            yield return (slot.SlotName, "SOFTCROP·out", slot.OutSoftCrop);
            foreach (var axis in slot.Axes)
                foreach (var f in axis.Forces)
                    foreach (var inp in f.Inputs)
                    {
                        var who = slot.SlotName + " · " + inp.Name;
                        yield return (who, "BRAKECROP·in", inp.BrakeCrop);
                        yield return (who, "SOFTCROP·in", inp.SoftCrop);
                        yield return (who, "SPIKELP·in", inp.SpikeLp);
                    }
        }
    }

    /// <summary>Dry-run: count every setting that would change and the
    /// level the present stages report as current. No state is mutated —
    /// the preset button only applies after the dialog is confirmed.</summary>
    public SafetyPlan BuildSafetyPlan(HardnessLevel target)
    {
        // Only present stages count, so TotalCount is the number of present stages, not of all
        // stages.
        var present = SafetyStages().Where(s => s.Stage.Present).ToList();
        var plan = new SafetyPlan { Target = target, TotalCount = present.Count };
        if (present.Count == 0) { plan.Kind = SafetyPlanKind.NoStages; return plan; }
        var levels = present.Select(s => s.Stage.Classify()).ToList();
        // Counts are by stage family, taken from the prefix of the What label.
        plan.AccLimitCount = present.Count(s => s.What.StartsWith("ACCLIMIT"));
        plan.BrakeCropCount = present.Count(s => s.What.StartsWith("BRAKECROP"));
        plan.SoftCropCount = present.Count(s => s.What.StartsWith("SOFTCROP"));
        plan.SpikeLpCount = present.Count(s => s.What.StartsWith("SPIKELP"));
        var hardness = HardnessLevel.Custom;
        // A current level is reported only when every present stage classifies the same and that
        // level is one of the three named presets. A mix, or a uniform other level, is Custom.
        bool uniform = levels.TrueForAll(l => l == levels[0]);
        if (uniform && levels[0] is HardnessLevel.Comfort or HardnessLevel.Balanced or HardnessLevel.Sport)
            hardness = levels[0];
        plan.Current = hardness;
        // Each stage not already at the target adds one detail line with its current text;
        // ChangeCount is the number of these lines.
        for (int i = 0; i < present.Count; i++)
            if (levels[i] != target) plan.Details.Add($"{present[i].Who} — {present[i].What}: {present[i].Stage.CurrentText}");
        plan.ChangeCount = plan.Details.Count;
        // Example: all stages Comfort with target Sport gives UniformOther and ChangeCount equal
        // to TotalCount. All Sport with target Sport gives AlreadyTarget and zero changes.
        plan.Kind = hardness == HardnessLevel.Custom ? SafetyPlanKind.Custom
            : hardness == target ? SafetyPlanKind.AlreadyTarget : SafetyPlanKind.UniformOther;
        return plan;
    }

    /// <summary>Commit a confirmed hardness preset to every available
    /// (active) stage — user pick or file Setting, same engine either way
    /// (no active channel/axis/forcegroup ⇒ no stages ⇒ nothing touched).
    /// Tuning-only (never route through the playback edit list).</summary>
    public void ApplySafetyLevel(HardnessLevel level)
    {
        // Read-only profiles are left untouched.
        if (ReadOnly) return;
        // Each present stage applies the level itself. Nothing is saved here directly; the
        // auto-persist timer picks up any change that alters the signature.
        foreach (var s in SafetyStages()
                     .Where(s => s.Stage.Present))
            s.Stage.ApplyLevel(level);
    }

    /// <summary>
    /// Returns the metadata name of a raw force, or empty text for an unknown Id.
    /// </summary>
    private string RawForceKey(int rawForceId) =>
        ForceOptions.FirstOrDefault(o => o.Id == rawForceId)?.Name ?? "";

    /// <summary>Make sure the JALNERA sink carries a Channel per named slot. Profiles
    /// persisted before this rework have an empty channel list / missing slots, so
    /// we auto-fill slots 0..count-1 with the canonical slot names.</summary>
    private void EnsureJalneraChannels(int sinkId, int count)
    {
        // The clamp keeps the count between 8 and 16; RebuildChannelRows passes 8.
        count = Math.Clamp(count, 8, JalneraSlotNames.Length);
        for (int slot = 0; slot < count; slot++)
        {
            // A channel already at a slot is kept as is; only gaps are filled.
            if (Channels.Any(c => c.Sink == sinkId && c.Slot == slot)) continue;
            string name = slot < JalneraSlotNames.Length ? JalneraSlotNames[slot] : $"Slot {slot}";
            // Each new Id is the largest existing Id plus one, recomputed per slot so consecutive
            // fills get consecutive Ids. Only slots 0 to 7 start active.
            Channels.Add(new CfChannel { Id = NextId(Channels.Select(x => x.Id)), Name = name, Sink = sinkId, Slot = slot, Active = slot < 8 });
        }
    }

    /// <summary>Slot cap of the selected sink (at most the number of named slots).</summary>
    private int JalneraMaxSlots => Math.Min(SelectedSinkOption?.Channels ?? 8, JalneraSlotNames.Length);

    /// <summary>
    /// Counts the channels on the selected sink regardless of their slot numbers, or 0 with no
    /// sink.
    /// </summary>
    private int JalneraSlotCount()
    {
        var s = SelectedSinkOption;
        return s is null ? 0 : Channels.Count(c => c.Sink == s.Id);
    }

    private void UpdateJalneraUi()
    {
        IsJalneraSink = SelectedSinkOption?.Name == "JALNERAFrame";
        IsOpenXrSink = SelectedSinkOption?.Name == "OpenXR";
        // The OpenXR view model is loaded whenever its sink becomes the selected one.
        if (IsOpenXrSink) Oxrmc.EnsureLoaded();
        // Example: 10 channels on a sink that reports 12 channels shows "10 / 12". A sink
        // reporting 20 is capped at 16.
        JalneraSlotStatus = IsJalneraSink ? $"{JalneraSlotCount()} / {JalneraMaxSlots}" : "";
        // Both commands depend on the counts refreshed here, so the buttons are re-queried.
        AddJalneraSlotCommand.NotifyCanExecuteChanged();
        RemoveJalneraSlotCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Append a slot to the current JALNERA sink (up to <see cref="JalneraMaxSlots"/>).
    /// The new slot is auto-named from the canonical JALNERA list; the user can rename.</summary>
    [RelayCommand(CanExecute = nameof(CanAddJalneraSlot))]
    private void AddJalneraSlot() { if (SelectedSinkOption is { } s) AddSlotTo(s.Id); }

    /// <summary>
    /// Adding is offered only on the JALNERA sink and below its slot cap.
    /// </summary>
    private bool CanAddJalneraSlot() => IsJalneraSink && JalneraSlotCount() < JalneraMaxSlots;

    /// <summary>Drop the highest-numbered slot of the current JALNERA sink (down to 8). Any
    /// routes pointing at it are dropped with it.</summary>
    [RelayCommand(CanExecute = nameof(CanRemoveJalneraSlot))]
    private void RemoveJalneraSlot() { if (SelectedSinkOption is { } s) RemoveTopSlot(s.Id); }

    /// <summary>
    /// 8 is the floor, matching the base slots that EnsureJalneraChannels always creates.
    /// </summary>
    private bool CanRemoveJalneraSlot() => IsJalneraSink && JalneraSlotCount() > 8;

    /// <summary>
    /// The new slot number and its name index both equal the sink's current channel count n. For
    /// example, with 9 channels the new one is slot 9, named "Effect 2". Returns false at the cap;
    /// an unknown sink has a cap of 8.
    /// </summary>
    public bool AddSlotTo(int sinkId)
    {
        int max = Math.Min(SinkOptions.FirstOrDefault(s => s.Id == sinkId)?.Channels ?? 8, JalneraSlotNames.Length);
        int n = Channels.Count(c => c.Sink == sinkId);
        if (n >= max) return false;
        string name = n < JalneraSlotNames.Length ? JalneraSlotNames[n] : $"Slot {n}";
        Channels.Add(new CfChannel { Id = NextId(Channels.Select(x => x.Id)), Name = name, Sink = sinkId, Slot = n, Active = n < 8 });
        RebuildChannelRows();
        UpdateJalneraUi();
        return true;
    }

    /// <summary>
    /// Refuses at 8 or fewer channels. Otherwise it removes the channel with the highest slot
    /// together with every route pointing at it, so no route refers to a missing channel.
    /// </summary>
    public bool RemoveTopSlot(int sinkId)
    {
        if (Channels.Count(c => c.Sink == sinkId) <= 8) return false;
        var top = Channels.Where(c => c.Sink == sinkId).OrderByDescending(c => c.Slot).First();
        // ToList copies the matches first, because Routes is modified inside the loop.
        foreach (var r in Routes.Where(r => r.Channel == top.Id).ToList())
            Routes.Remove(r);
        Channels.Remove(top);
        RebuildChannelRows();
        UpdateJalneraUi();
        return true;
    }

    /// <summary>
    /// Routes the first axis (or Id 0 when there are none) to the row's channel. The route goes
    /// into both the profile list and the row's own list, so the row shows it without a rebuild.
    /// </summary>
    public void AddDofToChannel(ChannelRow row)
    {
        var r = new CfRoute { Axis = Axes.FirstOrDefault()?.Id ?? 0, Channel = row.Channel.Id };
        Routes.Add(r);
        row.Routes.Add(r);
    }

    /// <summary>
    /// Removes the same route object from both lists it was added to.
    /// </summary>
    public void RemoveDof(ChannelRow row, CfRoute r)
    {
        Routes.Remove(r);
        row.Routes.Remove(r);
    }

    // ---------------- JSON build ---------------------------------------

    private JsonObject ToJson()
    {
        // Starts from a deep copy of the stored config, so keys this editor does not model are
        // carried through unchanged. Each modelled section below is overwritten whole.
        var j = (_profile!.MotionConfig.DeepClone() as JsonObject) ?? new JsonObject();
        // The schema version is always written as 1, whatever the stored config says.
        j["schemaVersion"] = 1;
        var forcesArr = new JsonArray();
        foreach (var f in Forces)
        {
            var insArr = new JsonArray();
            foreach (var inp in f.Inputs)
                insArr.Add(new JsonObject { ["rawForce"] = inp.RawForce, ["inputFilter"] = inp.InputFilter });
            forcesArr.Add(new JsonObject { ["id"] = f.Id, ["name"] = f.Name, ["inputs"] = insArr,
                ["combineFilter"] = f.CombineFilter });
        }
        j["combinedForces"] = forcesArr;
        var axesArr = new JsonArray();
        foreach (var a in Axes)
        {
            var m = new JsonArray(); foreach (var id in a.Mapping) m.Add(id);
            // FlightData pose source (Wpf precedent 2026-07-01): Air + Ground
            // are independent profile properties → save flight's ground; a
            // GroundData source keeps air==ground (normalization, as Wpf
            // does on commit).
            var ground = IsFlightSource ? a.Ground : a.Air;
            axesArr.Add(new JsonObject { ["id"] = a.Id, ["name"] = a.Name, ["enabled"] = a.Enabled, ["mapping"] = m,
                ["poseFilter"] = new JsonObject { ["air"] = a.Air, ["ground"] = ground } });
        }
        j["axes"] = axesArr;
        var chArr = new JsonArray();
        // Every channel of every sink is written in list order, including auto-added JALNERA
        // slots, always with a full limits object.
        foreach (var c in Channels)
            chArr.Add(new JsonObject { ["id"] = c.Id, ["name"] = c.Name, ["sink"] = c.Sink, ["slot"] = c.Slot,
                ["limits"] = new JsonObject { ["min"] = c.LimitMin, ["max"] = c.LimitMax, ["active"] = c.LimitActive },
                ["outputFilter"] = c.OutputFilter, ["active"] = c.Active });
        j["outputChannels"] = chArr;
        var outs = new JsonArray();
        foreach (var r in Routes) outs.Add(new JsonObject { ["axis"] = r.Axis, ["channel"] = r.Channel });
        j["outputs"] = outs;
        // Transition and manual sections are always written from the editor fields, even if the
        // loaded config had none.
        j["transition"] = new JsonObject { ["airGroundSeconds"] = AirGroundSeconds, ["guardSeconds"] = GuardSeconds,
            ["lostRecenterSeconds"] = LostRecenterSeconds };
        j["manual"] = new JsonObject { ["directFilter"] = DirectFilter, ["forceRange"] = ForceRange,
            ["directTransRange"] = DirectTransRange, ["directRotRange"] = DirectRotRange };
        return j;
    }

    // ---------------- small helpers ------------------------------------

    public bool Validate(string filter) { try { return _core.ValidateFilter(filter); } catch { return true; } }

    /// <summary>
    /// Hands control to the owner's callback; nothing in this editor changes.
    /// </summary>
    [RelayCommand] private void CopyToEdit() => _copyToEdit();

    /// <summary>
    /// A failed firmware query counts as modern firmware.
    /// </summary>
    private bool IsLegacyFw()
    {
        try { return _core.GetRigFwVersion().Legacy; } catch { return false; }
    }

    // ---------------- hardware commands --------------------------------

    [RelayCommand] private void SendHwSettings()
    {
        try
        {
            bool modern = !IsLegacyFw();
            int sent = 0;
            // Commands are built from the current editor fields, not from the saved profile. Each
            // one is sent and logged as hex.
            foreach (var c in RigCommands.FromSettings(BuildHardware(), modern)) { _core.SendRig(c); DebugLog.Instance.Info("Sys -> " + RigCommands.ToHex(c)); sent++; }
            // A COR-enabled setup on legacy firmware gets its own status text instead of the plain
            // sent message.
            HwStatus = HwCorEnabled && !modern ? L("Sys_CorLegacy") : L("Sys_Sent");
            DebugLog.Instance.Info($"Sys: sent {sent} controller setting(s).");
        }
        catch (Exception ex) { HwStatus = "send failed: " + ex.Message; DebugLog.Instance.Warn("Sys send failed: " + ex.Message); }
    }

    [RelayCommand] private void SendCustomBytes() => SendRaw(HwCustomBytes);

    [RelayCommand] private void AddCustomCommand()
    {
        // Invalid hex is refused. The stored bytes are the trimmed text, and the name is numbered
        // from the count: with two commands, the new one is "Command 3".
        if (RigCommands.ParseHex(HwCustomBytes) is null) { HwStatus = L("Sys_BadBytes"); return; }
        CustomCommands.Add(new CfCustomCommand { Name = "Command " + (CustomCommands.Count + 1), Bytes = HwCustomBytes.Trim() });
        HwCustomBytes = "";
    }

    [RelayCommand] private void RequestRigData()
    {
        try { _core.SendRig(RigCommands.RequestData()); HwStatus = L("Sys_Requested"); DebugLog.Instance.Info("Sys -> " + RigCommands.ToHex(RigCommands.RequestData())); }
        catch (Exception ex) { HwStatus = "send failed: " + ex.Message; }
    }

    [RelayCommand] private void SendSavedCommand(CfCustomCommand? cc) { if (cc is not null) SendRaw(cc.Bytes); }

    /// <summary>
    /// Removing a command changes BuildHardware's output, so the signature differs and the timer
    /// saves the removal.
    /// </summary>
    [RelayCommand] private void RemoveSavedCommand(CfCustomCommand? cc) { if (cc is not null) CustomCommands.Remove(cc); }

    /// <summary>
    /// Parses first and sends nothing for text that does not parse. On success, the status formats
    /// the byte count into the localized text.
    /// </summary>
    private void SendRaw(string hex)
    {
        var b = RigCommands.ParseHex(hex);
        if (b is null) { HwStatus = L("Sys_BadBytes"); DebugLog.Instance.Warn("Sys: invalid byte sequence '" + hex + "'"); return; }
        try { _core.SendRig(b); DebugLog.Instance.Info("Sys -> " + RigCommands.ToHex(b)); HwStatus = string.Format(L("Sys_SentN"), b.Length); }
        catch (Exception ex) { HwStatus = "send failed: " + ex.Message; DebugLog.Instance.Warn("Sys send failed: " + ex.Message); }
    }

    // ---------------- force/axis + input commands ----------------------

    [RelayCommand] private void AddForce()
    {
        // The Id is the largest existing Id plus one, or 1 for an empty list. The display name is
        // numbered from the current count.
        var f = new CfForce { Id = NextId(Forces.Select(x => x.Id)), Name = $"Force {Forces.Count + 1}" };
        Forces.Add(f);
        SelectedForce = f;
        // A new force has no axis mappings, but AxisForces needs a new toggle row for it.
        RebuildAxisForces();
    }

    [RelayCommand] private void RemoveForce()
    {
        if (SelectedForce is not { } f) return;
        Forces.Remove(f);
        // Every axis drops the force Id from its mapping, so no axis refers to a deleted force.
        foreach (var a in Axes) a.Mapping.Remove(f.Id);
        SelectedForce = Forces.FirstOrDefault();
        RebuildAxisForces();
    }

    [RelayCommand] private void AddInput()
    {
        if (SelectedForce is not { } force) return;
        // The new input starts with the first offered raw force (0 if none), filtered by that
        // kind's default.
        AddInputTo(force, ForceOptions.FirstOrDefault()?.Id ?? 0);
    }

    /// <summary>
    /// Only inputs of the selected force can be removed this way; AddInputTo and RemoveInputFrom
    /// work on any force.
    /// </summary>
    [RelayCommand] private void RemoveInput(CfInput? i) { if (i is not null) SelectedForce?.Inputs.Remove(i); }

    /// <summary>Per-row convenience (Wpf precedent EditorView "+ Input"): each
    /// bucket row inside a force block can grow its input list without
    /// selecting the force first. Inputs are untyped (raw forcetype only,
    /// Config 6.x).</summary>
    public CfInput AddInputTo(CfForce f, int rawForceId)
    {
        // The filter is set at creation, because the change handler is wired only afterwards.
        var i = new CfInput { RawForce = rawForceId, InputFilter = DefaultInputFilter(rawForceId) };
        f.Inputs.Add(i);
        WireInput(i);
        return i;
    }

    public void RemoveInputFrom(CfForce f, CfInput i) => f.Inputs.Remove(i);

    [RelayCommand] private void AddAxis()
    {
        // Same Id rule as forces. The new axis has an empty mapping and receives no routes.
        var a = new CfAxis { Id = NextId(Axes.Select(x => x.Id)), Name = $"Axis {Axes.Count + 1}" };
        Axes.Add(a);
        // Selecting the new axis rebuilds AxisForces through OnSelectedAxisChanged.
        SelectedAxis = a;
    }

    [RelayCommand] private void RemoveAxis()
    {
        if (SelectedAxis is not { } a) return;
        int id = a.Id;
        Axes.Remove(a);
        // Routes into the axis are removed with it, then the channel rows are rebuilt so they drop
        // those routes.
        foreach (var r in Routes.Where(r => r.Axis == id).ToList()) Routes.Remove(r);
        SelectedAxis = Axes.FirstOrDefault();
        RebuildChannelRows();
    }

    /// <summary>
    /// Lets callers creating forces or axes elsewhere use the same max-plus-one Id rule.
    /// </summary>
    public int NextForceId() => NextId(Forces.Select(x => x.Id));
    public int NextAxisId() => NextId(Axes.Select(x => x.Id));

    /// <summary>The Config editor applied a change to the profile the tuning UI is
    /// showing (e.g. filter preset → smoothing/washout): refresh everything that
    /// mirrors the config — without this the channel limits/curves and JALNERA defaults
    /// still show their pre-change values.</summary>
    public void AfterEffectsChanged()
    {
        // Rebuilds all three derived lists in the same order a sink change uses.
        RebuildAxisForces();
        RebuildChannelRows();
        RebuildTuning();
    }

    // ---------------- static helpers -----------------------------------

    private static string L(string key) => Localizer.Instance[key];

    /// <summary>
    /// Example: Ids {1, 4} give 5, and an empty list gives 1. Gaps are never reused.
    /// </summary>
    private static int NextId(IEnumerable<int> ids) { var l = ids.ToList(); return l.Count == 0 ? 1 : l.Max() + 1; }
    /// <summary>
    /// Reads through ToString, so 3 and "3" both parse. A value of 3.5 or true, or a missing key,
    /// yields the default.
    /// </summary>
    private static int GetInt(JsonObject o, string k, int d = 0) { var v = o[k]; return v is not null && int.TryParse(v.ToString(), out var x) ? x : d; }
    /// <summary>
    /// Invariant culture keeps "0.5" parsing the same in every locale; non-numeric text yields the
    /// default.
    /// </summary>
    private static double GetDbl(JsonObject o, string k, double d = 0) { var v = o[k]; return v is not null && double.TryParse(v.ToString(), CultureInfo.InvariantCulture, out var x) ? x : d; }
    /// <summary>
    /// A missing key or a value of the wrong type falls back to the default instead of throwing.
    /// </summary>
    private static bool GetBool(JsonObject o, string k, bool d = false) { try { return o[k]?.GetValue<bool>() ?? d; } catch { return d; } }
    /// <summary>
    /// A missing key or a JSON null yields the default.
    /// </summary>
    private static string GetStr(JsonObject o, string k, string d = "") => o[k]?.GetValue<string>() ?? d;
}
