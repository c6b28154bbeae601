/*
 * Edits one named filter stage inside a text value that is read through the getter and written
 * back through the setter passed to the constructor. The constructor and Refresh read whether the
 * stage is present and its three parameters, falling back to the balanced presets when a parameter
 * is missing. Editing a parameter writes only that index back. Enabled adds the stage with
 * balanced values or removes it, then re-reads everything. Presets and the ISafetyStage members
 * map the three values to and from hardness levels.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Galtevex.Services;
using CommunityToolkit.Mvvm.Input;

namespace Galtevex.ViewModels
{
    // Spike low-pass Stage (3 fields: smooth / on-jerk / decay-ms). Own-file partial.
    public partial class FilterSpikeLpVm : ObservableObject, ISafetyStage
    {
        const string StageName = "SPIKELP";
        readonly Func<string> _get;
        readonly Action<string> _set;
        /// <summary>
        /// Stays false until the constructor finishes, so the Enabled setter and Write ignore any
        /// calls made before then.
        /// </summary>
        readonly bool _init;
        /// <summary>
        /// True while Refresh reloads values, so those property assignments do not fire Write and
        /// send the same values back to the string.
        /// </summary>
        bool _refreshing;

        bool _present;
        /// <summary>
        /// Enabled simply mirrors Present, so it also raises a change notification for Enabled to
        /// keep bindings on it current.
        /// </summary>
        public bool Present { get => _present; private set { if (SetProperty(ref _present, value)) OnPropertyChanged(nameof(Enabled)); } }

        [ObservableProperty] double _smooth;
        [ObservableProperty] double _onJerk;
        [ObservableProperty] double _decayMs;

        public FilterSpikeLpVm(Func<string> get, Action<string> set)
        {
            _get = get; _set = set;
            _present = FilterValues.Has(get(), StageName);
            _smooth = FilterValues.Param(get(), StageName, 0, SafetyPresetValues.SpikeSmoothBalanced);
            _onJerk = FilterValues.Param(get(), StageName, 1, SafetyPresetValues.SpikeOnJerkBalanced);
            _decayMs = FilterValues.Param(get(), StageName, 2, SafetyPresetValues.SpikeDecayBalanced);
            _init = true;
        }

        public bool Enabled
        {
            get => Present;
            set
            {
                // Setting the current state again does nothing, so the string is not rewritten.
                if (!_init || value == Present) return;
                if (value) _set(FilterValues.SetMulti(_get(), StageName, true,
                        SafetyPresetValues.SpikeSmoothBalanced,
                        SafetyPresetValues.SpikeOnJerkBalanced,
                        SafetyPresetValues.SpikeDecayBalanced));
                else _set(FilterValues.SetMulti(_get(), StageName, false));
                // Reads the stored string back in, so that after enabling, for example, the
                // parameters show the balanced values that were just written.
                Refresh();
            }
        }

        public void Refresh()
        {
            _refreshing = true;
            Present = FilterValues.Has(_get(), StageName);
            Smooth = FilterValues.Param(_get(), StageName, 0, SafetyPresetValues.SpikeSmoothBalanced);
            OnJerk = FilterValues.Param(_get(), StageName, 1, SafetyPresetValues.SpikeOnJerkBalanced);
            DecayMs = FilterValues.Param(_get(), StageName, 2, SafetyPresetValues.SpikeDecayBalanced);
            _refreshing = false;
        }

        void Write(int idx, double v)
        {
            // A parameter edit reaches the string only when the stage is present and the edit did
            // not come from Refresh.
            if (!_init || _refreshing || !Present) return;
            _set(FilterValues.SetParam(_get(), StageName, idx, v));
        }

        /// <summary>
        /// The indices 0, 1 and 2 follow the same order that the constructor and Refresh use when
        /// reading.
        /// </summary>
        partial void OnSmoothChanged(double value) => Write(0, value);
        partial void OnOnJerkChanged(double value) => Write(1, value);
        partial void OnDecayMsChanged(double value) => Write(2, value);

        // 预设：ignore when off; set the value directly.
        [RelayCommand] void PresetSoft() => ApplyPreset(SafetyPresetValues.SpikeSmoothComfort, SafetyPresetValues.SpikeOnJerkComfort, SafetyPresetValues.SpikeDecayComfort);   // 舒适
        [RelayCommand] void PresetMedium() => ApplyPreset(SafetyPresetValues.SpikeSmoothBalanced, SafetyPresetValues.SpikeOnJerkBalanced, SafetyPresetValues.SpikeDecayBalanced);  // 平衡
        [RelayCommand] void PresetHard() => ApplyPreset(SafetyPresetValues.SpikeSmoothSport, SafetyPresetValues.SpikeOnJerkSport, SafetyPresetValues.SpikeDecaySport); // 运动
        void ApplyPreset(double smooth, double onJerk, double decay)
        {
            if (!Present) return;   // 仅应用，不勾选
            // Each assignment that changes a value fires its own Write, so a preset can lead to as
            // many as three separate setter calls.
            Smooth = smooth; OnJerk = onJerk; DecayMs = decay;
        }

        /// <summary>
        /// Any other level maps to zeros, which MatchesLevel then compares against.
        /// </summary>
        static (double a, double b, double c) LevelTriple(HardnessLevel lv) => lv switch
        {
            HardnessLevel.Comfort => (SafetyPresetValues.SpikeSmoothComfort, SafetyPresetValues.SpikeOnJerkComfort, SafetyPresetValues.SpikeDecayComfort),
            HardnessLevel.Balanced => (SafetyPresetValues.SpikeSmoothBalanced, SafetyPresetValues.SpikeOnJerkBalanced, SafetyPresetValues.SpikeDecayBalanced),
            HardnessLevel.Sport => (SafetyPresetValues.SpikeSmoothSport, SafetyPresetValues.SpikeOnJerkSport, SafetyPresetValues.SpikeDecaySport),
            _ => (0, 0, 0),
        };

        bool MatchesLevel(HardnessLevel lv)
        {
            var t = LevelTriple(lv);
            return Hardness.Near(Smooth, t.a) && Hardness.Near(OnJerk, t.b) && Hardness.Near(DecayMs, t.c);
        }

        /// <summary>
        /// Levels are tried in the order Comfort, Balanced, Sport. The first level whose three
        /// values are all Near the current ones wins; if none match, the result is Custom.
        /// </summary>
        HardnessLevel ISafetyStage.Classify()
        {
            if (!Present) return HardnessLevel.None;
            if (MatchesLevel(HardnessLevel.Comfort)) return HardnessLevel.Comfort;
            if (MatchesLevel(HardnessLevel.Balanced)) return HardnessLevel.Balanced;
            if (MatchesLevel(HardnessLevel.Sport)) return HardnessLevel.Sport;
            return HardnessLevel.Custom;
        }

        void ISafetyStage.ApplyLevel(HardnessLevel level)
        {
            if (!Present) return;   // 只调参不上链
            // None, Custom or any other level leaves the values unchanged.
            switch (level)
            {
                case HardnessLevel.Comfort: PresetSoft(); break;
                case HardnessLevel.Balanced: PresetMedium(); break;
                case HardnessLevel.Sport: PresetHard(); break;
            }
        }
        /// <summary>
        /// Only the smooth value is reported, in invariant culture with up to three decimals, so
        /// 0.25 becomes "smooth=0.25".
        /// </summary>
        string ISafetyStage.CurrentText => $"smooth={Smooth.ToString("0.###", CultureInfo.InvariantCulture)}";
    }
}
