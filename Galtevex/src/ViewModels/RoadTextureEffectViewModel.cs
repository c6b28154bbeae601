using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Models;

namespace Galtevex.ViewModels;

/// <summary>
/// Single master for road excitement. It is always a VCNOISE, optionally shaped by a BIQUAD suspension
/// resonance, that rides the vehicle speed, so it is driven by the speed force, and it always excites
/// Heave + Roll + Pitch together, as a road does.
///
/// The preview readouts use the same texture recipe that is emitted, evaluated at the preview speed.
/// One octave mapping serves the whole effect since the DOFs share a single texture and only the
/// amplitude differs per DOF.
/// </summary>
public partial class RoadTextureEffectViewModel : EffectViewModelBase
{
    [ObservableProperty] private bool _enabled;

    // Texture rate in Hz at the reference speed.
    [ObservableProperty] private double _rateHz = 15;

    // The speed at which RateHz is reached, so the noise tracks the car's speed.
    [ObservableProperty] private double _refSpeed = 100;

    // How many halving octaves the texture is built from, more is more layered and more high frequency.
    [ObservableProperty] private int _octaves = 3;
    public IReadOnlyList<int> OctaveOptions { get; } = new[] { 1, 2, 3, 4, 5, 6 };

    // The suspension resonance, shared by every DOF, and its Q; zero for either switches the
    // resonance off.
    [ObservableProperty] private double _suspensionHz = 12;
    [ObservableProperty] private double _suspensionQ = 0.7;

    [ObservableProperty] private double _maxHz = 120;
    [ObservableProperty] private int _seed = 1;

    // The felt amplitudes, for translation and for rotation separately.
    [ObservableProperty] private double _translationalMm = 2;
    [ObservableProperty] private double _rotationalDeg = 0.4;

    // The speed used for the preview readouts only.
    [ObservableProperty] private double _previewSpeed = 100;

    private readonly record struct RoadDof(int Slot, bool Rotational, int SeedOffset);

    // Road heave, roll and pitch land at 2, 4 and 5, with separate seeds.
    private static readonly RoadDof[] Dofs =
    {
        new(SlotHeave, false, 0),
        new(SlotRoll, true, 1),
        new(SlotPitch, true, 2),
    };

    public RoadTextureEffectViewModel(ProfileEditorViewModel ed) : base(ed) { }

    /// <summary>
    /// Zero when RefSpeed is not positive, which Generate then treats as below its threshold and
    /// emits nothing. Example: 15 Hz at 100 gives 0.15 Hz per speed unit.
    /// </summary>
    public double HzPerUnit => RefSpeed > 0 ? RateHz / RefSpeed : 0;

    /// <summary>Texture rate at the preview speed, capped at MaxHz.</summary>
    public double RateAtPreview
    {
        get
        {
            // Abs lets reverse speed texture the same as forward speed.
            double rate = Math.Abs(PreviewSpeed) * HzPerUnit;
            // A MaxHz of zero or below means no cap.
            return MaxHz > 0 && rate > MaxHz ? MaxHz : rate;
        }
    }

    /// <summary>
    /// Fades the readouts in over the first 1 Hz of rate, so at a crawl (0.5 Hz) the peaks read
    /// half and at 0 Hz they read zero.
    /// </summary>
    public double Envelope => Math.Clamp(RateAtPreview, 0.0, 1.0);

    private double Transfer(double f)
    {
        if (SuspensionHz <= 0 || SuspensionQ <= 0)
        {
            return 1;
        }

        double r = f / SuspensionHz;
        double den = 1 - r * r;
        double y = r / SuspensionQ;
        // Magnitude of a second-order resonance at ratio r = f / SuspensionHz, 1 / sqrt((1 -
        // r^2)^2 + (r / Q)^2). At r = 1 with Q = 0.7 this gives about 0.7 / 1, so 70%; it never
        // divides by zero because r = 1 keeps y nonzero.
        return 1 / Math.Sqrt(den * den + y * y);
    }

    // Octave k sits at half the rate times 2^k, doubling per octave.
    private double OctaveFreq(int k) => RateAtPreview * (1 << k) * 0.5;

    public double TransmittedPercent => Transfer(OctaveFreq(0)) * 100;

    /// <summary>
    /// Sum of octave weights 1 + 1/2 + 1/4 ..., so 3 octaves give 1.75; used to normalise the peak
    /// estimates so adding octaves does not raise the total amplitude.
    /// </summary>
    private double OctNorm
    {
        get
        {
            double norm = 0;
            double ampl = 1;
            for (int k = 0; k < Octaves; k++)
            {
                norm += ampl;
                ampl *= 0.5;
            }

            return norm;
        }
    }
    private double VelSum { get { double s = 0; for (int k = 0; k < Octaves; k++) s += Transfer(OctaveFreq(k)); return s; } }
    /// <summary>
    /// Each octave's acceleration grows with its frequency, so its term is weighted by 2^k on top
    /// of the halving weight it already lost.
    /// </summary>
    private double AccSum { get { double s = 0; for (int k = 0; k < Octaves; k++) s += (1 << k) * Transfer(OctaveFreq(k)); return s; } }

    // Estimated peak velocity, per felt amplitude, through the suspension transfer.
    public double PeakVelocityMm => OctNorm > 0 ? 1.5 * TranslationalMm * RateAtPreview * VelSum / OctNorm * Envelope : 0;
    public double PeakVelocityDeg => OctNorm > 0 ? 1.5 * RotationalDeg * RateAtPreview * VelSum / OctNorm * Envelope : 0;

    // Estimated peak translational acceleration in g.
    public double PeakAccelG => OctNorm > 0 ? 6 * (TranslationalMm / 1000) * RateAtPreview * RateAtPreview * AccSum / OctNorm * Envelope / 9.80665 : 0;

    public string TargetDofText => "Heave + Roll + Pitch";

    private void RefreshReadouts()
    {
        OnPropertyChanged(nameof(HzPerUnit));
        OnPropertyChanged(nameof(RateAtPreview));
        OnPropertyChanged(nameof(Envelope));
        OnPropertyChanged(nameof(TransmittedPercent));
        OnPropertyChanged(nameof(PeakVelocityMm));
        OnPropertyChanged(nameof(PeakVelocityDeg));
        OnPropertyChanged(nameof(PeakAccelG));
        // OwnsText is raised here as well so it updates together with the readouts.
        OnPropertyChanged(nameof(OwnsText));
    }

    // Parameter changes fan out to all three DOFs, so unlike the single DOF effects this regenerates
    // explicitly from each property instead of from the emit pipeline.
    partial void OnEnabledChanged(bool value) => Regenerate();
    partial void OnRateHzChanged(double value) => Regenerate();
    partial void OnRefSpeedChanged(double value) => Regenerate();
    partial void OnOctavesChanged(int value) => Regenerate();
    partial void OnSuspensionHzChanged(double value) => Regenerate();
    partial void OnSuspensionQChanged(double value) => Regenerate();
    partial void OnMaxHzChanged(double value) => Regenerate();
    partial void OnSeedChanged(int value) => Regenerate();
    partial void OnTranslationalMmChanged(double value) => Regenerate();
    partial void OnRotationalDegChanged(double value) => Regenerate();
    /// <summary>
    /// Preview speed feeds only the readouts, so it does not regenerate the emitted effects.
    /// </summary>
    partial void OnPreviewSpeedChanged(double value) => RefreshReadouts();

    [RelayCommand]
    public void Regenerate()
    {
        RegenerateCore();
        RefreshReadouts();
    }

    protected override void Generate()
    {
        if (!Enabled)
        {
            return;
        }

        // A zero id means the profile has no speed force to drive the texture, so nothing is
        // emitted.
        int speedId = RawForceId("speed");
        if (speedId == 0)
        {
            return;
        }

        // Below this the texture would be too slow to feel, and a zero rate would emit a constant.
        if (HzPerUnit < 1e-4)
        {
            return;
        }

        foreach (var d in Dofs)
        {
            double amp = d.Rotational ? RotationalDeg : TranslationalMm;
            // A zero amplitude drops that group of DOFs entirely rather than emitting a silent
            // layer.
            if (amp <= 0)
            {
                continue;
            }

            // Each DOF adds its own offset to Seed so heave, roll and pitch are not identical,
            // while the one Seed still reproduces the whole road.
            string noise = $"VCNOISE(VALUE;{F(HzPerUnit)};{F(Octaves)};{F(Seed + d.SeedOffset)};{F(MaxHz)})";
            // Same on/off rule as Transfer, so the readouts match what is emitted.
            string shaped = SuspensionHz > 0 && SuspensionQ > 0
                ? $"BIQUAD({noise};0;{F(SuspensionHz)};{F(SuspensionQ)})"
                : noise;
            Emit(d.Slot, L("Fx_RoadObjectPrefix"), speedId, $"GAIN({shaped};{F(amp)})");
        }
    }

    public void Load(RoadTextureEffectConfig c)
    {
        // Suspend holds off the per-property Regenerate calls while fields are half loaded; the
        // readouts are refreshed once at the end.
        Suspend = true;
        Enabled = c.Enabled;
        RateHz = c.RateHz;
        RefSpeed = c.RefSpeed;
        Octaves = c.Octaves;
        SuspensionHz = c.SuspensionHz;
        SuspensionQ = c.SuspensionQ;
        MaxHz = c.MaxHz;
        Seed = c.Seed;
        TranslationalMm = c.TranslationalMm;
        RotationalDeg = c.RotationalDeg;
        PreviewSpeed = c.PreviewSpeed;
        LoadOwned(c.OwnedForceIds, c.OwnedAxisIds);
        Suspend = false;
        RefreshReadouts();
    }

    public RoadTextureEffectConfig Build()
        => new()
        {
            Enabled = Enabled,
            RateHz = RateHz,
            RefSpeed = RefSpeed,
            Octaves = Octaves,
            SuspensionHz = SuspensionHz,
            SuspensionQ = SuspensionQ,
            MaxHz = MaxHz,
            Seed = Seed,
            TranslationalMm = TranslationalMm,
            RotationalDeg = RotationalDeg,
            PreviewSpeed = PreviewSpeed,
            OwnedForceIds = BuildOwnedForceIds(),
            OwnedAxisIds = BuildOwnedAxisIds(),
        };
}
