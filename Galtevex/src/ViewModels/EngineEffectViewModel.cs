/*
 * Engine vibration effect: turns motor layout, cylinder and stroke counts and shaping settings
 * into VCO filter chains on the "rpm" raw force, with one force and axis per degree of freedom the
 * layout drives. Every setting except PreviewRpm regenerates through the base class when it
 * changes. PreviewRpm only updates read-only readouts, which compute frequency, envelope and
 * motion at a sample rpm from the same settings. Load assigns everything under Suspend and
 * restores the owned ids; Build writes the same fields back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Models;

namespace Galtevex.ViewModels
{
    public partial class EngineEffectViewModel : EffectViewModelBase
    {
        /// <summary>
        /// When false, Generate emits nothing, so a regenerate only removes the owned items.
        /// </summary>
        [ObservableProperty] private bool _enabled;
        [ObservableProperty] private MotorType _motorType = MotorType.LongitudinalInline;
        [ObservableProperty] private int _cylinders = 4;
        [ObservableProperty] private int _strokes = 4;
        [ObservableProperty] private double _smoothAtRpm = 6500;
        [ObservableProperty] private int _divider = 8;
        /// <summary>
        /// Caps FrequencyHz only when positive; zero or below means no cap.
        /// </summary>
        [ObservableProperty] private double _maxHz = 30;
        [ObservableProperty] private double _translationalMm = 0.5;
        [ObservableProperty] private double _rotationalDeg = 1;
        /// <summary>
        /// Not part of any chain; it only drives the readouts.
        /// </summary>
        [ObservableProperty] private double _previewRpm = 2500;

        public IReadOnlyList<MotorType> MotorTypes { get; } = Enum.GetValues<MotorType>();
        public IReadOnlyList<int> StrokeOptions { get; } = new[] { 4, 2 };
        public IReadOnlyList<int> DividerOptions { get; } = new[] { 1, 2, 4, 8, 16, 32 };

        public EngineEffectViewModel(ProfileEditorViewModel ed) : base(ed) { }

        /// <summary>
        /// A two-stroke fires every cylinder each revolution, a four-stroke half of them. Example:
        /// 4 cylinders, 4 strokes, divider 8 gives 2/60/8 ≈ 0.004167 Hz per rpm; Math.Max keeps a
        /// divider of 0 from dividing by zero.
        /// </summary>
        public double HzPerUnit => (Strokes == 2 ? Cylinders : Cylinders / 2.0) / 60.0 / Math.Max(1, Divider);
        /// <summary>
        /// Multiplies the divider back out to get the undivided firing rate: 2500 × 0.004167 × 8 ≈
        /// 83.3 Hz.
        /// </summary>
        public double FiringHz => PreviewRpm * HzPerUnit * Math.Max(1, Divider);
        public double FrequencyHz
        {
            // Sign of the rpm is dropped: 2500 × 0.004167 ≈ 10.42 Hz, under the default cap of 30,
            // so it is kept.
            get { var f = Math.Abs(PreviewRpm) * HzPerUnit; return MaxHz > 0 && f > MaxHz ? MaxHz : f; }
        }
        /// <summary>
        /// Fades linearly to zero at SmoothAtRpm and ramps in below 1 Hz; SmoothAtRpm ≤ 0 turns the
        /// fade off. Defaults: (1 − 2500/6500) × min(10.42, 1) ≈ 0.615, shown as 61.5 %.
        /// </summary>
        public double Envelope => (SmoothAtRpm > 0 ? 1 - Math.Clamp(PreviewRpm / SmoothAtRpm, 0, 1) : 1)
                                  * Math.Clamp(FrequencyHz, 0, 1);
        public double VibrationPercent => Envelope * 100;
        private double Omega => 2 * Math.PI * FrequencyHz;
        /// <summary>
        /// Peak velocity of a sine is ωA: ω = 2π × 10.42 ≈ 65.4 rad/s, so 0.5 mm gives about 32.7
        /// mm/s, or about 20.1 after the 0.615 envelope.
        /// </summary>
        public double PeakVelocityMm => Omega * TranslationalMm * Envelope;
        public double PeakVelocityDeg => Omega * RotationalDeg * Envelope;
        /// <summary>
        /// ω²A with millimetres turned into metres, divided by standard gravity: 65.4² × 0.0005 ×
        /// 0.615 / 9.80665 ≈ 0.134 g.
        /// </summary>
        public double PeakAccelG => Omega * Omega * (TranslationalMm / 1000.0) * Envelope / 9.80665;
        /// <summary>
        /// E.g. LongitudinalInline gives "Heave + Roll"; a type missing from the table gives an
        /// empty string.
        /// </summary>
        public string TargetDofText => string.Join(" + ", DofTable(MotorType).Select(d => SlotName(d.Slot)));

        // The DOFs a layout drives: slot, rotational?, phase.
        private readonly record struct EngineDof(int Slot, bool Rotational, double PhaseDeg);

        // Data-driven rather than a 6-arm switch per layout — modelling one more type is a table edit.
        private static IReadOnlyList<EngineDof> DofTable(MotorType t) => t switch
        {
            MotorType.TransversalInline => new[]
                { new EngineDof(SlotHeave, false, 0), new EngineDof(SlotPitch, true, 90) },
            MotorType.TransversalV => new[]
                { new EngineDof(SlotHeave, false, 0), new EngineDof(SlotSway, false, 90), new EngineDof(SlotPitch, true, 90) },
            MotorType.TransversalBoxer => new[]
                { new EngineDof(SlotSway, false, 0), new EngineDof(SlotPitch, true, 90) },
            MotorType.LongitudinalInline => new[]
                { new EngineDof(SlotHeave, false, 0), new EngineDof(SlotRoll, true, 90) },
            MotorType.LongitudinalV => new[]
                { new EngineDof(SlotHeave, false, 0), new EngineDof(SlotSway, false, 90), new EngineDof(SlotRoll, true, 90) },
            MotorType.LongitudinalBoxer => new[]
                { new EngineDof(SlotSway, false, 0), new EngineDof(SlotRoll, true, 90) },
            _ => Array.Empty<EngineDof>(),
        };

        /// <summary>
        /// The computed properties raise no notifications of their own, so every one is raised
        /// here; OwnsText is included because a regenerate changes the counts.
        /// </summary>
        private void RefreshReadouts()
        {
            OnPropertyChanged(nameof(HzPerUnit));
            OnPropertyChanged(nameof(FiringHz));
            OnPropertyChanged(nameof(FrequencyHz));
            OnPropertyChanged(nameof(Envelope));
            OnPropertyChanged(nameof(VibrationPercent));
            OnPropertyChanged(nameof(PeakVelocityMm));
            OnPropertyChanged(nameof(PeakVelocityDeg));
            OnPropertyChanged(nameof(PeakAccelG));
            OnPropertyChanged(nameof(TargetDofText));
            OnPropertyChanged(nameof(OwnsText));
        }

        /// <summary>
        /// Readouts are refreshed even when Suspend makes RegenerateCore return early.
        /// </summary>
        [RelayCommand]
        public void Regenerate() { RegenerateCore(); RefreshReadouts(); }

        /// <summary>
        /// Each change regenerates on its own, so setting several properties in a row rebuilds each
        /// time unless Suspend is set.
        /// </summary>
        partial void OnEnabledChanged(bool value) => Regenerate();
        partial void OnMotorTypeChanged(MotorType value) => Regenerate();
        partial void OnCylindersChanged(int value) => Regenerate();
        partial void OnStrokesChanged(int value) => Regenerate();
        partial void OnSmoothAtRpmChanged(double value) => Regenerate();
        partial void OnDividerChanged(int value) => Regenerate();
        partial void OnMaxHzChanged(double value) => Regenerate();
        partial void OnTranslationalMmChanged(double value) => Regenerate();
        partial void OnRotationalDegChanged(double value) => Regenerate();
        partial void OnPreviewRpmChanged(double value) => RefreshReadouts();

        protected override void Generate()
        {
            // Emits nothing without a raw force named "rpm" or when HzPerUnit is below 0.0001, for
            // example with zero or negative cylinders.
            if (!Enabled) return;
            int rpmId = RawForceId("rpm");
            if (rpmId == 0) return;
            if (HzPerUnit < 0.0001) return;   // skip degenerate cycles

            foreach (var dof in DofTable(MotorType))
            {
                var amplitude = dof.Rotational ? RotationalDeg : TranslationalMm;
                // A DOF whose amplitude is zero or below is skipped: RotationalDeg 0 on
                // LongitudinalInline emits Heave only.
                if (amplitude <= 0) continue;
                // Defaults give "GAIN(VCO(VALUE;0.004167;0;6500;30);0.5)" for Heave and the same
                // with phase 90 and gain 1 for Roll.
                var chain = $"GAIN(VCO(VALUE;{F(HzPerUnit)};{F(dof.PhaseDeg)};{F(SmoothAtRpm)};{F(MaxHz)});{F(amplitude)})";
                // The prefix is localized, so generated names follow the language active when they
                // are made.
                Emit(dof.Slot, L("Fx_EngineObjectPrefix"), rpmId, chain);
            }
        }

        public void Load(EngineEffectConfig c)
        {
            // The change handlers still run, but RegenerateCore returns, so the saved items are
            // kept as they are rather than rebuilt; the owned ids are restored only after all
            // fields are set.
            Suspend = true;
            Enabled = c.Enabled;
            MotorType = c.MotorType;
            Cylinders = c.Cylinders;
            Strokes = c.Strokes;
            SmoothAtRpm = c.SmoothAtRpm;
            Divider = c.Divider;
            MaxHz = c.MaxHz;
            TranslationalMm = c.TranslationalMm;
            RotationalDeg = c.RotationalDeg;
            PreviewRpm = c.PreviewRpm;
            LoadOwned(c.OwnedForceIds, c.OwnedAxisIds);
            Suspend = false;
            RefreshReadouts();
        }

        /// <summary>
        /// Owned ids are copies, so the config does not change when the view model later
        /// regenerates.
        /// </summary>
        public EngineEffectConfig Build() => new()
        {
            Enabled = Enabled,
            MotorType = MotorType,
            Cylinders = Cylinders,
            Strokes = Strokes,
            SmoothAtRpm = SmoothAtRpm,
            Divider = Divider,
            MaxHz = MaxHz,
            TranslationalMm = TranslationalMm,
            RotationalDeg = RotationalDeg,
            PreviewRpm = PreviewRpm,
            OwnedForceIds = BuildOwnedForceIds(),
            OwnedAxisIds = BuildOwnedAxisIds(),
        };
    }
}
