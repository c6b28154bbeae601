/*
 * Measures motion-rig latency by driving one raw force through the core client's generator source
 * and comparing the commanded channel values with IMU readings, axis by axis. While the tab is
 * active, one timer polls telemetry every 40 ms. Poll appends samples to the parallel histories
 * _time, _soll and _ist, trims them to Capacity and raises PlotChanged. A second timer runs
 * Evaluate and RefreshStatus every second. Evaluate converts each command into the IMU's units,
 * smooths both signals with BandWindow, cross-correlates them and subtracts the sensor and
 * transport delays. UpdateFlow then splits the chosen axis's delay. Fire changes source,
 * readiness, bypass and optionally controller filtering, and StopRun puts these back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TaldaLor.RigLink;
using Galtevex.Interop;
using Galtevex.Models;
using Galtevex.Services;

namespace Galtevex.ViewModels;

public partial class LatencyViewModel : ViewModelBase
{
    /// <summary>
    /// Shared with the calibration view model built by CreateCalibrationViewModel, so both act on
    /// the same core connection.
    /// </summary>
    private readonly MotionCoreClient _core;
    /// <summary>
    /// Invoked before this view takes the generator source, in Fire and in SetActive unless
    /// KeepRunningOnTabSwitch is set.
    /// </summary>
    private readonly Action? _deactivateOthers;
    /// <summary>
    /// Upper bound on the samples kept per history and on the samples one telemetry read may
    /// return; at 2 ms per sample, 5000 samples span about 10 s.
    /// </summary>
    private const int Capacity = 5000;
    /// <summary>
    /// One entry per row of Map; also the row width of _imuBuf.
    /// </summary>
    private const int Dof = 6;

    // All 500 Hz (2 ms)
    private const double DtMs = 2.0;
    /// <summary>
    /// Same step as DtMs, in seconds, for the derivative in SollInImuDomain.
    /// </summary>
    private const double DtSec = 0.002;

    /// <summary>
    /// Sequence cursor passed to both telemetry reads so each poll only returns new samples;
    /// ClearHistory resets it to 0.
    /// </summary>
    private ulong _sinceSeq;
    private DispatcherTimer? _pollTimer;
    private DispatcherTimer? _evalTimer;
    private bool _tabActive;

    /// <summary>
    /// Row index is the axis index used by Axes, the colour arrays and the histories. SollCh picks
    /// a column of the 8-wide channel rows, ImuCh a column of the Dof-wide IMU rows. The command is
    /// scaled by GainToImuDom and then derived Levels times. For example, Heave is scaled by 0.001
    /// and derived twice, while Yaw keeps gain 1.0 and is derived once.
    /// </summary>
    private static readonly (string Name, int SollCh, int ImuCh, int Levels, double GainToImuDom, string Unit)[] Map = new[]
    {
        ("Sway",  0, 1, 2, 0.001, "m/s²"),
        ("Surge", 1, 0, 2, 0.001, "m/s²"),
        ("Heave", 2, 2, 2, 0.001, "m/s²"),
        ("Yaw",   3, 5, 1, 1.0,   "°/s"),
        ("Roll",  4, 3, 1, 1.0,   "°/s"),
        ("Pitch", 5, 4, 1, 1.0,   "°/s"),
    };

    /// <summary>
    /// Indexed by axis; measured series use this darker set and commands use the lighter
    /// AxisColorsSoll.
    /// </summary>
    private static readonly string[] AxisColors =
        { "#D85A30", "#BA7517", "#993C1D", "#378ADD", "#1D9E75", "#7F77DD" };
    private static readonly string[] AxisColorsSoll =
        { "#F0997B", "#EF9F27", "#F5C4B3", "#85B7EB", "#5DCAA5", "#AFA9EC" };

    // IMU-domain soll: same command pipeline the band windows assume.
    // gain → cascaded derivative.
    private double[] SollInImuDomain(int axis)
    {
        var m = Map[axis];
        int levels = m.Levels;
        double gain = m.GainToImuDom;
        // Works on a copy, so the stored command history is never scaled in place.
        var v = _soll[axis].ToArray();
        for (int i = 0; i < v.Length; i++) v[i] *= gain;
        // Applies Derive once per level, so translational axes (Levels 2) get a second derivative
        // and rotational axes (Levels 1) a first.
        for (int l = 0; l < levels; l++)
            v = LatencyAnalysis.Derive(v, DtSec, 10);
        return v;
    }

    /// <summary>
    /// Scratch buffers refilled on every Poll: one timestamp per sample, 8 channels per sample, Dof
    /// IMU values per sample and one validity flag per IMU sample.
    /// </summary>
    private readonly double[] _tBuf = new double[Capacity];
    private readonly double[] _chBuf = new double[Capacity * 8];
    private readonly double[] _imuBuf = new double[Capacity * Dof];
    private readonly byte[] _valid = new byte[Capacity];
    /// <summary>
    /// _soll, _ist and _time are kept at equal length by Poll, the trim step and ClearHistory.
    /// </summary>
    private readonly List<double>[] _soll = new List<double>[Dof];
    private readonly List<double>[] _ist = new List<double>[Dof];
    private readonly List<double> _time = new();

    public ObservableCollection<AxisMetricsItem> Axes { get; } = new();
    public ObservableCollection<RawForceInfo> Forces { get; } = new();
    /// <summary>
    /// Sensor delays subtracted in Evaluate: the gyro value for rotational axes (Levels 1), the
    /// accelerometer value for the rest.
    /// </summary>
    private double _gyroDelayMs = 3.9;
    private double _accelDelayMs = 2.9;

    [ObservableProperty] private string _deviceText = "—";
    [ObservableProperty] private string _transportText = "—";
    [ObservableProperty] private string _sensorDelayText = "—";
    [ObservableProperty] private string _healthText = "—";
    [ObservableProperty] private bool _riskAccepted;

    [RelayCommand]
    private void AcceptRisk() => RiskAccepted = true;
    /// <summary>
    /// Changing the connection refreshes ConnectLabel and whether FireCommand may run.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ConnectLabel))][NotifyCanExecuteChangedFor(nameof(FireCommand))]
    private bool _imuConnected;
    public string ConnectLabel => ImuConnected ? "Disconnect IMU" : "Connect IMU";
    public event System.Action? OpenCalibrationRequested;
    [RelayCommand]
    private void OpenCalibration() => OpenCalibrationRequested?.Invoke();

    public ImuCalibrationViewModel CreateCalibrationViewModel() => new(_core);

    [ObservableProperty] private bool _calibrated;
    [ObservableProperty] private string _errorText = "";

    [RelayCommand]
    private void ToggleImu()
    {
        if (ImuConnected)
        {
            _core.ImuDisconnect();
            ImuConnected = false;
        }
        else
        {
            // The connect result sets ImuConnected directly; the saved calibration is only loaded
            // when that succeeded.
            ImuConnected = _core.ImuConnect();
            // Re-apply the saved calibration after an explicit connect.
            if (ImuConnected && ImuCalibrationViewModel.LoadSaved(_core, out var calErr))
                ErrorText = calErr;
        }
        // Re-reads the connection state and error text from the core's status, which replaces the
        // values set above.
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        try
        {
            // S returns "" and D returns 0 for a missing key or a non-numeric value. A parse
            // failure or a non-boolean "connected" throws, and the catch then only sets ErrorText,
            // so the other texts keep their previous values.
            using var d = JsonDocument.Parse(_core.GetImuStatusJson());
            var r = d.RootElement;
            string S(string k) => r.TryGetProperty(k, out var p) ? p.ToString() : "";
            double D(string k) => r.TryGetProperty(k, out var p) && p.TryGetDouble(out var v) ? v : 0;

            ImuConnected = r.TryGetProperty("connected", out var conj) && conj.GetBoolean();
            Calibrated = r.TryGetProperty("calibrated", out var cal) && cal.GetBoolean();
            ErrorText = S("error");
            DeviceText = ImuConnected ? $"{S("sensor")} on {S("port")}, {D("rateHz"):0} Hz" : "not connected";
            // The microsecond fields are shown in ms; for example, oneWayUs 1500 becomes "1.50
            // ms".
            TransportText = ImuConnected ? $"{D("oneWayUs") / 1000.0:0.00} ms" : "—";
            SensorDelayText = ImuConnected ? $"{D("gyroDelayUs") / 1000.0:0.0} / {D("accelDelayUs") / 1000.0:0.0} ms" : "—";
            // Stored even when disconnected (0 if the key is absent) and subtracted from both
            // delay estimates in Evaluate.
            _transportAgeMs = D("ageMs");
            HealthText = ImuConnected
                ? $"{D("tempC"):0.0} °C · {D("dropped"):0} dropped · {D("seqGaps"):0} gaps · {D("crcErrors"):0} CRC · queue {D("queue"):0} · age {_transportAgeMs:0} ms"
                : "—";
        }
        catch (Exception ex) { ErrorText = ex.Message; }
    }

    [ObservableProperty] private RawForceInfo? _selectedForce;
    [ObservableProperty] private int _waveIndex;          // 0 = step(6), 1 = sine(0)
    [ObservableProperty] private double _amplitude = 2.0;
    [ObservableProperty] private double _periodSec = 2.0;
    [ObservableProperty] private double _pulseSec = 0.6;
    /// <summary>
    /// A running measurement disables FireCommand until StopRun clears this flag.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(FireCommand))]
    private bool _running;
    public string[] Waves { get; } = { "Step (pulseStep)", "Sine" };
    [ObservableProperty] private bool _bypassLimits = true;

    [ObservableProperty] private bool _autoControllerFilter = true;
    [ObservableProperty] private int _restoreFilterValue = 20;
    [ObservableProperty] private bool _restoreSpikeOn = true;

    private bool CanFire => ImuConnected && !Running;

    [RelayCommand(CanExecute = nameof(CanFire))]
    private void Fire()
    {
        // With no force selected, Fire does nothing and leaves Running false.
        if (SelectedForce is null) return;
        // Fire() implies "measure this one" — otherwise a subscribed diagnostic
        // publisher silently steals the generator source (single-producer rule).
        _deactivateOthers?.Invoke();
        int wave = WaveIndex == 0 ? 6 : 0;   // step or sine
        // Built by hand for a single force entry. Numbers use the invariant culture so the decimal
        // separator is always a dot whatever the user's locale.
        string json =
            "{\"onGround\":false,\"forces\":[{" +
            $"\"force\":{SelectedForce.Id},\"enabled\":true,\"wave\":{wave}," +
            $"\"amplitude\":{Amplitude.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
            $"\"periodSec\":{PeriodSec.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
            $"\"pulseSec\":{PulseSec.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
            $"\"phaseDeg\":0,\"alternate\":false}}]}}";

        // The order matters: set the input mode, select the generator source, load its config, and
        // only then set ready and the stage bypass.
        _core.SetInputMode(InputMode.Game);                   // stop button must work
        _core.SelectSource(MotionCoreClient.GeneratorSourceId);
        _core.SetGeneratorConfig(json);
        _core.SetReady(true);
        _core.SetStageBypass(BypassLimits ? StageBypass.All : StageBypass.None);
        // When enabled, StopRun later restores RestoreFilterValue and, if chosen, the spike
        // filter.
        if (AutoControllerFilter)
        {
            // minimal controller filtering: filter value 1, spike filter off
            _core.SendRig(JALNERAProtocol.SetValue(JALNERAProtocol.set_FilterValue, 1));
            _core.SendRig(JALNERAProtocol.set_SpikeFilterOff);
        }
        // Clears the histories and resets the cursor before the step is triggered, so the analysed
        // window starts with this run.
        ClearHistory();
        if (WaveIndex == 0)                                   // step waits for trigger
            _core.GeneratorTrigger();
        Running = true;
    }

    [RelayCommand]
    private void StopRun()
    {
        // Filter settings are only restored after an actual run, so an idle StopRun sends no rig
        // commands. The value is clamped to 1..200, so 0 is sent as 1 and 500 as 200.
        if (AutoControllerFilter && Running)
        {
            _core.SendRig(JALNERAProtocol.SetValue(JALNERAProtocol.set_FilterValue,
                (ushort)Math.Clamp(RestoreFilterValue, 1, 200)));
            if (RestoreSpikeOn) _core.SendRig(JALNERAProtocol.set_SpikeFilterOn);
        }
        // Bypass, readiness and source are reset on every call, running or not; ForceStop and
        // SetActive rely on this.
        _core.SetStageBypass(StageBypass.None);
        _core.SetReady(false);
        _core.SelectSource(MotionCoreClient.AutoSourceId);
        Running = false;
    }

    private static double[] Centered(double[] v)
    {
        // Returns a new mean-free copy; an empty input is returned as is.
        if (v.Length == 0) return v;
        double mean = 0;
        foreach (var x in v) mean += x;
        mean /= v.Length;
        var c = new double[v.Length];
        for (int i = 0; i < v.Length; i++) c[i] = v[i] - mean;
        return c;
    }

    // 1 = raw display; otherwise the window follows the bandwidth (≈ 500/f samples)
    private int BandWindow => BandwidthHz >= 250.0
        ? 1
        : Math.Max(2, (int)Math.Round(500.0 / Math.Max(1.0, BandwidthHz)));

    [ObservableProperty][NotifyPropertyChangedFor(nameof(PauseLabel))]
    private bool _paused;

    public string PauseLabel => Paused ? "Resume" : "Pause";
    [RelayCommand]
    private void TogglePause()
    {
        Paused = !Paused;
        if (!Paused) PlotChanged?.Invoke();   // catch up what was missed while paused
    }

    [RelayCommand]
    private void SelectAllAxes()
    {
        // Each Selected change also raises PlotChanged through the handler added in the
        // constructor; this call follows with one more.
        foreach (var a in Axes) a.Selected = true;
        PlotChanged?.Invoke();
    }

    [RelayCommand]
    private void SelectNoAxes()
    {
        foreach (var a in Axes) a.Selected = false;
        PlotChanged?.Invoke();
    }

    /// <summary>
    /// IsRotation is true for Levels 1 axes, whose unit is °/s.
    /// </summary>
    public readonly record struct PlotSeries(string Name, string ColorHex, double[] V, bool IsRotation);

    public List<PlotSeries> BuildSeries()
    {
        var list = new List<PlotSeries>();
        for (int a = 0; a < Dof; a++)
        {
            // An axis is skipped unless it is selected and has at least 32 measured samples. Each
            // remaining axis adds up to two series, measurement and command.
            if (!Axes[a].Selected || _ist[a].Count < 32) continue;
            var m = Map[a];
            bool rot = m.Levels == 1;
            // ShowRaw forces a window of 1, so the smoothing step leaves the data unsmoothed.
            int w = ShowRaw ? 1 : BandWindow;
            double[] Prep(double[] v)
            {
                var s = LatencyAnalysis.Smooth(v, w);
                return RemoveOffset ? Centered(s) : s;
            }
            // Ist = measurement (solid), soll = command in IMU domain (lighter)
            if (ShowIst)
                list.Add(new($"{m.Name} ist", AxisColors[a], Prep(_ist[a].ToArray()), rot));
            // The command series is rebuilt from the full history on every call.
            if (ShowSoll)
                list.Add(new($"{m.Name} soll", AxisColorsSoll[a], Prep(SollInImuDomain(a)), rot));
        }
        return list;
    }

    [ObservableProperty][NotifyPropertyChangedFor(nameof(BigPlotLabel))]
    private bool _bigPlot;

    // Large chart = taller plot
    public string BigPlotLabel => BigPlot ? "Show controls" : "Large chart";
    [RelayCommand]
    private void ToggleBigPlot()
    {
        BigPlot = !BigPlot;
        // 780 for the large chart, 420 otherwise.
        PlotHeight = BigPlot ? 780 : 420;
    }

    /// <summary>
    /// Raised after each poll, on axis selection, on display toggles and on resume; handlers are
    /// expected to call BuildSeries.
    /// </summary>
    public event Action? PlotChanged;

    [ObservableProperty] private bool _showSoll = true;
    [ObservableProperty] private bool _showIst = true;
    [ObservableProperty] private bool _showRaw = false;

    [ObservableProperty] private double _bandwidthHz = 25.0;

    [ObservableProperty] private bool _removeOffset = true;
    [ObservableProperty] private double _plotHeight = 420;
    [ObservableProperty] private double _windowSeconds = 10;

    /// <summary>
    /// Copy of _time taken in UpdatePlot and left unchanged while Paused.
    /// </summary>
    public List<double> PlotTime { get; } = new();
    // bus share of the delay chain (ms)
    private const double BusMs = 1.4400000000000002;
    /// <summary>
    /// When set, activating the tab neither deactivates others nor clears history, and leaving the
    /// tab keeps the run and telemetry going.
    /// </summary>
    [ObservableProperty] private bool _keepRunningOnTabSwitch;

    /// <summary>
    /// Axis whose delay UpdateFlow splits; clamped to 0..5 there. The default 2 is heave.
    /// </summary>
    [ObservableProperty] private int _plotAxis = 2;

    // transport age from IMU status, subtracted in both methods
    private double _transportAgeMs = 0;
    /// <summary>
    /// Outputs of UpdateFlow; they are only meaningful when FlowValid is true.
    /// </summary>
    [ObservableProperty] private string _flowTotalText = "—";
    [ObservableProperty] private double _flowBusPct;
    [ObservableProperty] private double _flowFilterPct;
    [ObservableProperty] private double _flowMechPct;
    [ObservableProperty] private string _flowBusText = "";
    [ObservableProperty] private string _flowFilterText = "";
    [ObservableProperty] private string _flowMechText = "";
    [ObservableProperty] private bool _flowValid;

    public LatencyViewModel(MotionCoreClient core, Metadata meta, Action? deactivateOthers = null)
    {
        _core = core;
        _deactivateOthers = deactivateOthers;
        // Each axis gets its own command and measurement list before Poll can append to them.
        for (int i = 0; i < Dof; i++) { _soll[i] = new(); _ist[i] = new(); }

        // Axes are added in Map order, so Axes[a] matches Map[a], _soll[a] and _ist[a].
        foreach (var (name, sollCh, _, _, _, unit) in Map)
            Axes.Add(new AxisMetricsItem(name, unit));
        Axes[2].Selected = true; // default: heave
        // Any change of an axis's Selected flag redraws the plot.
        foreach (var a in Axes)
            a.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AxisMetricsItem.Selected)) PlotChanged?.Invoke();
            };

        // internal forces are hidden
        foreach (var f in meta.RawForces.Where(f => !f.Internal)) Forces.Add(f);
        // Null when every force is internal, which makes Fire return early.
        SelectedForce = Forces.FirstOrDefault();
    }

    /// <summary>
    /// Switching the axis recomputes the split right away instead of waiting for the next Evaluate.
    /// </summary>
    partial void OnPlotAxisChanged(int value) => UpdateFlow();

    partial void OnShowSollChanged(bool value) => PlotChanged?.Invoke();
    partial void OnShowIstChanged(bool value) => PlotChanged?.Invoke();
    partial void OnBandwidthHzChanged(double value) => PlotChanged?.Invoke();
    partial void OnShowRawChanged(bool value) => PlotChanged?.Invoke();
    partial void OnRemoveOffsetChanged(bool value) => PlotChanged?.Invoke();

    public void SetActive(bool active)
    {
        // Repeated calls with the same state do nothing, so timers are never created twice.
        if (_tabActive == active) return;
        _tabActive = active;
        if (active)
        {
            // takes over the single rig measure-source: others deactivate
            if (!KeepRunningOnTabSwitch) _deactivateOthers?.Invoke();
            _core.SetTelemetryEnabled(true);
            RefreshStatus();
            // Starts a fresh history unless the measurement is meant to carry on across tab
            // switches.
            if (!KeepRunningOnTabSwitch) ClearHistory();
            // New timers are made on every activation; deactivation stops them and drops the
            // references.
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _pollTimer.Tick += (_, _) => Poll();
            _pollTimer.Start();
            _evalTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _evalTimer.Tick += (_, _) => { Evaluate(); RefreshStatus(); };
            _evalTimer.Start();
        }
        else
        {
            _pollTimer?.Stop(); _pollTimer = null;
            _evalTimer?.Stop(); _evalTimer = null;
            // Timers stop either way; only the run and telemetry are left on.
            if (KeepRunningOnTabSwitch) return;   // measurement keeps running
            if (Running) StopRun();
            _core.SetTelemetryEnabled(false);
        }
    }

    /// <summary>
    /// Unlike SetActive(false), this ignores KeepRunningOnTabSwitch and always stops timers, the
    /// run and telemetry.
    /// </summary>
    public void ForceStop()
    {
        _pollTimer?.Stop(); _pollTimer = null;
        _evalTimer?.Stop(); _evalTimer = null;
        // Clearing the flag lets the next SetActive(true) start new timers.
        _tabActive = false;
        StopRun();
        _core.SetTelemetryEnabled(false);
    }

    private void ClearHistory()
    {
        _time.Clear();
        for (int i = 0; i < Dof; i++) { _soll[i].Clear(); _ist[i].Clear(); }
        // With the cursor at 0, the next Poll reads from the start of what the core still holds.
        _sinceSeq = 0;
    }

    private void Poll()
    {
        // Reads up to Capacity new samples into _tBuf and _chBuf (8 channels per sample); with
        // none, the IMU is not read and the cursor stays unchanged.
        int n = _core.GetTelemetrySince(_sinceSeq, out var newSeq, Capacity,
            _tBuf, null, 0, _chBuf, 8);
        if (n <= 0) return;

        // Reads IMU samples from the same cursor and discards their new sequence; IMU sample i is
        // paired with channel sample i.
        int imu = _core.GetImuTelemetrySince(_sinceSeq, out _, Capacity,
            null, _imuBuf, Dof, _valid);

        // The cursor advances only after both reads have used the old value.
        _sinceSeq = newSeq;
        for (int i = 0; i < n; i++)
        {
            _time.Add(_tBuf[i]);
            for (int a = 0; a < Dof; a++)
            {
                _soll[a].Add(_chBuf[i * 8 + Map[a].SollCh]);
                // A missing or invalid IMU sample repeats the axis's previous value, or 0 before
                // any exists, so _ist stays aligned with _soll.
                double ist = (i < imu && _valid[i] != 0)
                    ? _imuBuf[i * Dof + Map[a].ImuCh]
                    : (_ist[a].Count > 0 ? _ist[a][^1] : 0.0);   // hold last IMU sample
                _ist[a].Add(ist);
            }
        }
        // Drops the oldest samples from every list together; for example, 5030 samples lose the
        // first 30.
        int extra = _time.Count - Capacity;
        if (extra > 0)
        {
            _time.RemoveRange(0, extra);
            for (int a = 0; a < Dof; a++)
            {
                _soll[a].RemoveRange(0, extra);
                _ist[a].RemoveRange(0, extra);
            }
        }
        UpdatePlot();
    }

    private void UpdatePlot()
    {
        if (Paused) return; // history keeps filling, plot holds frozen
        PlotTime.Clear();
        PlotTime.AddRange(_time);
        PlotChanged?.Invoke();
    }

    private void Evaluate()
    {
        for (int a = 0; a < Dof; a++)
        {
            var item = Axes[a];
            // Needs at least 256 command samples (about 0.5 s) before estimating anything.
            if (_soll[a].Count < 256)
            {
                item.SetInvalid("not enough data");
                continue;
            }
            int levels = Map[a].Levels;

            // soll in the IMU's sensor domain (same pipeline the bands assume)
            var soll = SollInImuDomain(a);
            var ist = _ist[a].ToArray();

            // Both signals use the same window, so smoothing shifts them alike and does not bias
            // the lag.
            int win = BandWindow;
            var sSoll = LatencyAnalysis.Smooth(soll, win);
            var sIst = LatencyAnalysis.Smooth(ist, win);
            // residual shake around the same smoothed trend (never empty when idle)
            double vib = 0.0;
            // With a window of 1 there is no smoothed trend, so no residual is computed and "—" is
            // shown.
            if (win > 1)
            {
                var r = new double[ist.Length];
                for (int i = 0; i < ist.Length; i++) r[i] = ist[i] - sIst[i];
                vib = LatencyAnalysis.StdDev(r);
            }
            item.VibrationText = win > 1 ? $"{vib:0.00}" : "—";

            // Searches lags up to 400 samples, which is 800 ms at 2 ms per sample.
            var (delayMs, corr) = LatencyAnalysis.CrossCorrelate(sSoll, sIst, DtMs, 400);
            var (deadMs, nSteps) = LatencyAnalysis.PulseDeadTime(sSoll, sIst, DtMs, 400, 10);
            double baseMs = levels == 1 ? _gyroDelayMs : _accelDelayMs;
            // Dead time is reduced by the sensor delay and transport age and floored at 0; for
            // example, 20 ms minus 2.9 minus 3 shows "14 ms". It is shown even if the correlation
            // checks below reject the axis.
            item.DeadTimeText = nSteps > 0
                ? $"{Math.Max(0, deadMs - baseMs - _transportAgeMs):0} ms ({nSteps}×)"
                : "—";
            if (double.IsNaN(delayMs))
            {
                item.SetInvalid("not enough movement");
                continue;
            }
            // 796 ms is 398 samples, within two samples of the lag limit, so the true peak may lie
            // outside the search.
            if (delayMs >= 796.0)   // hit the 400-lag boundary
            {
                item.SetInvalid("delay > 0.8 s — beyond search range");
                continue;
            }
            // Below 0.35 the axis is rejected; between 0.35 and 0.6 it is kept with a warning.
            if (corr < 0.35)
            {
                item.SetInvalid($"correlation too weak ({corr:0.00}) — measure longer or use sine");
                continue;
            }

            // For example, Roll at 12.0 ms with gyro 3.9 ms and age 1.0 ms gives 7.1 ms.
            double extra = (levels == 1 ? _gyroDelayMs : _accelDelayMs) + _transportAgeMs;
            item.Set(Math.Max(0, delayMs - extra), corr, LatencyAnalysis.AmplitudeRatio(sSoll, sIst));

            if (corr < 0.6) item.Reason = "low correlation — treat with caution";
        }
        // Runs after every axis is updated so the split uses this second's values.
        UpdateFlow();
    }

    private void UpdateFlow()
    {
        var ax = Axes[Math.Clamp(PlotAxis, 0, 5)];
        // Reads the delay back from the item's display text, so it depends on the " ms" suffix and
        // on the current culture. An invalid axis, unparsable text or a delay of 0 or less clears
        // the split.
        if (!ax.Valid || !double.TryParse(ax.DelayText.Replace(" ms", ""),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out double total) || total <= 0)
        {
            FlowValid = false; FlowTotalText = "—"; return;
        }
        // Fixed bus share; the rest is attributed to actuators and mechanics.
        double bus = Math.Min(BusMs, total);
        FlowValid = true;
        FlowTotalText = $"{ax.Name} · {total:0.0} ms group delay";
        // The filter share is always 0 here; any filter time is counted in the remainder.
        FlowBusPct = bus / total * 100; FlowFilterPct = 0; FlowMechPct = (total - bus) / total * 100;
        FlowBusText = $"bus {bus:0.0} ms";
        FlowFilterText = "";
        // Only the label changes with BypassLimits; the remainder is the same number either way.
        FlowMechText = BypassLimits
            ? $"actuators + mechanics {total - bus:0.0} ms"
            : $"filter + actuators + mechanics {total - bus:0.0} ms";
    }
}
