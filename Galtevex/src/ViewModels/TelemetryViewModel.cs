/*
 * Polls the motion core for telemetry batches and turns them into per-trace time, value and clip
 * lists for live plotting, plus a coarser five-minute recorder for CSV export. The constructor
 * reads engine metadata and config once to build the force and output-channel traces, sizes the
 * flat sample buffers from their column counts and enables telemetry in the core. An unpaused Poll
 * copies new rows into those shared buffers, appends them to the traces, trims plot history, then
 * records one sample. WriteCsv reads the recorder, Clear empties both stores, and Stop turns
 * telemetry off.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Interop;
using Galtevex.Localization;
using Galtevex.Models;

namespace Galtevex.ViewModels;

/// <summary>
/// Realtime view of the engine inputs and outputs with selectable traces, autoscale, pause,
/// CSV export and a 5-minute pre-trigger recorder. Polls the core's telemetry ring buffer.
/// </summary>
public partial class TelemetryViewModel : ViewModelBase
{
    private const int MaxSamples = 5000;
    /// <summary>
    /// Recorder span in seconds of sim time; entries older than the newest time minus this are
    /// dropped.
    /// </summary>
    private const int RecordSeconds = 300;
    /// <summary>Logical TelemetryFlag_* content-gating mask bits.</summary>
    public const byte ClipCrop = 1;
    public const byte ClipSpeed = 2;
    public const byte ClipAccel = 4;
    public const byte ClipSoftCrop = 8;
    public const byte ClipBrakeCrop = 16;
    public const byte ClipSpikeLp = 32;

    // Palette for the engine's non-internal input channels (by order).
    private static readonly string[] Palette =
    {
        "#E04545", "#E08A20", "#E0C520", "#5FC040", "#20C0B0", "#4080E0", "#8A50E0", "#E045A0", "#A0A0A0", "#40A0A0"
    };

    public ObservableCollection<TelemetrySeries> ForceSeries { get; } = new();
    public ObservableCollection<TelemetrySeries> ChannelSeries { get; } = new();
    public IEnumerable<TelemetrySeries> AllSeries => ForceSeries.Concat(ChannelSeries);

    private readonly MotionCoreClient _core = new();
    private readonly AppSettings? _app;
    /// <summary>
    /// Passed to the next GetTelemetrySince call as its starting point and replaced by the sequence
    /// that call returns.
    /// </summary>
    private ulong _lastSeq;

    /// <summary>
    /// Per-row times of the current batch; row i of the force and channel buffers belongs to
    /// _time[i].
    /// </summary>
    private readonly double[] _time = new double[MaxSamples];
    /// <summary>
    /// Recorder timestamps, index-aligned with every series' Rec list because Poll adds and drops
    /// the same count from all of them.
    /// </summary>
    private readonly List<double> _recTime = new();
    // Stride is the engine's FULL raw-force column count (incl. internal ones), not the
    // number of selectable traces: the core packs every raw-force column per sample.
    // Internal columns are carried but not shown.
    private readonly double[] _forces;
    private readonly double[] _channels;
    private readonly byte[] _fClip;   // per force-sample logical TelemetryFlag_* mask
    private readonly byte[] _chClip;  // per channel-sample logical TelemetryFlag_* mask
    private readonly int _forceStride;
    private readonly int _chStride;

    /// <summary>Latest engine sim-time.</summary>
    public double LatestTime { get; private set; }

    public ObservableCollection<double> WindowPresets { get; } = new() { 2.0, 5.0, 10.0 };

    [ObservableProperty] private bool _showForces;     // off by default
    [ObservableProperty] private bool _showOutputs = true;
    [ObservableProperty] private bool _showClips = true;
    [ObservableProperty] private double _windowSeconds = 5.0;
    [ObservableProperty] private bool _autoscale = true;
    [ObservableProperty] private bool _paused;
    [ObservableProperty] private string _statusText = "";

    public TelemetryViewModel(AppSettings? app = null)
    {
        _app = app;
        // Fallback strides kept if reading metadata or config throws, so the buffers below can
        // still be allocated.
        int forceStride = 42, chStride = 8;
        try
        {
            Metadata md = _core.GetMetadata();
            forceStride = Math.Max(1, md.RawForces.Count);
            int p = 0;
            foreach (RawForceInfo f in md.RawForces)
            {
                // The force's Id, not its position in the list, becomes its column, so an Id must
                // be smaller than the stride to stay inside a sample row.
                if (f.Id == 0 || f.Internal) continue; // 0 = unused, internal = hidden
                string name = f.Label.Length > 0 ? f.Label : f.Name;
                // p keeps counting into the channel loop, so colours continue after the forces and
                // wrap after the ten palette entries; e.g. three visible forces take entries 0–2
                // and the first channel gets entry 3.
                ForceSeries.Add(new TelemetrySeries(name, f.Id, false, Palette[p++ % Palette.Length]));
            }
            JsonObject? cfg = JsonNode.Parse(_core.GetConfigJson()) as JsonObject;
            if (cfg?["outputChannels"] is JsonArray outs)
            {
                int ci = 0;
                foreach (JsonNode? o in outs)
                {
                    // Entries that are not objects or have no name get a positional name such as
                    // Ch2; every entry still takes a column.
                    string name = (o as JsonObject)?["name"]?.GetValue<string>() ?? $"Ch{ci}";
                    ChannelSeries.Add(new TelemetrySeries(name, ci, true, Palette[p++ % Palette.Length]));
                    ci++;
                }
                // An empty outputChannels array still gives a stride of one.
                chStride = Math.Max(1, ci);
            }
            // Show the first three output traces by default.
            foreach (TelemetrySeries s in ChannelSeries.Take(3)) s.Selected = true;
            _core.SetTelemetryEnabled(true);
        }
        catch (Exception ex) { StatusText = string.Format(Localizer.Instance["Status_Error"], ex.Message); }
        _forceStride = forceStride;
        _chStride = chStride;
        // Example: a stride of 42 gives 5000 × 42 = 210,000 doubles; the clip arrays use the same
        // row layout byte for byte.
        _forces = new double[MaxSamples * _forceStride];
        _channels = new double[MaxSamples * Math.Max(_chStride, 1)];
        _fClip = new byte[MaxSamples * _forceStride];
        _chClip = new byte[MaxSamples * Math.Max(_chStride, 1)];
    }

    public void Poll()
    {
        if (Paused) return;
        try
        {
            int n = _core.GetTelemetrySince(_lastSeq, out ulong got, MaxSamples, _time,
                _forces, _forceStride, _channels, _chStride, _fClip, _chClip);
            // Stored even when no rows came back, so the next read starts from the reported point.
            _lastSeq = got;
            if (n <= 0) return;
            // Otherwise follow the Output Active flag. IPC errors just keep the value.
            bool active = _app is { TrueMotionOutput: false };
            if (!active)
            {
                try { active = _core.IsOutputActive(); }
                catch { /* keep previous */ }
            }
            for (int i = 0; i < n; i++)
            {
                double t = _time[i];
                LatestTime = t;
                foreach (TelemetrySeries s in ForceSeries)
                {
                    s.T.Add(t); s.V.Add(_forces[i * _forceStride + s.Column]);
                    s.C.Add(_fClip[i * _forceStride + s.Column]);
                }
                foreach (TelemetrySeries s in ChannelSeries)
                {
                    s.T.Add(t);
                    // When inactive, channel traces get zeros instead of being skipped, so their
                    // T, V and C lists stay in step with the timestamps.
                    s.V.Add(active ? _channels[i * _chStride + s.Column] : 0);
                    s.C.Add(active ? _chClip[i * _chStride + s.Column] : (byte)0);
                }
            }
            // Bound memory to the last (Window*1.25) of history.
            double cutoff = LatestTime - (WindowSeconds * 1.25);
            foreach (TelemetrySeries s in AllSeries) s.TrimBefore(cutoff);

            // Recorder: keep the last 5 min of the same streams for CSV export.
            int last = n - 1;
            double tNow = _time[last];
            _recTime.Add(tNow);
            foreach (TelemetrySeries s in ForceSeries)
                s.Rec.Add(_forces[last * _forceStride + s.Column]);
            foreach (TelemetrySeries s in ChannelSeries)
                s.Rec.Add(active ? _channels[last * _chStride + s.Column] : 0);
            // Example: at tNow 400 the cutoff is 100 and the leading entries older than that are
            // removed; the same count comes off each Rec list to keep it aligned with _recTime.
            double recCutoff = tNow - RecordSeconds;
            int rdrop = 0;
            while (rdrop < _recTime.Count && _recTime[rdrop] < recCutoff) rdrop++;
            if (rdrop > 0)
            {
                _recTime.RemoveRange(0, rdrop);
                foreach (TelemetrySeries s in AllSeries) s.Rec.RemoveRange(0, rdrop);
            }
        }
        catch (Exception ex) { StatusText = string.Format(Localizer.Instance["Status_Error"], ex.Message); }
    }

    [RelayCommand]
    private void Clear()
    {
        // Recorder and plot lists are emptied together so _recTime and each Rec list stay aligned.
        _recTime.Clear();
        foreach (TelemetrySeries s in AllSeries)
        {
            s.T.Clear(); s.V.Clear(); s.C.Clear(); s.Rec.Clear();
        }
    }

    public void WriteCsv(string path)
    {
        try
        {
            List<TelemetrySeries> sel = AllSeries.Where(s => s.Selected).ToList();
            // Nothing is written when no trace is selected or nothing has been recorded yet; the
            // status text says so instead.
            if (sel.Count == 0 || _recTime.Count == 0)
            {
                StatusText = Localizer.Instance["Telem_NothingSelected"];
                return;
            }
            var sb = new StringBuilder();
            sb.Append("time");
            foreach (TelemetrySeries s in sel) sb.Append(';').Append(s.Name);
            sb.AppendLine();
            int count = _recTime.Count;
            for (int i = 0; i < count; i++)
            {
                // Invariant culture keeps the decimal mark a '.' whatever the user's locale,
                // separate from the ';' field separator.
                sb.Append(_recTime[i].ToString("0.000", CultureInfo.InvariantCulture));
                foreach (TelemetrySeries s in sel)
                    sb.Append(';').Append((i < s.Rec.Count ? s.Rec[i] : 0).ToString("0.000", CultureInfo.InvariantCulture));
                sb.AppendLine();
            }
            File.WriteAllText(path, sb.ToString());
            StatusText = string.Format(Localizer.Instance["Telem_Exported"], path);
        }
        catch (Exception ex) { StatusText = string.Format(Localizer.Instance["Telem_ExportFailed"], ex.Message); }
    }

    public string SuggestedFileName =>
        $"taldalor_telemetry_{DateTime.Now:yyyyMMdd_HHmmss}.csv";

    public void Stop()
    {
        // Errors are ignored so shutdown goes on even if the call throws.
        try { _core.SetTelemetryEnabled(false); } catch { }
    }
}

public partial class TelemetrySeries : ObservableObject
{
    /// <summary>
    /// One plotted trace; T, V and C are parallel lists of time, value and clip mask that Poll
    /// appends together.
    /// </summary>
    public string Name { get; }
    /// <summary>
    /// Index of this trace within a packed sample row of its force or channel buffer.
    /// </summary>
    public int Column { get; }
    public bool IsChannel { get; }
    public string ColorHex { get; }
    public Avalonia.Media.IBrush Brush { get; }
    public List<double> T { get; } = new();
    public List<double> V { get; } = new();
    public List<byte> C { get; } = new();
    /// <summary>5-min pre-trigger ring for CSV export.</summary>
    public List<double> Rec { get; } = new();

    [ObservableProperty] private bool _selected;

    public TelemetrySeries(string name, int column, bool isChannel, string colorHex)
    {
        Name = name; Column = column; IsChannel = isChannel; ColorHex = colorHex;
        Brush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(colorHex));
    }

    public void TrimBefore(double cutoff)
    {
        int drop = 0;
        while (drop < T.Count && T[drop] < cutoff) drop++;
        if (drop > 0) { T.RemoveRange(0, drop); V.RemoveRange(0, drop); if (C.Count >= drop) C.RemoveRange(0, drop); }
    }
}
