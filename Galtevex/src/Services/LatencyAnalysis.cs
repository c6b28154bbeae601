/*
 * Compares a commanded signal (soll) with a measured one (ist), both sampled at a fixed interval,
 * and estimates the sensor's mounting rotation from the two. CrossCorrelate gives the lag,
 * AmplitudeRatio the gain, StepMetrics the step-response values, Derive a central-difference
 * derivative, and PulseDeadTime a mean delay per pulse. SolveMountAxis and SolveMount share one
 * pipeline: trim every column to a common length, Center then Smooth it, reject weak motion by
 * StdDev, find the lag by correlating vector magnitudes, then fit the sensor data shifted by that
 * lag against the commanded data by least squares. Orthonormalize turns a raw fit into a rotation,
 * and the results come back transposed. There are no static fields, and every result is a newly
 * allocated array or tuple.
 */
namespace Galtevex.Services;

/// <summary>
/// Berechnungsfunktionen der Latenzmessung: Kreuzkorrelation Soll/Ist, Amplitudenverhältnis,
/// Sprungantwort-Kennwerte, Ableitung, Impuls-Totzeit und Bestimmung der Montagematrix —
/// alles als statische Funktionen, ohne UI-Abhängigkeit.
/// </summary>
public static class LatencyAnalysis
{
    /// <summary>Kreuzkorrelation Soll vs. Ist über nichtnegative Verschiebungen.
    /// Rückgabe: (Verzögerung in ms, Korrelation). Verzögerung positiv = Ist hinkt.</summary>
    public static (double lagMs, double corr) CrossCorrelate(
        ReadOnlySpan<double> soll, ReadOnlySpan<double> ist, double dtMs, int maxLagSamples)
    {
        int n = Math.Min(soll.Length, ist.Length);
        // Needs at least 16 common samples and a search range of at least one lag; otherwise the
        // lag is NaN with correlation 0.
        if (n < 16 || maxLagSamples < 1) return (double.NaN, 0);
        const int lagStep = 1;
        double best = double.NegativeInfinity;
        int bestK = 0;
        for (int k = 0; k <= maxLagSamples; k += lagStep)
        {
            // Stops once the overlap would be 8 samples or fewer, so each Pearson r rests on at
            // least 9 pairs.
            if (k >= n - 8) break;
            int len = n - k;
            double sa = 0, sb = 0;
            // Means are taken over the overlapping window for this lag only. With n=100 and k=10,
            // soll[0..89] is paired with ist[10..99].
            for (int i = 0; i < len; i++) { sa += soll[i]; sb += ist[i + k]; }
            sa /= len; sb /= len;
            double caa = 0, cbb = 0, cab = 0;
            for (int i = 0; i < len; i++)
            {
                double xa = soll[i] - sa, xb = ist[i + k] - sb;
                cab += xa * xb; caa += xa * xa; cbb += xb * xb;
            }
            // A flat window has no defined correlation and is skipped. If every window is flat,
            // best stays at negative infinity and NaN is returned.
            if (caa < 1e-12 || cbb < 1e-12) continue;
            double r = cab / Math.Sqrt(caa * cbb);
            // The strict comparison keeps the smallest lag on ties. Because best starts at
            // negative infinity, a negative r can win when no lag correlates positively.
            if (r > best) { best = r; bestK = k; }
        }
        if (double.IsNegativeInfinity(best)) return (double.NaN, 0);
        // Example: bestK=12 with dtMs=2 gives 24 ms.
        return (bestK * dtMs, best);
    }

    /// <summary>Amplitudenverhältnis Ist/Soll (Standardabweichungs-Quotient).</summary>
    public static double AmplitudeRatio(ReadOnlySpan<double> soll, ReadOnlySpan<double> ist)
    {
        double ss = StdDev(soll), si = StdDev(ist);
        // Ratio of population standard deviations. For example, ss=2 and si=1.5 give 0.75. It is
        // NaN when the commanded signal is flat.
        return ss < 1e-12 ? double.NaN : si / ss;
    }

    /// <summary>Sprungantwort-Kennwerte: Totzeit, Anstiegszeit T90&#8722;T10 und
    /// &#220;berschwingen relativ zur Sollh&#246;he.</summary>
    public static (double deadMs, double riseMs, double overshootPct) StepMetrics(
        ReadOnlySpan<double> response, double dtMs, double noiseBand)
    {
        if (response.Length < 8) return (double.NaN, double.NaN, double.NaN);
        // Sollhöhe: Mittelwert des letzten Viertels der Antwort
        int tail = response.Length * 3 / 4;
        // The step height is the mean of the last quarter, using integer division. With Length
        // 100, tail=75, so samples 75..99 are averaged.
        double target = 0;
        for (int i = tail; i < response.Length; i++) target += response[i];
        target /= response.Length - tail;
        // A step no larger than three noise bands cannot be measured, so all three metrics become
        // NaN.
        if (Math.Abs(target) < Math.Max(noiseBand * 3, 1e-9)) return (double.NaN, double.NaN, double.NaN);
        // Multiplying by the sign turns a negative step positive, so one set of upward thresholds
        // serves both directions.
        double sign = Math.Sign(target);
        // Onset tolerance is the larger of the noise band and 2 % of the height. For target=-5 and
        // noiseBand=0.05, sign=-1 and tolStart=max(0.05, 0.1)=0.1.
        double tolStart = Math.Max(noiseBand, Math.Abs(target) * 0.02);

        int t0 = -1, t10 = -1, t90 = -1;
        // Records the first sample that exceeds each threshold. The scan ends at the 90 %
        // crossing, and the 60 check keeps tolStart below a third of the height, so dead time and
        // T10 are already set by then.
        for (int i = 0; i < response.Length; i++)
        {
            double v = response[i] * sign;
            if (t0 < 0 && v > tolStart) t0 = i;
            if (t10 < 0 && v > Math.Abs(target) * 0.1) t10 = i;
            if (t90 < 0 && v > Math.Abs(target) * 0.9) { t90 = i; break; }
        }
        // Peak im gesamten Datenset
        double peak = 0;
        // The peak starts at 0 and covers the whole series, overshoot included. For a height of 5
        // and a peak of 5.6, overshoot is 12 %; lower peaks are clamped to 0.
        for (int i = 0; i < response.Length; i++) peak = Math.Max(peak, response[i] * sign);
        double dead = t0 >= 0 ? t0 * dtMs : double.NaN;
        // Rise time is NaN when the 90 % level is never reached, or is reached on the same sample
        // as the 10 % level.
        double rise = (t10 >= 0 && t90 > t10) ? (t90 - t10) * dtMs : double.NaN;
        double overshoot = (peak - Math.Abs(target)) / Math.Abs(target) * 100.0;
        return (dead, rise, Math.Max(0, overshoot));
    }

    /// <summary>Zentrale Differenz x&#x2032;(t) &#8776; (x(t+w) &#8722; x(t&#8722;w)) / (2w&#183;dt).</summary>
    public static double[] Derive(ReadOnlySpan<double> x, double dtSec)
        => Derive(x, dtSec, halfWidth: 1);

    /// <summary>Zentrale Differenz mit Halbbreite w; die R&#228;nder werden mit dem n&#228;chsten g&#252;ltigen Wert aufgef&#252;llt.</summary>
    public static double[] Derive(ReadOnlySpan<double> x, double dtSec, int halfWidth)
    {
        var result = new double[x.Length];
        // Too-short input, a non-positive dt or a half-width below 1 returns an all-zero array of
        // the input length.
        if (x.Length < 2 * halfWidth + 1 || dtSec <= 0 || halfWidth < 1) return result;
        int w = halfWidth;
        double denom = 2.0 * w * dtSec;
        // Divides by the span in seconds, so the result is in units per second.
        for (int i = w; i < x.Length - w; i++) result[i] = (x[i + w] - x[i - w]) / denom;
        // Edges copy the nearest computed value. With w=2 and length 10, indices 2..7 are
        // computed, 0..1 take result[2] and 8..9 take result[7].
        for (int i = 0; i < w; i++) result[i] = result[w];
        for (int i = x.Length - w; i < x.Length; i++) result[i] = result[x.Length - w - 1];
        return result;
    }


    /// <summary>
    /// Totzeit aus Impulsen: gegl&#228;ttete Betragsh&#252;llkurven von Soll und Ist; f&#252;r jede steigende Flanke
    /// des Solls &#252;ber 30 % seines Maximums wird die Zeit gemessen, bis das Ist die Bewegungsschwelle
    /// erreicht. R&#252;ckgabe: (mittlere Totzeit in ms, Anzahl ausgewerteter Impulse).
    /// </summary>
    public static (double deadMs, int pulses) PulseDeadTime(
        ReadOnlySpan<double> soll, ReadOnlySpan<double> ist, double dtMs,
        int maxLagSamples = 400, int envelopeWindow = 10)
    {
        int n = Math.Min(soll.Length, ist.Length);
        // At least 600 common samples are required.
        if (n < 600) return (double.NaN, 0);
        var s = new double[n]; var g = new double[n];
        // Rectifies both signals, then smooths them into envelopes. Smooth returns new arrays, so
        // the spans are left unchanged.
        for (int i = 0; i < n; i++) { s[i] = Math.Abs(soll[i]); g[i] = Math.Abs(ist[i]); }
        s = Smooth(s, envelopeWindow); g = Smooth(g, envelopeWindow);
        double peakS = 0, peakG = 0;
        foreach (var v in s) peakS = Math.Max(peakS, v);
        foreach (var v in g) peakG = Math.Max(peakG, v);
        if (peakS < 1e-9 || peakG < 1e-9) return (double.NaN, 0);
        // The noise floor is the median of a sorted copy of the measured envelope. The copy keeps
        // g in time order for the scan below.
        double noiseFloor;
        { var ig = (double[])g.Clone(); Array.Sort(ig); noiseFloor = ig[n / 2]; }
        double pulseThr = 0.30 * peakS;       // Schwelle für den Impulsbeginn im Soll
        // Movement needs four times the median and at least 15 % of the measured peak.
        double movedThr = Math.Max(4.0 * noiseFloor, 0.15 * peakG);  // Ist hat sich deutlich über das Grundrauschen bewegt
        double totalDelay = 0; int count = 0;
        int i0 = 0;
        while (i0 < n - 8)
        {
            // A pulse begins where the commanded envelope steps from below pulseThr to at or above
            // it between i0 and i0+1.
            if (!(s[i0] < pulseThr && s[i0 + 1] >= pulseThr)) { i0++; continue; }
            int start = i0 + 1;
            int end = -1;
            // Looks for movement only within maxLagSamples after the edge. An edge where the
            // response has already moved (end == start), or where no movement is found, is not
            // counted.
            int searchLimit = Math.Min(n, start + maxLagSamples);
            for (int j = start; j < searchLimit; j++)
            {
                if (g[j] >= movedThr) { end = j; break; }
            }
            // Example: start=1000, end=1030 and dtMs=2 add 60 ms.
            if (end > start) { totalDelay += (end - start) * dtMs; count++; }
            // The next search begins at least at the end of the search window, continues while
            // either envelope is still high, and then skips 25 more samples, so one pulse yields
            // one measurement.
            int step = searchLimit;
            while (step < n && (s[step] >= pulseThr || g[step] >= movedThr)) step++;
            i0 = step + 25;
        }
        // Mean delay over the counted pulses, or NaN with 0 when none counted.
        return count == 0 ? (double.NaN, 0) : (totalDelay / count, count);
    }

    /// <summary>
    /// Ergebnis der Bestimmung einer Montage-Achse: Richtung (x,y,z) im Sensor, Anregung des Solls,
    /// G&#252;te der Anpassung und die verwendete Verz&#246;gerung.
    /// </summary>
    public readonly record struct AxisDirResult(bool Ok, double[] Dir, double Excitation, double Fit, double LagMs, string Reason);

    /// <summary>
    /// Bestimmt die Richtung einer einzelnen Rig-Achse im Sensor per Kleinste-Quadrate-Projektion der
    /// (um die Verz&#246;gerung verschobenen) Sensorbeschleunigung auf das Soll-Signal.
    /// </summary>
    public static AxisDirResult SolveMountAxis(double[] rigAxis, IReadOnlyList<double[]> imu,
        double dtMs = 2.0, int maxLagSamples = 150, int smoothWindow = 100)
    {
        var noDir = new double[3];
        // On failure the direction is the zero vector.
        if (imu.Count != 3) return new AxisDirResult(false, noDir, 0, 0, 0, "unerwartete Spaltenzahl");
        int n = rigAxis.Length;
        // Every column is trimmed to the shortest input length.
        for (int a = 0; a < 3; a++) n = Math.Min(n, imu[a].Length);
        if (n < 500) return new AxisDirResult(false, noDir, 0, 0, 0, "zu wenig Daten");

        var soll = Smooth(Center(rigAxis, n), smoothWindow);
        var g = new[] { Smooth(Center(imu[0], n), smoothWindow), Smooth(Center(imu[1], n), smoothWindow), Smooth(Center(imu[2], n), smoothWindow) };
        double excitation = StdDev(soll);
        // Commanded motion with a standard deviation below 0.03 (reported in m/s²) is rejected.
        if (excitation < 0.03) return new AxisDirResult(false, noDir, excitation, 0, 0,
            $"zu wenig Anregung ({excitation:0.000} m/s²) — schneller fahren");

        var mag = new double[n];
        // The magnitude of the sensor vector does not depend on the mounting direction, so the lag
        // can be found before the direction is known. The commanded signal is rectified to match.
        for (int i = 0; i < n; i++) mag[i] = Math.Sqrt(g[0][i]*g[0][i] + g[1][i]*g[1][i] + g[2][i]*g[2][i]);
        var rect = new double[n];
        for (int i = 0; i < n; i++) rect[i] = Math.Abs(soll[i]);
        // Magnitudes and absolute values have a positive mean, so they are centred again before
        // correlating.
        var (lagMs, corr) = CrossCorrelate(Center(rect, n), Center(mag, n), dtMs, maxLagSamples);
        // The lag is applied only when the correlation is at least 0.3; otherwise the shift is 0.
        // The raw lagMs is still reported.
        int lagSamples = double.IsNaN(lagMs) || corr < 0.3 ? 0 : (int)Math.Round(lagMs / dtMs);

        int usable = n - lagSamples;
        if (usable < 500) return new AxisDirResult(false, noDir, excitation, 0, lagMs, "zu wenig Daten nach dem Ausrichten");
        double sss = 0;
        var gs = new double[] { 0, 0, 0 };
        // Accumulates Σ s² and Σ g_a(t+lag)·s(t). Dividing gives the least-squares slope of each
        // sensor axis on the commanded signal.
        for (int i = 0; i < usable; i++)
        {
            double s = soll[i]; sss += s * s;
            gs[0] += g[0][i + lagSamples] * s; gs[1] += g[1][i + lagSamples] * s; gs[2] += g[2][i + lagSamples] * s;
        }
        if (sss < 1e-12) return new AxisDirResult(false, noDir, excitation, 0, lagMs, "keine Anregung");
        gs[0] /= sss; gs[1] /= sss; gs[2] /= sss;
        double ss = 0, gg = 0;
        // Residual energy after removing the fitted part, against total sensor energy, over all
        // three axes.
        for (int i = 0; i < usable; i++)
            for (int a2 = 0; a2 < 3; a2++) { double r = g[a2][i + lagSamples] - gs[a2] * soll[i]; ss += r * r; gg += g[a2][i + lagSamples] * g[a2][i + lagSamples]; }
        // fit = 1 − √(residual/total), floored at 0. A ratio of 0.25 gives 0.5.
        double fit = gg < 1e-12 ? 0 : Math.Max(0, 1.0 - Math.Sqrt(ss / gg));

        double mn = Math.Sqrt(gs[0]*gs[0] + gs[1]*gs[1] + gs[2]*gs[2]);
        if (mn < 1e-9) return new AxisDirResult(false, noDir, excitation, 0, lagMs, "Richtung nicht bestimmbar");
        // Scaled to a unit vector; the excitation strength is reported separately.
        for (int a2 = 0; a2 < 3; a2++) gs[a2] /= mn;

        return new AxisDirResult(true, gs, excitation, fit, lagMs, "");
    }

    /// <summary>Fasst drei Achsenrichtungen (Sway, Surge, Heave) zu einer orthonormalen
    /// Montagematrix zusammen. Rückgabe: (Matrix row-major, größter Winkel zwischen gemessener und orthonormalisierter Achse in Grad).</summary>
    public static (double[] R, double tiltDeg) CombineMount(double[] sway, double[] surge, double[] heave)
    {
        // Matrix: Spalten sind die Achsrichtungen
        var A = new double[9];
        // Builds a row-major matrix whose columns are sway, surge and heave.
        for (int a = 0; a < 3; a++) { A[a*3+0] = sway[a]; A[a*3+1] = surge[a]; A[a*3+2] = heave[a]; }
        // Orthonormalize uses only the first two columns. Heave is replaced by their cross
        // product, so the heave input only affects the tilt.
        var R = Orthonormalize(A);
        double tiltDeg = 0;
        // Tilt is the largest angle between any input column and its orthonormal counterpart.
        for (int c = 0; c < 3; c++)
        {
            double dot = 0, n1 = 0, n2 = 0;
            for (int i = 0; i < 3; i++) { dot += A[i*3+c] * R[i*3+c]; n1 += A[i*3+c]*A[i*3+c]; n2 += R[i*3+c]*R[i*3+c]; }
            double cos = dot / Math.Max(1e-12, Math.Sqrt(n1 * n2));
            tiltDeg = Math.Max(tiltDeg, Math.Acos(Math.Clamp(cos, -1, 1)));
        }
        // transponieren
        var Rs = new double[9];
        // After the transpose, each row holds one axis direction.
        for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) Rs[r*3+c] = R[c*3+r];
        return (Rs, tiltDeg * 180.0 / Math.PI);
    }

    /// <summary>Ergebnis der Bestimmung der Montagematrix aus gemeinsamer Bewegung aller drei Achsen.</summary>
    public readonly record struct MountResult(bool Ok, double[] R, double ResidualPct, double OrthoErrorPct, double[] Excitation, double LagMs, string Reason);

    /// <summary>Bestimmt die Montagematrix R mit g_sensor &#8776; R·s_rig: R wird linear nach kleinsten Quadraten bestimmt
    /// und dann orthonormalisiert. Rückgabe zusätzlich die Restabweichung in Prozent, der Orthogonalitätsfehler und die
    /// Anregung je Achse Sway/Surge/Heave.
    /// </summary>
    public static MountResult SolveMount(IReadOnlyList<double[]> rig, IReadOnlyList<double[]> imu,
        double dtMs = 2.0, int maxLagSamples = 150, int smoothWindow = 100)
    {
        // On failure the identity matrix is returned.
        var fail = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        if (rig.Count != 3 || imu.Count != 3) return new MountResult(false, fail, 0, 0, new[] { 0.0, 0, 0 }, 0, "unerwartete Spaltenzahl");
        int n = int.MaxValue;
        // n is the shortest of all six columns.
        for (int a = 0; a < 3; a++) { n = Math.Min(n, rig[a].Length); n = Math.Min(n, imu[a].Length); }
        if (n < 500) return new MountResult(false, fail, 0, 0, new[] { 0.0, 0, 0 }, 0, "zu wenig Daten");

        var s = new double[3][]; var gr = new double[3][]; var exc = new double[3];
        for (int a = 0; a < 3; a++)
        {
            s[a] = Smooth(Center(rig[a], n), smoothWindow);
            gr[a] = Smooth(Center(imu[a], n), smoothWindow);
            exc[a] = StdDev(s[a]);
        }
        var name = new[] { "Sway", "Surge", "Heave" };
        // Each axis must reach 0.03 on its own, and the first quiet axis is named in the reason.
        for (int a = 0; a < 3; a++)
            if (exc[a] < 0.03) return new MountResult(false, fail, 0, 0, exc, 0,
                $"{name[a]} zu ruhig ({exc[a]:0.000} m/s²) — schneller fahren");

        // Verzögerung über die Beträge der Beschleunigungsvektoren von Soll und Ist bestimmen
        var soll = new double[n]; var ist = new double[n];
        for (int i = 0; i < n; i++)
        {
            soll[i] = Math.Sqrt(s[0][i]*s[0][i] + s[1][i]*s[1][i] + s[2][i]*s[2][i]);
            ist[i] = Math.Sqrt(gr[0][i]*gr[0][i] + gr[1][i]*gr[1][i] + gr[2][i]*gr[2][i]);
        }
        // Unlike SolveMountAxis, a weak or undefined correlation here fails instead of falling
        // back to a zero lag.
        var (lagMs, totalCorr) = CrossCorrelate(Center(soll, n), Center(ist, n), dtMs, maxLagSamples);
        if (double.IsNaN(lagMs) || totalCorr < 0.3)
            return new MountResult(false, fail, 0, 0, exc, 0, "Soll und Ist lassen sich zeitlich nicht zuordnen — lebhafter und länger bewegen");

        int shift = (int)Math.Round(lagMs / dtMs);
        int m = n - shift;
        if (m < 500) return new MountResult(false, fail, 0, 0, exc, lagMs, "zu wenig Daten nach dem Ausrichten");

        // R = M · S^{-1}, S = Σ s·sᵀ, M = Σ g(t)·s(t−τ)ᵀ
        var ss = new double[9]; var mm = new double[9];
        // S = Σ s·sᵀ and M = Σ g(i+shift)·s(i)ᵀ. From the normal equations R·S = M it follows that
        // R = M·S⁻¹.
        for (int i = 0; i < m; i++)
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++)
            { ss[r*3+c] += s[r][i]*s[c][i]; mm[r*3+c] += gr[r][i+shift]*s[c][i]; }

        // S is singular when the motion spans fewer than three independent directions.
        if (!Invert3(ss, out var sInv)) return new MountResult(false, fail, 0, 0, exc, lagMs, "Bewegung zu einseitig — die Achsen sind nicht unabhängig genug");
        var rRaw = Mul3(mm, sInv);
        var rOrtho = Orthonormalize(rRaw);

        double orthoErr = 0;
        // The orthogonality error is the largest element-wise change made by orthonormalizing,
        // reported ×100 as a percent.
        for (int i = 0; i < 9; i++) orthoErr = Math.Max(orthoErr, Math.Abs(rRaw[i] - rOrtho[i]));

        // Restabweichung zwischen gemessenem und vorhergesagtem Ist, relativ zum Ist
        double res = 0, tot = 0;
        // The residual uses the orthonormal R, so it also reflects how far the raw fit was from a
        // rotation.
        for (int i = 0; i < m; i++)
            for (int a2 = 0; a2 < 3; a2++)
            {
                double pred = rOrtho[a2*3+0]*s[0][i] + rOrtho[a2*3+1]*s[1][i] + rOrtho[a2*3+2]*s[2][i];
                double e = gr[a2][i+shift] - pred;
                res += e * e; tot += gr[a2][i+shift]*gr[a2][i+shift];
            }
        // √(res/tot)·100. It is set to 100 when the sensor signal has no energy.
        double resPct = tot < 1e-12 ? 100 : Math.Sqrt(res / tot) * 100.0;

        // Transponieren
        var cols = new double[9];
        // Transposed in the same way as CombineMount.
        for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) cols[r*3+c] = rOrtho[c*3+r];
        return new MountResult(true, cols, resPct, orthoErr * 100.0, exc, lagMs, "");
    }

    /// <summary>Gleitender Mittelwert über eine laufende Summe, an den Rändern mit verkürztem Fenster.</summary>
    public static double[] Smooth(ReadOnlySpan<double> v, int window)
    {
        var o = new double[v.Length];
        // A window below 2, or input shorter than the window, returns an unchanged copy.
        if (window < 2 || v.Length < window) { v.CopyTo(o); return o; }
        // The span is 2·half+1 samples, so window 100 averages over 101.
        int half = window / 2;
        double wsum = 0;
        for (int i = 0; i < v.Length; i++)
        {
            int r0 = Math.Max(0, i - half), r1 = Math.Min(v.Length - 1, i + half);
            if (i == 0) { wsum = 0; for (int k = r0; k <= r1; k++) wsum += v[k]; }
            else
            {
                int old0 = Math.Max(0, i - 1 - half), old1 = Math.Min(v.Length - 1, i - 1 + half);
                // Running sum: add the new right sample when the window grows to the right, and
                // drop the old left sample once the left edge moves. Near the edges only one of
                // the two happens.
                if (r1 > old1) wsum += v[r1];
                if (r0 > old0) wsum -= v[old0];
            }
            // Divides by the actual span, so the edges use a shortened window.
            o[i] = wsum / (r1 - r0 + 1);
        }
        return o;
    }

    /// <summary>
    /// Copies the first n elements minus their mean; n must not exceed v.Length.
    /// </summary>
    private static double[] Center(double[] v, int n)
    {
        var o = new double[n]; double m = 0;
        for (int i = 0; i < n; i++) m += v[i];
        m /= n;
        for (int i = 0; i < n; i++) o[i] = v[i] - m;
        return o;
    }

    /// <summary>
    /// Row-major 3×3 product a·b.
    /// </summary>
    private static double[] Mul3(double[] a, double[] b)
    {
        var o = new double[9];
        for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) for (int k = 0; k < 3; k++) o[r*3+c] += a[r*3+k]*b[k*3+c];
        return o;
    }

    /// <summary>3×3-Matrix umkehren (Zeilen-Major).</summary>
    private static bool Invert3(double[] a, out double[] inv)
    {
        inv = new double[9];
        // Inverts by cofactors divided by the determinant. A near-singular matrix returns false
        // with a zero inverse.
        double det = a[0]*(a[4]*a[8]-a[5]*a[7]) - a[1]*(a[3]*a[8]-a[5]*a[6]) + a[2]*(a[3]*a[7]-a[4]*a[6]);
        if (Math.Abs(det) < 1e-18) return false;
        double id = 1.0 / det;
        inv[0] = (a[4]*a[8]-a[5]*a[7])*id; inv[1] = (a[2]*a[7]-a[1]*a[8])*id; inv[2] = (a[1]*a[5]-a[2]*a[4])*id;
        inv[3] = (a[5]*a[6]-a[3]*a[8])*id; inv[4] = (a[0]*a[8]-a[2]*a[6])*id; inv[5] = (a[2]*a[3]-a[0]*a[5])*id;
        inv[6] = (a[3]*a[7]-a[4]*a[6])*id; inv[7] = (a[1]*a[6]-a[0]*a[7])*id; inv[8] = (a[0]*a[4]-a[1]*a[3])*id;
        return true;
    }

    /// <summary>Gram-Schmidt-Orthonormalisierung zu einer echten Drehung R (Spaltenweise Achsen),
    /// Matrix in row-major zurückgegeben.</summary>
    private static double[] Orthonormalize(double[] a)
    {
        // Takes the first two columns, normalizes x and removes its component from y.
        var x = new[] { a[0], a[3], a[6] }; var y = new[] { a[1], a[4], a[7] };
        Normalize(x);
        double dot = x[0]*y[0]+x[1]*y[1]+x[2]*y[2];
        for (int i = 0; i < 3; i++) y[i] -= dot * x[i];
        Normalize(y);
        // z = x × y, so the result is right-handed.
        var z = new[] { x[1]*y[2]-x[2]*y[1], x[2]*y[0]-x[0]*y[2], x[0]*y[1]-x[1]*y[0] };
        return new[] { x[0],y[0],z[0], x[1],y[1],z[1], x[2],y[2],z[2] };
    }

    private static void Normalize(double[] v)
    {
        double d = Math.Sqrt(v[0]*v[0]+v[1]*v[1]+v[2]*v[2]);
        // Vectors of near-zero length are left unchanged rather than divided by zero.
        if (d < 1e-12) return;
        for (int i = 0; i < 3; i++) v[i] /= d;
    }

    public static double StdDev(ReadOnlySpan<double> v)
    {
        // Population deviation (divides by N); fewer than two samples gives 0.
        if (v.Length < 2) return 0;
        double m = 0; foreach (var x in v) m += x; m /= v.Length;
        double s = 0; foreach (var x in v) s += (x - m) * (x - m);
        return Math.Sqrt(s / v.Length);
    }

    /// <summary>Ergebnis einer Achsen-Bewertung, fertig für die Anzeige.</summary>
    public readonly record struct AxisResult(
        bool   Valid,
        string Reason,
        double GroupDelayMs,
        double Correlation,
        double AmplitudeRatio,
        double DeadTimeMs,
        double RiseTimeMs,
        double OvershootPct);
}
