/*
 * Turns a current value and a maximum into an arc geometry for a 270° gauge drawn in a 100×100
 * box, and also exposes the full unfilled track as a static geometry. Both geometries come from
 * PointAt, which maps an angle onto the circle, so the value arc always starts where the track
 * starts. Convert reads the first two binding values as current and maximum, clamps their ratio to
 * 0..1 and scales the sweep by it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Dashboard.Converters;

// Berechnet die Geometrie des Gauge-Arcs aus aktuellem Wert und Maximalwert. Das Gauge ist ein
// 270°-Bogen im 100×100-Layout: Mittelpunkt (50, 50), Radius 40, im Uhrzeigersinn
// von 135° (links unten) bis 405° (rechts unten — also 360° + 45°).
public sealed class GaugeArcConverter : IMultiValueConverter
{
    /// <summary>
    /// Shared instance, so bindings can reference one converter without creating new ones; it holds
    /// no per-call state.
    /// </summary>
    public static readonly GaugeArcConverter Instance = new();

    private const double Cx = 50.0;
    private const double Cy = 50.0;
    private const double R = 40.0;
    /// <summary>
    /// Angles are in screen coordinates, where y grows downward, so 135° lands lower left:
    /// PointAt(135) ≈ (21.7, 78.3).
    /// </summary>
    private const double StartDeg = 135.0;
    private const double SweepDeg = 270.0;

    // Vollstaendige Gauge-Spur als statische StreamGeometry.
    public static readonly Geometry FullTrack = BuildFull();

    /// <summary>
    /// The track sweeps 270°, which is more than 180°, so isLargeArc must be true or the renderer
    /// would pick the short 90° arc between the same endpoints.
    /// </summary>
    private static Geometry BuildFull()
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(PointAt(StartDeg), isFilled: false);
            ctx.ArcTo(PointAt(StartDeg + SweepDeg),
                      new Size(R, R),
                      rotationAngle: 0,
                      isLargeArc: true,
                      sweepDirection: SweepDirection.Clockwise,
                      isStroked: true);
            ctx.EndFigure(isClosed: false);
        }

        return g;
    }

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        double current = ToDouble(values.Count > 0 ? values[0] : null);
        double stall = ToDouble(values.Count > 1 ? values[1] : null);
        // A maximum of zero or less yields an empty gauge instead of dividing by zero. Example:
        // current 50, stall 100 gives fraction 0.5, sweep 135°, and the end point PointAt(270) =
        // (50, 10), top centre.
        double fraction = stall > 0 ? Math.Clamp(current / stall, 0, 1) : 0;
        double sweep = SweepDeg * fraction;

        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            var start = PointAt(StartDeg);
            ctx.BeginFigure(start, isFilled: false);

            // Sweeps of 0.5° or less draw a zero-length line back to the start, so a near-zero
            // value produces no visible arc.
            if (sweep > 0.5)
            {
                ctx.ArcTo(PointAt(StartDeg + sweep),
                          new Size(R, R),
                          rotationAngle: 0,
                          isLargeArc: sweep > 180,
                          sweepDirection: SweepDirection.Clockwise,
                          isStroked: true);
            }
            else
            {
                ctx.LineTo(start, isStroked: true);
            }
            ctx.EndFigure(isClosed: false);
        }

        return g;
    }

    private static Point PointAt(double deg)
    {
        double rad = deg * Math.PI / 180.0;
        return new Point(Cx + R * Math.Cos(rad), Cy + R * Math.Sin(rad));
    }

    private static double ToDouble(object? o)
    {
        // Null and non-convertible values count as 0; other IConvertible values such as strings
        // are converted with the invariant culture and can throw if they are not numeric.
        return o switch
        {
            double d => d,
            IConvertible c => c.ToDouble(CultureInfo.InvariantCulture),
            _ => 0
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
