using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Galtevex.Localization;
using Galtevex.Services;
using Galtevex.ViewModels;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Galtevex.Views;

public partial class AnalysisWindow : Window
{
    private AnalysisViewModel? _vm;
    private bool _wired;
    // Theme the plot was last painted with; the colors are re-applied
    // whenever this flips (null forces the first pass).
    private bool? _themedDark;

    public AnalysisWindow()
    {
        InitializeComponent();
        // Intercept wheel events FIRST (tunneling, on top of everything) to
        // apply the equal-width zoom ourselves. Handling the event stops it at
        // this handler, which cancels ScottPlot's default zoom and pan.
        // With XZoom off the event is left untouched and default mouse
        // behavior runs.
        Plot.AddHandler(InputElement.PointerWheelChangedEvent,
            OnWheelPreview, RoutingStrategies.Tunnel);
        // After every wheel step regardless of source (preview above or plot
        // default zoom), measure the current view.
        Plot.AddHandler(InputElement.PointerWheelChangedEvent,
            OnWheelAfter, RoutingStrategies.Bubble, handledEventsToo: true);
        // Same for mouse drags: measure when the pan has released.
        Plot.AddHandler(InputElement.PointerReleasedEvent,
            OnPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Wire only once. A later DataContext swap to another view model is ignored, so handlers
        // never attach twice.
        if (_wired || DataContext is not AnalysisViewModel vm) return;
        _wired = true;
        _vm = vm;
        _vm.DataChanged += () => { Redraw(autoscale: true); };
        _vm.PropertyChanged += OnVmPropertyChanged;
        // Each series is subscribed once here. Series added to AllSeries later are not watched for
        // Selected changes.
        foreach (var s in _vm.AllSeries)
            s.PropertyChanged += (_, ev) =>
            {
                if (ev.PropertyName == nameof(TelemetrySeries.Selected))
                {
                    // Re-measure before redrawing, because the stats depend only on the current
                    // limits and the selection.
                    RecomputeStatsForView();
                    Redraw();
                }
            };
        if (_vm.IsLive)
        {
            Title = Localizer.Instance["Analysis_LiveTitle"];
            Height = 800;
            _vm.LiveUpdated += OnLiveUpdated;
        }
        Redraw(autoscale: true);
    }

    /// <summary>
    /// A live tick: autoscale only while following (the plot keeps the live
    /// edge in view) and always re-measure, so the DURING stats track the newest
    /// data without the user having to move the view.
    /// </summary>
    private void OnLiveUpdated()
    {
        // Autoscale only while following. Once the user freezes the view by panning, ticks keep
        // the chosen range.
        Redraw(autoscale: _vm?.Follow == true);
        // Re-measure after the redraw, so an autoscaled view is measured with its new limits.
        RecomputeStatsForView();
    }

    /// <summary>
    /// A manual pan/zoom on a live window means the user browses history: the
    /// live edge may no longer be in view, so switch off follow-live (otherwise
    /// the next tick would snap the view back to the live edge).
    /// </summary>
    private void FreezeIfLive()
    {
        if (_vm != null && _vm.IsLive && _vm.Follow)
            _vm.Follow = false;
    }

    /// <summary>Measure the DURING stats for the currently visible range.</summary>
    private void RecomputeStatsForView()
    {
        if (_vm == null || !_vm.HasData) return;
        var lim = Plot.Plot.Axes.GetLimits();
        _vm.RecomputeStats(lim.Left, lim.Right);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_vm == null) return;
        // Toggling a group changes which series feed the stats, so re-measure. The view is kept
        // (no autoscale).
        if (e.PropertyName is nameof(AnalysisViewModel.ShowForces) or nameof(AnalysisViewModel.ShowOutputs))
        {
            RecomputeStatsForView();
            Redraw(false);
        }
        else if (e.PropertyName == nameof(AnalysisViewModel.ShowClips))
        {
            Redraw(false);
        }
        else if (e.PropertyName == nameof(AnalysisViewModel.XZoom) && _vm.XZoom)
        {
            // Re-fit Y to the visible X range when (re)enabling X zoom.
            var lim = Plot.Plot.Axes.GetLimits();
            // Only enabling is handled. Turning XZoom off leaves the current limits untouched.
            FitToX(lim.Left, lim.Right);
            RecomputeStatsForView();
            Plot.Refresh();
        }
        else if (e.PropertyName == nameof(AnalysisViewModel.Follow) && _vm.Follow)
        {
            // Back to live: jump to the newest data and refresh immediately.
            Redraw(autoscale: true);
            RecomputeStatsForView();
        }
    }

    /// <summary>
    /// Preview-stage wheel handling: equal-width X zoom when requested, by a
    /// factor of 0.8 in and 1.25 out. Handling here is what disables
    /// ScottPlot's own wheel zoom/pan.
    /// </summary>
    private void OnWheelPreview(object? sender, PointerWheelEventArgs e)
    {
        if (_vm == null || !_vm.XZoom) return;   // otherwise default equal-ratio zoom
        var lim = Plot.Plot.Axes.GetLimits();
        double xMin = lim.Left, xMax = lim.Right;
        // The check also rejects NaN limits, since NaN comparisons are false.
        if (!(xMax > xMin)) return;
        double centre = (xMin + xMax) * 0.5;
        double half = (xMax - xMin) * 0.5;
        // 0.8 and 1.25 are reciprocals, so one notch in followed by one notch out restores the
        // original width.
        double f = e.Delta.Y > 0 ? 0.8 : 1.25;
        // Clamp the half-width so repeated zoom-in never collapses the range to zero width.
        double newHalf = Math.Max(half * f, 1e-6);
        FitToX(centre - newHalf, centre + newHalf);
        // Handled must be set for ScottPlot to skip its own zoom. OnWheelAfter still runs because
        // it is registered with handledEventsToo.
        e.Handled = true;                        // prevents ScottPlot default zoom/pan
        Plot.Refresh();
    }

    /// <summary>After-wheel bookkeeping (any source): freeze live + measure.</summary>
    private void OnWheelAfter(object? sender, PointerWheelEventArgs e)
    {
        FreezeIfLive();
        RecomputeStatsForView();
    }

    /// <summary>After a drag: refit the new view while XZoom is on (keeps the pan), measure.</summary>
    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        FreezeIfLive();
        // A drag pans Y too. Refitting the dragged X range restores the per-axis Y fit.
        if (_vm?.XZoom == true)
        {
            var lim = Plot.Plot.Axes.GetLimits();
            FitToX(lim.Left, lim.Right);
            Plot.Refresh();
        }
        // Re-measure after a possible refit, so the stats use the final limits.
        RecomputeStatsForView();
    }

    /// <summary>Zoom X to [x0, x1] and fit each Y axis to the data in that window.</summary>
    private void FitToX(double x0, double x1)
    {
        if (_vm == null) return;
        var plot = Plot.Plot;
        plot.Axes.SetLimitsX(x0, x1);

        // Start the min at double.MaxValue and the max at double.MinValue (the most negative
        // double), so the first sample in range sets both bounds. The anyLeft and anyRight flags,
        // not these sentinels, decide whether an axis is refit at all.
        double lMin = double.MaxValue, lMax = double.MinValue;   // forces (left)
        double rMin = double.MaxValue, rMax = double.MinValue;   // outputs (right)
        bool anyLeft = false, anyRight = false;
        foreach (var s in _vm.AllSeries)
        {
            if (!s.Selected) continue;
            if (s.IsChannel && !_vm.ShowOutputs) continue;
            if (!s.IsChannel && !_vm.ShowForces) continue;
            // T and V can differ in length, so only the shared prefix is scanned.
            int n = Math.Min(s.T.Count, s.V.Count);
            for (int i = 0; i < n; i++)
            {
                double t = s.T[i];
                // Only samples inside the requested X window count, so Y fits what is visible, not
                // the whole recording.
                if (t < x0 || t > x1) continue;
                double v = s.V[i];
                if (s.IsChannel) { if (v < rMin) rMin = v; if (v > rMax) rMax = v; anyRight = true; }
                else { if (v < lMin) lMin = v; if (v > lMax) lMax = v; anyLeft = true; }
            }
        }
        if (anyLeft)
        {
            double span = lMax - lMin;
            // Pad by 8% of the span, e.g. forces from -2 to 3 give a span of 5, a pad of 0.4 and
            // limits -2.4..3.4. A flat line (span at most 1e-6) has no span to pad, so it gets 10%
            // of its magnitude with a floor of 1, e.g. a constant 50 shows as 45..55.
            double pad = span > 1e-6 ? span * 0.08 : Math.Max(1.0, Math.Abs(lMax) * 0.1);
            plot.Axes.SetLimitsY(lMin - pad, lMax + pad, plot.Axes.Left);
        }
        if (anyRight)
        {
            double span = rMax - rMin;
            double pad = span > 1e-6 ? span * 0.08 : Math.Max(1.0, Math.Abs(rMax) * 0.1);
            plot.Axes.SetLimitsY(rMin - pad, rMax + pad, plot.Axes.Right);
        }
    }

    private void Redraw(bool autoscale = false)
    {
        if (_vm == null) return;
        try
        {
            var plot = Plot.Plot;
            ApplyPlotTheme(plot);
            // Theme colors go on the plot before Clear. ApplyPlotTheme repaints only when the
            // theme flips, so it is cheap to call on every redraw.
            plot.Clear();

            var selected = new List<TelemetrySeries>();
            foreach (var s in _vm.AllSeries)
            {
                if (!s.Selected) continue;
                if (s.IsChannel && !_vm.ShowOutputs) continue;
                if (!s.IsChannel && !_vm.ShowForces) continue;
                // Series with fewer than two samples get no scatter and do not count toward
                // anyData.
                if (s.T.Count < 2) continue;   // single-sample series lack a line segment
                selected.Add(s);

                var sc = plot.Add.Scatter(s.T.ToArray(), s.V.ToArray());
                sc.Color = ScottPlot.Color.FromHex(s.ColorHex);
                sc.MarkerSize = 0;
                sc.LineWidth = 1.5f;
                sc.LegendText = s.Name;
                var axis = s.IsChannel ? plot.Axes.Right : plot.Axes.Left;
                sc.Axes.YAxis = axis;

                if (_vm.ShowClips)
                    ClipPlot.AddClipMarkers(plot, s, double.NegativeInfinity, axis);
            }
            if (_vm.ShowClips)
                ClipPlot.AddSpikeLpBands(plot, selected, double.NegativeInfinity);

            bool anyData = false;
            // This check ignores the ShowForces and ShowOutputs filters, so the legend and
            // autoscale depend only on Selected and the sample count.
            foreach (var s in _vm.AllSeries)
                if (s.Selected && s.T.Count >= 2) { anyData = true; break; }

            if (anyData)
            {
                plot.ShowLegend();
                if (autoscale)
                    plot.Axes.AutoScale();
            }
            Plot.Refresh();
        }
        catch { /* ignore rendering errors */ }
    }

    private async void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        var start = await StorageProvider.TryGetFolderFromPathAsync(RecordingPaths.DemoFolder);
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localizer.Instance["Analysis_Open"],
            AllowMultiple = false,
            SuggestedStartLocation = start,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new("TaldaLor recording") { Patterns = new[] { "*.m4srec" } }
            }
        });
        // Nothing is loaded when the picker is cancelled (empty result) or the path is not local.
        if (_vm != null && files.Count > 0)
        {
            var path = files[0].Path.LocalPath;
            if (!string.IsNullOrEmpty(path)) _vm.LoadAndAnalyze(path);
        }
    }

    private void OnReanalyzeClick(object? sender, RoutedEventArgs e)
        => _vm?.Reanalyze();

    private void OnResetLiveClick(object? sender, RoutedEventArgs e)
        => _vm?.ResetLive();

    /// <summary>Save the buffered live data to a .m4srec on disk.</summary>
    private async void OnSaveLiveClick(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        var start = await StorageProvider.TryGetFolderFromPathAsync(RecordingPaths.DemoFolder);
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localizer.Instance["Analysis_SaveDisk"],
            SuggestedStartLocation = start,
            SuggestedFileName = _vm.LiveSuggestedName,
            DefaultExtension = "m4srec",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("TaldaLor recording") { Patterns = new[] { "*.m4srec" } }
            }
        });
        // A cancelled dialog gives a null file, and a non-local storage item gives no path. Both
        // skip saving.
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path)) _vm.SaveLive(path);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stop live updates before base close, so no tick redraws a closed window.
        _vm?.StopLive();
        base.OnClosed(e);
    }

    /// <summary>Apply the current X zoom to the crops of ALL selected series.</summary>
    private async void OnApplyCropsClick(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        var lim = Plot.Plot.Axes.GetLimits();
        // The crop range is the visible X range. The plan is only committed after the user
        // confirms.
        var plan = _vm.PlanCrops(lim.Left, lim.Right);
        if (await ConfirmPlanAsync(Localizer.Instance["Analysis_ApplyCrops"], plan))
            _vm.CommitPlan(plan, "Analysis_AppliedCrops");
    }

    /// <summary>Apply the current X zoom to the crops of the displayed OUTPUTS only.</summary>
    private async void OnApplyOutputCropsClick(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        var lim = Plot.Plot.Axes.GetLimits();
        var plan = _vm.PlanOutputCrops(lim.Left, lim.Right);
        if (await ConfirmPlanAsync(Localizer.Instance["Analysis_ApplyOutputCrops"], plan))
            _vm.CommitPlan(plan, "Analysis_AppliedOutputCrops");
    }

    /// <summary>Write input limits from the displayed forces to the config.</summary>
    private async void OnApplyLimitsClick(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        var lim = Plot.Plot.Axes.GetLimits();
        var plan = _vm.PlanLimits(lim.Left, lim.Right);
        if (await ConfirmPlanAsync(Localizer.Instance["Analysis_ApplyLimits"], plan))
            _vm.CommitPlan(plan, "Analysis_AppliedLimits");
    }

    /// <summary>
    /// Modal confirmation listing the config changes about to be written.
    /// Resolves false on No, Esc or closing.
    /// </summary>
    private Task<bool> ConfirmPlanAsync(string title, IReadOnlyList<PlannedChange> changes)
    {
        // An empty plan reports the no-changes status and skips the dialog. The task resolves
        // false, so nothing is committed.
        if (changes.Count == 0)
        {
            if (_vm != null) _vm.StatusText = Localizer.Instance["Analysis_NoChanges"];
            return Task.FromResult(false);
        }

        // TrySetResult lets the first outcome win. Yes and No both close the dialog, and Closed
        // then tries false, which is ignored.
        var tcs = new TaskCompletionSource<bool>();
        var t = Localizer.Instance;

        var list = new StackPanel { Spacing = 3d };
        foreach (var c in changes)
            list.Children.Add(new TextBlock
            {
                Text = $"{c.Target} · {c.Field}:   {c.OldText}  →  {c.NewText}",
                FontFamily = new FontFamily("Consolas,monospace"), FontSize = 12
            });

        var yesButton = new Button { Content = t["Common_Yes"], MinWidth = 80, IsDefault = true };
        var noButton = new Button { Content = t["Common_No"], MinWidth = 80, IsCancel = true };

        var content = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = string.Format(t["Analysis_ConfirmHeader"], changes.Count),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 480
        });
        content.Children.Add(new ScrollViewer { MaxHeight = 320, Content = list });
        content.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children = { noButton, yesButton }
        });

        var dlg = new Window
        {
            Title = title,
            Width = 540,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = AppIcon.Value,
            Content = content
        };
        yesButton.Click += (_, _) => { tcs.TrySetResult(true); dlg.Close(); };
        noButton.Click += (_, _) => { tcs.TrySetResult(false); dlg.Close(); };
        // Closing any other way (Esc or the title bar) resolves false.
        dlg.Closed += (_, _) => tcs.TrySetResult(false);

        // The ShowDialog task is not awaited. The caller waits on tcs instead, so the result comes
        // from the buttons, not from the dialog.
        dlg.ShowDialog(this);
        return tcs.Task;
    }

    private void ApplyPlotTheme(Plot plot)
    {
        // A theme variant that is not resolved yet counts as light.
        bool dark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        // Nothing is repainted when the theme has not changed. _themedDark starts null, so the
        // first call always paints.
        if (_themedDark == dark) return;
        _themedDark = dark;
        if (dark)
        {
            plot.FigureBackground.Color = ScottPlot.Color.FromHex("#1E1E1E");
            plot.DataBackground.Color = ScottPlot.Color.FromHex("#252526");
            plot.Axes.Color(ScottPlot.Color.FromHex("#C8C8C8"));
            plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#3A3A3A");
            plot.Legend.BackgroundColor = ScottPlot.Color.FromHex("#2D2D30");
            plot.Legend.FontColor = ScottPlot.Color.FromHex("#DCDCDC");
            plot.Legend.OutlineColor = ScottPlot.Color.FromHex("#4A4A4A");
        }
        else
        {
            plot.FigureBackground.Color = ScottPlot.Colors.White;
            plot.DataBackground.Color = ScottPlot.Colors.White;
            plot.Axes.Color(ScottPlot.Colors.Black);
            plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#E0E0E0");
            plot.Legend.BackgroundColor = ScottPlot.Colors.White;
            plot.Legend.FontColor = ScottPlot.Colors.Black;
            plot.Legend.OutlineColor = ScottPlot.Colors.Black;
        }
    }
}
