/*
 * Shows the signal path for one chosen user channel (slot), or for all routed channels, and
 * measures the raw forces and channel rates along that path. Rebuild lists the slots from the
 * editor's channels. Choosing a slot runs BuildPath, which creates channel, axis, force and source
 * nodes plus the edges between them, and OnPathBuilt then restores an earlier selection. While the
 * view is active, a 100 ms timer samples raw forces into per-id accumulators and a 1 s timer
 * merges the core's stats report and refreshes the display texts. Commands turn these measurements
 * into input crop/softcrop limits or channel speed/accel limits, and edit inputs and slots through
 * the profile editor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Galtevex.Interop;
using Galtevex.Localization;
using Galtevex.Models;
using Galtevex.Services;

namespace Galtevex.ViewModels;

/// <summary>
/// Flow-Ansicht je Slot (oder aller Slots) mit Messwerten für Rohkräfte und Kanäle.
/// </summary>
public partial class FlowPlusViewModel : FlowViewModel
{
    /// <summary>
    /// One entry per editor channel, ordered by sink then slot, followed by a final "all slots"
    /// entry whose Channel is null; Rebuild fills this list again from scratch.
    /// </summary>
    public ObservableCollection<FlowSlot> Slots { get; } = new();

    /// <summary>
    /// Identifies a node by kind and ids rather than by reference, because BuildPath creates new
    /// node objects on every build; B stays -1 unless a second id is needed.
    /// </summary>
    private sealed record SelKey(string Kind, int A, int B = -1);
    private readonly AppSettings _app;
    private readonly Action _saveSettings;
    /// <summary>
    /// Returns the raw force ids currently provided; RebuildPicker treats a null or empty result as
    /// "all provided".
    /// </summary>
    private readonly Func<IReadOnlyList<int>> _providedForces;
    /// <summary>
    /// Filled by BuildPath as (from, to) pairs and cleared at the start of each build; Connections
    /// exposes it to the base view.
    /// </summary>
    private readonly List<(object, object)> _edges = new();
    // Wird beim BuildPath auf die zuvor gewählte Verbindung umgesetzt, falls es die noch gibt.
    private SelKey? _restoreSelKey;

    public override IEnumerable<(object From, object To)> Connections => _edges;

    [ObservableProperty]
    private FlowSlot? _selectedSlot;

    /// <summary>
    /// Opening the picker resets the search and disarms removal (see OnPickerOpenChanged); a
    /// selection change or a new path closes it.
    /// </summary>
    [ObservableProperty]
    private bool _pickerOpen;

    public ObservableCollection<RawForcePick> PickerItems { get; } = new();

    [ObservableProperty]
    private string _pickerSearch = "";

    /// <summary>Roher Nutzer-Kanal; null = „All slots".</summary>
    public sealed class FlowSlot
    {
        /// <summary>
        /// Null marks the "all slots" entry, which the selection logic and BuildPath test for.
        /// </summary>
        public CfChannel? Channel { get; }
        public string Name { get; }

        public FlowSlot(CfChannel ch)
        {
            Channel = ch;
            // For example, slot 3 of a channel named Heave shows as "Slot 3 · Heave".
            Name = $"Slot {ch.Slot} · {ch.Name}";
        }

        public FlowSlot(string allLabel)
        {
            Channel = null;
            Name = allLabel;
        }
    }

    public sealed class RawForcePick
    {
        public int Id { get; init; }
        public string Label { get; init; } = "";
        public bool Provided { get; init; }
        /// <summary>
        /// Opacity for the picker row: forces not currently provided are drawn faded at 0.45.
        /// </summary>
        public double Dim => Provided ? 1.0 : 0.45;
    }

    public FlowPlusViewModel(MotionCoreClient core, ProfileEditorViewModel editor, Metadata meta,
        Func<bool> isExpert, AppSettings app, Action saveSettings,
        Func<IReadOnlyList<int>> providedForces) : base(core, editor, meta, isExpert)
    {
        _app = app;
        _saveSettings = saveSettings;
        _providedForces = providedForces;
        // SelectedNode is set by the base class, so this handler listens on its own
        // PropertyChanged to refresh the node-bound parts.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SelectedNode))
            {
                // Picker und Entfernen sind knotenbezogen - bei Knotenwechsel schließen.
                PickerOpen = false;
                RemoveArmed = false;
                // ShowMeas and ShowChanMeas are derived from SelectedNode and have no notification
                // of their own.
                OnPropertyChanged(nameof(ShowMeas));
                OnPropertyChanged(nameof(ShowChanMeas));
                RefreshMeasureDisplay();
            }
        };
    }

    /// <summary>
    /// Each call creates a new StatsViewModel on the shared core and the stored stats settings.
    /// </summary>
    public StatsViewModel CreateStats() => new StatsViewModel(_core, _app.Stats);

    /// <summary>
    /// Also creates its own StatsViewModel through CreateStats.
    /// </summary>
    public AnalysisViewModel CreateLiveAnalysis() =>
        new AnalysisViewModel(_core, _core.GetMetadata(), _editor, CreateStats(), _app);

    // ─── Messtrigger ───
    [ObservableProperty]
    private string _measText = "—";

    [ObservableProperty]
    private string _measP99Text = "—";

    /// <summary>Messwerte je Rohkraft-Id.</summary>
    private readonly Dictionary<int, ForceAcc> _measure = new();

    /// <summary>Kanalseite: Peak/s und Peak/s² plus die Überschreitung der eigenen Limits.</summary>
    private sealed class ChannelAcc
    {
        /// <summary>
        /// Peaks and required limits only ever grow; ResetMeasure is the only thing that clears
        /// them.
        /// </summary>
        public double RatePeak;
        public double AccelPeak;
        // Überschreitung in Limit-Form (Limit + OverMax), damit sie sich direkt als neuer Wert einsetzen lässt.
        public double SpeedReq;
        public double AccelReq;
        // Limiter-Trefferzähler des letzten Reports - ein Treffer gilt, wenn sich der Zähler ändert.
        public long LastSpeedHits;
        public long LastAccelHits;
    }
    /// <summary>
    /// Keyed by the channel index from the stats report, which MergeReport matches against each
    /// channel node's Index.
    /// </summary>
    private readonly Dictionary<int, ChannelAcc> _chanMeasure = new();
    [ObservableProperty]
    private string _chanRateText = "—";
    [ObservableProperty]
    private string _chanAccelText = "—";

    // Drei Nachkommastellen, kulturunabhängig.
    private static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    // Min/Max je Rohkraft: Core-Report (gefaltet) und GUI-Abtastung.
    private sealed class ForceAcc
    {
        /// <summary>
        /// Acc* holds the folded total of finished core report blocks, Last* the block the core is
        /// still counting, and Gui* the fast-timer samples; min/max start at the opposite extremes
        /// so the first value replaces them.
        /// </summary>
        public double AccMin = double.MaxValue, AccMax = double.MinValue;
        public long AccN;
        public double LastMin = double.MaxValue, LastMax = double.MinValue;
        public long LastN, GuiN;
        public double GuiMin = double.MaxValue, GuiMax = double.MinValue;
        /// <summary>Verteilung des Rohsignals (GUI-Abtastung) - für P99.</summary>
        public readonly AbsHistogram Hist = new();

        public void AddGui(double v)
        {
            // Nicht-endliche Werte überspringen.
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            // GuiN counts only finite samples that were actually taken in.
            GuiMin = Math.Min(GuiMin, v); GuiMax = Math.Max(GuiMax, v); GuiN++;
            Hist.Add(v);
        }

        /// <summary>Gefalteten Reportblock (LastN) in den Zähler (AccN) rechnen - je Reportrunde einmal.</summary>
        public void Fold()
        {
            // The fold runs only when the current block has samples. Resetting Last* afterwards
            // means a later report starts a fresh block.
            if (LastN > 0) { AccMin = Math.Min(AccMin, LastMin); AccMax = Math.Max(AccMax, LastMax); AccN += LastN; }
            LastN = 0; LastMin = double.MaxValue; LastMax = double.MinValue;
        }

        private long CoreN => AccN + LastN;
        /// <summary>
        /// The larger of the core count and the GUI count, not their sum, since both describe the
        /// same signal.
        /// </summary>
        public long TotalN => Math.Max(CoreN, GuiN);
        /// <summary>
        /// Core data takes precedence, and GUI extremes are used only when the core has no samples.
        /// For example, AccMin −3 and a current block with LastMin −4 give −4; with LastN 0 only
        /// AccMin counts.
        /// </summary>
        public double TotalMin => CoreN > 0 ? Math.Min(AccMin, LastN > 0 ? LastMin : double.MaxValue) : GuiMin;
        public double TotalMax => CoreN > 0 ? Math.Max(AccMax, LastN > 0 ? LastMax : double.MinValue) : GuiMax;
        /// <summary>Hat sich das Signal bewegt?</summary>
        public bool HasMotion => TotalN > 0 && TotalMax - TotalMin > 1e-9;
    }

    /// <summary>
    /// Gleitende Verteilung aufgenommener Beträge: 64 Bins; reicht ein Wert nicht, wird der Bereich
    /// verdoppelt und je zwei Bins verschmolzen. Quantile werden innerhalb eines Bins interpoliert.
    /// </summary>
    private sealed class AbsHistogram
    {
        /// <summary>
        /// Bin k covers [k·_hi/64, (k+1)·_hi/64), so the range starts at [0, 1) with a bin width of
        /// 1/64.
        /// </summary>
        private const int Bins = 64;
        private readonly long[] _b = new long[Bins];
        private double _hi = 1.0;
        private long _n;
        public void Add(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            v = Math.Abs(v);
            // The range is widened until the value fits. For example, v = 5 with _hi = 1 doubles
            // three times to _hi = 8, giving bins 0.125 wide, and lands in bin (int)(5/8·64) = 40.
            while (v >= _hi)
            {
                // In-place merge: bin k is written only after bins 2k and 2k+1 are read, and every
                // bin overwritten so far has an index below k, so no unread count is lost.
                for (int k = 0; k < Bins / 2; k++) _b[k] = _b[2 * k] + _b[2 * k + 1];
                for (int k = Bins / 2; k < Bins; k++) _b[k] = 0;
                _hi *= 2;
            }
            // After the loop v < _hi holds, so the index stays between 0 and 63.
            _b[(int)(v / _hi * Bins)]++;
            _n++;
        }
        /// <summary>
        /// Walks the cumulative counts until they reach q·n, then interpolates linearly inside that
        /// bin. Example: n = 100, q = 0.99 gives target 99; if bins 0–9 hold 98 and bin 10 holds 2,
        /// frac = 0.5, and with _hi = 8 the result is 10.5·8/64 = 1.3125. An empty histogram yields
        /// 0.
        /// </summary>
        public double Quantile(double q)
        {
            if (_n == 0) return 0;
            double target = q * _n; long acc = 0;
            for (int k = 0; k < Bins; k++)
            {
                if (acc + _b[k] >= target)
                {
                    double frac = _b[k] > 0 ? (target - acc) / _b[k] : 0;
                    return (k + frac) * _hi / Bins;
                }
                acc += _b[k];
            }
            return _hi;
        }
    }

    /// <summary>
    /// The core fills this buffer and returns a count n; ids at or above n are skipped for that
    /// tick.
    /// </summary>
    private readonly double[] _measBuf = new double[64];

    /// <summary>Schneller Takt: Rohkräfte abtasten und je genutzter Id einrechnen.</summary>
    private void OnMeasFast(object? sender, EventArgs e)
    {
        // Any exception is swallowed so a failing read only loses this tick's samples and does not
        // break the timer.
        try
        {
            int n = _core.GetRawForces(_measBuf);
            foreach (var id in UsedForceIds())
                if (id >= 0 && id < n) Acc(id).AddGui(_measBuf[id]);
        }
        catch { }
    }

    /// <summary>Langsamer Takt: den Core-Report holen und falten/bereitstellen.</summary>
    private void OnMeasSlow(object? sender, EventArgs e)
    {
        // Merging comes first so the refreshed texts already include the new report.
        MergeReport();
        RefreshMeasureDisplay();
    }

    /// <summary>Messtakte: schnell (GUI-Abtastung), langsam (Core-Report).</summary>
    private Avalonia.Threading.DispatcherTimer? _measFast;
    private Avalonia.Threading.DispatcherTimer? _measSlow;

    /// <summary>
    /// Creates the accumulator the first time an id is seen.
    /// </summary>
    private ForceAcc Acc(int id) => _measure.TryGetValue(id, out var a) ? a : (_measure[id] = new ForceAcc());

    /// <summary>Falten PLUS Bereitstellen: Report holen, gefaltete Blöcke die Reportrunde aufrechnen.</summary>
    private void MergeReport()
    {
        StatsReport rep;
        // If the report cannot be read, all accumulated values stay as they are.
        try { rep = _core.GetStatsReport(); } catch { return; }
        // With stats inactive, every open block is folded into its total before stats are switched
        // back on, so its samples stay counted when the core starts new blocks.
        if (!rep.Active)
        {
            // Stats aus: Blöcke falten und wieder einschalten.
            foreach (var a in _measure.Values) a.Fold();
            try { _core.SetStatsEnabled(true); } catch { }
            return;
        }
        foreach (var f in rep.Forces)
        {
            // Forces that are neither tracked yet nor used by any editor input are ignored.
            if (!_measure.ContainsKey(f.Index) && !UsedForceIds().Contains(f.Index)) continue;
            var acc = Acc(f.Index);
            // Neuer Block, wenn N zurückfällt.
            if (f.Level.N < acc.LastN) acc.Fold();
            if (f.Level.N > 0) { acc.LastN = f.Level.N; acc.LastMin = f.Level.Min; acc.LastMax = f.Level.Max; }
        }
        // Channel-Rate/Accel: Peak + Überschreitung akkumulieren
        foreach (var c in rep.Channels)
        {
            // The channel accumulator is created on its first report.
            if (!_chanMeasure.TryGetValue(c.Index, out var ch)) _chanMeasure[c.Index] = ch = new ChannelAcc();
            ch.RatePeak = Math.Max(ch.RatePeak, c.Rate.Peak);
            ch.AccelPeak = Math.Max(ch.AccelPeak, c.Accel.Peak);
            var sp = c.Limiter?.Speed;
            // Stores the limit that would have been needed, e.g. limit 100 with OverMax 12 gives
            // 112, kept as the maximum over all reports.
            if (sp is not null && sp.OverMax > 0) ch.SpeedReq = Math.Max(ch.SpeedReq, sp.Limit + sp.OverMax);
            var ac = c.Limiter?.Accel;
            if (ac is not null && ac.OverMax > 0) ch.AccelReq = Math.Max(ch.AccelReq, ac.Limit + ac.OverMax);
            long hS = c.Limiter?.Speed?.Hits ?? 0, hA = c.Limiter?.Accel?.Hits ?? 0;
            // A hit counts only when the limiter's counter is non-zero and differs from the
            // previous report, so the node flags show activity since the last slow tick.
            bool speedHit = hS > 0 && hS != ch.LastSpeedHits, accelHit = hA > 0 && hA != ch.LastAccelHits;
            ch.LastSpeedHits = hS; ch.LastAccelHits = hA;
            // The flags go to the channel node whose Index matches the report entry, if that
            // channel is on the current path.
            var node = Rigs.FirstOrDefault(r => r.Index == c.Index);
            if (node != null) { node.SpeedHit = speedHit; node.AccelHit = accelHit; }
        }
    }

    [RelayCommand]
    private void ApplyMeasMax()
    {
        // Applies only while editing is allowed and a source node is selected.
        if (!CanEdit || SelectedNode is not FlowSourceNode s) return;
        if (!_measure.TryGetValue(s.Input.RawForce, out var a) || !a.HasMotion) return;
        // The observed min/max of the selected raw force goes through FilterValues.SymCap, and the
        // result becomes its input limit.
        ApplyInputLimit(s, Galtevex.Services.FilterValues.SymCap(a.TotalMin, a.TotalMax));
    }

    // ─── Selbstbemessungen ───

    [RelayCommand]
    private void ApplyMeasP99()
    {
        if (!CanEdit || SelectedNode is not FlowSourceNode s) return;
        if (!_measure.TryGetValue(s.Input.RawForce, out var a) || !a.HasMotion) return;
        // The 99th percentile of the absolute GUI samples, rounded up, e.g. 3.2 becomes 4.
        double p99 = Math.Ceiling(a.Hist.Quantile(0.99));
        // A zero result is not applied.
        if (p99 <= 0) return;
        ApplyInputLimit(s, p99);
    }

    /// <summary>Ceiling = SoftCeilFactor x Freigabe.</summary>
    private const double SoftCeilFactor = 1.2;

    /// <summary>
    /// A filter that has neither a crop nor a SOFTCROP is left unchanged.
    /// </summary>
    private static void ApplyInputLimit(FlowSourceNode s, double value)
    {
        var filter = s.Input.InputFilter;
        bool hasCrop = Galtevex.Services.FilterValues.Crop(filter) != null;
        bool hasSoft = Galtevex.Services.FilterValues.Has(filter, "SOFTCROP");
        if (!hasCrop && !hasSoft) return;
        string newFilter = filter;
        if (hasSoft)
        {
            // With SOFTCROP, value becomes parameter 0 and the ceiling parameter 1; value 10 gives
            // a ceiling of ceil(12.0) = 12, and an existing crop is widened to ±12.
            double ceil = Math.Ceiling(value * SoftCeilFactor);
            newFilter = Galtevex.Services.FilterValues.SetParam(newFilter, "SOFTCROP", 0, value);
            newFilter = Galtevex.Services.FilterValues.SetParam(newFilter, "SOFTCROP", 1, ceil);
            if (hasCrop) newFilter = Galtevex.Services.FilterValues.SetCrop(newFilter, -ceil, ceil);
        }
        else
            newFilter = Galtevex.Services.FilterValues.SetCrop(newFilter, -value, value);
        // Writes the rebuilt filter string back to the input.
        s.Input.InputFilter = newFilter;
    }

    /// <summary>Kanalseite: Limit auf Messspitze bzw. Überschreitung aufrunden.</summary>
    [RelayCommand]
    private void ApplySpeedLimit()
    {
        // Requires an editable profile, a selected channel node and a present speed limit entry.
        if (!CanEdit || SelectedNode is not FlowChannelNode n || !n.OutSpeed.Present) return;
        if (!_chanMeasure.TryGetValue(n.Index, out var ch)) return;
        // Takes the larger of the measured peak and the required limit, e.g. a peak of 87.3 and a
        // requirement of 112 give 112, then rounds up.
        double e = Math.Max(ch.RatePeak, ch.SpeedReq);
        if (e <= 0) return; // Kanal ohne Bewegung
        n.OutSpeed.Value = Math.Ceiling(e);
    }

    [RelayCommand]
    private void ApplyAccelLimit()
    {
        // Same rule as ApplySpeedLimit, using the acceleration peak and the required acceleration
        // limit.
        if (!CanEdit || SelectedNode is not FlowChannelNode n || !n.OutAccel.Present) return;
        if (!_chanMeasure.TryGetValue(n.Index, out var ch)) return;
        double e = Math.Max(ch.AccelPeak, ch.AccelReq);
        if (e <= 0) return; // Kanal ohne Bewegung
        n.OutAccel.Value = Math.Ceiling(e);
    }

    /// <summary>Messanzeige für den ausgewählten Knoten.</summary>
    private void RefreshMeasureDisplay()
    {
        // Signalknoten: Ziffern aus dem Messwert.
        if (SelectedNode is FlowSourceNode s && _measure.TryGetValue(s.Input.RawForce, out var a) && a.HasMotion)
        {
            // For example, a range from −2.5 to 3.75 shows as "-2.5 … 3.75".
            MeasText = $"{F(a.TotalMin)} … {F(a.TotalMax)}";
            // P99 is shown unrounded, while ApplyMeasP99 rounds it up.
            MeasP99Text = $"±{F(a.Hist.Quantile(0.99))}";
        }
        else { MeasText = "—"; MeasP99Text = "—"; }

        if (SelectedNode is FlowChannelNode rn && _chanMeasure.TryGetValue(rn.Index, out var c))
        {
            // Localized label placed before the required limit.
            string req = Localizer.Instance["FlowP_Req"];
            // For bitscale channels raw units are shown as percent; this factor equals 100 / uint.MaxValue.
            double unitScale = rn.IsBitscale ? 100.0 / uint.MaxValue : 1.0;
            string rateUnit = rn.IsBitscale ? " %/s" : "";
            string accelUnit = rn.IsBitscale ? " %/s²" : "";
            // „Req" nur wenn größer als der Messwert.
            ChanRateText = c.RatePeak > 1e-9 ? $"{F(c.RatePeak * unitScale)}{rateUnit}"
                + (c.SpeedReq > c.RatePeak ? $" · {req} {F(c.SpeedReq * unitScale)}" : "") : "—";
            ChanAccelText = c.AccelPeak > 1e-9 ? $"{F(c.AccelPeak * unitScale)}{accelUnit}"
                + (c.AccelReq > c.AccelPeak ? $" · {req} {F(c.AccelReq * unitScale)}" : "") : "—";
        }
        else { ChanRateText = "—"; ChanAccelText = "—"; }
    }

    [RelayCommand]
    private void ResetMeasure()
    {
        // Drops all force and channel accumulators, so new values begin with the next samples.
        _measure.Clear();
        _chanMeasure.Clear();
        // Zurücksetzen verwirft die aufgelaufenen Werte.
        try { _core.SetStatsEnabled(true); } catch { }
        RefreshMeasureDisplay();
    }

    [ObservableProperty]
    private bool _removeArmed;

    partial void OnRemoveArmedChanged(bool value) => OnPropertyChanged(nameof(RemoveHint));

    /// <summary>
    /// Warns differently when the selected input is the last one left on its force.
    /// </summary>
    public string RemoveHint => SelectedNode is FlowSourceNode s && s.Combine?.Force is { } f && f.Inputs.Count <= 1
        ? Localizer.Instance["FlowP_ConfirmRemoveLast"] : Localizer.Instance["FlowP_ConfirmRemove"];

    partial void OnPickerOpenChanged(bool value)
    {
        // Clearing PickerSearch can itself trigger a rebuild; the explicit call covers the case
        // where the search was already empty.
        if (value) { PickerSearch = ""; RebuildPicker(); RemoveArmed = false; }
    }

    partial void OnPickerSearchChanged(string value) => RebuildPicker();

    private void RebuildPicker()
    {
        PickerItems.Clear();
        var prov = _providedForces();
        // Without a provided list, provSet stays null and every option counts as provided.
        var provSet = prov != null && prov.Count > 0 ? new HashSet<int>(prov) : null;
        IEnumerable<RawForceInfo> all = _editor.ForceOptions;
        if (!string.IsNullOrWhiteSpace(PickerSearch))
            all = all.Where(o => o.Label.Contains(PickerSearch, StringComparison.OrdinalIgnoreCase)
                              || o.Name.Contains(PickerSearch, StringComparison.OrdinalIgnoreCase));
        // Provided forces come first, then ordering is by label (or name when the label is empty),
        // ignoring case.
        foreach (var o in all.OrderByDescending(o => provSet == null || provSet.Contains(o.Id))
                             .ThenBy(o => o.Label.Length > 0 ? o.Label : o.Name, StringComparer.OrdinalIgnoreCase))
            PickerItems.Add(new RawForcePick
            {
                Id = o.Id,
                Label = o.Label.Length > 0 ? o.Label : o.Name,
                Provided = provSet == null || provSet.Contains(o.Id),
            });
    }

    /// <summary>Ziel-Force für den Input-Picker: gewählter Knoten, sonst die erste Kraft im Pfad.</summary>
    private CfForce? TargetForce() => SelectedNode switch
    {
        FlowSourceNode s => s.Combine?.Force,
        FlowForceNode f => f.Force,
        _ => Combines.FirstOrDefault()?.Force,
    };

    [RelayCommand]
    private void AddPicked(RawForcePick? pick)
    {
        if (pick == null || !CanEdit) return;
        var target = TargetForce();
        if (target == null) return;
        // The editor adds the raw force as a new input of the target force and returns that input.
        var inp = _editor.AddInputTo(target, pick.Id);
        PickerOpen = false;
        // The path is rebuilt because the graph nodes are recreated; the new source node is found
        // by its input object and selected.
        BuildPath();
        var node = Sources.FirstOrDefault(s => s.Input == inp);
        if (node != null) SelectCommand.Execute(node);
    }

    [RelayCommand]
    private void RemoveSelectedInput()
    {
        if (!CanEdit || SelectedNode is not FlowSourceNode s || s.Combine?.Force == null) return;
        // The same command runs twice: the first call only arms it, and the second removes the
        // input and rebuilds the path.
        if (!RemoveArmed) { RemoveArmed = true; return; } // erster Klick scharf-, zweiter ausführen
        RemoveArmed = false;
        _editor.RemoveInputFrom(s.Combine.Force, s.Input);
        BuildPath();
    }

    /// <summary>
    /// Id of the sink option named "JALNERAFrame", or 0 when there is none.
    /// </summary>
    private int JalneraSinkId => _editor.SinkOptions.FirstOrDefault(s => s.Name == "JALNERAFrame")?.Id ?? 0;

    [RelayCommand]
    private void AddSlot()
    {
        // Rebuilds only when the editor reports that a slot was added.
        if (!CanEdit || !_editor.AddSlotTo(JalneraSinkId)) return;
        Rebuild();
    }

    [RelayCommand]
    private void RemoveSlot()
    {
        // Rebuilds only when the editor reports that the top slot was removed.
        if (!CanEdit || !_editor.RemoveTopSlot(JalneraSinkId)) return;
        Rebuild();
    }

    public bool ShowMeas => SelectedNode is FlowSourceNode;

    public bool ShowChanMeas => SelectedNode is FlowChannelNode;

    /// <summary>Wirklich genutzte Rohkraft-Ids.</summary>
    private HashSet<int> UsedForceIds() =>
        _editor.Forces.SelectMany(f => f.Inputs).Select(i => i.RawForce).ToHashSet();

    /// <summary>Stats einschalten + Messen starten - nur solange FlowPlus sichtbar ist.</summary>
    private void StartMeasure()
    {
        try { _core.SetStatsEnabled(true); } catch { }
        // Both timers are created once and reused across activations.
        _measFast ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // Unsubscribing before subscribing keeps a repeated start from attaching the handler
        // twice.
        _measFast.Tick -= OnMeasFast; _measFast.Tick += OnMeasFast; _measFast.Start();
        _measSlow ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
        _measSlow.Tick -= OnMeasSlow; _measSlow.Tick += OnMeasSlow; _measSlow.Start();
        RefreshMeasureDisplay();
    }

    /// <summary>Messung anhalten und Stats abschalten, solange FlowPlus nicht sichtbar ist.</summary>
    private void PauseMeasure()
    {
        // Letzten Berichtsabschnitt noch übernehmen - sonst fehlen Spitzen zwischen letztem Report und Abschalten.
        MergeReport();
        // Stops both timers after the final merge so no tick runs after stats are switched off.
        _measFast?.Stop(); _measSlow?.Stop();
        try { _core.SetStatsEnabled(false); } catch { }
    }

    protected override void OnPathBuilt()
    {
        // The stored key is used once and cleared, so later builds do not jump back to it.
        if (_restoreSelKey is { } k) { _restoreSelKey = null; var n = FindByKey(k); if (n != null) SelectCommand.Execute(n); }
        // Falls back to the pose node when nothing was restored.
        if (SelectedNode == null && Pose != null) SelectCommand.Execute(Pose);
        // SlotVm depends on the selected slot, which may have changed with this build.
        OnPropertyChanged(nameof(SlotVm));
        PickerOpen = false;
        RemoveArmed = false;
    }

    /// <summary>Nach einem Reload den Graph neu aufbauen und die Auswahl erhalten.</summary>
    public void ReloadKeepingSelection()
    {
        // The key is taken before rebuilding, because BuildPath clears SelectedNode and replaces
        // every node object.
        _restoreSelKey = SelectionKey(SelectedNode);
        // An active view goes through SetActive(true), which also restarts measurement; an
        // inactive one only refreshes edit state and rebuilds.
        if (_active) SetActive(true);
        else { RefreshEditState(); Rebuild(); }
    }

    /// <summary>
    /// Source nodes also carry their force id because the same raw force can feed several forces.
    /// </summary>
    private static SelKey? SelectionKey(object? node) => node switch
    {
        FlowSourceNode s => new SelKey("src", s.Input.RawForce, s.Combine?.Force?.Id ?? -1),
        FlowForceNode f => new SelKey("force", f.Force.Id),
        FlowChannelNode r => new SelKey("chan", r.Channel.Id),
        FlowPoseNode p => new SelKey("pose", p.AxisId),
        _ => null,
    };

    /// <summary>
    /// A pose key also searches the co-feeds, so an axis that is no longer the pose can still be
    /// found.
    /// </summary>
    private object? FindByKey(SelKey k) => k.Kind switch
    {
        "src" => Sources.FirstOrDefault(s => s.Input.RawForce == k.A && (s.Combine?.Force?.Id ?? -1) == k.B),
        "force" => Combines.FirstOrDefault(f => f.Force.Id == k.A),
        "chan" => Rigs.FirstOrDefault(r => r.Channel.Id == k.A),
        "pose" => Pose is { } p && p.AxisId == k.A ? p
                  : CoFeeds.FirstOrDefault(c => c.AxisId == k.A),
        _ => null,
    };

    /// <summary>Ein Slot (der ausgewählte) bzw. alle Slots = roher Nutzer-Kanal.</summary>
    public override void Rebuild()
    {
        // Remembers the previous channel id and whether "all slots" was chosen, because the list
        // is rebuilt with new entries.
        int? prevId = SelectedSlot?.Channel?.Id;
        bool wasAll = SelectedSlot is { Channel: null };
        Slots.Clear();
        foreach (var ch in _editor.Channels.OrderBy(c => c.Sink).ThenBy(c => c.Slot))
            Slots.Add(new FlowSlot(ch));
        Slots.Add(new FlowSlot(Localizer.Instance["FlowP_AllSlots"]));
        // Priority: the "all" entry if it was chosen before, otherwise the same channel, otherwise
        // the first channel whose name contains "Heave", otherwise the first entry. Since the
        // entries are new objects, the assignment changes the value and OnSelectedSlotChanged runs
        // BuildPath.
        SelectedSlot = wasAll ? Slots[^1]
            : Slots.FirstOrDefault(s => s.Channel != null && s.Channel.Id == prevId)
              ?? Slots.FirstOrDefault(s => s.Channel != null && s.Channel.Name.Contains("Heave", StringComparison.OrdinalIgnoreCase))
              ?? Slots.FirstOrDefault();
        if (SelectedSlot == null) BuildPath();
    }

    partial void OnSelectedSlotChanged(FlowSlot? value) => BuildPath();

    /// <summary>Pfad des gewählten Slots (bzw. aller Slots): Quellen, Kräfte, Achsen, Kanäle.</summary>
    protected override void BuildPath()
    {
        // Clears the selection first, since every node about to be discarded could be the selected
        // one.
        SelectedNode = null;
        Sources.Clear(); Combines.Clear(); Rigs.Clear(); CoFeeds.Clear(); _edges.Clear();

        // Without a slot the path is empty, but OnPathBuilt still runs to reset the picker and
        // remove state.
        if (SelectedSlot == null) { Pose = null; HasPath = false; OnPathBuilt(); return; }
        bool all = SelectedSlot.Channel == null;
        // "All" includes only channels that at least one route targets, ordered by sink then slot.
        var slotC = all ? _editor.Channels.Where(c => _editor.Routes.Any(r => r.Channel == c.Id))
            .OrderBy(c => c.Sink).ThenBy(c => c.Slot).ToList() : new List<CfChannel> { SelectedSlot.Channel! };

        var rigByCh = new Dictionary<int, FlowChannelNode>();
        foreach (var ch in slotC)
        {
            var rn = new FlowChannelNode(ch, IndexOf(_editor.Channels, ch));
            Rigs.Add(rn); rigByCh[ch.Id] = rn;
        }

        var slotIds = slotC.Select(c => c.Id).ToHashSet();
        // Every axis routed to one of the path's channels, each counted once.
        var axisIds = _editor.Routes.Where(r => slotIds.Contains(r.Channel)).Select(r => r.Axis).Distinct().ToList();
        var pool = _editor.Axes.Where(a => axisIds.Contains(a.Id)).ToList();
        // In single-slot mode the master is the axis named like the channel, otherwise the first
        // axis in the pool; "all" mode has no master.
        var master = all ? null : pool.FirstOrDefault(a => string.Equals(a.Name, SelectedSlot.Channel!.Name, StringComparison.OrdinalIgnoreCase))
            ?? pool.FirstOrDefault();
        FlowPoseNode? pose = null;

        foreach (var ax in pool)
        {
            // In "all" mode an axis is a co-feed when no path channel shares its name; in
            // single-slot mode every axis except the master is one.
            bool isCoFeed = all ? !slotC.Any(c => string.Equals(c.Name, ax.Name, StringComparison.OrdinalIgnoreCase)) : !ReferenceEquals(ax, master);
            var poseNode = new FlowPoseNode(ax, IndexOf(_editor.Axes, ax), _editor.TuningGround, _editor.SmoothnessFactor, _editor.WashoutFactor) { IsCoFeed = isCoFeed };
            // Only the master becomes Pose; in "all" mode every axis ends up in CoFeeds.
            if (!all && ReferenceEquals(ax, master)) pose = poseNode;
            else CoFeeds.Add(poseNode);

            foreach (var rt in _editor.Routes.Where(rt => rt.Axis == ax.Id && slotIds.Contains(rt.Channel)))
                if (rigByCh.TryGetValue(rt.Channel, out var rigNode))
                {
                    if (poseNode.Unit.Length == 0) poseNode.Unit = rigNode.Unit; // Pose = direkter Kanal-Consumer
                    // One edge per route from this axis to a channel on the path.
                    _edges.Add((poseNode, rigNode));
                }
            // Mapping ids without a matching force are skipped.
            foreach (var fid in ax.Mapping)
            {
                var f = _editor.Forces.FirstOrDefault(x => x.Id == fid);
                if (f == null) continue;
                // A force feeding several axes gets a single node: its source nodes are created
                // only the first time, and later axes only add an edge.
                var cmb = Combines.FirstOrDefault(c => c.Force == f);
                if (cmb == null)
                {
                    cmb = new FlowForceNode(f, IndexOf(_editor.Forces, f)); Combines.Add(cmb);
                    foreach (var raw in f.Inputs)
                    {
                        var sn = new FlowSourceNode(raw, RawLabel(raw.RawForce), RawUnit(raw.RawForce)) { Combine = cmb };
                        Sources.Add(sn); _edges.Add((sn, cmb));
                    }
                }
                _edges.Add((cmb, poseNode));
            }
        }

        Pose = pose;
        // The path counts as present as soon as any axis is routed to the chosen channels.
        HasPath = pool.Count > 0;
        OnPathBuilt();
    }

    /// <summary>Gespeicherte Dock-Höhe (mindestens 140), sonst 280.</summary>
    public double InitialDockHeight => _app.FlowPlusDockHeight >= 140 ? _app.FlowPlusDockHeight : 280;

    /// <summary>Dock-Höhe merken, wenn sie sich um mindestens 0,5 px ändert.</summary>
    public void SaveDockHeight(double h)
    {
        // Heights below 140, or changes under 0.5 px, are ignored to avoid saving on every tiny
        // resize.
        if (h < 140 || Math.Abs(_app.FlowPlusDockHeight - h) < 0.5) return;
        _app.FlowPlusDockHeight = h;
        // Persists through the callback passed in by the owner.
        _saveSettings();
    }

    public TuningSlotVm? SlotVm
    {
        get
        {
            var ch = SelectedSlot?.Channel;
            // Null for the "all slots" entry or when no tuning slot matches the channel.
            return ch == null ? null : _editor.TuningSlots.FirstOrDefault(s => s.ChannelId == ch.Id);
        }
    }

    public override void SetActive(bool on)
    {
        base.SetActive(on);
        // Measurement runs only while the view is active, and deactivation flushes the last report
        // before stats are switched off.
        if (on) StartMeasure(); else PauseMeasure();
    }
}
