/*
 * Holds one observable on/off flag per statistic column, with the field initializers setting which
 * columns start visible: twelve start on and the remaining eighteen start off.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using System.Text.Json.Serialization;

namespace Galtevex.ViewModels;

/// <summary>
/// Set of checkboxes that toggle every column in the Stats DataGrid. Each
/// property is observable so bindings in the popup update from the VM.
/// </summary>
public partial class StatColumns : ObservableObject
{
    /// <summary>
    /// The toolkit's source generator turns each private field into a public property whose setter
    /// raises PropertyChanged only when the value actually changes. It strips the underscore and
    /// capitalizes the first letter, so _min becomes Min and _vP99 becomes VP99.
    /// </summary>
    [ObservableProperty] private bool _min = true;
    [ObservableProperty] private bool _max = true;
    [ObservableProperty] private bool _mean = true;
    [ObservableProperty] private bool _rms = true;
    [ObservableProperty] private bool _std = true;
    /// <summary>
    /// Fields without an initializer take bool's default of false, so this column starts hidden.
    /// </summary>
    [ObservableProperty] private bool _var;
    [ObservableProperty] private bool _median;
    [ObservableProperty] private bool _iqr;
    [ObservableProperty] private bool _p95;
    [ObservableProperty] private bool _p99 = true;
    [ObservableProperty] private bool _peak;
    [ObservableProperty] private bool _crest;
    [ObservableProperty] private bool _skew;
    [ObservableProperty] private bool _kurt;
    [ObservableProperty] private bool _vMax;
    [ObservableProperty] private bool _vP99;
    [ObservableProperty] private bool _aMax;
    [ObservableProperty] private bool _aP99;
    [ObservableProperty] private bool _jerkRms;
    [ObservableProperty] private bool _jerkMax;
    /// <summary>
    /// All six clip flags from here through _clipSpike start on; _clipStreak starts off.
    /// </summary>
    [ObservableProperty] private bool _clipCrop = true;
    [ObservableProperty] private bool _clipSpd = true;
    [ObservableProperty] private bool _clipAcc = true;
    [ObservableProperty] private bool _clipSoft = true;
    [ObservableProperty] private bool _clipBrake = true;
    [ObservableProperty] private bool _clipSpike = true;
    [ObservableProperty] private bool _clipStreak;
    [ObservableProperty] private bool _activity;
    [ObservableProperty] private bool _zeroCross;
    [ObservableProperty] private bool _spikes;
}
