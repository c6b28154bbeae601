/*
 * Draws the flow's connections as animated wires over a canvas, and shows a sparkline of the
 * selected node's live value in a bottom dock whose height is restored and saved. After each
 * layout pass, RebuildWires reads where the node Borders sit and creates one Bezier path and one
 * moving dot for each connection. While the view is attached, a timer calls OnPulse about 30 times
 * a second. OnPulse scales each wire's thickness, opacity and dot speed by its target's live value
 * relative to a reference, highlights the selected node's upstream and downstream chain, then
 * updates the sparkline.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Galtevex.ViewModels;

namespace Galtevex.Views;

/// <summary>
/// Animated live flow view. Wires are cubic Beziers repainted from LIVE values (thickness = magnitude,
/// dot speed with magnitude, hidden while idle). The selected node's upstream and downstream wires are
/// highlighted and its recent values are drawn as a sparkline.
/// Plus GridSplitter that resizes the bottom dock where the position was saved last time.
/// </summary>
public partial class ProfileFlowPlusView : UserControl
{
    private const double DotRadius = 3.5;

    /// <summary>
    /// Created on the first attach and reused after that; it is stopped on detach, so no ticks run
    /// while the view is off-screen.
    /// </summary>
    private DispatcherTimer? _pulse;
    /// <summary>
    /// Which node the sparkline history belongs to; _sparkNorm is the sparkline's vertical scale,
    /// which decays over time.
    /// </summary>
    private object? _sparkNode;
    private double _sparkNorm;
    /// <summary>
    /// The selection that _hot was last computed for; RebuildTrace runs again whenever the current
    /// selection differs from it.
    /// </summary>
    private object? _traceSel;
    private readonly List<Wire> _wires = new();
    /// <summary>
    /// Rounded rectangles of the node boxes from the last rebuild, used to skip rebuilding when
    /// nothing has moved.
    /// </summary>
    private string _lastSig = "";
    private readonly List<double> _sparkHist = new();
    /// <summary>
    /// Largest absolute live value seen per node, the fallback reference in RefOf; cleared together
    /// with the wires.
    /// </summary>
    private readonly Dictionary<object, double> _peak = new();
    private readonly HashSet<Wire> _hot = new();

    public ProfileFlowPlusView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // The height is saved only when a drag ends, not on every move.
        DockSplitter.DragCompleted += (_, _) => SaveDock();
        // LayoutUpdated fires often; RebuildWires compares a layout signature, so most of these
        // calls return early.
        LayoutUpdated += (_, _) => RebuildWires();
        DataContextChanged += (_, _) => HookVm();
        AttachedToVisualTree += (_, _) =>
        {
            _pulse ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            // Removing the handler before adding it keeps a repeated attach from making OnPulse
            // run twice per tick.
            _pulse.Tick -= OnPulse; _pulse.Tick += OnPulse; _pulse.Start();
        };
        DetachedFromVisualTree += (_, _) => _pulse?.Stop();
    }

    /// <summary>Opens <see cref="AnalysisWindowHost.ShowLive"/> with a fresh analysis model
    /// from <see cref="FlowPlusViewModel.CreateLiveAnalysis"/>.</summary>
    private void OnAnalyzeClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is FlowPlusViewModel f)
            AnalysisWindowHost.ShowLive(this, f.CreateLiveAnalysis);
    }

    private FlowViewModel? Vm => DataContext as FlowViewModel;

    // ── Scroll to the Inspector ──
    // The picker + inspector live below the flow canvas inside DockScroll; when the picker opens or the
    // selection changes, the scroll viewer is measured and arranged again.
    private FlowPlusViewModel? _hooked;
    private void HookVm()                                     // follows the DataContext swap
    {
        // Unhooks the previous model so it no longer invalidates this view after the DataContext
        // changes.
        if (_hooked != null) _hooked.PropertyChanged -= OnVmChangedForScroll;
        _hooked = DataContext as FlowPlusViewModel;
        if (_hooked != null) _hooked.PropertyChanged += OnVmChangedForScroll;
    }
    private void OnVmChangedForScroll(object? sender, PropertyChangedEventArgs e)
    {
        // Posted at Background priority, so the scroll viewer is invalidated after the property
        // change has been applied.
        if (e.PropertyName is nameof(FlowPlusViewModel.PickerOpen) or nameof(FlowPlusViewModel.SelectedNode))
            Dispatcher.UIThread.Post(() =>
            {
                DockScroll?.InvalidateMeasure();
                DockScroll?.InvalidateArrange();
            }, DispatcherPriority.Background);
    }

    private void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is FlowPlusViewModel f)
            SplitGrid.RowDefinitions[2].Height = new GridLength(f.InitialDockHeight);
    }

    private void SaveDock()
    {
        if (DataContext is FlowPlusViewModel f)
            f.SaveDockHeight(SplitGrid.RowDefinitions[2].ActualHeight);
    }

    // ── Wires: positions of the Borders are read from the visual tree ──
    private void RebuildWires()                                  // right after layout updated
    {
        if (WireCanvas == null || Lanes == null || Vm == null || !Vm.HasPath)
        {
            ClearWires();
            // Resetting the signature makes the next valid layout rebuild the wires.
            _lastSig = "";
            return;
        }

        var boxes = new Dictionary<object, Rect>();
        foreach (var b in Lanes.GetVisualDescendants().OfType<Border>())
        {
            // Only Borders with the "node" class and a Tag count; the Tag is the node object, and
            // it is matched against the ends of Vm.Connections.
            if (b.Tag == null || !b.Classes.Contains("node"))
                continue;
            // TranslatePoint gives null when the Border has no common visual ancestor with
            // WireCanvas; such nodes get no box.
            var tl = b.TranslatePoint(new Point(0, 0), WireCanvas);
            if (tl.HasValue)
                boxes[b.Tag!] = new Rect(tl.Value, b.Bounds.Size);
        }

        // Coordinates are rounded to whole pixels, so sub-pixel jitter does not cause a rebuild;
        // with zero wires, every layout pass rebuilds.
        var sig = string.Join(";", boxes.Values.Select(r => $"{r.X:0},{r.Y:0},{r.Width:0},{r.Height:0}"));
        if (sig == _lastSig && _wires.Count > 0)
            return;
        _lastSig = sig;
        ClearWires();

        foreach (var (fromNode, toNode) in Vm.Connections)
        {
            // A connection is skipped when either end has no visible node box.
            if (!boxes.TryGetValue(fromNode, out var a) || !boxes.TryGetValue(toNode, out var b))
                continue;
            var p0 = new Point(a.Right, a.Y + a.Height / 2);
            var p3 = new Point(b.X, b.Y + b.Height / 2);
            // The wire leaves the middle of the source's right edge and enters the middle of the
            // target's left edge. The control handles reach 45% of the horizontal gap, with a
            // minimum of 22. Example: p0.X 100 and p3.X 300 give off 90, p1.X 190 and p2.X 210. A
            // target left of its source gets off 22.
            var off = Math.Max(22, (p3.X - p0.X) * 0.45);
            var p1 = new Point(p0.X + off, p0.Y);
            var p2 = new Point(p3.X - off, p3.Y);

            var fig = new PathFigure { StartPoint = p0, IsClosed = false, Segments = new PathSegments() };
            fig.Segments.Add(new BezierSegment { Point1 = p1, Point2 = p2, Point3 = p3 });
            var geo = new PathGeometry { Figures = new PathFigures() };
            geo.Figures.Add(fig);

            // The color depends on the target node's type.
            var col = ColorFor(toNode);
            var path = new Path
            {
                Data = geo,
                Stroke = new SolidColorBrush(col, 1),
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round,
            };
            // The dot starts invisible; OnPulse sets its opacity and position.
            var dot = new Ellipse
            {
                Width = DotRadius * 2, Height = DotRadius * 2,
                Fill = new SolidColorBrush(col, 1),
                Opacity = 0,
                IsHitTestVisible = false,
            };
            WireCanvas.Children.Add(path);
            WireCanvas.Children.Add(dot);
            _wires.Add(new Wire { Path = path, Dot = dot, From = fromNode, To = toNode,
                                  P0 = p0, P1 = p1, P2 = p2, P3 = p3, Phase = 0 });
        }
        // Runs one pulse right away, so new wires get their thickness and opacity before the next
        // timer tick.
        OnPulse(null, EventArgs.Empty);
    }

    private void ClearWires()
    {
        WireCanvas?.Children.Clear();
        _wires.Clear();
        _peak.Clear();
        _hot.Clear();
        // A fresh object never equals any selection, null included, so the trace is recomputed.
        _traceSel = new object();                               // forces the next pulse to rebuild the trace
    }

    // Reference magnitude of a node: its configured range, else the running peak of its live value.
    private double RefOf(object node)
    {
        // A configured range gives the larger absolute bound, e.g. Min -30 and Max 10 give 30. A
        // pose node uses the widest range among the channel targets of its outgoing wires.
        if (node is FlowSourceNode src)
        {
            if (src.Limit.Present)
                return Math.Max(Math.Abs(src.Limit.Min), Math.Abs(src.Limit.Max));
        }
        else if (node is FlowChannelNode ch)
        {
            if (ch.OutRange.Present)
                return Math.Max(Math.Abs(ch.OutRange.Min), Math.Abs(ch.OutRange.Max));
        }
        else if (node is FlowPoseNode pose)
        {
            double best = 0;
            foreach (var w in _wires)
            {
                if (w.From == pose && w.To is FlowChannelNode target && target.OutRange.Present)
                    best = Math.Max(best, Math.Max(Math.Abs(target.OutRange.Min), Math.Abs(target.OutRange.Max)));
            }
            if (best > 0)
                return best;
        }

        // Without a range, the node's running peak is the reference, so a node at its peak reads
        // as magnitude 1. The 1e-6 floor keeps the division in OnPulse finite for nodes that never
        // move.
        var live = Math.Abs(LiveOf(node));
        _peak.TryGetValue(node, out var peak);
        peak = Math.Max(peak, live);
        _peak[node] = peak;
        return Math.Max(peak, 1e-6);
    }

    // Collects every wire upstream and downstream of the selected node.
    private void RebuildTrace(object? sel)
    {
        // The selection is stored even when it is null, so a null selection is not retraced every
        // tick.
        _traceSel = sel;
        _hot.Clear();
        if (sel == null)
            return;

        var down = new HashSet<object>();
        var up = new HashSet<object>();
        // Passes repeat until neither set grows, so the result does not depend on wire order.
        // Cycles end because HashSet.Add returns false for nodes already found. Example: with
        // A→B→C and B selected, down is {C} and up is {A}.
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var w in _wires)
            {
                if ((w.From == sel || down.Contains(w.From)) && down.Add(w.To))
                    grew = true;
                if ((w.To == sel || up.Contains(w.To)) && up.Add(w.From))
                    grew = true;
            }
        }
        foreach (var w in _wires)
        {
            // A wire is hot if it touches the selection or lies on its upstream or downstream
            // chain.
            if (w.To == sel || up.Contains(w.To) || w.From == sel || down.Contains(w.From))
                _hot.Add(w);
        }
    }

    private void OnPulse(object? sender, EventArgs e)
    {
        if (Vm == null)
            return;
        object? sel = Vm.SelectedNode;
        if (sel != _traceSel)
            RebuildTrace(sel);

        foreach (var w in _wires)
        {
            // Magnitude is clamped to 0..1.
            var mag = Math.Min(1, Math.Abs(LiveOf(w.To)) / RefOf(w.To));
            var hot = _hot.Contains(w);
            var dim = sel != null && !hot;
            // Thickness runs from 1.5 to 4, plus 1.2 when hot; mag 0.5 on a hot wire gives 3.95.
            w.Path.StrokeThickness = 1.5 + 2.5 * mag + (hot ? 1.2 : 0);
            // Dimmed wires range from 0.08 to 0.28 opacity. Other wires range from 0.22 to 0.77,
            // and hot wires from 0.55, capped at 1.
            w.Path.Opacity = dim
                ? Math.Min(1, 0.08 + 0.2 * mag)
                : Math.Min(1, (hot ? 0.55 : 0.22) + 0.55 * mag);
            // The phase advances 0.012 to 0.062 per tick and wraps at 1. At 33 ms a tick, an idle
            // wire's dot takes about 2.7 s to travel the wire, and a full one about 0.5 s.
            w.Phase += 0.012 + 0.05 * mag;
            if (w.Phase >= 1)
                w.Phase -= 1;
            var pt = Bezier(w.P0, w.P1, w.P2, w.P3, w.Phase);
            Canvas.SetLeft(w.Dot, pt.X - DotRadius);
            Canvas.SetTop(w.Dot, pt.Y - DotRadius);
            // Dots are hidden below magnitude 0.06 and shown at a quarter of their opacity on
            // dimmed wires.
            w.Dot.Opacity = (mag > 0.06 ? Math.Min(1, 0.35 + 0.65 * mag) : 0) * (dim ? 0.25 : 1);
        }
        UpdateSpark();
    }

    // ── Sparkline of the selected node's live value ──
    private void UpdateSpark()
    {
        if (Spark == null || SparkBox == null || Vm == null)
            return;
        object? sel = Vm.SelectedNode;
        // Selecting another node starts a new history and scale.
        if (sel != _sparkNode)
        {
            _sparkNode = sel;
            _sparkHist.Clear();
            _sparkNorm = 0;
        }
        if (sel == null)
        {
            Spark.Data = null;
            return;
        }

        var live = LiveOf(sel);
        // Only changed values are appended, so a steady value does not scroll the line; the oldest
        // point is dropped past 200.
        if (_sparkHist.Count == 0 || _sparkHist[^1] != live)
        {
            _sparkHist.Add(live);
            if (_sparkHist.Count > 200)
                _sparkHist.RemoveAt(0);
        }

        // Leaves a 2-pixel margin on every side of SparkBox.
        var width = SparkBox.Bounds.Width - 4;
        var height = SparkBox.Bounds.Height - 4;
        if (width < 4 || height < 4 || _sparkHist.Count < 2)
        {
            Spark.Data = null;
            return;
        }

        double max = 0;
        foreach (var v in _sparkHist)
            max = Math.Max(max, Math.Abs(v));
        // The scale follows a new maximum at once but falls only 5% per update after a spike. It
        // has a floor of 2% of NormOf, e.g. 4 for a channel, so near-zero noise is not stretched
        // to full height.
        _sparkNorm = Math.Max(max, _sparkNorm * 0.95);
        var norm = Math.Max(_sparkNorm, NormOf(sel) * 0.02);

        int n = _sparkHist.Count;
        var pts = new List<Point>(n);
        for (int i = 0; i < n; i++)
        {
            // Points are spread evenly across the width; 0 sits at the vertical middle and
            // positive values go up.
            var x = 2 + (double)i / (n - 1) * width;
            var v = Math.Max(-1, Math.Min(1, _sparkHist[i] / norm));
            var y = 2 + height / 2 - v * (height / 2 - 1);
            pts.Add(new Point(x, y));
        }
        Spark.Stroke = new SolidColorBrush(SparkColor(sel), 1);
        Spark.Data = new PolylineGeometry(pts, false);
    }

    private static Color SparkColor(object n) => n switch
    {
        FlowSourceNode => Color.Parse("#888780"),
        FlowForceNode => Color.Parse("#378ADD"),
        FlowChannelNode => Color.Parse("#1D9E75"),
        _ => Color.Parse("#7F77DD"),
    };

    /// <summary>
    /// Cubic Bernstein form: t 0 gives p0 and t 1 gives p3.
    /// </summary>
    private static Point Bezier(Point p0, Point p1, Point p2, Point p3, double t)
    {
        var u = 1 - t;
        var b0 = u * u * u;
        var b1 = 3 * u * u * t;
        var b2 = 3 * u * t * t;
        var b3 = t * t * t;
        return new Point(b0 * p0.X + b1 * p1.X + b2 * p2.X + b3 * p3.X,
                         b0 * p0.Y + b1 * p1.Y + b2 * p2.Y + b3 * p3.Y);
    }

    private static Color ColorFor(object to) => to switch
    {
        FlowForceNode => Color.Parse("#378ADD"),
        FlowPoseNode => Color.Parse("#7F77DD"),
        FlowChannelNode => Color.Parse("#1D9E75"),
        _ => Color.Parse("#888780"),
    };

    /// <summary>
    /// Null and unknown node types read as 0.
    /// </summary>
    private static double LiveOf(object? vm) => vm switch
    {
        FlowSourceNode s => s.Live,
        FlowForceNode f => f.Live,
        FlowPoseNode p => p.Live,
        FlowChannelNode c => c.Live,
        _ => 0,
    };

    /// <summary>
    /// Type-specific scales used only as the sparkline's floor.
    /// </summary>
    private static double NormOf(object vm) => vm switch
    {
        FlowForceNode => 25,
        FlowPoseNode => 120,
        FlowChannelNode => 200,
        _ => 25,
    };
}
