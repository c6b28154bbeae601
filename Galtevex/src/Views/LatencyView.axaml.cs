using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Galtevex.ViewModels;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;

namespace Galtevex.Views;

/// <summary>
/// Real-time chart of the IMU (accel + gyro) versus the pose projected from the engine
/// command stream. The diagram is repainted on <see cref="LatencyViewModel.PlotChanged"/>.
/// The calibration window (<see cref="ImuCalibrationWindow"/>) is opened on request of the
/// view model.
/// </summary>
public partial class LatencyView : UserControl
{
    private LatencyViewModel? _bound;

    public LatencyView()
    {
        InitializeComponent();

        // Rebind once the data context is actually set.
        DataContextChanged += (_, _) => Rebind();
    }

    private void InitializeComponent()
    {
        BuildLayout();
    }

    private void Rebind()
    {
        // Unsubscribing from the previous view model first keeps an old context from repainting
        // this view or opening windows after it is replaced.
        if (_bound != null)
        {
            _bound.PlotChanged -= Redraw;
            _bound.OpenCalibrationRequested -= OpenCalibration;
        }

        _bound = DataContext as LatencyViewModel;

        if (_bound != null)
        {
            _bound.PlotChanged += Redraw;
            _bound.OpenCalibrationRequested += OpenCalibration;
        }

        // Runs even when the new context is not a LatencyViewModel, so the chart is repainted for
        // the new binding.
        Redraw();
    }

    private void OpenCalibration()
    {
        if (_bound == null)
        {
            return;
        }

        // Non-modal; owned by the hosting window when there is one.
        var window = new ImuCalibrationWindow { DataContext = _bound.CreateCalibrationViewModel() };

        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }
    }

    private void Redraw()
    {
        if (_bound == null)
        {
            return;
        }

        // The control is looked up by name on each redraw; without it nothing is drawn.
        var plot = this.FindControl<AvaPlot>("Plot");
        if (plot == null)
        {
            return;
        }

        try
        {
            Plot p = plot.Plot;
            p.Clear();

            var times = _bound.PlotTime.ToArray();
            var series = _bound.BuildSeries();

            if (times.Length >= 2 && series.Count > 0)
            {
                foreach (var s in series)
                {
                    // A series shorter than the time axis is plotted against only the newest
                    // timestamps; fewer than two points cannot form a line.
                    int n = Math.Min(times.Length, s.V.Length);
                    if (n < 2)
                    {
                        continue;
                    }

                    // When the lengths differ, both arrays are cut to their newest n entries
                    // so each X stays paired with its Y.
                    var tn = n == times.Length ? times : times[(times.Length - n)..];
                    var vn = n == s.V.Length ? s.V : s.V[(s.V.Length - n)..];

                    Scatter plt = p.Add.Scatter(tn, vn);
                    plt.MarkerSize = 0;
                    plt.LineWidth = 1.5f;
                    plt.LegendText = s.Name;
                    plt.Color = Color.FromHex(s.ColorHex);

                    // Rotations go on the right Y axis, everything else on the left, so each
                    // group is scaled on its own.
                    plt.Axes.YAxis = s.IsRotation ? p.Axes.Right : p.Axes.Left;
                }

                // Autoscale runs before the X limits so the Y axes fit the data while X is then
                // overridden. With newest = 12.0 and WindowSeconds = 5, the view spans 7.0 to
                // 12.0.
                p.Axes.AutoScale();

                // Keep a fixed WindowSeconds span ending at the newest sample.
                double newest = times[^1];
                p.Axes.SetLimitsX(newest - _bound.WindowSeconds, newest);
            }

            // The legend and refresh also run when there is no data, so a cleared plot is shown
            // rather than stale lines.
            p.ShowLegend();
            plot.Refresh();
        }
        catch (Exception)
        {
            // The chart is cosmetic; it must never take the page down with it.
        }
    }
}
