using System.Globalization;
using System.Text;

namespace TaldaLor.RigLink.Geometry;

/// <summary>Serializes a <see cref="RigFrame"/> to the UI's JSON.</summary>
public static class RigFrameJson
{
    /// <summary>
    /// Serialize the frame. Optional fields that are not set are omitted from the payload.
    /// </summary>
    public static string Serialize(RigFrame f)
    {
        // Capacity 512 is only a starting size; the builder grows as needed for larger rigs.
        var sb = new StringBuilder(512);
        sb.Append('{');
        // Every field before restHeight is always written, so each Append there ends with a comma;
        // optional fields after it instead lead with their own comma.
        Arr3(sb, "base", f.Base); sb.Append(',');
        Arr3(sb, "platform", f.Platform); sb.Append(',');
        sb.Append("\"cor\":"); Vec(sb, f.Cor); sb.Append(',');
        sb.Append("\"corRoll\":"); Vec(sb, f.CorRollWorld); sb.Append(',');
        sb.Append("\"corYaw\":"); Vec(sb, f.CorYawWorld); sb.Append(',');
        sb.Append("\"corAxes\":[")
          .Append(Num(f.CorAxes.PitchY)).Append(',')
          .Append(Num(f.CorAxes.PitchZ)).Append(',')
          .Append(Num(f.CorAxes.RollX)).Append(',')
          .Append(Num(f.CorAxes.RollZ)).Append(',')
          .Append(Num(f.CorAxes.YawX)).Append(',')
          .Append(Num(f.CorAxes.YawY)).Append("],");
        ArrNum(sb, "legLengths", f.LegLengths); sb.Append(',');
        sb.Append("\"restHeight\":").Append(Num(f.RestHeight));
        // Integer code is written with the invariant culture so the digits never pick up locale
        // formatting.
        sb.Append(",\"rigType\":").Append(f.RigTypeCode.ToString(CultureInfo.InvariantCulture));
        // Only wireframe is signalled; the viewer gets no viewMode key for any other mode.
        if (f.Wireframe) sb.Append(",\"viewMode\":\"wireframe\"");
        // JointAxesJson writes its own leading comma, unlike the optional arrays below.
        if (f.JointAxes != null) JointAxesJson(sb, f.JointAxes);
        if (f.Rot != null) { sb.Append(','); ArrNum(sb, "rot", f.Rot); }
        if (f.LegMin != null) { sb.Append(','); ArrNum(sb, "legMin", f.LegMin); }
        if (f.LegMax != null) { sb.Append(','); ArrNum(sb, "legMax", f.LegMax); }
        if (f.Coverage != null)
        {
            sb.Append(",\"coverage\":[");
            // An empty coverage list still emits "coverage":[].
            for (int i = 0; i < f.Coverage.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"neg\":").Append(Num(f.Coverage[i].Neg))
                  .Append(",\"pos\":").Append(Num(f.Coverage[i].Pos)).Append('}');
            }
            sb.Append(']');
        }
        if (f.Kinds != null) { sb.Append(','); ArrStr(sb, "actTypes", f.Kinds); }
        if (f.BodyLens != null) { sb.Append(','); ArrNum(sb, "bodyLens", f.BodyLens); }
        if (f.Crank != null) { sb.Append(','); ArrNum(sb, "crank", f.Crank); }
        if (f.Rod != null) { sb.Append(','); ArrNum(sb, "rod", f.Rod); }
        if (f.Horn != null) { sb.Append(','); Arr3(sb, "horn", f.Horn); }
        if (f.Up != null) { sb.Append(','); Arr3(sb, "up", f.Up); }
        if (f.DemoAmp != null) { sb.Append(','); ArrNum(sb, "demoAmp", f.DemoAmp); }
        // Stage fields are written only for a positive height; zero or negative skips pivot and
        // all three stage lists, even if they are set.
        if (f.StageHeight > 0)
        {
            sb.Append(",\"stageH\":").Append(Num(f.StageHeight));
            sb.Append(",\"pivot\":"); Vec(sb, f.StagePivot);
            if (f.StageFootprint != null) { sb.Append(','); ArrNum(sb, "stageFp", f.StageFootprint); }
            if (f.StageFixed != null) { sb.Append(','); Arr3(sb, "stageFix", f.StageFixed); }
            if (f.StageMoving != null) { sb.Append(','); Arr3(sb, "stageMov", f.StageMoving); }
        }
        // corRest goes out only with collision settings, since it is written inside this branch.
        if (f.Collision != null)
        {
            sb.Append(",\"corRest\":"); Vec(sb, f.CorRest); sb.Append(',');
            CollisionJson(sb, f.Collision);
        }
        sb.Append('}');
        return sb.ToString();
    }

    static void CollisionJson(StringBuilder sb, RigCollision c)
    {
        // No leading comma here; the caller appends it after corRest.
        sb.Append("\"collision\":{\"enable\":").Append(c.Enable ? "true" : "false");
        if (c.Legs != null)
        {
            sb.Append(",\"legs\":[");
            for (int i = 0; i < c.Legs.Count; i++)
            {
                var l = c.Legs[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"jointLimit\":").Append(l.JointLimit ? "true" : "false")
                    .Append(",\"coneBase\":").Append(Num(l.ConeBaseDeg))
                    .Append(",\"coneTop\":").Append(Num(l.ConeTopDeg))
                    .Append(",\"axisBase\":").Append(Num(l.AxisBaseDeg))
                    .Append(",\"axisTop\":").Append(Num(l.AxisTopDeg))
                    .Append(",\"capsule\":").Append(l.CapsuleEnable ? "true" : "false")
                    .Append(",\"radius\":").Append(Num(l.Radius))
                    .Append('}');
            }
            sb.Append(']');
        }
        if (c.Boxes != null)
        {
            sb.Append(",\"boxes\":[");
            for (int i = 0; i < c.Boxes.Count; i++)
            {
                var b = c.Boxes[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"enable\":").Append(b.Enable ? "true" : "false").Append(",\"c\":");
                Vec(sb, b.Center); sb.Append(",\"h\":[")
                    .Append(Num(b.Hx)).Append(',').Append(Num(b.Hy)).Append(',').Append(Num(b.Hz)).Append(']')
                    .Append(",\"yaw\":").Append(Num(b.YawDeg)).Append('}');
            }
            sb.Append(']');
        }
        sb.Append('}');
    }

    static void JointAxesJson(StringBuilder sb, IReadOnlyList<JointVis> j)
    {
        sb.Append(",\"jointAxes\":[");
        for (int i = 0; i < j.Count; i++)
        {
            var v = j[i];
            if (i > 0) sb.Append(',');
            sb.Append("{\"bA1\":"); Vec(sb, v.BaseAxis1);
            sb.Append(",\"bA2\":"); Vec(sb, v.BaseAxis2);
            sb.Append(','); Range(sb, "bR1", v.BaseSwing1);
            sb.Append(','); Range(sb, "bR2", v.BaseSwing2);
            sb.Append(",\"tA1\":"); Vec(sb, v.TopAxis1);
            sb.Append(",\"tA2\":"); Vec(sb, v.TopAxis2);
            sb.Append(','); Range(sb, "tR1", v.TopSwing1);
            sb.Append(','); Range(sb, "tR2", v.TopSwing2);
            sb.Append('}');
        }
        sb.Append(']');
    }

    static void Range(StringBuilder sb, string key, JointAxisRange r)
        => sb.Append('"').Append(key).Append("\":[")
             .Append(Num(r.Min)).Append(',').Append(Num(r.Max)).Append(']');

    /// <summary>
    /// Rounds to at most three decimals and drops trailing zeros: 1.23456 gives "1.235", 2.0 gives
    /// "2". NaN and infinity would produce non-numeric JSON text.
    /// </summary>
    static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    static void Vec(StringBuilder sb, Vec3 v)
        => sb.Append('[').Append(Num(v.X)).Append(',').Append(Num(v.Y)).Append(',').Append(Num(v.Z)).Append(']');

    /// <summary>
    /// Keys are written without escaping, so callers pass fixed literal names.
    /// </summary>
    static void Arr3(StringBuilder sb, string key, IReadOnlyList<Vec3> a)
    {
        sb.Append('"').Append(key).Append("\":[");
        for (int i = 0; i < a.Count; i++)
        {
            if (i > 0) sb.Append(',');
            Vec(sb, a[i]);
        }
        sb.Append(']');
    }

    static void ArrNum(StringBuilder sb, string key, IReadOnlyList<double> a)
    {
        sb.Append('"').Append(key).Append("\":[");
        for (int i = 0; i < a.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(Num(a[i]));
        }
        sb.Append(']');
    }

    static void ArrStr(StringBuilder sb, string key, IReadOnlyList<ActuatorKind> a)
    {
        sb.Append('"').Append(key).Append("\":[");
        for (int i = 0; i < a.Count; i++)
        {
            if (i > 0) sb.Append(',');
            // Any kind other than Rotating or Vertical, including undefined enum values, is
            // written as "linear".
            sb.Append(a[i] switch
            {
                ActuatorKind.Rotating => "\"rotating\"",
                ActuatorKind.Vertical => "\"vertical\"",
                _ => "\"linear\"",
            });
        }
        sb.Append(']');
    }
}
