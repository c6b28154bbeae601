using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Galtevex.Interop;
using Galtevex.Localization;
using Galtevex.Models;
using Galtevex.Services;

namespace Galtevex.ViewModels;

/// <summary>Log viewer (.m4srec or live): one track per force and output channel, selectable to overlay.</summary>
public partial class AnalysisViewModel : ViewModelBase
{
    const double OutHz = 250.0;   // analysis output rate (4 ms)

    // ── live mode ────────────────────────────────────────────────────────────────
    /// <summary>Rolling window kept in memory while live (5 min).</summary>
    const double LiveBufferSec = 300.0;
    const int LiveTapMax = 5000;

    private readonly MotionCoreClient _core;
    private readonly ProfileEditorViewModel _editor;
    private readonly AppSettings? _app;

    /// <summary>true = data comes from the running core (a buffer + Save), false = a .m4srec file (open/analyze).</summary>
    private readonly bool _live;
    private DispatcherTimer? _liveTimer;
    private ulong _lastSeq;
    private int _redrawTick;
    private double _liveLatest;   // virtual-time of the newest live sample (for the rolling trim)
    private int _lastGameId = int.MinValue;
    private double[] _tapTime = Array.Empty<double>();
    private double[] _tapForces = Array.Empty<double>();
    private double[] _tapChannels = Array.Empty<double>();
    private byte[] _tapFClip = Array.Empty<byte>();
    private byte[] _tapChClip = Array.Empty<byte>();
    private readonly int _forceStride;
    private readonly int _chStride;
    private string? _lastPath;

    private static readonly string[] Palette =
    {
        "#E04545", "#E08A20", "#E0C520", "#5FC040", "#20C0B0",
        "#4080E0", "#8A50E0", "#E045A0", "#A0A0A0", "#40A0A0",
    };

    /// <summary>Raised on the main thread each time the live window has new data (the View redraws the chart).</summary>
    public event Action? LiveUpdated;

    /// <summary>Raised after a file analysis has finished (with or without data).</summary>
    public event Action? DataChanged;

    public bool IsLive => _live;

    public ObservableCollection<TelemetrySeries> ForceSeries { get; } = new();
    public ObservableCollection<TelemetrySeries> ChannelSeries { get; } = new();
    public IEnumerable<TelemetrySeries> AllSeries => ForceSeries.Concat(ChannelSeries);

    /// <summary>Set recommendations in live mode (null when a recording is loaded).</summary>
    public StatsViewModel? Recommendations { get; }

    public ObservableCollection<SeriesStat> Stats { get; } = new();
    public StatColumns Cols { get; } = new();
    /// <summary>Range the cards below refer to (the plot zoom); empty = the whole run.</summary>
    [ObservableProperty] private string _statsRangeText = "";

    [ObservableProperty] private bool _showForces;
    [ObservableProperty] private bool _showOutputs = true;
    [ObservableProperty] private bool _showClips = true;
    [ObservableProperty] private bool _xZoom = true;   // default = X-axis zoom
    [ObservableProperty] private bool _follow = true;
    [ObservableProperty]
    private bool _hasData;
    [ObservableProperty] private string _statusText = "";

    partial void OnHasDataChanged(bool value) => OnPropertyChanged(nameof(CanApplyToProfile));

    public bool CanApplyToProfile =>
        HasData && _editor.HasProfile && !_editor.ReadOnly;

    public AnalysisViewModel(MotionCoreClient core, Metadata meta, ProfileEditorViewModel editor, StatsViewModel? recommendations = null, AppSettings? app = null)
    {
        _core = core;
        _editor = editor;
        _app = app;
        _live = recommendations != null;
        Recommendations = recommendations;

        // These values are used only if reading meta or the config throws before the strides are
        // set.
        _forceStride = 42;
        _chStride = 8;
        try
        {
            // Strides must match the layout the core writes: one slot per meta force, and one per
            // configured output channel. Both are at least 1 so the buffer sizes stay non-zero.
            _forceStride = Math.Max(1, meta.RawForces.Count);   // one clip byte per meta slot
            int hue = 0;
            foreach (var f in meta.RawForces)
            {
                // Slot 0 and internal slots are kept out of the chart.
                if (f.Id == 0 || f.Internal) continue;
                var name = f.Label.Length > 0 ? f.Label : f.Name;
                ForceSeries.Add(new TelemetrySeries(name, f.Id, false, Palette[hue++ % Palette.Length]));
            }
            // Output channels from the core's config.
            var channels = ((JsonNode.Parse(_core.GetConfigJson()) as JsonObject)?["outputChannels"]) as JsonArray;
            if (channels != null)
            {
                int idx = 0;
                foreach (JsonNode? ch in channels)
                {
                    var name = (ch as JsonObject)?["name"]?.GetValue<string>() ?? $"Ch{idx}";
                    ChannelSeries.Add(new TelemetrySeries(name, idx, true, Palette[hue++ % Palette.Length]));
                    idx++;
                }
                _chStride = Math.Max(1, idx);   // channels saved in the file, ch0..ch{stride-1}
            }
            // select the first channels by default so the chart isn't empty
            foreach (var s in ChannelSeries.Take(3)) s.Selected = true;
        }
        catch (Exception ex) { StatusText = string.Format(Localizer.Instance["Status_Error"], ex.Message); }

        if (_live) StartLive();
    }

    // ─────────────────────────────────────────────────────────────── live mode ──

    /// <summary>
    /// Go live: enable the core's telemetry tap and poll it into the live series while the
    /// window is open, keeping a rolling buffer.
    /// </summary>
    private void StartLive()
    {
        _tapTime = new double[LiveTapMax];
        // The buffers are sized for the largest batch GetTelemetrySince is asked to return, which
        // is LiveTapMax rows times each stride.
        _tapForces = new double[LiveTapMax * _forceStride];
        _tapChannels = new double[LiveTapMax * _chStride];
        _tapFClip = new byte[LiveTapMax * _forceStride];
        _tapChClip = new byte[LiveTapMax * _chStride];
        try { _core.SetTelemetryEnabled(true); } catch { }

        _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };   // ~20 Hz polling
        _liveTimer.Tick += (_, _) => OnLiveTick();
        _liveTimer.Start();
        StatusText = Localizer.Instance["Analysis_LiveWaiting"];
    }

    private void OnLiveTick()
    {
        PollLive();                                     // read new samples every tick
        // Polling runs every 50 ms tick, while redraw runs every sixth tick, so data is gathered
        // faster than it is drawn.
        if (++_redrawTick >= 6) { _redrawTick = 0; LiveUpdated?.Invoke(); }   // ~3 Hz plot redraw
    }

    private void PollLive()
    {
        try
        {
            int n = _core.GetTelemetrySince(_lastSeq, out ulong seq, LiveTapMax,
                _tapTime, _tapForces, _forceStride, _tapChannels, _chStride, _tapFClip, _tapChClip);
            // The sequence number advances even when n is zero, so the next poll asks only for
            // newer samples.
            _lastSeq = seq;

            // A different game → start fresh.
            int gameId = -1;
            try { gameId = _core.GetSourceStatus().GameId; } catch { }
            // A gameId of -1 means the status could not be read, and that never clears the
            // buffers. The first valid id always clears them, because _lastGameId starts at
            // int.MinValue.
            if (gameId >= 0 && gameId != _lastGameId) { _lastGameId = gameId; ClearBuffers(); }

            if (n <= 0) return;
            // Channels are blanked while output is off.
            // When TrueMotionOutput is off, channels are always shown. Otherwise they are shown
            // only while the core reports output active, and zeros are stored in their place when
            // it isn't, so the time axis stays aligned.
            bool outputAllowed = _app != null && !_app.TrueMotionOutput;
            if (!outputAllowed) { try { outputAllowed = _core.IsOutputActive(); } catch { } }
            for (int i = 0; i < n; i++)
            {
                double t = _tapTime[i];
                _liveLatest = t;
                foreach (var s in ForceSeries)
                {
                    s.T.Add(t); s.V.Add(_tapForces[i * _forceStride + s.Column]); s.C.Add(_tapFClip[i * _forceStride + s.Column]);
                }
                foreach (var s in ChannelSeries)
                {
                    s.T.Add(t);
                    s.V.Add(outputAllowed ? _tapChannels[i * _chStride + s.Column] : 0.0);
                    s.C.Add(outputAllowed ? _tapChClip[i * _chStride + s.Column] : (byte)0);
                }
            }
            // Rolling buffer: drop the oldest data once the window is exceeded by 30 s.
            if (ForceSeries.Count > 0 && ForceSeries[0].T.Count > 0 && _liveLatest - ForceSeries[0].T[0] > LiveBufferSec + 30.0)
            {
                double cutoff = _liveLatest - LiveBufferSec;
                foreach (var s in AllSeries) s.TrimBefore(cutoff);
            }
            if (!HasData) HasData = true;
        }
        catch (Exception ex)
        {
            StatusText = string.Format(Localizer.Instance["Status_Error"], ex.Message);
        }
    }

    private void ClearBuffers()
    {
        foreach (var s in AllSeries) { s.T.Clear(); s.V.Clear(); s.C.Clear(); }
        _liveLatest = 0.0;
        HasData = false;
    }

    /// <summary>Live only: drop the buffered data + the core's stats, back to empty.</summary>
    public void ResetLive()
    {
        ClearBuffers();
        try { _core.ResetStats(); } catch { }
        Stats.Clear();
        StatusText = Localizer.Instance["Analysis_LiveWaiting"];
        LiveUpdated?.Invoke();
    }

    /// <summary>
    /// Write the live buffer as an .m4srec, so the saved session opens in this window
    /// (or offline analysis) unchanged.
    /// </summary>
    public bool SaveLive(string path)
    {
        try
        {
            var fs = ForceSeries.Where(s => s.V.Count > 0).OrderBy(s => s.Column).ToList();
            int nForces = fs.Count;
            // Series can differ in length, so rows are cut to the shortest to keep every force
            // column filled for each frame.
            int n = nForces > 0 ? fs.Min(s => s.V.Count) : 0;
            if (nForces == 0 || n < 2) { StatusText = Localizer.Instance["Analysis_LiveNoData"]; return false; }
            var t0 = fs[0].T;
            double t0Base = t0.Count > 0 ? t0[0] : 0.0;

            var rec = new Recording { IntervalMs = 2, ForceCount = nForces, GameId = _lastGameId, SourceName = SafeGameName(), SampleCount = n };
            rec.Times = new double[n]; rec.Ground = new byte[n]; rec.Paused = new byte[n];
            rec.Forces = new double[n * nForces];
            // Forces are written in Column order, and the mask bit for each written column is set
            // in that same order.
            for (int i = 0; i < nForces; i++) rec.ForceMask |= 1UL << fs[i].Column;
            for (int i = 0; i < n; i++)
            {
                // Times are rebased so the saved recording starts at 0.
                rec.Times[i] = t0[i] - t0Base;
                for (int j = 0; j < nForces; j++) rec.Forces[i * nForces + j] = fs[j].V[i];
            }
            int frames = RecordingWriter.SaveSlice(path, rec, 0, rec.TotalSec);   // whole buffer
            StatusText = string.Format(Localizer.Instance["Analysis_LiveSaved"], frames, rec.TotalSec);
            return true;
        }
        catch (Exception ex) { StatusText = string.Format(Localizer.Instance["Status_Error"], ex.Message); return false; }
    }

    private string SafeGameName() { try { return _core.GetActiveGameName(); } catch { return ""; } }

    /// <summary>Soon-to-be file name for the Save dialog (before the file exists).</summary>
    public string LiveSuggestedName => $"live_{DateTime.Now:yyyyMMdd_HHmmss}.m4srec";

    /// <summary>Leave live mode: stop polling, turn the core's telemetry tap back off.</summary>
    public void StopLive()
    {
        _liveTimer?.Stop();
        _liveTimer = null;
        // Only live mode turned the tap on, so only live mode turns it off.
        if (_live) { try { _core.SetTelemetryEnabled(false); } catch { } }
        Recommendations?.Dispose();
    }

    /// <summary>
    /// Read the .m4srec, push it into the core and analyze it (AnalyzeRun/AnalyzeFetch).
    /// </summary>
    public void LoadAndAnalyze(string path)
    {
        _lastPath = path;
        Analyze(Path.GetFileName(path), () => RecordingReader.Read(path));
    }

    /// <summary>Re-run the analysis on this window's last file.</summary>
    public void Reanalyze()
    {
        var p = _lastPath;
        if (p != null) LoadAndAnalyze(p);
    }

    /// <summary>
    /// Decode the recording, push it into the core and fill the forces/channels series by time.
    /// </summary>
    private void Analyze(string fileName, Func<Recording> decode)
    {
        try
        {
            var rec = decode.Invoke();
            int frames = _core.AnalyzeRun(
                rec.SampleCount, rec.ForceCount, rec.ForceMask,
                rec.Times, rec.Ground, rec.Paused, rec.Forces, rec.ForceCount,
                OutHz);
            if (frames <= 0)
            {
                HasData = false;
                StatusText = Localizer.Instance["Analysis_Empty"];
                DataChanged?.Invoke();
                return;
            }

            var times = new double[frames];
            var tf = new double[frames * _forceStride];
            var fc = new byte[frames * _forceStride];
            var tch = new double[frames * _chStride];
            var cc = new byte[frames * _chStride];
            int fetched = _core.AnalyzeFetch(frames, times, tf, _forceStride, fc, tch, _chStride, cc);

            // Old data is cleared only after the fetch has succeeded. If decode or the core
            // throws, the catch below leaves the previous series in place.
            foreach (var s in AllSeries) { s.T.Clear(); s.V.Clear(); s.C.Clear(); }
            for (int i = 0; i < fetched; i++)
            {
                double t = times[i];
                foreach (var s in ForceSeries)    { s.T.Add(t); s.V.Add(tf[i * _forceStride + s.Column]); s.C.Add(fc[i * _forceStride + s.Column]); }
                foreach (var s in ChannelSeries)  { s.T.Add(t); s.V.Add(tch[i * _chStride + s.Column]); s.C.Add(cc[i * _chStride + s.Column]); }
            }
            HasData = true;
            RecomputeStatsFull();
            // run end = last sample.
            double endS = fetched > 0 ? times[fetched - 1] : 0.0;
            StatusText = string.Format(Localizer.Instance["Analysis_Loaded"], fileName, endS, fetched);
            DataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            HasData = false;
            StatusText = string.Format(Localizer.Instance["Status_Error"], ex.Message);
            DataChanged?.Invoke();
        }
    }

    /// <summary>Recompute the per-series stats (page cards + chart legend) over the whole run: only SHOWN series.</summary>
    public void RecomputeStatsFull() => RecomputeStats(double.NegativeInfinity, double.PositiveInfinity);

    /// <summary>
    /// Per-Set analysis range: the cards describe the plot window (the plot zoom), not the whole run.
    /// </summary>
    public void RecomputeStats(double x0, double x1)
    {
        Stats.Clear();
        foreach (var s in AllSeries)
        {
            if (!s.Selected) continue;               // only the series shown in the chart
            if (s.IsChannel && !ShowOutputs) continue;
            if (!s.IsChannel && !ShowForces) continue;
            if (s.V.Count == 0) continue;
            Stats.Add(SeriesStat.From(s, Cols, x0, x1));  // windowed: only the shown range
        }
        // recording span = union across the series' T.
        double tMin = double.MaxValue, tMax = double.MinValue;
        // The span is the union across every series, not only the shown ones, so "full range" is
        // decided against the whole recording.
        foreach (var s in AllSeries) { if (s.T.Count > 0) { if (s.T[0] < tMin) tMin = s.T[0]; if (s.T[^1] > tMax) tMax = s.T[^1]; } }
        if (tMax <= tMin) { StatsRangeText = ""; return; }
        // The 1e-6 slack lets a window that reaches the ends, within rounding, count as the full
        // run.
        bool full = x0 <= tMin + 1e-6 && x1 >= tMax - 1e-6;
        StatsRangeText = full
            ? Localizer.Instance["Analysis_Stat_RangeFull"]
            : string.Format(Localizer.Instance["Analysis_Stat_Range"], Math.Max(x0, tMin), Math.Min(x1, tMax));
    }

    // ──────────────────────────────────────────────── apply-analysis-to-profile ──
    //
    //   forces   → CROP its input, plus the derived SoftCrop/BrakeCrop pair;
    //   channels → CROP its output, plus the derived SoftCrop/BrakeCrop pair,
    //              and the SPEEDLIMIT/ACCLIMIT stages from the measured peaks.

    /// <summary>Plan the CF-input crops a min/max analysis justifies, for review.</summary>
    public IReadOnlyList<PlannedChange> PlanCrops(double x0, double x1)
    {
        var plan = new List<PlannedChange>();
        if (!CanApplyToProfile) return plan;

        // The input list is taken before planning, so the plan's later commits cannot change what
        // this loop iterates.
        var inputs = _editor.Forces.SelectMany(f => f.Inputs).ToList();   // snapshot: PlanCrops must not mutate its subject
        foreach (var series in ForceSeries)
        {
            if (!WindowedMinMax(series, x0, x1, out double min, out double max)) continue;   // windowed: this Set's range
            // A flat series would give a zero-width band, and cropping to it would pin the input.
            if (max - min <= 1e-9) continue;   // a constant exercises no range — nothing to crop to

            const double Margin = 1.10;        // measured range + 10%
            // Zero is always kept inside the range before scaling, so a one-sided signal still
            // gets a band around zero. Example: min 2, max 50 gives lo 0 and hi 55.
            double lo = Math.Min(0, min) * Margin, hi = Math.Max(0, max) * Margin;
            double cap = FilterValues.SymCap(lo, hi);

            foreach (var input in inputs)
            {
                if (input.RawForce != series.Column) continue;

                var cur = FilterValues.Crop(input.InputFilter);
                if (cur != null && (!Near(cur.Value.Min, -cap) || !Near(cur.Value.Max, cap)))
                    plan.Add(new PlannedChange(series.Name, "CROP",
                        Fmt(cur.Value.Min) + " … " + Fmt(cur.Value.Max), "-" + Fmt(cap) + " … " + Fmt(cap),
                        () => input.InputFilter = FilterValues.SetCrop(input.InputFilter, -cap, cap)));

                // Soft/brake stages are sized from the raw measured min/max without the 10%
                // margin, unlike CROP above.
                plan.AddRange(SoftBrakeChanges(series.Name, () => input.InputFilter, v => input.InputFilter = v, min, max));
            }
        }
        return plan;
    }

    /// <summary>Plan the channel LIMIT changes a speed/acceleration analysis justifies.</summary>
    public IReadOnlyList<PlannedChange> PlanLimits(double x0, double x1)
    {
        var plan = new List<PlannedChange>();
        if (!CanApplyToProfile) return plan;
        foreach (var s in ChannelSeries)
        {
            if (s.Column < 0 || s.Column >= _editor.Channels.Count) continue;
            var captured = _editor.Channels[s.Column];
            var (peakAbs, peakRate) = WindowedPeakRate(s, x0, x1);
            AddLimitChange(plan, captured, "SPEEDLIMIT", peakAbs);
            AddLimitChange(plan, captured, "ACCLIMIT", peakRate);
        }
        return plan;
    }

    /// <summary>LIMIT = ceil(peak × 1.10) — only when that stage already exists in the channel's output chain.</summary>
    private static void AddLimitChange(List<PlannedChange> plan, CfChannel ch, string stage, double peak)
    {
        // A zero peak means a flat or too-short window, so no limit is proposed. Only existing
        // stages are retuned; none are added.
        if (peak <= 0 || !FilterValues.Has(ch.OutputFilter, stage)) return;
        double cur = FilterValues.Param(ch.OutputFilter, stage, 0, 0);
        // The peak gets a 10% margin and is rounded up to a whole number. Example: a peak of 12.3
        // gives ceil(13.53) = 14.
        double val = Math.Ceiling(peak * 1.10);
        if (Near(cur, val)) return;
        plan.Add(new PlannedChange(ch.Name.Length > 0 ? ch.Name : $"Slot {ch.Slot}", stage,
            Fmt(cur), Fmt(val), () => ch.OutputFilter = FilterValues.SetParam(ch.OutputFilter, stage, 0, val)));
    }

    /// <summary>Plan the channel output crops a min/max analysis justifies.</summary>
    public IReadOnlyList<PlannedChange> PlanOutputCrops(double x0, double x1)
    {
        var plan = new List<PlannedChange>();
        if (!CanApplyToProfile) return plan;

        foreach (var ch in ChannelSeries)
        {
            if (ch.Column < 0 || ch.Column >= _editor.Channels.Count) continue;
            if (!WindowedMinMax(ch, x0, x1, out double min, out double max)) continue;   // windowed: this Set's range
            if (max - min <= 1e-9) continue;

            var channel = _editor.Channels[ch.Column];
            string target = channel.Name.Length > 0 ? channel.Name : $"Slot {channel.Slot}";

            const double Margin = 1.10;
            double lo = Math.Min(0, min) * Margin, hi = Math.Max(0, max) * Margin;
            double cap = FilterValues.SymCap(lo, hi);

            var cur = FilterValues.Crop(channel.OutputFilter);
            if (cur != null && (!Near(cur.Value.Min, -cap) || !Near(cur.Value.Max, cap)))
                plan.Add(new PlannedChange(target, "CROP",
                    Fmt(cur.Value.Min) + " … " + Fmt(cur.Value.Max), "-" + Fmt(cap) + " … " + Fmt(cap),
                    () => channel.OutputFilter = FilterValues.SetCrop(channel.OutputFilter, -cap, cap)));

            plan.AddRange(SoftBrakeChanges(target, () => channel.OutputFilter, v => channel.OutputFilter = v, min, max));
        }
        return plan;
    }

    const double SoftCeilFactor = 1.2;

    /// <summary>
    /// The Soft + Limit stages DERIVED from a measured range: <c>Soft = SymCap(min, max)</c>,
    /// <c>Limit = ceil(Soft × 1.2)</c>. Only stages already present in the chain are changed.
    /// </summary>
    static IEnumerable<PlannedChange> SoftBrakeChanges(string target, Func<string> get, Action<string> set, double min, double max)
    {
        double soft = FilterValues.SymCap(min, max);
        // Example: if soft is 10, the limit is ceil(12) = 12, and if soft is 10.5, the limit is
        // ceil(12.6) = 13.
        double lim = Math.Ceiling(soft * SoftCeilFactor);
        foreach (var st in new[] { "SOFTCROP", "BRAKECROP" })
        {
            // The chain is read fresh for each stage, and the commit action re-reads it through
            // get(). This way, committing SOFTCROP and then BRAKECROP works on the chain as it
            // stands after earlier commits.
            string chain = get();
            if (!FilterValues.Has(chain, st)) continue;   // not in this direction's chain — nothing to replace
            double cs = FilterValues.Param(chain, st, 0, 0), cl = FilterValues.Param(chain, st, 1, 0);
            if (Near(cs, soft) && Near(cl, lim)) continue;
            string capturedStage = st;
            // These copies are what the deferred commit uses, since the iterator's locals live on
            // after yield.
            double fSoft = soft, fLim = lim;
            yield return new PlannedChange(target, st,
                "soft " + Fmt(cs) + " / lim " + Fmt(cl),
                "soft " + Fmt(fSoft) + " / lim " + Fmt(fLim),
                () => { string f = FilterValues.SetParam(get(), capturedStage, 0, fSoft); f = FilterValues.SetParam(f, capturedStage, 1, fLim); set(f); });
        }
    }

    /// <summary>Commit a reviewed plan and report how many changes were applied.</summary>
    public void CommitPlan(IReadOnlyList<PlannedChange> plan, string appliedKey)
    {
        foreach (var c in plan) c.Commit();
        StatusText = string.Format(Localizer.Instance[appliedKey], plan.Count);
    }

    // Windowed (x0..x1 = the Set's time range) min/max of a series — same semantics as the cards
    // (RecomputeStats): the applied caps fit THIS window, not the whole run.
    static bool WindowedMinMax(TelemetrySeries s, double x0, double x1, out double mn, out double mx)
    {
        mn = double.MaxValue; mx = double.MinValue; bool any = false;
        int n = Math.Min(s.T.Count, s.V.Count);
        for (int i = 0; i < n; i++)
        {
            double t = s.T[i];
            if (t < x0 || t > x1) continue;
            double v = s.V[i]; if (v < mn) mn = v; if (v > mx) mx = v; any = true;
        }
        return any;
    }

    /// <summary>Windowed peak |dv/dt| and peak |d²v/dt²| (per second) via finite differences over the nominal sample spacing — used by the LIMIT stages.</summary>
    static (double MaxAbs, double MaxRate) WindowedPeakRate(TelemetrySeries s, double x0, double x1)
    {
        int n = Math.Min(s.T.Count, s.V.Count);
        int lo = 0; while (lo < n && s.T[lo] < x0) lo++;
        // Trim from both ends so [lo, hi) holds only samples inside x0..x1. This assumes T is
        // ascending, as both the live append and the fetch loop produce it.
        int hi = n; while (hi > lo && s.T[hi - 1] > x1) hi--;
        int count = hi - lo;
        // At least three samples are needed for one second difference. Fewer gives (0, 0), and
        // AddLimitChange then proposes nothing.
        if (count < 3) return (0.0, 0.0);
        double span = s.T[hi - 1] - s.T[lo];
        // Differences use the average spacing across the window, not each sample's own dt, so
        // jitter or duplicate timestamps never divide by zero. If all times coincide, it falls
        // back to 4 ms, the 250 Hz output step. Example: 251 samples over 1.0 s give 0.004 s.
        double dtNom = span > 1e-9 ? span / (count - 1) : 0.004;
        double maxAbs = 0.0, maxRate = 0.0, prevRate = 0.0; bool havePrev = false;
        for (int i = lo + 1; i < hi; i++)
        {
            double rate = (s.V[i] - s.V[i - 1]) / dtNom;
            double ar = Math.Abs(rate); if (ar > maxAbs) maxAbs = ar;
            if (havePrev) {
                // This is the change between two successive first differences, so the first rate
                // in the window contributes no acceleration.
                double ch = Math.Abs((rate - prevRate) / dtNom);
                if (ch > maxRate) maxRate = ch;
            }
            prevRate = rate; havePrev = true;
        }
        return (maxAbs, maxRate);
    }

    /// <summary>
    /// Tolerance is relative above magnitude 1 and absolute below it. Values closer than this count
    /// as already set, so no change is planned for them.
    /// </summary>
    static bool Near(double a, double b) =>
        Math.Abs(a - b) <= 1e-6 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));

    /// <summary>
    /// The invariant culture keeps a '.' decimal separator whatever the UI locale. At most three
    /// decimals are shown.
    /// </summary>
    static string Fmt(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
