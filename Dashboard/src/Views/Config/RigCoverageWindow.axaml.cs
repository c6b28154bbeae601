using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using TaldaLor.RigLink.Geometry;
using Dashboard.Config;
using Dashboard.ViewModels.Config;

namespace Dashboard.Views.Config;

/// <summary>
/// Movement-coverage readout: the maximum travel of each DOF while the
/// other five are held at the pose set by the hold sliders (0 = centered).
/// Optionally limited by collision protection and joint angle limits;
/// also lists the joint swing each leg needs.
/// </summary>
public partial class RigCoverageWindow : Window
{
    /// <summary>Display rows for the limits table.</summary>
    public sealed record Row(string Dof, string Range, string Unit);

    public sealed record JointRow(string Leg, string Base, string Top);

    private static readonly string[] Units = { "mm", "mm", "mm", "°", "°", "°" };

    private RigGeometry? _geometry;
    private (double Min, double Max)[]? _legLimits;
    private readonly Slider[] _holds;
    private readonly TextBlock[] _vals;
    private double[] _lastGoodHold = new double[6];
    private bool _ready, _clamping;

    public RigCoverageWindow()
    {
        InitializeComponent();
        _holds = new[] { Hold0, Hold1, Hold2, Hold3, Hold4, Hold5 };
        _vals = new[] { Val0, Val1, Val2, Val3, Val4, Val5 };
    }

    /// <summary>Builds the geometry from the rig tab, computes the
    /// centered coverage and the joint swing table, sets up the options
    /// and the hold sliders (ranges from the centered coverage, all at
    /// 0) and fills the limits table.</summary>
    public void Compute(RigTabViewModel rig)
    {
        var acts = rig.Actuators?.Actuators;
        if (acts == null) { ShowEmpty(); return; }
        RigGeometry geometry;
        try { geometry = RigGeometryBuilder.FromConfig(rig, acts); }
        catch (Exception ex) { ShowError(ex.Message); return; }
        if (geometry.Base.Count < 3) { ShowEmpty(); return; }
        var legLimits = RigGeometryFactory.LegLimits(geometry);
        if (legLimits == null) { ShowEmpty(); return; }
        // Rotating rows are upper bounds (geometric crank+rod reach only).
        bool hasRotating = geometry.Rotating
            || (geometry.Kinds?.Any(k => k == ActuatorKind.Rotating) == true);

        IReadOnlyList<CoverageAxis> axes;
        try
        {
            axes = RigCoverage.Compute(geometry, legLimits);
        }
        catch (Exception ex) { ShowError(ex.Message); return; }
        // Stored only after both the leg limits and the coverage succeed, so Recompute and
        // OnHoldChanged never work with a half-built geometry.
        _geometry = geometry; _legLimits = legLimits;

        // Joint swing table (hidden for SFX/PT rigs), based on the
        // computed coverage.
        if (rig.IsSfxOrPt) JointPanel.IsVisible = false;
        else
        {
            try
            {
                var ci = CultureInfo.InvariantCulture;
                JointList.ItemsSource = RigCoverage.JointSwings(geometry, legLimits, axes)
                    .Select(s => new JointRow(
                        $"Leg {s.Leg}",
                        s.BaseDeg.ToString("0.0", ci) + "°",
                        s.TopDeg.ToString("0.0", ci) + "°"))
                    .ToList();
                JointPanel.IsVisible = true;
            }
            catch { JointPanel.IsVisible = false; }
        }
        // Cleared while options and sliders are set up, so their change handlers return early and
        // do not recompute half-configured state; set again before the first Recompute.
        _ready = false;
        var coll = geometry.Collision;
        bool collCapable = coll?.Boxes?.Any(b => b.Enable) == true
            && coll?.Legs?.Any(l => l.CapsuleEnable && l.Radius > 0) == true;
        bool jointCapable = coll?.Legs?.Any(
            l => l.JointLimit && (l.ConeBaseDeg > 0 || l.ConeTopDeg > 0)) == true;
        bool master = rig.Collision?.MasterEnable ?? false;
        CollCheck.IsEnabled = collCapable;
        // The options start ticked only when the rig's master switch is on and the check has
        // something to apply.
        CollCheck.IsChecked = collCapable && master;
        JointCheck.IsEnabled = jointCapable;
        JointCheck.IsChecked = jointCapable && master;
        // The hint shows only when neither option can apply.
        CollHint.IsVisible = !collCapable && !jointCapable;
        OptionsPanel.IsVisible = true;

        for (int i = 0; i < 6; i++)
        {
            var s = _holds[i];
            // The slider span is symmetric and uses the larger side of the centered coverage, e.g.
            // Neg -80, Pos 120 gives -120 … 120; the feasibility check in OnHoldChanged stops the
            // unreachable part.
            double half = Math.Max(Math.Abs(axes[i].Neg), Math.Abs(axes[i].Pos));
            s.Minimum = -half; s.Maximum = half;
            s.Value = 0;  // centered start
            // An axis with no travel gets a disabled slider, so a zero-width range is never
            // dragged.
            s.IsEnabled = half > 1e-6;
        }
        // Matches the sliders that were all just set to 0.
        _lastGoodHold = new double[6];
        _ready = true;
        HoldPanel.IsVisible = true;
        NoteText.IsVisible = hasRotating;
        Recompute();
    }

    /// <summary>Recomputes and rebinds the limits table.</summary>
    private void Recompute()
    {
        if (!_ready || _geometry == null || _legLimits == null) return;
        var culture = CultureInfo.InvariantCulture;
        var hold = new double[6];
        for (int i = 0; i < 6; i++)
        {
            hold[i] = _holds[i].Value;
            // Format "+0.0;-0.0;0" shows an explicit sign, with an exact zero as plain "0".
            _vals[i].Text = _holds[i].Value.ToString("+0.0;-0.0;0", culture)
                + " " + Units[i];
        }
        try
        {
            var axes = RigCoverage.Compute(_geometry, _legLimits, hold,
                CollCheck.IsChecked == true, JointCheck.IsChecked == true);
            RowsList.ItemsSource = axes.Select(ToRow).ToList();
            EmptyText.IsVisible = false;
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private void OnOptionChanged(object? sender, RoutedEventArgs e) => Recompute();

    private static Row ToRow(CoverageAxis a)
    {
        var c = CultureInfo.InvariantCulture;
        return new Row(a.Name,
            a.Neg.ToString("0.0", c) + " … " + a.Pos.ToString("+0.0;-0.0", c), a.Unit);
    }

    /// <summary>Hold-slider drag: if the new pose is not feasible, the
    /// slider is bisected back to the last feasible value, then the
    /// table is recomputed.</summary>
    private void OnHoldChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (!_ready || _clamping || _geometry == null || _legLimits == null) return;
        if (sender is not Slider mover) return;
        int mi = Array.IndexOf(_holds, mover);
        if (mi < 0) return;

        // The candidate starts from the last feasible pose, not from the slider values, so an
        // earlier rejected value on another slider can never leak into the test.
        var candidate = (double[])_lastGoodHold.Clone();
        candidate[mi] = mover.Value;

        if (RigCoverage.IsPoseFeasible(_geometry, _legLimits, candidate))
        {
            _lastGoodHold = candidate;
        }
        else
        {
            // Bisect back toward the last good value.
            double bad = mover.Value;
            double good = _lastGoodHold[mi];
            // Bisection between the last feasible value and the rejected one: each pass halves the
            // gap, so 30 passes shrink a 200 mm span to about 0.0002 mm. Only the moved axis
            // changes; the other five stay at their last good values.
            for (int step = 0; step < 30; step++)
            {
                double mid = 0.5 * (good + bad);
                candidate[mi] = mid;
                if (RigCoverage.IsPoseFeasible(_geometry, _legLimits, candidate)) good = mid;
                else bad = mid;
            }
            // good always holds a feasible value, since it starts at the last accepted one and
            // only moves to tested midpoints, so the slider lands inside reach and can only move
            // back from that edge.
            _lastGoodHold[mi] = good;
            // Setting Value raises ValueChanged again; the flag makes that nested call return at
            // once, so the clamp is not itself tested or bisected.
            _clamping = true;
            mover.Value = _lastGoodHold[mi];
            _clamping = false;
        }
        Recompute();
    }

    /// <summary>Centers all holds (back to the neutral start).</summary>
    private void OnResetHold(object? sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _clamping = true;
        // Guarded so that zeroing one slider is not checked against the other sliders still
        // off-center; the all-zero pose becomes the new last good pose below.
        foreach (var s in _holds) s.Value = 0;
        _clamping = false;
        _lastGoodHold = new double[6];
        Recompute();
    }

    private void ShowEmpty()
    {
        RowsList.ItemsSource = null;
        EmptyText.Text =
            "No kinematic geometry configured (need ≥3 legs with Base/Top points).";
        EmptyText.IsVisible = true;
        NoteText.IsVisible = false;
        HoldPanel.IsVisible = false;
        OptionsPanel.IsVisible = false;
        JointPanel.IsVisible = false;
    }

    private void ShowError(string msg)
    {
        RowsList.ItemsSource = null;
        EmptyText.Text = "Coverage calculation failed: " + msg;
        EmptyText.IsVisible = true;
        NoteText.IsVisible = false;
        HoldPanel.IsVisible = false;
        OptionsPanel.IsVisible = false;
        JointPanel.IsVisible = false;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
