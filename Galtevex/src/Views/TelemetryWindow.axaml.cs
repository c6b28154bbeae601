/*
 * Shows live telemetry as a ScottPlot chart that is rebuilt about 30 times a second. A dispatcher
 * timer calls the view model's Poll and then Redraw on each tick. Redraw clears the plot and
 * re-adds every selected, visible series. Channel series go on the right axis and force series on
 * the left, and the X range is fitted to a trailing window that ends at the latest sample. Plot
 * colors are repainted only when the app theme changes, and closing the window stops both the
 * timer and the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Galtevex.Localization;
using Galtevex.Models;
using Galtevex.ViewModels;
using ScottPlot;
using ScottPlot.Plottables;

namespace Galtevex.Views;

public partial class TelemetryWindow : Window
{
    /// <summary>
    /// Fires every 33 ms, roughly 30 times a second, on the UI thread, so Poll and Redraw run
    /// between other UI work rather than alongside it.
    /// </summary>
    private readonly Avalonia.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Theme last painted onto the plot. It is null until the first redraw, so that first call
    /// always applies colors.
    /// </summary>
    private bool? _themedDark;

    public TelemetryWindow() : this(null) { }
    public TelemetryWindow(AppSettings? app)
    {
        InitializeComponent();
        DataContext = new TelemetryViewModel(app);
        _timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) =>
        {
            (DataContext as TelemetryViewModel)?.Poll();
            Redraw();
        };
        _timer.Start();
    }

    private void Redraw()
    {
        if (DataContext is not TelemetryViewModel vm) return;
        try
        {
            var plot = Plot.Plot;
            ApplyPlotTheme(plot);
            // Without this clear, each tick would stack another copy of every line onto the plot.
            plot.Clear();
            double latest = vm.LatestTime;
            // With latest = 120.0 and WindowSeconds = 10, winStart is 110.0.
            double winStart = latest - vm.WindowSeconds;
            bool anyForce = false, anyOut = false;
            double fmin = double.MaxValue, fmax = double.MinValue;
            double omin = double.MaxValue, omax = double.MinValue;
            var drawn = new List<TelemetrySeries>();
            foreach (var s in vm.AllSeries)
            {
                if (!s.Selected) continue;
                if (s.IsChannel && !vm.ShowOutputs) continue;
                if (!s.IsChannel && !vm.ShowForces) continue;
                // A series with fewer than two points is neither drawn nor counted toward
                // autoscale.
                if (s.T.Count < 2) continue;

                drawn.Add(s);
                // The whole history is plotted, and only the X limits set below crop it to the
                // window.
                var sc = plot.Add.Scatter(s.T.ToArray(), s.V.ToArray());
                sc.Color = Color.FromHex(s.ColorHex);
                sc.MarkerSize = 0;
                sc.LineWidth = 1.5f;
                sc.LegendText = s.Name;
                // Channels ride the right-hand axis, forces the
                // left — so the two scales never fight over autoscaling.
                var yax = s.IsChannel ? plot.Axes.Right : plot.Axes.Left;
                sc.Axes.YAxis = yax;
                if (vm.ShowClips)
                    ClipPlot.AddClipMarkers(plot, s, winStart, yax);

                // Min and max come only from samples inside the window, so autoscale follows what
                // is visible. The MaxValue/MinValue seeds are replaced by the first such sample.
                for (int i = 0; i < s.T.Count; i++)
                {
                    if (s.T[i] < winStart) continue;
                    double v = s.V[i];
                    if (s.IsChannel)
                    {
                        omin = Math.Min(omin, v); omax = Math.Max(omax, v);
                        anyOut = true;
                    }
                    else
                    {
                        fmin = Math.Min(fmin, v); fmax = Math.Max(fmax, v);
                        anyForce = true;
                    }
                }
            }
            if (vm.ShowClips)
                ClipPlot.AddSpikeLpBands(plot, drawn, winStart);
            // Until some time greater than zero has been recorded, no limits or legend are set.
            if (latest > 0)
            {
                plot.Axes.SetLimitsX(winStart, latest);
                if (vm.Autoscale && anyForce)
                {
                    double span = fmax - fmin;
                    // The pad is 8% of the span. For a flat series, the pad is the larger of 1 and
                    // 10% of the magnitude: all values at 50 give limits 45 to 55, and all at 0
                    // give -1 to 1.
                    double pad = span > 1e-6 ? span * 0.08 : Math.Max(1.0, Math.Abs(fmax) * 0.1);
                    plot.Axes.SetLimitsY(fmin - pad, fmax + pad, plot.Axes.Left);
                }
                if (vm.Autoscale && anyOut)
                {
                    double span = omax - omin;
                    double pad = span > 1e-6 ? span * 0.08 : Math.Max(1.0, Math.Abs(omax) * 0.1);
                    plot.Axes.SetLimitsY(omin - pad, omax + pad, plot.Axes.Right);
                }
                // The legend appears only when at least one drawn sample falls inside the window.
                if (anyForce || anyOut)
                    plot.ShowLegend();
            }
            Plot.Refresh();
        }
        catch { /* never let a redraw exception kill the timer */ }
    }

    private void ApplyPlotTheme(Plot plot)
    {
        bool dark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        // Repainting is skipped while the theme is unchanged, since the colors persist across
        // Clear.
        if (_themedDark == dark) return;
        _themedDark = dark;
        if (dark)
        {
            plot.FigureBackground.Color = Color.FromHex("#1E1E1E");
            plot.DataBackground.Color = Color.FromHex("#252526");
            plot.Axes.Color(Color.FromHex("#C8C8C8"));
            plot.Grid.MajorLineColor = Color.FromHex("#3A3A3A");
            plot.Legend.BackgroundColor = Color.FromHex("#2D2D30");
            plot.Legend.FontColor = Color.FromHex("#DCDCDC");
            plot.Legend.OutlineColor = Color.FromHex("#4A4A4A");
        }
        else
        {
            plot.FigureBackground.Color = ScottPlot.Colors.White;
            plot.DataBackground.Color = ScottPlot.Colors.White;
            plot.Axes.Color(ScottPlot.Colors.Black);
            plot.Grid.MajorLineColor = Color.FromHex("#E0E0E0");
            plot.Legend.BackgroundColor = ScottPlot.Colors.White;
            plot.Legend.FontColor = ScottPlot.Colors.Black;
            plot.Legend.OutlineColor = ScottPlot.Colors.Black;
        }
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TelemetryViewModel vm) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localizer.Instance["Telem_Export"],
            SuggestedFileName = vm.SuggestedFileName,
            DefaultExtension = "csv",
            FileTypeChoices = new List<FilePickerFileType> { new("CSV") { Patterns = new[] { "*.csv" } } }
        });
        var path = file?.Path.LocalPath;
        // A cancelled picker gives a null file, and then nothing is written.
        if (!string.IsNullOrEmpty(path)) vm.WriteCsv(path);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the polling and redrawing before the view model itself is stopped.
        _timer?.Stop();
        (DataContext as TelemetryViewModel)?.Stop();
        base.OnClosed(e);
    }
}
