namespace TaldaLor.RigLink.Geometry;


/// <summary>
/// One leg's hard points: base site on the floor, top attachment on the platform, and the
/// body length and stroke that form its length window.
/// </summary>
public sealed class LegDesign
{
    /// <summary>
    /// Base is the floor site and Top the platform attachment point.
    /// </summary>
    public Vec3 Base { get; set; }
    public Vec3 Top { get; set; }
    /// <summary>
    /// BodyLength is the fully retracted length, and Stroke is added on top of it.
    /// </summary>
    public double BodyLength { get; set; }
    public double Stroke { get; set; }

    /// <summary>
    /// Per-joint rest-axis adjustments (deg): <see cref="AxisBaseDeg"/> for the base joint,
    /// <see cref="AxisTopDeg"/> for the top joint.
    /// </summary>
    public double AxisBaseDeg { get; set; }
    /// <summary>
    /// Adjusts the top joint's rest axis, just as AxisBaseDeg does for the base joint.
    /// </summary>
    public double AxisTopDeg { get; set; }

    /// <summary>
    /// Per-joint cone budgets (deg); see <see cref="HasConeBudget"/>.
    /// </summary>
    public double ConeBase1Deg { get; set; }
    /// <summary>
    /// Second cone budget for the base joint.
    /// </summary>
    public double ConeBase2Deg { get; set; }
    /// <summary>
    /// First cone budget for the top joint.
    /// </summary>
    public double ConeTop1Deg { get; set; }
    /// <summary>
    /// Second cone budget for the top joint.
    /// </summary>
    public double ConeTop2Deg { get; set; }

    /// <summary>
    /// Any single positive cone is enough; zero or negative values all mean no budget on that
    /// joint.
    /// </summary>
    public bool HasConeBudget =>
        ConeBase1Deg > 0.0 || ConeBase2Deg > 0.0 || ConeTop1Deg > 0.0 || ConeTop2Deg > 0.0;

    /// <summary>
    /// Length at rest: the body length plus half the stroke.
    /// </summary>
    public double RestLength => BodyLength + Stroke / 2.0;

    /// <summary><see cref="BodyLength"/> — the two form the stroke window.</summary>
    public double MinLength => BodyLength;

    /// <summary>Full stroke end, <c>BodyLength + Stroke</c>.</summary>
    public double MaxLength => BodyLength + Stroke;
}
