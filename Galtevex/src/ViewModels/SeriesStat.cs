using System.ComponentModel;
using System.Globalization;
using Avalonia.Media;

namespace Galtevex.ViewModels;

/// <summary>
/// One row of the analysis stats table: a series' statistics over a time window, as the
/// 30 column texts Value1..Value30 in <see cref="StatColumns"/> order.
/// </summary>
public sealed class SeriesStat
{
    public string Name { get; }
    public IBrush Brush { get; }
    /// <summary>Which columns are shown (Show1..Show30).</summary>
    public StatColumns Columns { get; }

    private readonly string[] _v;

    private SeriesStat(string name, IBrush brush, StatColumns columns, string[] values)
    {
        Name = name; Brush = brush; Columns = columns; _v = values;
    }

    public string Value1 => _v[0];   public string Value2 => _v[1];   public string Value3 => _v[2];
    public string Value4 => _v[3];   public string Value5 => _v[4];   public string Value6 => _v[5];
    public string Value7 => _v[6];   public string Value8 => _v[7];   public string Value9 => _v[8];
    public string Value10 => _v[9];  public string Value11 => _v[10]; public string Value12 => _v[11];
    public string Value13 => _v[12]; public string Value14 => _v[13]; public string Value15 => _v[14];
    public string Value16 => _v[15]; public string Value17 => _v[16]; public string Value18 => _v[17];
    public string Value19 => _v[18]; public string Value20 => _v[19]; public string Value21 => _v[20];
    public string Value22 => _v[21]; public string Value23 => _v[22]; public string Value24 => _v[23];
    public string Value25 => _v[24]; public string Value26 => _v[25]; public string Value27 => _v[26];
    public string Value28 => _v[27]; public string Value29 => _v[28]; public string Value30 => _v[29];

    /// <summary>
    /// Statistics of the samples with x0 ≤ t ≤ x1. Velocity, acceleration and jerk are the
    /// sample-to-sample derivatives; clip columns count samples with that clip bit set
    /// (1 crop, 2 speed, 4 accel, 8 soft, 16 brake, 32 spike).
    /// </summary>
    public static SeriesStat From(TelemetrySeries s, StatColumns cols, double x0, double x1)
    {
        var t = new List<double>();
        var v = new List<double>();
        var c = new List<byte>();
        for (int i = 0; i < s.T.Count && i < s.V.Count; i++)
        {
            if (s.T[i] < x0 || s.T[i] > x1) continue;
            t.Add(s.T[i]); v.Add(s.V[i]); c.Add(i < s.C.Count ? s.C[i] : (byte)0);
        }
        var r = new string[30];
        Array.Fill(r, "–");
        int n = v.Count;
        if (n == 0) return new SeriesStat(s.Name, s.Brush, cols, r);

        double mean = v.Average();
        double variance = v.Sum(x => (x - mean) * (x - mean)) / n;
        double std = Math.Sqrt(variance);
        double rms = Math.Sqrt(v.Sum(x => x * x) / n);
        var sorted = v.OrderBy(x => x).ToArray();
        var abs = v.Select(Math.Abs).OrderBy(x => x).ToArray();
        double peak = abs[^1];
        double skew = std > 0 ? v.Sum(x => Math.Pow((x - mean) / std, 3)) / n : 0;
        double kurt = std > 0 ? v.Sum(x => Math.Pow((x - mean) / std, 4)) / n - 3 : 0;

        var vel = Derive(t, v);
        var acc = Derive(t.Skip(1).ToList(), vel);
        var jerk = Derive(t.Skip(2).ToList(), acc);
        double accRms = acc.Count > 0 ? Math.Sqrt(acc.Sum(x => x * x) / acc.Count) : 0;

        int Bits(int bit) => c.Count(b => (b & bit) != 0);
        int streak = 0, run = 0;
        foreach (var b in c) { run = b != 0 ? run + 1 : 0; streak = Math.Max(streak, run); }
        int zero = 0;
        for (int i = 1; i < n; i++) if ((v[i - 1] < 0 && v[i] >= 0) || (v[i - 1] > 0 && v[i] <= 0)) zero++;
        // Moving: the share of samples above 5 % of the peak. Spike: an acceleration sample
        // beyond 6× the acceleration RMS.
        double active = peak > 0 ? 100.0 * v.Count(x => Math.Abs(x) > 0.05 * peak) / n : 0;
        int spikes = accRms > 0 ? acc.Count(x => Math.Abs(x) > 6 * accRms) : 0;

        r[0] = F(sorted[0]); r[1] = F(sorted[^1]); r[2] = F(mean); r[3] = F(rms); r[4] = F(std);
        r[5] = F(variance); r[6] = F(Pct(sorted, 50)); r[7] = F(Pct(sorted, 75) - Pct(sorted, 25));
        r[8] = F(Pct(abs, 95)); r[9] = F(Pct(abs, 99)); r[10] = F(peak);
        r[11] = rms > 0 ? F(peak / rms) : "–"; r[12] = F(skew); r[13] = F(kurt);
        r[14] = AbsMax(vel); r[15] = AbsPct(vel, 99); r[16] = AbsMax(acc); r[17] = AbsPct(acc, 99);
        r[18] = jerk.Count > 0 ? F(Math.Sqrt(jerk.Sum(x => x * x) / jerk.Count)) : "–"; r[19] = AbsMax(jerk);
        r[20] = Bits(TelemetryViewModel.ClipCrop).ToString(); r[21] = Bits(TelemetryViewModel.ClipSpeed).ToString(); r[22] = Bits(TelemetryViewModel.ClipAccel).ToString();
        r[23] = Bits(TelemetryViewModel.ClipSoftCrop).ToString(); r[24] = Bits(TelemetryViewModel.ClipBrakeCrop).ToString(); r[25] = Bits(TelemetryViewModel.ClipSpikeLp).ToString();
        r[26] = streak.ToString(); r[27] = active.ToString("0", CultureInfo.InvariantCulture) + "%";
        r[28] = zero.ToString(); r[29] = spikes.ToString();
        return new SeriesStat(s.Name, s.Brush, cols, r);
    }

    private static List<double> Derive(List<double> t, List<double> v)
    {
        var d = new List<double>(Math.Max(0, v.Count - 1));
        for (int i = 1; i < v.Count && i < t.Count; i++)
        {
            double dt = t[i] - t[i - 1];
            if (dt > 0) d.Add((v[i] - v[i - 1]) / dt);
        }
        return d;
    }

    private static double Pct(double[] sorted, double p)
    {
        double pos = p / 100.0 * (sorted.Length - 1);
        int lo = (int)Math.Floor(pos), hi = Math.Min(lo + 1, sorted.Length - 1);
        return sorted[lo] + (sorted[hi] - sorted[lo]) * (pos - lo);
    }

    private static string AbsMax(List<double> d) => d.Count > 0 ? F(d.Max(Math.Abs)) : "–";
    private static string AbsPct(List<double> d, double p)
        => d.Count > 0 ? F(Pct(d.Select(Math.Abs).OrderBy(x => x).ToArray(), p)) : "–";

    private static string F(double x) => x.ToString(Math.Abs(x) >= 100 ? "0" : "0.00", CultureInfo.InvariantCulture);
}

/// <summary>Show1..Show30: the column switches by position, as the stats rows bind them.</summary>
public partial class StatColumns
{
    private static readonly string[] Order =
    {
        nameof(Min), nameof(Max), nameof(Mean), nameof(Rms), nameof(Std), nameof(Var), nameof(Median),
        nameof(Iqr), nameof(P95), nameof(P99), nameof(Peak), nameof(Crest), nameof(Skew), nameof(Kurt),
        nameof(VMax), nameof(VP99), nameof(AMax), nameof(AP99), nameof(JerkRms), nameof(JerkMax),
        nameof(ClipCrop), nameof(ClipSpd), nameof(ClipAcc), nameof(ClipSoft), nameof(ClipBrake),
        nameof(ClipSpike), nameof(ClipStreak), nameof(Activity), nameof(ZeroCross), nameof(Spikes),
    };

    public bool Show1 => Min;        public bool Show2 => Max;        public bool Show3 => Mean;
    public bool Show4 => Rms;        public bool Show5 => Std;        public bool Show6 => Var;
    public bool Show7 => Median;     public bool Show8 => Iqr;        public bool Show9 => P95;
    public bool Show10 => P99;       public bool Show11 => Peak;      public bool Show12 => Crest;
    public bool Show13 => Skew;      public bool Show14 => Kurt;      public bool Show15 => VMax;
    public bool Show16 => VP99;      public bool Show17 => AMax;      public bool Show18 => AP99;
    public bool Show19 => JerkRms;   public bool Show20 => JerkMax;   public bool Show21 => ClipCrop;
    public bool Show22 => ClipSpd;   public bool Show23 => ClipAcc;   public bool Show24 => ClipSoft;
    public bool Show25 => ClipBrake; public bool Show26 => ClipSpike; public bool Show27 => ClipStreak;
    public bool Show28 => Activity;  public bool Show29 => ZeroCross; public bool Show30 => Spikes;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        int i = Array.IndexOf(Order, e.PropertyName);
        if (i >= 0) base.OnPropertyChanged(new PropertyChangedEventArgs("Show" + (i + 1)));
    }
}
