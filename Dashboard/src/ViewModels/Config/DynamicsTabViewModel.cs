/*
 * Holds a configuration tab's motion speeds and filter settings as observable properties generated
 * by the MVVM toolkit. FilterTypesForDevice shortens the list of filter choices when IsLegacy is
 * set. Changing IsLegacy re-raises that list's change notice and clamps FilterTypeIndex, so the
 * current selection stays inside the shorter list.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dashboard.ViewModels.Config;

public partial class DynamicsTabViewModel : ObservableObject
{
    [ObservableProperty] private decimal _homingSpeed;
    [ObservableProperty] private decimal _transitionSpeed;
    [ObservableProperty] private decimal _motionSpeed;

    public string[] FilterTypes { get; } = { "Emalp", "Emalp + Spike", "Emalp + Spike2", "SoftLimiter" };

    [ObservableProperty] private int _filterTypeIndex;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilterTypesForDevice))] private bool _isLegacy;
    [ObservableProperty] private decimal _lowpassSize;
    [ObservableProperty] private decimal _spikeFilterSize;
    [ObservableProperty] private decimal _spikeWindow;
    [ObservableProperty] private decimal _spikeSmooth;

    /// <summary>
    /// Legacy devices only understand the first three filter types (up to index 2).
    /// </summary>
    public string[] FilterTypesForDevice => IsLegacy
        ? FilterTypes[..3]
        : FilterTypes;

    /// <summary>
    /// Clamps the selection when the device turns legacy: for example, index 3 (SoftLimiter)
    /// becomes 2. Clearing IsLegacy does not bring back the earlier index.
    /// </summary>
    partial void OnIsLegacyChanged(bool value)
    {
        if (value && FilterTypeIndex > 2)
            FilterTypeIndex = 2;
    }
}
