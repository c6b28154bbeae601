/*
 * A grid is bound directly to the live actuator collection, so edits apply at once. SetActuators
 * captures each actuator's Kin state, Cancel writes those snapshots back before closing, and OK
 * keeps the edits.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dashboard.ViewModels.Config;
using System.Collections.Generic;
using System.Linq;

namespace Dashboard.Views.Config;

public partial class KinematicMatrixWindow : Window
{
    private IReadOnlyList<ActuatorVm>? _actuators;
    /// <summary>
    /// Holds one snapshot per actuator, in the same order, so Cancel can restore by index.
    /// </summary>
    private List<object[]>?            _snapshot;

    public KinematicMatrixWindow()
    {
        InitializeComponent();
    }

    public void SetActuators(System.Collections.ObjectModel.ObservableCollection<ActuatorVm> actuators)
    {
        _actuators = actuators;
        _snapshot  = actuators.Select(a => a.KinSnapshot()).ToList();
        Grid.ItemsSource = actuators;
    }

    private void OnOk(object? sender, RoutedEventArgs e) => Close();

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        if (_actuators != null && _snapshot != null)
        {
            // Stops at the shorter list, so actuators added after SetActuators are left
            // unrestored.
            for (int i = 0; i < _actuators.Count && i < _snapshot.Count; i++)
                _actuators[i].KinRestore(_snapshot[i]);
        }
        Close();
    }
}
