using System.Collections.Generic;
using ScottPlot;
using ScottPlot.Plottables;
using Galtevex.ViewModels;

namespace Galtevex.Views;

/// <summary>
/// Rendering constants for the analysis plot + the two overlay renderers
/// (SpikeLp red background bands and clip markers).
/// </summary>
internal static class ClipPlot
{
    public const string CropHex      = "#E53935"; // crop marker (same red family as the SpikeLp band)
    public const string SpeedHex     = "#FFB300"; // speed-clip marker
    public const string AccelHex     = "#FB8C00"; // accel-clip marker
    public const string SoftCropHex  = "#8E24AA"; // soft-crop marker
    public const string BrakeCropHex = "#00897B"; // brake-crop marker
    public const string SpikeLpHex   = "#E53935"; // band fill stem (alpha applied at draw)

    /// <summary>
    /// Red background band per CONTIGUOUS SpikeLp span.  Consecutive flagged
    /// samples of one series coalesce into a single span, and touching or
    /// overlapping spans across series are merged so the band is continuous.
    /// Only samples at or after <paramref name="xMin"/> are considered.
    /// </summary>
    public static void AddSpikeLpBands(Plot plot, IEnumerable<TelemetrySeries> shown, double xMin)
    {
        var raw = new List<(double a, double b)>();
        foreach (var s in shown)
        {
            int n = System.Math.Min(s.T.Count, s.C.Count);
            double? start = null; double lastBad = 0;
            for (int i = 0; i < n; i++)
            {
                // Samples before xMin count as not flagged, so a span that begins earlier is
                // clipped to start at the first sample at or after xMin.
                bool bad = s.T[i] >= xMin && (s.C[i] & TelemetryViewModel.ClipSpikeLp) != 0;
                if (bad) { if (start == null) start = s.T[i]; lastBad = s.T[i]; }
                else if (start != null) { raw.Add((start.Value, s.T[i])); start = null; }
            }
            // An open span at the end has no clean sample to close it; a single trailing flagged
            // sample gives zero width and is dropped.
            if (start != null && lastBad > start.Value) raw.Add((start.Value, lastBad)); // tail span reaching the window end
        }
        if (raw.Count == 0) return;
        raw.Sort((x, y) => x.a.CompareTo(y.a));
        var merged = new List<(double a, double b)>();
        var cur = raw[0];
        for (int m = 1; m < raw.Count; m++)
        {
            // Spans are sorted by start, so one pass merges: (1.0, 1.2) and (1.2, 1.5) become
            // (1.0, 1.5).
            if (raw[m].a <= cur.b) cur.b = System.Math.Max(cur.b, raw[m].b); // touching/overlap ⇒ one band
            else { merged.Add(cur); cur = raw[m]; }
        }
        merged.Add(cur);
        // 38/255 is about 0.15 opacity, so the band stays light behind the data lines.
        var fill = new Color(0xE5, 0x39, 0x35, 38); // ≈0.15 alpha of #E53935 (light red)
        foreach (var sp in merged)
        {
            double t0 = sp.a, t1 = sp.b;
            // Zero-width spans add no band.
            if (t1 <= t0) continue;
            HorizontalSpan hs = plot.Add.HorizontalSpan(t0, t1);
            hs.FillColor = fill;
            hs.LineWidth = 0;
        }
    }

    /// <summary>
    /// Clip markers at the flagged samples of one series (from <paramref name="xMin"/> on):
    /// one scatter per clip kind — crop, speed clip, accel clip, soft crop and brake crop —
    /// each in its own colour, plotted on the given Y axis.
    /// </summary>
    public static void AddClipMarkers(Plot plot, TelemetrySeries s, double xMin, IYAxis yaxis)
    {
        int n = System.Math.Min(s.T.Count, s.C.Count);
        List<double> cropX = null, cropY = null, speedX = null, speedY = null, accelX = null, accelY = null;
        List<double> softX = null, softY = null, brakeX = null, brakeY = null;
        for (int i = 0; i < n; i++)
        {
            byte bits = s.C[i];
            // Zero bits and samples before xMin are skipped; any bit can set several markers, so
            // one sample may get a marker in several colours.
            if (bits == 0 || s.T[i] < xMin) continue;
            // V is indexed by the shorter of T and C, so V must be at least that long.
            double x = s.T[i], y = s.V[i];
            // Lists are made only for kinds that occur, so kinds with no flagged samples add no
            // scatter.
            if ((bits & TelemetryViewModel.ClipCrop) != 0) { (cropX ??= new List<double>()).Add(x); (cropY ??= new List<double>()).Add(y); }
            if ((bits & TelemetryViewModel.ClipSpeed) != 0) { (speedX ??= new List<double>()).Add(x); (speedY ??= new List<double>()).Add(y); }
            if ((bits & TelemetryViewModel.ClipAccel) != 0) { (accelX ??= new List<double>()).Add(x); (accelY ??= new List<double>()).Add(y); }
            if ((bits & TelemetryViewModel.ClipSoftCrop) != 0) { (softX  ??= new List<double>()).Add(x); (softY  ??= new List<double>()).Add(y); }
            if ((bits & TelemetryViewModel.ClipBrakeCrop) != 0) { (brakeX ??= new List<double>()).Add(x); (brakeY ??= new List<double>()).Add(y); }
        }
        AddMarks(plot, cropX,  cropY,  CropHex,      yaxis);
        AddMarks(plot, speedX, speedY, SpeedHex,     yaxis);
        AddMarks(plot, accelX, accelY, AccelHex,     yaxis);
        AddMarks(plot, softX,  softY,  SoftCropHex,  yaxis);
        AddMarks(plot, brakeX, brakeY, BrakeCropHex, yaxis);
    }

    private static void AddMarks(Plot plot, List<double> xs, List<double> ys, string hex, IYAxis yaxis)
    {
        if (xs == null || xs.Count == 0 || ys == null) return;
        var m = plot.Add.Scatter(xs.ToArray(), ys.ToArray());
        // Zero line width leaves only the markers, with no lines joining unrelated flagged
        // samples.
        m.LineWidth = 0;
        m.MarkerSize = 7;
        m.Color = Color.FromHex(hex);
        m.Axes.YAxis = yaxis;
    }
}
