/*
 * Runs an editor for a six-leg rig. It turns ring settings and per-leg rows into a RigDesign,
 * hands that to RigDesignerSolver, and writes the result back into the leg rows, the issue and
 * measure lists and the summary texts. Compute first places base and top anchors from the ring
 * modes, optionally resets body and stroke, and suggests joint axes, then calls Recompute.
 * Recompute on its own only re-solves the current rows; it also runs from the constructor, after
 * loading JSON and when the height mode changes. _lastResult holds the latest solve that did not
 * throw, and ShowIn3D and Apply read it. Apply copies the legs into the shared rig tab and
 * actuator rows, while the JSON, clipboard and macro exporters write the same rows out as text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dashboard.Config;
using Dashboard.Services;
using Dashboard.Services.RigView;
using TaldaLor.RigLink.Geometry;

namespace Dashboard.ViewModels.Config;

/// <summary>Design panel: patterns, bounds, legs, height spread, safety checks, in-App 3D.</summary>
public partial class RigDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Rig tab that Apply writes to and seeding reads alignment axes from; it is null through the
    /// parameterless constructor, and then Apply returns at once.
    /// </summary>
    private readonly RigTabViewModel _rig;
    /// <summary>
    /// Actuator rows, indexed like Legs; seeding reads the first six of them and Apply overwrites
    /// them.
    /// </summary>
    private readonly IReadOnlyList<ActuatorVm> _actuators;
    /// <summary>
    /// Latest solve that did not throw; when RigDesignerSolver.Compute fails it keeps its previous
    /// value.
    /// </summary>
    private DesignResult? _lastResult;

    /// <summary>
    /// Entries must match the strings ParseMode switches on; any other text falls back to Pair.
    /// </summary>
    public IReadOnlyList<string> DistributionModes { get; } =
        new[] { "Pair", "Uniform", "Ellipse", "Rectangle", "Free" };

    // ---- base ring ----
    [ObservableProperty] private string _baseMode = "Pair";
    [ObservableProperty] private decimal _baseRadius = 700;
    /// <summary>
    /// Width and depth are passed to the solver both halved as SemiX/SemiY (690 gives 345) and
    /// whole as Width/Depth.
    /// </summary>
    [ObservableProperty] private decimal _baseWidth = 690;
    [ObservableProperty] private decimal _baseDepth = 1100;
    [ObservableProperty] private decimal _baseHalfAngle = 6;
    [ObservableProperty] private decimal _baseOffset;

    // ---- top ring ----
    [ObservableProperty] private string _topMode = "Pair";
    [ObservableProperty] private decimal _topRadius = 400;
    [ObservableProperty] private decimal _topWidth = 650;
    [ObservableProperty] private decimal _topDepth = 420;
    [ObservableProperty] private decimal _topHalfAngle = 54;
    [ObservableProperty] private decimal _topOffset;
    /// <summary>
    /// Applied to both rings after distribution, through RigDesignerSolver.MirrorLeftRight.
    /// </summary>
    [ObservableProperty] private bool _mirror = true;

    /// <summary>
    /// When set, Compute overwrites each leg's Body and Stroke with DefaultBody and DefaultStroke.
    /// </summary>
    [ObservableProperty] private bool _uniformActuators = true;

    /// <summary>
    /// Matched by text in ApplyAxesCore; Manual leaves the per-leg axes untouched and unknown text
    /// acts as Tangential.
    /// </summary>
    public IReadOnlyList<string> AxisPresets { get; } =
        new[] { "Tangential", "Radial", "Pair axis", "Manual" };

    [ObservableProperty] private string _axisPreset = "Tangential";
    /// <summary>
    /// Cone budget that ApplyAxesCore writes to all four cones of each leg; zero or less leaves the
    /// existing cones.
    /// </summary>
    [ObservableProperty] private decimal _defaultCone = 40;
    /// <summary>
    /// Input height when SolveHeightFromLengths is off; otherwise each successful Recompute
    /// overwrites it with the solved height, rounded.
    /// </summary>
    [ObservableProperty] private decimal _platformHeight = 707.5m;
    [ObservableProperty] private decimal _defaultBody = 681;
    [ObservableProperty] private decimal _defaultStroke = 400;

    /// <summary>
    /// Chooses which value is solved: when on, the platform height follows from the leg bodies;
    /// when off, each leg's Body follows from the fixed height.
    /// </summary>
    [ObservableProperty] private bool _solveHeightFromLengths = true;

    /// <summary>
    /// Re-solves at once so the rows switch their input and output roles without waiting for a
    /// Compute.
    /// </summary>
    partial void OnSolveHeightFromLengthsChanged(bool value) => Recompute();

    /// <summary>
    /// When statics are missing and the mass is zero or less, ForcesText asks for a mass.
    /// </summary>
    [ObservableProperty] private decimal _massKg = 220;
    [ObservableProperty] private decimal _cogX;
    [ObservableProperty] private decimal _cogY;
    [ObservableProperty] private decimal _cogZ = 350;
    // Alignment axes — where the rotation axes of the real movement go through the platform (mm).
    [ObservableProperty] private decimal _corPitchFwd;
    [ObservableProperty] private decimal _corPitchUp;
    [ObservableProperty] private decimal _corRollSide;
    [ObservableProperty] private decimal _corRollUp;
    [ObservableProperty] private decimal _corYawSide;
    [ObservableProperty] private decimal _corYawFwd;
    /// <summary>
    /// Divisor for the percentage in ForcesText; at zero or less the percentage is left out.
    /// </summary>
    [ObservableProperty] private decimal _ratedForceN = 1500;
    [ObservableProperty] private decimal _strutRadius = 30;

    /// <summary>
    /// Always six rows, created in the constructor; the solver results and the actuator rows are
    /// matched to them by index.
    /// </summary>
    public ObservableCollection<DesignerLegVm> Legs { get; } = new();
    /// <summary>
    /// Issues and Measures are cleared and rebuilt on every Recompute that does not throw.
    /// </summary>
    public ObservableCollection<DesignerIssueVm> Issues { get; } = new();
    public ObservableCollection<DesignerMeasureVm> Measures { get; } = new();

    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _heightsText = "—";
    [ObservableProperty] private string _statusText = "not computed";
    [ObservableProperty] private string _statusColor = "#888";
    [ObservableProperty] private string _travelText = "—";
    [ObservableProperty] private string _jointsText = "—";
    [ObservableProperty] private string _forcesText = "—";
    /// <summary>
    /// Set to the negation of result.HasError after each solve that does not throw; Apply checks
    /// the same flag again.
    /// </summary>
    [ObservableProperty] private bool _canApply;

    /// <summary>
    /// Leaves rig and actuators null, so seeding uses the built-in layout and Apply does nothing.
    /// </summary>
    public RigDesignerViewModel() : this(null, null)
    {
    }

    public RigDesignerViewModel(RigTabViewModel? rig, IReadOnlyList<ActuatorVm>? actuators)
    {
        _rig = rig!;
        _actuators = actuators!;
        // The six rows must exist before seeding, which writes into them by index.
        for (int i = 0; i < 6; i++) Legs.Add(new DesignerLegVm(i));
        SeedFromConfigOrDefault();
        // The first solve fills the result fields and refreshes the 3D view rather than opening
        // it.
        Recompute(false);
    }

    /// <summary>
    /// Text shown beside Apply, stating why Apply switches the rig type to Custom.
    /// </summary>
    public string ApplyHint =>
        "Apply setzt Rig-Typ Custom (99) — sonst bauen Firmware und Loader die Punkte aus L1..L4 neu und verwerfen den Entwurf.";

    /// <summary>
    /// Null is read as Pair, and so is any text not listed.
    /// </summary>
    private static RingDistribution ParseMode(string? m) => (m ?? "Pair") switch
    {
        "Uniform" => RingDistribution.Uniform,
        "Ellipse" => RingDistribution.EllipticalArc,
        "Rectangle" => RingDistribution.RectangularArc,
        "Free" => RingDistribution.Free,
        _ => RingDistribution.Pair,
    };

    /// <summary>
    /// Places the six base anchors from the base ring settings, rounded to whole units; if
    /// Distribute returns null, the anchors keep their previous values.
    /// </summary>
    private void ApplyBaseDistribution()
    {
        Vec3[]? pts = RigDesignerSolver.Distribute(new RingSpec
        {
            Mode = ParseMode(BaseMode),
            Radius = (double)BaseRadius,
            SemiX = (double)BaseWidth / 2.0,
            SemiY = (double)BaseDepth / 2.0,
            Width = (double)BaseWidth,
            Depth = (double)BaseDepth,
            PairHalfAngleDeg = (double)BaseHalfAngle,
            OffsetDeg = (double)BaseOffset,
        }, 6);
        if (pts is null) return;
        var list = pts.ToList();
        if (Mirror) RigDesignerSolver.MirrorLeftRight(list);
        // The double bound copies only as many points as both lists have.
        for (int i = 0; i < Legs.Count && i < list.Count; i++)
        {
            Legs[i].BaseX = Round(list[i].X);
            Legs[i].BaseY = Round(list[i].Y);
            Legs[i].BaseZ = Round(list[i].Z);
        }
    }

    /// <summary>
    /// Same steps as ApplyBaseDistribution, but from the top ring settings into the top anchors.
    /// </summary>
    private void ApplyTopDistribution()
    {
        Vec3[]? pts = RigDesignerSolver.Distribute(new RingSpec
        {
            Mode = ParseMode(TopMode),
            Radius = (double)TopRadius,
            SemiX = (double)TopWidth / 2.0,
            SemiY = (double)TopDepth / 2.0,
            Width = (double)TopWidth,
            Depth = (double)TopDepth,
            PairHalfAngleDeg = (double)TopHalfAngle,
            OffsetDeg = (double)TopOffset,
        }, 6);
        if (pts is null) return;
        var list = pts.ToList();
        if (Mirror) RigDesignerSolver.MirrorLeftRight(list);
        for (int i = 0; i < Legs.Count && i < list.Count; i++)
        {
            Legs[i].TopX = Round(list[i].X);
            Legs[i].TopY = Round(list[i].Y);
            Legs[i].TopZ = Round(list[i].Z);
        }
    }

    /// <summary>
    /// Resets every leg to the shared body and stroke defaults.
    /// </summary>
    private void ApplyActuatorDefaultsCore()
    {
        foreach (var leg in Legs)
        {
            leg.Body = DefaultBody;
            leg.Stroke = DefaultStroke;
        }
    }

    /// <summary>
    /// Suggests base and top joint axes per leg from the chosen preset, using the anchors already
    /// on the rows, so Compute must call it after both distributions.
    /// </summary>
    private void ApplyAxesCore()
    {
        if (AxisPreset == "Manual") return;
        TaldaLor.RigLink.Geometry.AxisPreset preset;
        switch (AxisPreset)
        {
            case "Radial": preset = TaldaLor.RigLink.Geometry.AxisPreset.Radial; break;
            case "Pair axis": preset = TaldaLor.RigLink.Geometry.AxisPreset.PairAxis; break;
            default: preset = TaldaLor.RigLink.Geometry.AxisPreset.Tangential; break;
        }
        // BuildDesign reads the current rows, including the anchors Compute has just placed.
        var design = BuildDesign();
        var axes = RigDesignerSolver.SuggestAxes(design, preset);
        for (int i = 0; i < Legs.Count && i < axes.Length; i++)
        {
            Legs[i].AxisBase = Round(axes[i].Item1);
            Legs[i].AxisTop = Round(axes[i].Item2);
            // A DefaultCone of zero or less keeps each leg's own cone budgets.
            if (DefaultCone > 0)
            {
                Legs[i].ConeBase1 = DefaultCone;
                Legs[i].ConeBase2 = DefaultCone;
                Legs[i].ConeTop1 = DefaultCone;
                Legs[i].ConeTop2 = DefaultCone;
            }
        }
    }

    /// <summary>
    /// Snapshot of the editor state for the solver: the solve mode follows SolveHeightFromLengths,
    /// decimals become doubles, and one leg entry is added per row in order.
    /// </summary>
    private RigDesign BuildDesign()
    {
        var design = new RigDesign
        {
            PlatformHeight = (double)PlatformHeight,
            Mode = SolveHeightFromLengths ? DesignSolveMode.Lengths : DesignSolveMode.Heights,
            Cor = new CorSet((double)CorPitchFwd, (double)CorPitchUp, (double)CorRollSide,
                              (double)CorRollUp, (double)CorYawSide, (double)CorYawFwd),
            MassKg = (double)MassKg,
            Cog = new Vec3((double)CogX, (double)CogY, (double)CogZ),
            RatedForceN = (double)RatedForceN,
            StrutRadius = (double)StrutRadius,
        };
        foreach (var leg in Legs) design.Legs.Add(leg.ToDesign());
        return design;
    }

    /// <summary>
    /// Full rebuild: anchors, optional actuator defaults, axes, then a solve. The order matters
    /// because the axes are suggested from the anchors placed just before.
    /// </summary>
    [RelayCommand]
    private void Compute()
    {
        ApplyBaseDistribution();
        ApplyTopDistribution();
        if (UniformActuators) ApplyActuatorDefaultsCore();
        ApplyAxesCore();
        Recompute();
    }

    /// <summary>
    /// Solves the current rows without touching anchors or axes, then writes every result field
    /// back.
    /// </summary>
    private void Recompute(bool pushToView = false)
    {
        var design = BuildDesign();
        DesignResult result;
        // On an exception only the status changes; _lastResult, the leg rows, both lists and
        // CanApply keep their values from the last solve that did not throw.
        try { result = RigDesignerSolver.Compute(design); }
        catch (Exception ex)
        {
            StatusText = "compute failed: " + ex.Message;
            StatusColor = "#e24b4a";
            return;
        }
        _lastResult = result;

        // In lengths mode the height is an output and overwrites the input field.
        if (SolveHeightFromLengths)
            PlatformHeight = Round(result.Height);

        // Rows beyond the solver's rest-length count keep their old values.
        for (int i = 0; i < Legs.Count && i < result.RestLengths.Length; i++)
        {
            var leg = Legs[i];
            leg.RestLen = result.RestLengths[i].ToString("0", CultureInfo.InvariantCulture);
            // In heights mode the body length is the output, rounded like the height.
            if (!SolveHeightFromLengths) leg.Body = Round(result.BodyLengths[i]);
            // Shows the solver's leg limits with an en dash, for example 681–1081.
            leg.Range = $"{result.LegMin[i]:0}–{result.LegMax[i]:0}";
            // Shown as a dash when statics are missing or hold fewer forces than there are legs.
            leg.Force = result.Statics != null && i < result.Statics.Forces.Length
                ? result.Statics.Forces[i].ToString("0", CultureInfo.InvariantCulture)
                : "—";

            var jc = result.JointCones;
            if (jc != null && i < jc.Count)
            {
                var j = jc[i];
                leg.SwingBase1 = Rng(j.Base1);
                leg.SwingBase2 = Rng(j.Base2);
                leg.SwingTop1 = Rng(j.Top1);
                leg.SwingTop2 = Rng(j.Top2);
                // The leg is flagged when any of its four swings peaks above its cone budget; a
                // budget of zero skips that check (see Over).
                leg.JointFlagged = Over(j.Base1, (double)leg.ConeBase1)
                                   || Over(j.Base2, (double)leg.ConeBase2)
                                   || Over(j.Top1, (double)leg.ConeTop1)
                                   || Over(j.Top2, (double)leg.ConeTop2);
            }
            else
            {
                leg.SwingBase1 = leg.SwingBase2 = leg.SwingTop1 = leg.SwingTop2 = "—";
                leg.JointFlagged = false;
            }

            // Half-unit tolerance: with LegMin 681, a rest length of 680.6 passes and 680.4 flags
            // the leg.
            leg.Flagged = result.RestLengths[i] < result.LegMin[i] - 0.5
                          || result.RestLengths[i] > result.LegMax[i] + 0.5;
        }

        Issues.Clear();
        foreach (var d in result.Issues)
        {
            // StatusText and StatusColor later find warnings by this colour literal, so the two
            // literals must stay equal.
            Issues.Add(new DesignerIssueVm
            {
                Icon = d.Level == IssueLevel.Error ? "✖" : d.Level == IssueLevel.Warning ? "⚠" : "✓",
                Message = d.Message,
                Color = d.Level == IssueLevel.Error ? "#e24b4a" : d.Level == IssueLevel.Warning ? "#ba7517" : "#1d9e75",
            });
        }

        // Per-leg measuring report: the two anchors, the leg's elevation angle at the retracted
        // height and the edge distances.
        Measures.Clear();
        // A NaN retracted height leaves every angle NaN, and the table shows a dash.
        double retracted = result.RetractedHeight;
        var measures = result.Measures;
        if (measures != null)
            for (int i = 0; i < measures.Count && i < Legs.Count; i++)
            {
                var m = measures[i];
                var leg = Legs[i];
                double angleRetr = double.NaN;
                if (!double.IsNaN(retracted))
                {
                    // Elevation from horizontal, for example: dx 300 and dy 400 give a run of 500;
                    // TopZ 0 lifted by a retracted height of 500 over BaseZ 0 gives a rise of 500,
                    // so Atan2 yields 45.0°.
                    double dx = (double)(leg.TopX - leg.BaseX), dy = (double)(leg.TopY - leg.BaseY);
                    double upTop = (double)leg.TopZ + retracted;
                    double dzv = upTop - (double)leg.BaseZ;
                    double ax = Math.Sqrt(dx * dx + dy * dy);
                    angleRetr = Math.Atan2(dzv, ax) * 180.0 / Math.PI;
                }
                Measures.Add(new DesignerMeasureVm
                {
                    Joint = $"{m.Leg + 1}",
                    BaseXy = $"{leg.BaseX:0}, {leg.BaseY:0}",
                    BaseZ = $"{leg.BaseZ:0}",
                    BaseEdge = m.BaseEdge.ToString("0", CultureInfo.InvariantCulture),
                    BaseAngleRetr = double.IsNaN(angleRetr) ? "—" : angleRetr.ToString("0.0", CultureInfo.InvariantCulture) + "°",
                    TopXy = $"{leg.TopX:0}, {leg.TopY:0}",
                    TopZ = $"{leg.TopZ:0}",
                    TopEdge = m.TopEdge.ToString("0", CultureInfo.InvariantCulture),
                });
            }

        // Empty rest-length arrays show 0–0 instead of throwing from Min and Max.
        Summary = $"H {result.Height:0} · legs {(result.RestLengths.Length > 0 ? result.RestLengths.Min() : 0):0}–{(result.RestLengths.Length > 0 ? result.RestLengths.Max() : 0):0} · spread {result.HeightSpread:0.0}";

        // Needs both end heights; the middle value is the solved height.
        HeightsText = double.IsNaN(result.RetractedHeight) || double.IsNaN(result.ExtendedHeight)
            ? "—"
            : $"retracted {result.RetractedHeight:0}  ·  mid {result.Height:0}  ·  extended {result.ExtendedHeight:0} mm";

        // Each axis shows the smaller of its two directions as one symmetric figure: Neg -120 and
        // Pos 150 in mm give ±120mm; other units get one decimal.
        TravelText = result.Travel is null
            ? "—"
            : string.Join("  ", result.Travel.Select(a => a.Name + " " +
                (a.Unit == "mm"
                    ? $"±{Math.Min(Math.Abs(a.Neg), a.Pos):0}"
                    : $"±{Math.Min(Math.Abs(a.Neg), a.Pos):0.0}") + a.Unit));

        JointsText = result.JointCones == null
            ? "—"
            : string.Join("   ", result.JointCones.Select(j =>
                $"L{j.Leg + 1} base a1 {Rng(j.Base1)} a2 {Rng(j.Base2)} · top a1 {Rng(j.Top1)} a2 {Rng(j.Top2)}"));

        var stat = result.Statics;
        if (stat != null)
        {
            // Peak absolute strut force, or zero for an empty array; with a peak of 900 and a
            // rating of 1500 the text reads peak 900 N (60 %) · stable.
            double peak = stat.Forces.Select(Math.Abs).DefaultIfEmpty(0).Max();
            ForcesText = stat.Stable
                ? $"peak {peak:0} N{(RatedForceN > 0 ? $" ({100.0 * peak / (double)RatedForceN:0} %)" : "")} · stable"
                : "singular — platform not held";
        }
        else ForcesText = MassKg > 0 ? "—" : "enter mass to compute";

        bool hasError = result.HasError;
        CanApply = !hasError;
        // Warnings are detected by issue colour, not by issue level.
        StatusText = hasError
            ? "errors — fix before apply"
            : (Issues.Any(i => i.Color == "#ba7517") ? "computed with warnings" : "OK");
        StatusColor = hasError ? "#e24b4a"
            : (Issues.Any(i => i.Color == "#ba7517") ? "#ba7517" : "#1d9e75");

        // The 3D frame needs a rest length for every leg and at least three legs.
        if (result.RestLengths.Length == design.Legs.Count && design.Legs.Count >= 3)
        {
            try
            {
                string frameJson = RigDesignerSolver.FrameJson(design, result, null);
                // When pushToView is true the view is opened; otherwise the frame is sent to
                // refresh it.
                if (pushToView) RigViewLauncher.ShowFrame(frameJson);
                else RigViewLauncher.RefreshFrame(frameJson);
            }
            catch (Exception ex) { DebugLog.Instance.Write("RigDesigner show failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Opens the 3D view with the current rows and the last result; does nothing until a solve has
    /// given at least three rest lengths.
    /// </summary>
    [RelayCommand]
    private void ShowIn3D()
    {
        if (_lastResult == null || _lastResult.RestLengths.Length < 3) return;
        var design = BuildDesign();
        try { RigViewLauncher.ShowFrame(RigDesignerSolver.FrameJson(design, _lastResult, null)); }
        catch (Exception ex) { DebugLog.Instance.Write("RigDesigner show failed: " + ex.Message); }
    }

    [RelayCommand]
    private void Apply()
    {
        // Needs both targets and an error-free last result; otherwise it returns without raising
        // Applied.
        if (_rig == null || _actuators == null || _lastResult == null || _lastResult.HasError) return;

        // Rig type Custom, for the reason ApplyHint gives, and orientation 0 go with the explicit
        // points written below.
        _rig.SelectedRigType = RigTypes.Option(RigType.Custom);
        _rig.XyOrientation = 0;
        _rig.CorPitchFwd = CorPitchFwd;
        _rig.CorPitchUp = CorPitchUp;
        _rig.CorRollSide = CorRollSide;
        _rig.CorRollUp = CorRollUp;
        _rig.CorYawSide = CorYawSide;
        _rig.CorYawFwd = CorYawFwd;

        for (int i = 0; i < _actuators.Count && i < Legs.Count; i++)
        {
            var a = _actuators[i];
            var d = Legs[i];
            // Each applied leg becomes a kinematic linear actuator.
            a.ActType = ActuatorVm.ActTypeOptions.First(o => o.Value == ActuatorType.Linear);
            a.IsKinematic = true;
            a.BaseX = d.BaseX;
            a.BaseY = d.BaseY;
            a.BaseZ = d.BaseZ;
            a.TopX = d.TopX;
            a.TopY = d.TopY;
            a.TopZ = d.TopZ;
            // The middle position is the solved rest length and the half range is half the stroke
            // (stroke 400 gives 200); SeedFromConfigOrDefault reverses this as Body = MiddlePos −
            // HalfRange.
            a.MiddlePos = Round(_lastResult.RestLengths[i]);
            a.HalfRange = Round((double)d.Stroke / 2.0);
            a.MountAngle = d.AxisBase;
            a.CollAxisBase = d.AxisBase;
            a.CollAxisTop = d.AxisTop;
            // Collision cones take the larger of each end's two budgets, for example 40 and 35
            // give 40.
            a.CollConeBase = Max(d.ConeBase1, d.ConeBase2);
            a.CollConeTop = Max(d.ConeTop1, d.ConeTop2);
        }
        // Raised only after every row has been written.
        Applied?.Invoke();
    }
    /// <summary>
    /// Builds the text of a Python macro that draws the base and top joints, the arms and both
    /// rings; values come straight from the rows, not from the last result.
    /// </summary>
    public string ToFreeCadMacro()
    {
        // Uses invariant culture and at most three decimals: 12.0 prints 12 and 707.5 prints
        // 707.5.
        string F(decimal v) => ((double)v).ToString("0.###", CultureInfo.InvariantCulture);
        // Top Z is relative to the platform, so the height is added: TopZ 0 with height 707.5
        // prints 707.5.
        string FZ(decimal z) => ((double)z + (double)PlatformHeight).ToString("0.###", CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        sb.AppendLine("# TaldaLor - RIG design skeleton (base/top joints + connecting lines)");
        sb.AppendLine("# FreeCAD 1.1 macro. Run in FreeCAD: Macro -> Macros... -> select -> Execute.");
        sb.AppendLine("# Units mm, Z-up (X=sway right, Y=surge front, Z=up) - matches FreeCAD 1:1.");
        sb.AppendLine("import FreeCAD as App");
        sb.AppendLine("import Part");
        sb.AppendLine();
        sb.AppendLine("doc = App.newDocument(\"RigDesign\")");
        sb.AppendLine("GUI = App.GuiUp");
        sb.AppendLine();
        sb.Append("base = [");
        // The trailing comma after the last vector is valid in a Python list.
        foreach (var leg in Legs) sb.Append($"App.Vector({F(leg.BaseX)}, {F(leg.BaseY)}, {F(leg.BaseZ)}), ");
        sb.AppendLine("]");
        sb.Append("top = [");
        foreach (var leg in Legs) sb.Append($"App.Vector({F(leg.TopX)}, {F(leg.TopY)}, {FZ(leg.TopZ)}), ");
        sb.AppendLine("]");
        sb.AppendLine();
        sb.AppendLine("def _pt(name, p, col):");
        sb.AppendLine("    o = doc.addObject(\"Part::Feature\", name); o.Shape = Part.Vertex(p)");
        sb.AppendLine("    if GUI: o.ViewObject.PointSize = 8; o.ViewObject.PointColor = col");
        sb.AppendLine("    return o");
        sb.AppendLine("def _ln(name, a, b, col, w=2):");
        sb.AppendLine("    o = doc.addObject(\"Part::Feature\", name); o.Shape = Part.makeLine(a, b)");
        sb.AppendLine("    if GUI: o.ViewObject.LineWidth = w; o.ViewObject.LineColor = col");
        sb.AppendLine("    return o");
        sb.AppendLine("def _ring(name, pts, col):");
        // Repeating the first point closes the ring.
        sb.AppendLine("    o = doc.addObject(\"Part::Feature\", name); o.Shape = Part.makePolygon(pts + [pts[0]])");
        sb.AppendLine("    if GUI: o.ViewObject.LineWidth = 2; o.ViewObject.LineColor = col");
        sb.AppendLine("    return o");
        sb.AppendLine();
        sb.AppendLine("GREY=(0.68,0.68,0.68); RED=(1.0,0.23,0.19); ARM=(0.85,0.85,0.85); BASECOL=(0.55,0.55,0.55)");
        sb.AppendLine("for i,p in enumerate(base): _pt(\"Base%d\"%(i+1), p, GREY)");
        sb.AppendLine("for i,p in enumerate(top):  _pt(\"Top%d\"%(i+1),  p, RED)");
        sb.AppendLine("for i in range(len(base)):   _ln(\"Arm%d\"%(i+1), base[i], top[i], ARM, 3)");
        sb.AppendLine("_ring(\"BaseRing\", base, BASECOL)");
        sb.AppendLine("_ring(\"TopRing\",  top,  RED)");
        sb.AppendLine();
        sb.AppendLine("doc.recompute()");
        sb.AppendLine("if GUI:");
        sb.AppendLine("    import FreeCADGui as Gui");
        sb.AppendLine("    Gui.activeDocument().activeView().viewIsometric()");
        sb.AppendLine("    Gui.SendMsgToActiveView(\"ViewFit\")");
        return sb.ToString();
    }

    /// <summary>
    /// Raised by Apply after the rig and actuator rows have been updated.
    /// </summary>
    public event Action? Applied;

    /// <summary>
    /// Builds a tab-separated table of the rows plus the summary and passes it to CopyRequested;
    /// with no subscriber, nothing is copied.
    /// </summary>
    [RelayCommand]
    private void Copy()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Leg\tBaseX\tBaseY\tBaseZ\tTopX\tTopY\tTopZ\tBody\tStroke\tRestLen\tForce");
        // Unlike the exporters, this interpolation formats decimals with the current culture, so
        // the decimal separator follows the system setting.
        foreach (var leg in Legs)
            sb.AppendLine($"{leg.Index + 1}\t{leg.BaseX}\t{leg.BaseY}\t{leg.BaseZ}\t{leg.TopX}\t{leg.TopY}\t{leg.TopZ}\t{leg.Body}\t{leg.Stroke}\t{leg.RestLen}\t{leg.Force}");
        sb.AppendLine();
        sb.AppendLine(Summary);
        CopyRequested?.Invoke(sb.ToString());
    }

    /// <summary>
    /// Receives the table text built by Copy.
    /// </summary>
    public event Action<string>? CopyRequested;

    /// <summary>
    /// Writes the current inputs as compact JSON with the keys LoadDesignJson reads; ring modes,
    /// presets and solved values are not stored.
    /// </summary>
    public string ToDesignJson()
    {
        // Invariant culture keeps a dot as the decimal separator, as JSON requires.
        static string N(decimal v) => ((double)v).ToString(CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        sb.Append("{\"platformHeight\":").Append(N(PlatformHeight));
        sb.Append(",\"massKg\":").Append(N(MassKg));
        sb.Append(",\"cog\":[").Append(N(CogX)).Append(',').Append(N(CogY)).Append(',').Append(N(CogZ)).Append(']');
        sb.Append(",\"corAxes\":[").Append(N(CorPitchFwd)).Append(',').Append(N(CorPitchUp)).Append(',').Append(N(CorRollSide)).Append(',').Append(N(CorRollUp)).Append(',').Append(N(CorYawSide)).Append(',').Append(N(CorYawFwd)).Append(']');
        sb.Append(",\"ratedForceN\":").Append(N(RatedForceN));
        sb.Append(",\"strutRadius\":").Append(N(StrutRadius));
        sb.Append(",\"solveHeightFromLengths\":").Append(SolveHeightFromLengths ? "true" : "false");
        sb.Append(",\"legs\":[");
        for (int i = 0; i < Legs.Count; i++)
        {
            var leg = Legs[i];
            // A comma goes before every leg except the first.
            if (i > 0) sb.Append(',');
            sb.Append("{\"base\":[").Append(N(leg.BaseX)).Append(',').Append(N(leg.BaseY)).Append(',').Append(N(leg.BaseZ)).Append("],\"top\":[").Append(N(leg.TopX)).Append(',').Append(N(leg.TopY)).Append(',').Append(N(leg.TopZ)).Append("],\"body\":").Append(N(leg.Body)).Append(",\"stroke\":").Append(N(leg.Stroke)).Append(",\"axisBase\":").Append(N(leg.AxisBase)).Append(",\"axisTop\":").Append(N(leg.AxisTop)).Append(",\"coneBase1\":").Append(N(leg.ConeBase1)).Append(",\"coneBase2\":").Append(N(leg.ConeBase2)).Append(",\"coneTop1\":").Append(N(leg.ConeTop1)).Append(",\"coneTop2\":").Append(N(leg.ConeTop2)).Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Reads JSON in the ToDesignJson layout into the editor and re-solves. It returns false on any
    /// exception, such as a non-numeric array entry, and fields assigned before that point stay
    /// changed.
    /// </summary>
    public bool LoadDesignJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing or non-numeric keys keep the current value.
            decimal Get(string name, decimal fallback)
            {
                if (root.TryGetProperty(name, out var el) && el.TryGetDouble(out var d)) return (decimal)d;
                return fallback;
            }
            PlatformHeight = Get("platformHeight", PlatformHeight);
            MassKg = Get("massKg", MassKg);
            RatedForceN = Get("ratedForceN", RatedForceN);
            StrutRadius = Get("strutRadius", StrutRadius);
            if (root.TryGetProperty("cog", out var cog) && cog.GetArrayLength() >= 3)
            {
                CogX = (decimal)cog[0].GetDouble();
                CogY = (decimal)cog[1].GetDouble();
                CogZ = (decimal)cog[2].GetDouble();
            }
            if (root.TryGetProperty("corAxes", out var cor) && cor.GetArrayLength() >= 6)
            {
                CorPitchFwd = (decimal)cor[0].GetDouble();
                CorPitchUp = (decimal)cor[1].GetDouble();
                CorRollSide = (decimal)cor[2].GetDouble();
                CorRollUp = (decimal)cor[3].GetDouble();
                CorYawSide = (decimal)cor[4].GetDouble();
                CorYawFwd = (decimal)cor[5].GetDouble();
            }
            else if (root.TryGetProperty("cor", out var legacyCor) && legacyCor.GetArrayLength() >= 3)
            {
                decimal side = (decimal)legacyCor[0].GetDouble();
                decimal fwdL = (decimal)legacyCor[1].GetDouble();
                decimal upL = (decimal)legacyCor[2].GetDouble();
                CorPitchFwd = fwdL;
                CorPitchUp = upL;
                CorRollSide = side;
                CorRollUp = upL;
                CorYawSide = side;
                CorYawFwd = fwdL;
            }
            // A changed value already triggers a Recompute through
            // OnSolveHeightFromLengthsChanged, before the final one below.
            if (root.TryGetProperty("solveHeightFromLengths", out var sf))
                SolveHeightFromLengths = sf.GetBoolean();
            if (root.TryGetProperty("legs", out var legs) && legs.ValueKind == JsonValueKind.Array)
            {
                int i = 0;
                foreach (var le in legs.EnumerateArray())
                {
                    // Extra legs are ignored; with fewer than six, the remaining rows keep their
                    // values.
                    if (i >= Legs.Count) break;
                    var d = Legs[i++];
                    decimal GetL(string name, decimal fb)
                    { if (le.TryGetProperty(name, out var el) && el.TryGetDouble(out var v)) return (decimal)v; return fb; }
                    if (le.TryGetProperty("base", out var b) && b.GetArrayLength() >= 3) { d.BaseX = (decimal)b[0].GetDouble(); d.BaseY = (decimal)b[1].GetDouble(); d.BaseZ = (decimal)b[2].GetDouble(); }
                    if (le.TryGetProperty("top", out var tt) && tt.GetArrayLength() >= 3) { d.TopX = (decimal)tt[0].GetDouble(); d.TopY = (decimal)tt[1].GetDouble(); d.TopZ = (decimal)tt[2].GetDouble(); }
                    d.Body = GetL("body", d.Body);
                    d.Stroke = GetL("stroke", d.Stroke);
                    d.AxisBase = GetL("axisBase", d.AxisBase);
                    d.AxisTop = GetL("axisTop", d.AxisTop);
                    d.ConeBase1 = GetL("coneBase1", d.ConeBase1);
                    d.ConeBase2 = GetL("coneBase2", d.ConeBase2);
                    d.ConeTop1 = GetL("coneTop1", d.ConeTop1);
                    d.ConeTop2 = GetL("coneTop2", d.ConeTop2);
                }
            }
            // Manual makes a later Compute keep the loaded axes; both rings are marked Free.
            BaseMode = "Free";
            TopMode = "Free";
            AxisPreset = "Manual";
            Recompute();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Seeds the rows from the existing actuator config when there are at least six actuator rows
    /// and any of the first six has a non-zero BaseX or TopX; otherwise it uses the built-in
    /// layout.
    /// </summary>
    private void SeedFromConfigOrDefault()
    {
        if (_actuators is { Count: >= 6 } && _actuators.Take(6).Any(a => a.BaseX != 0 || a.TopX != 0))
        {
            BaseMode = "Free";
            TopMode = "Free";
            for (int i = 0; i < 6; i++)
            {
                var a = _actuators[i];
                var d = Legs[i];
                d.BaseX = a.BaseX;
                d.BaseY = a.BaseY;
                d.BaseZ = a.BaseZ;
                d.TopX = a.TopX;
                d.TopY = a.TopY;
                d.TopZ = a.TopZ;
                // Inverse of Apply: MiddlePos 881 with HalfRange 200 gives Body 681 and Stroke
                // 400; zero values keep the defaults.
                if (a.MiddlePos > 0) d.Body = a.MiddlePos - a.HalfRange;
                if (a.HalfRange > 0) d.Stroke = a.HalfRange * 2;
                d.AxisBase = a.CollAxisBase;
                d.AxisTop = a.CollAxisTop;
                // Both cones of each end get the single collision cone, because the actuator row
                // stores one per end.
                d.ConeBase1 = d.ConeBase2 = a.CollConeBase;
                d.ConeTop1 = d.ConeTop2 = a.CollConeTop;
            }
            if (_rig != null)
            {
                CorPitchFwd = _rig.CorPitchFwd;
                CorPitchUp = _rig.CorPitchUp;
                CorRollSide = _rig.CorRollSide;
                CorRollUp = _rig.CorRollUp;
                CorYawSide = _rig.CorYawSide;
                CorYawFwd = _rig.CorYawFwd;
            }
            return;
        }
        SeedJalneraDefault();
    }

    /// <summary>
    /// Fixed six-leg layout with every Z at zero, the default body, stroke and cone, and one axis
    /// angle shared by each pair of legs.
    /// </summary>
    private void SeedJalneraDefault()
    {
        BaseMode = "Free";
        TopMode = "Free";
        int[,] baseXY =
        {
            { 73, 696 },
            { 640, -284 },
            { 567, -411 },
            { -567, -411 },
            { -640, -284 },
            { -73, 696 }
        };
        int[,] topXY =
        {
            { 316, 245 },
            { 370, 152 },
            { 54, -397 },
            { -54, -397 },
            { -370, 152 },
            { -316, 245 }
        };
        int[] pairAngles = { 0, 0, 120, 120, 240, 240 };
        for (int i = 0; i < 6 && i < Legs.Count; i++)
        {
            var leg = Legs[i];
            leg.BaseX = baseXY[i, 0];
            leg.BaseY = baseXY[i, 1];
            leg.BaseZ = 0;
            leg.TopX = topXY[i, 0];
            leg.TopY = topXY[i, 1];
            leg.TopZ = 0;
            leg.Body = DefaultBody;
            leg.Stroke = DefaultStroke;
            leg.AxisBase = pairAngles[i];
            leg.AxisTop = pairAngles[i];
            leg.ConeBase1 = leg.ConeBase2 = DefaultCone;
            leg.ConeTop1 = leg.ConeTop2 = DefaultCone;
        }
    }

    /// <summary>
    /// Math.Round's default rounds halves to even: 12.5 gives 12 and 13.5 gives 14.
    /// </summary>
    private static decimal Round(double v) => (decimal)Math.Round(v);
    /// <summary>
    /// Formats a swing range as min…max degrees, rounded to whole degrees.
    /// </summary>
    private static string Rng(JointAxisRange r) => $"{r.Min:0}…{r.Max:0}°";
    /// <summary>
    /// Flags only when the budget is positive: a peak of 42 against a budget of 40 gives true, and
    /// any peak against a budget of 0 gives false.
    /// </summary>
    private static bool Over(JointAxisRange r, double budget) => budget > 0 && r.Peak > budget;
    private static decimal Max(decimal a, decimal b) => a > b ? a : b;
}
