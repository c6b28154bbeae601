using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Dashboard.Localization;
using Dashboard.Services;

namespace Dashboard.ViewModels.Config;

/// <summary>
/// Mapping a WLED LED range to a lane actuator. `Actuator` defaults to -1 ("—").
/// </summary>
public partial class WledRangeVm : ObservableObject
{
    /// <summary>
    /// Index 0 is the "—" entry with value -1; entries 1..8 carry values 0..7, so the label number
    /// is always the value plus one.
    /// </summary>
    public static readonly IReadOnlyList<LaneActuatorOption> Options =
        [new LaneActuatorOption("—", -1), .. Enumerable.Range(0, 8).Select(i => new LaneActuatorOption($"Actuator {i + 1}", i))];

    public WledRangeVm(int number) => Number = number;

    public int Number { get; }
    public string Title => string.Format(Localizer.Instance["Wled_RangeTitle"], Number);

    public IReadOnlyList<LaneActuatorOption> ActuatorOptions => Options;

    /// <summary>The selected option (value + display name) — bind this in the ComboBox so the color
    /// tag is read from .Value, not by parsing the `ToString()` display string.</summary>
    public LaneActuatorOption SelectedOption
    {
        // An Actuator value with no matching option, such as 9, shows as "—" instead of a null
        // selection.
        get => Options.FirstOrDefault(o => o.Value == Actuator) ?? Options[0];
        // A null from the ComboBox while its items reset is ignored, so the stored actuator
        // survives.
        set { if (value is not null) Actuator = value.Value; }
    }

    /// <summary>
    /// Setting Actuator also raises SelectedOption, which keeps the ComboBox in step when the value
    /// changes in code.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedOption))]
    private int _actuator = -1;
    [ObservableProperty] private int _start, _leds;
    [ObservableProperty] private bool _zeroAtEnd;
    /// <summary>Gap in pixels before this range.</summary>
    [ObservableProperty] private int _gap;
}
