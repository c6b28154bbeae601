/*
 * Holds one leg's editable geometry as observable decimal properties and turns it on demand into a
 * double-based LegDesign. The summary strings and flags start as placeholders or false and are
 * filled by whatever sets them after a solve. The two sealed classes are plain init-only rows: one
 * for the measure table and one for an advisory, with no behaviour of their own.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using TaldaLor.RigLink.Geometry;

namespace Dashboard.ViewModels.Config;

/// <summary>Editable parameters of one leg + its solve summary.</summary>
public partial class DesignerLegVm : ObservableObject
{
    /// <summary>
    /// Zero-based, while Title shows it one-based: Index 0 gives "Leg 1".
    /// </summary>
    public int Index { get; }
    public string Title => $"Leg {Index + 1}";

    [ObservableProperty] private decimal _baseX, _baseY, _baseZ;
    [ObservableProperty] private decimal _topX, _topY, _topZ;
    /// <summary>
    /// Only Body (681) and Stroke (400) get non-zero defaults; every other geometry value starts at
    /// zero.
    /// </summary>
    [ObservableProperty] private decimal _body = 681, _stroke = 400;
    [ObservableProperty] private decimal _axisBase, _axisTop;
    [ObservableProperty] private decimal _coneBase1, _coneBase2, _coneTop1, _coneTop2;

    /// <summary>
    /// NotNull lets nullable analysis treat these as non-null; "—" is shown until a result string
    /// replaces it.
    /// </summary>
    [ObservableProperty, NotNull] private string? _restLen = "—";
    [ObservableProperty, NotNull] private string? _range = "—";
    [ObservableProperty, NotNull] private string? _force = "—";
    [ObservableProperty, NotNull] private string? _swingBase1 = "—";
    [ObservableProperty, NotNull] private string? _swingBase2 = "—";
    [ObservableProperty, NotNull] private string? _swingTop1 = "—";
    [ObservableProperty, NotNull] private string? _swingTop2 = "—";

    [ObservableProperty] private bool _flagged;
    [ObservableProperty] private bool _jointFlagged;

    public DesignerLegVm(int index) => Index = index;

    /// <summary>
    /// Builds a new LegDesign from the current values on each call, casting every decimal to
    /// double, so later edits do not reach an already returned design.
    /// </summary>
    public LegDesign ToDesign() => new()
    {
        Base = new Vec3((double)BaseX, (double)BaseY, (double)BaseZ),
        Top = new Vec3((double)TopX, (double)TopY, (double)TopZ),
        BodyLength = (double)Body,
        Stroke = (double)Stroke,
        AxisBaseDeg = (double)AxisBase, AxisTopDeg = (double)AxisTop,
        ConeBase1Deg = (double)ConeBase1, ConeBase2Deg = (double)ConeBase2,
        ConeTop1Deg = (double)ConeTop1, ConeTop2Deg = (double)ConeTop2,
    };
}

/// <summary>One row of the physical-measure table.</summary>
public sealed class DesignerMeasureVm
{
    public string Joint { get; init; } = "";
    public string BaseXy { get; init; } = "";
    public string BaseZ { get; init; } = "";
    public string BaseEdge { get; init; } = "";
    public string BaseAngleRetr { get; init; } = "";
    public string TopXy { get; init; } = "";
    public string TopZ { get; init; } = "";
    public string TopEdge { get; init; } = "";
}

/// <summary>One unsolvable-solution advisory.</summary>
public sealed class DesignerIssueVm
{
    public string Icon { get; init; } = "";
    public string Message { get; init; } = "";
    /// <summary>
    /// Holds "#888" unless the creator sets a colour.
    /// </summary>
    public string Color { get; init; } = "#888";
}
