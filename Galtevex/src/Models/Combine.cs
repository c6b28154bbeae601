/*
 * Plain observable data holders for a designer of forces, axes and output channels. Each
 * [ObservableProperty] field gets a generated property that raises change notifications, while Id,
 * Inputs and Mapping are plain members that raise none when set or mutated.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galtevex.Models
{
    /// Custom output designer. A project has named forces, custom named axes, then
    /// output channels; channel routing into an axis is kept on the axis side.

    public partial class CfInput : ObservableObject
    {
        [ObservableProperty] private int _rawForce;
        /// <summary>
        /// Filter texts default to the literal "VALUE", so a new instance does not start with null
        /// here.
        /// </summary>
        [ObservableProperty] private string _inputFilter = "VALUE";
    }

    public partial class CfForce : ObservableObject
    {
        public int Id { get; set; }
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _combineFilter = "VALUE";
        /// <summary>
        /// Get-only, so callers edit the contents rather than replace the collection, and
        /// ObservableCollection reports those adds and removals.
        /// </summary>
        public ObservableCollection<CfInput> Inputs { get; } = new();
    }

    public partial class CfAxis : ObservableObject
    {
        public int Id { get; set; }
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private bool _enabled = true;
        [ObservableProperty] private string _air = "VALUE";
        [ObservableProperty] private string _ground = "VALUE";
        /// Channel ids routed to this axis.
        public HashSet<int> Mapping { get; } = new();
    }

    public partial class CfChannel : ObservableObject
    {
        public int Id { get; set; }
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private int _sink;
        [ObservableProperty] private int _slot;
        [ObservableProperty] private bool _limitActive;
        [ObservableProperty] private double _limitMin;
        [ObservableProperty] private double _limitMax;
        [ObservableProperty] private string _outputFilter = "";
        [ObservableProperty] private bool _active = true;
    }

    public partial class CfRoute : ObservableObject
    {
        /// <summary>
        /// Holds one axis and channel pair as two observable ints; nothing in these classes ties it
        /// to CfAxis.Mapping.
        /// </summary>
        [ObservableProperty] private int _axis;
        [ObservableProperty] private int _channel;
    }
}
