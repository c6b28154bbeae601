/*
 * Edits a speed-driven fractal noise effect. Each setting that shapes the output regenerates the
 * effect through the base class and then raises change notifications for the derived readouts.
 * Those readouts scale the amplitudes by the preview rate and by octave sums. Generate writes one
 * noise expression per entry in Dofs, keyed to the raw longitudinal speed force. Load assigns
 * every field between Suspend being set and cleared, then refreshes the readouts once. Build
 * copies the same fields back into a config.
 */
namespace Galtevex.ViewModels;

using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Models;

/// <summary>
/// Fractal-noise rumble driven by longitudinal speed. The controls are a base
/// rate, a reference speed and a displacement-equivalent amplitude; the
/// readouts preview what the noise produces at a chosen speed.
/// </summary>
public partial class TurbulenceEffectViewModel : EffectViewModelBase
{
    [ObservableProperty] private bool _enabled;

    // Base rate in Hz, reached at RefSpeed.
    [ObservableProperty] private double _rateHz = 3.0;

    // Speed at which the noise runs at RateHz.
    [ObservableProperty] private double _refSpeed = 60.0;

    public System.Collections.Generic.IReadOnlyList<int> OctaveOptions { get; } =
        new[] { 1, 2, 3, 4, 5, 6 };

    [ObservableProperty] private int _octaves = 4;

    // Corner of the low-pass applied to the gradient DOFs; 0 disables it.
    [ObservableProperty] private double _gustCornerHz = 2.0;

    [ObservableProperty] private double _maxHz = 120.0;

    [ObservableProperty] private int _seed = 1;

    [ObservableProperty] private double _translationalMm = 6.0;

    [ObservableProperty] private double _rotationalDeg = 1.5;
    [ObservableProperty] private double _previewSpeed = 60.0;

    public TurbulenceEffectViewModel(ProfileEditorViewModel ed) : base(ed)
    {
    }

    /// <summary>
    /// Noise rate per unit of speed: RateHz 3 and RefSpeed 60 give 0.05. It is 0 when RefSpeed is
    /// not positive, which makes Generate emit nothing.
    /// </summary>
    public double HzPerUnit => RefSpeed > 0 ? RateHz / RefSpeed : 0;

    public double RateAtPreview
    {
        get
        {
            // Abs ignores the direction of travel: a preview of 60 × 0.05 gives 3 Hz. The MaxHz
            // cap applies only when MaxHz is positive.
            var rate = Math.Abs(PreviewSpeed) * HzPerUnit;
            return MaxHz > 0 && rate > MaxHz ? MaxHz : rate;
        }
    }

    /// <summary>
    /// Clamped to 0..1, so it only attenuates the readouts when the rate is below 1 Hz; at 3 Hz it
    /// is 1.
    /// </summary>
    public double Envelope => Math.Clamp(RateAtPreview, 0, 1);

    private double OctNorm
    {
        get
        {
            // Geometric sum of the octave amplitudes, which halve at each octave: 4 octaves give 1
            // + 0.5 + 0.25 + 0.125 = 1.875.
            double sum = 0, amp = 1;
            for (int i = 0; i < Octaves; i++)
            {
                sum += amp;
                amp *= 0.5;
            }
            return sum;
        }
    }

    private double AccSum
    {
        get
        {
            double sum = 0;
            // Sum of powers of two, 2^Octaves − 1: 4 octaves give 1 + 2 + 4 + 8 = 15.
            for (int i = 0; i < Octaves; i++) sum += 1 << i;
            return sum;
        }
    }

    /// <summary>
    /// With the defaults (6 mm, 3 Hz, 4 octaves, envelope 1): 1.5 · 6 · 3 · 4 / 1.875 = 57.6.
    /// </summary>
    public double PeakVelocityMm =>
        OctNorm > 0 ? 1.5 * TranslationalMm * RateAtPreview * Octaves / OctNorm * Envelope : 0;

    public double PeakVelocityDeg =>
        OctNorm > 0 ? 1.5 * RotationalDeg * RateAtPreview * Octaves / OctNorm * Envelope : 0;

    /// <summary>
    /// Converts mm to metres and divides by standard gravity to give g. With the defaults: 6 ·
    /// 0.006 · 9 · 15 / 1.875 / 9.80665 ≈ 0.264.
    /// </summary>
    public double PeakAccelG =>
        OctNorm > 0
            ? 6.0 * (TranslationalMm / 1000.0) * RateAtPreview * RateAtPreview * AccSum / OctNorm * Envelope / 9.80665
            : 0;

    /// <summary>
    /// Distance travelled per base cycle: 60 / 3 = 20 speed units.
    /// </summary>
    public double CoarseWavelength => RateHz > 0 ? RefSpeed / RateHz : 0;

    private void RefreshReadouts()
    {
        OnPropertyChanged(nameof(HzPerUnit));
        OnPropertyChanged(nameof(RateAtPreview));
        OnPropertyChanged(nameof(Envelope));
        OnPropertyChanged(nameof(PeakVelocityMm));
        OnPropertyChanged(nameof(PeakVelocityDeg));
        OnPropertyChanged(nameof(PeakAccelG));
        OnPropertyChanged(nameof(CoarseWavelength));
        OnPropertyChanged("OwnsText");
    }

    [RelayCommand]
    public void Regenerate()
    {
        RegenerateCore();
        RefreshReadouts();
    }

    /// <summary>
    /// PreviewSpeed feeds only the readouts, so it refreshes them without regenerating.
    /// </summary>
    partial void OnEnabledChanged(bool value) => Regenerate();
    partial void OnRateHzChanged(double value) => Regenerate();
    partial void OnRefSpeedChanged(double value) => Regenerate();
    partial void OnOctavesChanged(int value) => Regenerate();
    partial void OnGustCornerHzChanged(double value) => Regenerate();
    partial void OnMaxHzChanged(double value) => Regenerate();
    partial void OnSeedChanged(int value) => Regenerate();
    partial void OnTranslationalMmChanged(double value) => Regenerate();
    partial void OnRotationalDegChanged(double value) => Regenerate();
    partial void OnPreviewSpeedChanged(double value) => RefreshReadouts();

    /// <summary>
    /// Field offsets the seed, so entries that share a Field value get the same seed: heave with
    /// pitch, and sway with yaw. Gradient marks the entries that take the optional low-pass.
    /// </summary>
    private readonly record struct TurbDof(int Slot, bool Rotational, int Field, bool Gradient);

    private static readonly TurbDof[] Dofs =
    {
        new(SlotHeave, false, 0, false),
        new(SlotPitch, true,  0, true),
        new(SlotSway, false, 1, false),
        new(SlotYaw, true,  1, true),
        new(SlotRoll, true,  2, false),
    };

    protected override void Generate()
    {
        if (!Enabled) return;
        int speedId = RawForceId("longitu_speed");
        // A resolved id of 0 is treated as "force not available", so nothing is emitted.
        if (speedId == 0) return;
        if (HzPerUnit < 0.0001) return;

        foreach (var dof in Dofs)
        {
            double gain = dof.Rotational ? RotationalDeg : TranslationalMm;
            // A non-positive gain drops that entry; a RotationalDeg of 0 removes pitch, yaw and
            // roll.
            if (gain <= 0) continue;

            var noise = $"VCNOISE(VALUE;{F(HzPerUnit)};{F(Octaves)};{F(Seed + dof.Field)};{F(MaxHz)})";
            // Only pitch and yaw are wrapped, using corner GustCornerHz and a final argument of
            // 0.7.
            if (dof.Gradient && GustCornerHz > 0)
                noise = $"BIQUAD({noise};1;{F(GustCornerHz)};0.7)";

            Emit(dof.Slot, L("Fx_TurbObjectPrefix"), speedId, $"GAIN({noise};{F(gain)})", "SETVALUE(VALUE;0)");
        }
    }

    public void Load(TurbulenceEffectConfig c)
    {
        Suspend = true;
        Enabled = c.Enabled;
        RateHz = c.RateHz;
        RefSpeed = c.RefSpeed;
        Octaves = c.Octaves;
        GustCornerHz = c.GustCornerHz;
        MaxHz = c.MaxHz;
        Seed = c.Seed;
        TranslationalMm = c.TranslationalMm;
        RotationalDeg = c.RotationalDeg;
        PreviewSpeed = c.PreviewSpeed;
        LoadOwned(c.OwnedForceIds, c.OwnedAxisIds);
        Suspend = false;
        RefreshReadouts();
    }

    public TurbulenceEffectConfig Build() => new()
    {
        Enabled = Enabled,
        RateHz = RateHz,
        RefSpeed = RefSpeed,
        Octaves = Octaves,
        GustCornerHz = GustCornerHz,
        MaxHz = MaxHz,
        Seed = Seed,
        TranslationalMm = TranslationalMm,
        RotationalDeg = RotationalDeg,
        PreviewSpeed = PreviewSpeed,
        OwnedForceIds = BuildOwnedForceIds(),
        OwnedAxisIds = BuildOwnedAxisIds(),
    };
}
