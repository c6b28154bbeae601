/*
 * Runs a six-step IMU calibration wizard on top of a MotionCoreClient. Each step index picks a
 * core calibration mode. A 150 ms dispatcher timer then polls either the core's live calibration
 * JSON or, on the mount step, raw rig and IMU telemetry. On the mount step the telemetry is
 * buffered per axis, each translation axis is solved to a direction, and the three directions are
 * combined into a mounting rotation once all are in. Apply feeds the core's result JSON back
 * through SetImuCalibration and writes it to the file that LoadSaved reads in Start. Stop halts
 * the timer and cancels the core calibration.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Interop;

namespace Galtevex.ViewModels;

/// <summary>
/// Guides the user through IMU calibration, one part at a time, and lets
/// every part be handled on its own.
///
/// Three parts:
///   - the accelerometer scale, which needs orientations rather than motion;
///   - the gyro zero, which must be taken at rest at operating temperature;
///   - the mounting rotation, which needs excitation of each translation axis.
/// </summary>
public partial class ImuCalibrationViewModel : ViewModelBase
{
    /// <summary>
    /// Calibration results live in the core; this class keeps only the mount-step sample buffers
    /// and the captured axis directions.
    /// </summary>
    private readonly MotionCoreClient _core;
    /// <summary>
    /// Null until Start creates it, and null again after Stop.
    /// </summary>
    private DispatcherTimer? _timer;

    public ObservableCollection<CalibStep> Steps { get; } = new();

    /// <summary>
    /// Every change goes through OnStepIndexChanged, so setting this is what switches core modes.
    /// </summary>
    [ObservableProperty] private int _stepIndex;
    [ObservableProperty] private bool _still;
    [ObservableProperty] private int _poses;
    [ObservableProperty] private int _coverage;
    /// <summary>
    /// Starts equal to the 14 entries in Bins; Poll replaces it with the core's value, never below
    /// 1.
    /// </summary>
    [ObservableProperty] private int _coverageMax = 14;
    [ObservableProperty] private string _residualText = "—";
    [ObservableProperty] private string _liveText = "—";
    [ObservableProperty] private bool _ready;
    [ObservableProperty] private string _hint = "";
    [ObservableProperty] private string _savedPath = "";

    /// <summary>
    /// Pre-filled with 14 false entries; Poll only overwrites existing slots, so the count stays
    /// 14.
    /// </summary>
    public ObservableCollection<bool> Bins { get; } = new(new bool[14]);

    /// <summary>
    /// Guarded so an index past the last step yields an empty title instead of throwing.
    /// </summary>
    public string CurrentTitle => StepIndex < Steps.Count ? Steps[StepIndex].Title : "";
    public string CurrentText => StepIndex < Steps.Count ? Steps[StepIndex].Text : "";

    public ImuCalibrationViewModel(MotionCoreClient core)
    {
        _core = core;

        Steps.Add(new CalibStep("Check measurement chain",
            "Device connected; transport latency and clock offset known."));
        Steps.Add(new CalibStep("Let the sensor warm up",
            "The gyro zero drifts with temperature. Calibrating cold and measuring warm builds in an error nobody will see later."));
        Steps.Add(new CalibStep("Capture orientations",
            "IMU REMOVED from the rig. Take any orientation, hold still, then rotate to a clearly different one. Orientations need not be exact — just different."));
        Steps.Add(new CalibStep("Mount the IMU",
            "Fix it rigidly, as close to the centre of rotation as possible. From here on, step 3 is no longer possible."));
        Steps.Add(new CalibStep("Mounting: axis by axis",
            "Drive each translation axis SEPARATELY, then capture it — first sway only, then surge only, then heave only. The direction the sensor swings in IS the matrix column we are after.\n\nKeep the rotation axes still: if the platform tilts, gravity shifts inside the sensor and corrupts the direction.\n\nSPEED matters more than travel — we measure acceleration, and it grows with the square of the frequency."));
        Steps.Add(new CalibStep("Capture gyro zero",
            "Rig at rest. Repeat this regularly, not only here."));

        // Only the initial marking; ApplyStepMode recomputes every step's state from StepIndex.
        Steps[0].State = StepState.Current;

        // One row per translation axis, each with its own capture button.
        MountAxes.Add(new MountAxisItem("Sway", CaptureAxis, 0));
        // The index passed here is the axis CaptureAxis receives, and it selects the matching slot
        // in _mRig and _axisDir.
        MountAxes.Add(new MountAxisItem("Surge", CaptureAxis, 1));
        MountAxes.Add(new MountAxisItem("Heave", CaptureAxis, 2));
    }

    public ObservableCollection<MountAxisItem> MountAxes { get; } = new();

    // ----- mount step ----------------------------------------------------

    private const int MountCap = 6000;
    /// <summary>
    /// Sample interval used when differentiating the rig channels (0.002 s, i.e. 500 samples per
    /// second).
    /// </summary>
    private const double DtSec = 0.002;
    /// <summary>
    /// Telemetry cursor handed to the core on each poll; ResetMount puts it back to 0.
    /// </summary>
    private ulong _mSince;

    /// <summary>
    /// Scratch buffers reused on every poll, sized for 5000 rows: 8 channels per rig row, 6 per IMU
    /// row, and one validity byte per IMU row.
    /// </summary>
    private readonly double[] _tB = new double[5000];
    private readonly double[] _chB = new double[5000 * 8];   // ch 0-2 rig, 3-5 rotation
    private readonly double[] _imB = new double[5000 * 6];
    private readonly byte[] _vB = new byte[5000];

    /// <summary>
    /// The three list sets grow in lockstep, one entry per telemetry row, so an index means the
    /// same instant in each.
    /// </summary>
    private readonly System.Collections.Generic.List<double>[] _mRig =
        { new(), new(), new() };
    private readonly System.Collections.Generic.List<double>[] _mRot =
        { new(), new(), new() };
    private readonly System.Collections.Generic.List<double>[] _mImu =
        { new(), new(), new() };

    [ObservableProperty] private bool _mountOk;
    [ObservableProperty] private string _mountQualityText = "—";
    [ObservableProperty] private string _mountExcitationText = "—";

    // One captured unit vector per translation axis, and the combined matrix.
    private readonly double[][] _axisDir = new double[3][];
    private double[]? _mountR;

    [ObservableProperty] private bool _isMountStep;
    [ObservableProperty] private string _tiltWarning = "";

    [ObservableProperty] private string _haveAccelText = "—";
    [ObservableProperty] private string _haveGyroText = "—";
    [ObservableProperty] private string _haveMountText = "—";
    [ObservableProperty] private bool _allComplete;
    [ObservableProperty] private string _completeText = "";
    /// <summary>
    /// These indices must match the order in which the constructor adds the steps.
    /// </summary>
    private const int StepMount = 4;
    private const int StepGyroZero = 5;

    // Map the guided steps onto the core's mode. Steps without a core
    // calibration simply end the current one.
    private static readonly ImuCalibMode[] ModeForStep =
    {
        ImuCalibMode.None,        // check chain
        ImuCalibMode.None,        // warm up
        ImuCalibMode.AccelTumble, // orientations
        ImuCalibMode.None,        // mount the IMU
        ImuCalibMode.None,        // mount: axis by axis (rig moves)
        ImuCalibMode.GyroZero,    // gyro zero
    };

    /// <summary>
    /// Generated hook, so Next, Back and direct assignment all reapply the mode.
    /// </summary>
    partial void OnStepIndexChanged(int value) => ApplyStepMode();

    private void ApplyStepMode()
    {
        // States are rebuilt from scratch, so stepping back marks the later steps Pending again.
        for (int i = 0; i < Steps.Count; i++)
            Steps[i].State = i < StepIndex ? StepState.Done
                           : i == StepIndex ? StepState.Current
                           : StepState.Pending;
        OnPropertyChanged(nameof(CurrentTitle));
        OnPropertyChanged(nameof(CurrentText));

        var mode = StepIndex < ModeForStep.Length ? ModeForStep[StepIndex] : ImuCalibMode.None;
        _core.ImuCalibBegin(mode);
        // Clears the previous step's live readouts so they are not shown under the new step.
        Ready = false;
        Poses = 0;
        Coverage = 0;
        ResidualText = "—";

        IsMountStep = StepIndex == StepMount;
        // Entering the mount step enables telemetry and empties the buffers. Captured axis
        // directions in _axisDir survive re-entry; only the combined rotation is dropped.
        if (IsMountStep)
        {
            _core.SetTelemetryEnabled(true);
            ResetMount();
        }
    }

    [RelayCommand]
    private void Next()
    {
        // Clamped at both ends; there is no wrap-around.
        if (StepIndex < Steps.Count - 1)
            StepIndex++;
    }

    [RelayCommand]
    private void Back()
    {
        if (StepIndex > 0)
            StepIndex--;
    }

    [RelayCommand]
    private void Undo() => _core.ImuCalibUndo();

    // ----- persistence --------------------------------------------------

    public static string CalibrationPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "TaldaLor", "imu_calibration.json");

    /// <summary>
    /// Static so it can run without a view model. It returns false with a reason in info when the
    /// file is missing, when the core rejects it, or on any exception, and it never throws.
    /// </summary>
    public static bool LoadSaved(MotionCoreClient core, out string info)
    {
        info = "";
        try
        {
            if (!File.Exists(CalibrationPath))
            {
                info = "no stored calibration";
                return false;
            }
            var json = File.ReadAllText(CalibrationPath);
            if (!core.SetImuCalibration(json))
            {
                info = "stored calibration rejected";
                return false;
            }
            // "g" prints the file's last write time as a short general date and time in the
            // current culture.
            info = $"calibration loaded ({File.GetLastWriteTime(CalibrationPath):g})";
            return true;
        }
        catch (Exception ex)
        {
            info = ex.Message;
            return false;
        }
    }

    [RelayCommand]
    private void Apply()
    {
        try
        {
            var json = _core.ImuCalibApplyJson();
            // The core's own result is passed back through SetImuCalibration first, so only JSON
            // the core accepts is written to disk.
            if (!_core.SetImuCalibration(json))
            {
                Hint = "The core rejected the calibration.";
                return;
            }

            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(CalibrationPath)!);
            File.WriteAllText(CalibrationPath, json);
            SavedPath = CalibrationPath;

            Hint = "Applied and saved — earlier steps are kept.";
            // Refreshes the present/missing texts from the newly applied result.
            ReadState();
        }
        catch (Exception ex)
        {
            Hint = ex.Message;
        }
    }

    public void Start()
    {
        // The boolean result is ignored; only the message is shown.
        LoadSaved(_core, out var info);
        Hint = info;
        ReadState();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
        // Runs last so the mode for the current step is begun after the saved calibration is
        // loaded.
        ApplyStepMode();
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
        // Cancels whatever core calibration mode the current step began.
        _core.ImuCalibCancel();
    }

    /// <summary>Whether all three parts exist, so the dialog can say so.</summary>
    public void ReadState()
    {
        try
        {
            using var doc = JsonDocument.Parse(_core.ImuCalibResultJson());
            var r = doc.RootElement;

            // A missing residual becomes -1, meaning missing. For example 0.3 reads good, 0.7
            // reads usable, and 1.2 reads too inaccurate and leaves haveAccel false.
            var residual = r.TryGetProperty("sphereResidualPct", out var sr) ? sr.GetDouble() : -1;
            bool haveAccel = residual >= 0 && residual < 1.0;
            HaveAccelText = residual < 0
                ? "missing"
                : residual < 0.5 ? $"good (sphere residual {residual:0.000} %)"
                : residual < 1.0 ? $"usable (sphere residual {residual:0.00} %)"
                : $"too inaccurate (sphere residual {residual:0.00} %) — recapture orientations";

            bool haveGyro = false;
            // The gyro part counts as present if any bias component exceeds 1e-9 in magnitude; a
            // missing or all-zero array reads missing.
            if (r.TryGetProperty("gyroBias", out var gb) && gb.ValueKind == JsonValueKind.Array)
            {
                foreach (var v in gb.EnumerateArray())
                    if (Math.Abs(v.GetDouble()) > 1e-9) haveGyro = true;
            }
            HaveGyroText = haveGyro ? "present" : "missing";

            bool haveMount = r.TryGetProperty("mountValid", out var mv) && mv.GetBoolean();
            HaveMountText = haveMount ? "present" : "missing";

            // All three conditions are needed, matching the three parts listed in the class
            // summary.
            AllComplete = haveAccel && haveGyro && haveMount;
            CompleteText = AllComplete
                ? "Calibration complete — all three parts are saved and load automatically on connect. You can close this window."
                : "";
        }
        catch (Exception ex) { Hint = ex.Message; }
    }

    /// <param name="axis">0 sway, 1 surge, 2 heave</param>
    private void CaptureAxis(int axis)
    {
        // Out-of-range indices are ignored without a message.
        if (axis < 0 || axis > 2)
            return;
        // 1000 samples at DtSec is 2 s of rig data for this axis.
        if (_mRig[axis].Count < 1000)
        {
            MountAxes[axis].Status = "not enough data — drive longer";
            return;
        }

        // Only the chosen rig axis is passed, but all three IMU components, so the solver can
        // report which sensor direction moved with it.
        var imu = new double[][] { _mImu[0].ToArray(), _mImu[1].ToArray(), _mImu[2].ToArray() };
        var r = Services.LatencyAnalysis.SolveMountAxis(
            _mRig[axis].ToArray(), imu, 2.0, 150, 100);

        if (!r.Ok)
        {
            // A failed run clears any earlier direction for this axis, so the axis must be
            // captured again.
            _axisDir[axis] = null;
            MountAxes[axis].Captured = false;
            MountAxes[axis].Status = r.Reason;
        }
        else
        {
            _axisDir[axis] = r.Dir;
            MountAxes[axis].Captured = true;
            // For example fit 0.82 reads good, 0.6 usable and 0.4 uncertain; the status line shows
            // fit as a percentage.
            string quality = r.Fit >= 0.7 ? "good" : r.Fit >= 0.5 ? "usable" : "uncertain — repeat the run";
            MountAxes[axis].Status =
                $"excitation {r.Excitation:0.00} m/s² · fit {r.Fit * 100:0} % ({quality}) · " +
                $"direction [{r.Dir[0]:+0.00;-0.00} {r.Dir[1]:+0.00;-0.00} {r.Dir[2]:+0.00;-0.00}]";
        }

        // Every capture, good or bad, starts the next axis from an empty buffer; the combined
        // mounting is worked out after that, so ResetMount doesn't drop it again.
        ResetMount();   // buffer is spent either way
        // Runs after ResetMount, because ResetMount sets MountOk false and clears _mountR.
        CombineAxes();
    }

    /// <summary>
    /// Combines the captured axes into one rotation, but only once all three
    /// are in — a half-made mounting must never look usable.
    /// </summary>
    private void CombineAxes()
    {
        // With fewer than three directions the mounting stays unusable and only the count is
        // reported.
        if (_axisDir[0] == null || _axisDir[1] == null || _axisDir[2] == null)
        {
            MountOk = false;
            int got = 0;
            foreach (var d in _axisDir)
                if (d != null) got++;
            MountQualityText = $"{got} of 3 axes captured";
            return;
        }

        var (r, err) = Services.LatencyAnalysis.CombineMount(_axisDir[0], _axisDir[1], _axisDir[2]);
        _mountR = r;
        // err is shown in degrees. For example 4 reads good, 6 reads usable with MountOk true, and
        // 9 leaves MountOk false.
        MountOk = err < 8;
        MountQualityText = $"All three axes captured · orthogonality " +
            (err < 5 ? $"{err:0.0}° — good, apply"
             : err < 8 ? $"{err:0.0}° — usable"
             : $"{err:0.0}° — too skewed, recapture the axes");
    }

    [RelayCommand]
    private void ResetMount()
    {
        // Clears all three list sets together so they stay aligned. _axisDir is left untouched.
        foreach (var l in _mRig) l.Clear();
        foreach (var l in _mRot) l.Clear();
        foreach (var l in _mImu) l.Clear();
        TiltWarning = "";
        _mSince = 0;
        _mountR = null;
        MountOk = false;
        MountQualityText = "—";
        MountExcitationText = "—";
    }

    private void PollMount()
    {
        // Asks for at most 5000 rows with 8 channels each into _chB; n <= 0 means nothing new
        // arrived.
        int n = _core.GetTelemetrySince(_mSince, out var newSince,
            5000, _tB, null, 0, _chB, 8, null, null);
        if (n <= 0) return;

        // The IMU data is read from the same cursor, but only the rig call's new cursor is kept,
        // so m can differ from n.
        int m = _core.GetImuTelemetrySince(_mSince, out _, 5000, null, _imB, 6, _vB);
        _mSince = newSince;

        for (int i = 0; i < n; i++)
        {
            for (int a = 0; a < 3; a++)
                _mRig[a].Add(_chB[i * 8 + a] / 1000.0);            // mg → g
            for (int a = 0; a < 3; a++)
                _mRot[a].Add(_chB[i * 8 + 3 + a]);
            // If the IMU row is missing (i >= m) or flagged invalid, the last IMU value is
            // repeated, or 0 if there is none yet. This keeps _mImu the same length as _mRig.
            for (int a = 0; a < 3; a++)
                _mImu[a].Add(i < m && _vB[i] != 0 ? _imB[i * 6 + a]
                           : _mImu[a].Count > 0 ? _mImu[a][_mImu[a].Count - 1] : 0);
        }

        // Keep memory bounded.
        int excess = _mRig[0].Count - MountCap;
        // Drops the oldest rows from the front of every list; for example 6400 buffered rows lose
        // the first 400.
        if (excess > 0)
        {
            for (int a = 0; a < 3; a++)
            {
                _mRig[a].RemoveRange(0, excess);
                _mRot[a].RemoveRange(0, excess);
                _mImu[a].RemoveRange(0, excess);
            }
        }

        // Below 1000 rows the statistics are skipped, which is the same threshold CaptureAxis
        // uses.
        if (_mRig[0].Count < 1000)
        {
            MountQualityText = $"collecting… {_mRig[0].Count} samples";
            return;
        }

        var rigDer = new double[3][];
        for (int a = 0; a < 3; a++)
        {
            // Each rig channel is differentiated twice with step DtSec. The standard deviation of
            // the result is what the text below shows as excitation in m/s².
            rigDer[a] = Services.LatencyAnalysis.Derive(
                Services.LatencyAnalysis.Derive(_mRig[a].ToArray(), DtSec, 10), DtSec, 10);
        }

        // Tilt of the rotation channels and the gravity share it leaks into the sensor.
        double tilt = 0;
        // Tilt is the largest standard deviation across the three rotation channels, used as
        // degrees in the sine below.
        for (int a = 0; a < 3; a++)
            tilt = Math.Max(tilt, Services.LatencyAnalysis.StdDev(_mRot[a].ToArray()));
        // For example 0.5° of tilt gives 9.81·sin(0.00873) ≈ 0.086 m/s² of gravity leakage.
        double g0 = 9.81 * Math.Sin(tilt * Math.PI / 180.0);

        var acc = new double[3];
        for (int a = 0; a < 3; a++)
            acc[a] = Services.LatencyAnalysis.StdDev(rigDer[a]);

        MountExcitationText =
            $"excitation  sway {acc[0]:0.000}  surge {acc[1]:0.000}  heave {acc[2]:0.000} m/s²" +
            $"   ·  {_mRig[0].Count} samples buffered";

        double meanAcc = (acc[0] + acc[1] + acc[2]) / 3.0;
        // Warns only if tilt exceeds 0.15° and the leakage exceeds a fifth of the mean excitation.
        // For example a mean of 0.3 m/s² with 0.5° tilt gives 0.086 > 0.06, so the warning is
        // shown.
        TiltWarning = tilt > 0.15 && g0 > meanAcc * 0.2
            ? $"Careful: the rotation axes are moving ({tilt:0.00}° rms ≈ {g0:0.00} m/s² of gravity leakage). " +
              "This shifts gravity inside the sensor and corrupts the direction — excite only the one translation axis during a run."
            : "";
    }

    [RelayCommand]
    private void ApplyMount()
    {
        // Only null is checked here; MountOk does not gate this.
        if (_mountR == null)
        {
            Hint = "No usable mounting yet.";
            return;
        }
        _core.SetImuMount(_mountR);
        // Apply then fetches the core's result JSON, re-applies it and saves it to disk.
        Apply();
    }

    private void Poll()
    {
        // The mount step bypasses the calibration JSON entirely and only buffers telemetry.
        if (StepIndex == StepMount)
        {
            PollMount();
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(_core.ImuCalibPollJson());
            var r = doc.RootElement;

            // Both helpers return 0 for a missing key or a value of the wrong type.
            double D(string k) => r.TryGetProperty(k, out var v) && v.TryGetDouble(out var d) ? d : 0;
            int I(string k) => r.TryGetProperty(k, out var v) && v.TryGetInt32(out var i) ? i : 0;

            Still = r.TryGetProperty("still", out var st) && st.GetBoolean();
            Ready = r.TryGetProperty("ready", out var rd) && rd.GetBoolean();
            Poses = I("poses");
            Coverage = I("coverage");
            CoverageMax = Math.Max(1, I("coverageMax"));

            double res = D("residualPct");
            // A negative residual means the core has none yet.
            ResidualText = res < 0 ? "—"
                         : res < 0.5 ? $"{res:0.000} % (good)"
                         : $"{res:0.000} % (capture more orientations)";

            if (StepIndex == StepGyroZero)
            {
                double se = D("gyroStdErrDps");
                double bias = D("gyroBiasDps");
                // A negative standard error means the core is still waiting for rest. For example
                // se 0.01 °/s reads stable and ready to apply.
                LiveText = se < 0
                    ? "waiting for stillness…"
                    : $"zero {bias:0.000} °/s · uncertainty ±{se:0.0000} °/s" +
                      (se < 0.02 ? "  — stable, ready to apply" : "  — keep measuring…");
            }
            else
            {
                LiveText = $"rotation {D("gyroMagDps"):0.00} °/s · spread {D("accelSd"):0.000} m/s²";
            }

            // Bins beyond the 14 held here are ignored.
            if (r.TryGetProperty("bins", out var b) && b.ValueKind == JsonValueKind.Array)
            {
                int i = 0;
                foreach (var v in b.EnumerateArray())
                {
                    if (i >= Bins.Count) break;
                    bool val = v.GetBoolean();
                    // Only changed slots are assigned, so unchanged bins raise no collection
                    // change.
                    if (Bins[i] != val) Bins[i] = val;
                    i++;
                }
            }
        }
        catch (Exception ex) { Hint = ex.Message; }
    }
}
