using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dashboard.ViewModels.Config;

namespace Dashboard.Views.Config;

/// <summary>
/// Collision checking editor. Works directly on the owner tab's
/// <see cref="CollisionTabViewModel"/>: the leg capsules bind straight to the
/// actuator VMs (as ItemsControl children) and the boxes to the coll VM. OK closes
/// (values already live); Cancel restores a snapshot taken at open.
///
/// Per leg, the capsule enable and radius, the joint-limit enable and the two axis
/// cones (cone angle and axis point at the base and at the top) are authored here.
/// "Take axes" seeds the cone angles and the axis points from the leg's mount angle.
/// </summary>
public partial class CollisionWindow : Window
{
    /// <summary>Snapshot of the leg-capsule fields for Cancel.</summary>
    private List<object[]>? _legSnapshot;
    /// <summary>Snapshot of the box fields for Cancel.</summary>
    private List<object[]>? _boxSnapshot;
    /// <summary>
    /// Master-switch value at open, written back by Cancel along with the leg and box snapshots.
    /// </summary>
    private bool _masterSnapshot;

    /// <summary>The owner tab's collision editing model (live-bound).</summary>
    public CollisionTabViewModel? Coll { get; private set; }

    /// <summary>The owner tab's Stewart legs (live-bound into the leg blocks).</summary>
    public ObservableCollection<ActuatorVm> Legs { get; } = new();

    public CollisionWindow()
    {
        InitializeComponent();
    }

    public void Setup(CollisionTabViewModel coll, ActuatorTabViewModel actuators)
    {
        Coll = coll;
        Legs.Clear();
        foreach (var a in actuators.Actuators)
            if (a.IsStewartLeg) Legs.Add(a);

        _masterSnapshot = coll.MasterEnable;
        // Snapshots are matched to Legs and Boxes by index; Cancel restores only up to the shorter
        // count if either list changes size while open.
        _legSnapshot = Legs.Select(a => a.CollSnapshot()).ToList();
        _boxSnapshot = coll.Boxes.Select(b => b.Snapshot()).ToList();

        // Subscribe to every Enable flag from every scope (master + all legs +
        // all boxes) so the global toggle follows the individual flags.
        coll.PropertyChanged += OnAnyEnableChanged;
        foreach (var a in Legs) a.PropertyChanged += OnAnyEnableChanged;
        foreach (var b in coll.Boxes) b.PropertyChanged += OnAnyEnableChanged;

        // Use code-behind as DataContext so we can hook the global toggle.
        DataContext = this;
        // Sets the header toggle to match the flags at open, since no change event has fired yet.
        SyncEnableAll();
    }

    /// <summary>
    /// True while OnEnableAllClicked writes flags, so the change events it raises don't recount the
    /// toggle once per flag; one SyncEnableAll runs at the end instead.
    /// </summary>
    private bool _applyingAll;

    // ---- Global enable toggle ----------------------------------------------
    //
    //   Clicked : set every Enable flag in scope (master + legs + boxes) to the
    //             toggle's state (checked = ON, otherwise OFF).
    //   Auto-sync : after any individual flag changes (and we're not currently
    //             applying a global change), recompute the toggle: checked when
    //             all flags are on, unchecked when none is, indeterminate otherwise.

    private void OnEnableAllClicked(object? sender, RoutedEventArgs e)
    {
        if (Coll == null) return;
        var on = EnableAllCheck.IsChecked == true;
        _applyingAll = true;
        Coll.MasterEnable = on;
        foreach (var a in Legs)
        {
            a.CollCapsuleEnable = on;
            a.CollJointLimit = on;
        }
        foreach (var b in Coll.Boxes) b.Enable = on;
        _applyingAll = false;
        SyncEnableAll();
    }

    private void OnAnyEnableChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_applyingAll) return;
        if (e.PropertyName is nameof(CollisionTabViewModel.MasterEnable)
            or nameof(ActuatorVm.CollCapsuleEnable)
            or nameof(ActuatorVm.CollJointLimit)
            or nameof(CollisionBoxVm.Enable))
            SyncEnableAll();
    }

    private void SyncEnableAll()
    {
        if (Coll == null) return;
        int total = 0, on = 0;
        // Each leg counts twice, capsule and joint limit, so the toggle is checked only when both
        // are on for every leg.
        void Count(bool v) { total++; if (v) on++; }
        Count(Coll.MasterEnable);
        foreach (var a in Legs) { Count(a.CollCapsuleEnable); Count(a.CollJointLimit); }
        foreach (var b in Coll.Boxes) Count(b.Enable);
        // Null shows the indeterminate state, which a click still reads as OFF. Example: master
        // on, two legs with capsule on and joint limit off, no boxes gives 3 of 5 on, so null.
        EnableAllCheck.IsChecked = on == 0 ? false : (on == total ? true : null);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (Coll != null)
        {
            // Detach from every VM subscribed in Setup; they belong to the owner tab and outlive
            // this window, so a leftover handler would keep it alive and keep updating a closed
            // checkbox.
            Coll.PropertyChanged -= OnAnyEnableChanged;
            foreach (var a in Legs) a.PropertyChanged -= OnAnyEnableChanged;
            foreach (var b in Coll.Boxes) b.PropertyChanged -= OnAnyEnableChanged;
        }
        base.OnClosed(e);
    }

    // Default cone angle set by "Take axes".
    private const decimal DefaultCone = 15;

    /// <summary>
    /// Take axes from the mount angle: set BOTH cone angles (base and top) to 15°
    /// and both cone axis points to the leg's mount angle, on every leg. The
    /// operator then trims the per-leg values from there.
    /// </summary>
    private void OnTakeAxes(object? sender, RoutedEventArgs e)
    {
        foreach (var a in Legs)
        {
            // Both axis points and both cone angles are overwritten on every leg with no prompt;
            // Cancel still reverts them through the snapshot.
            a.CollAxisBase = a.MountAngle;
            a.CollAxisTop = a.MountAngle;
            a.CollConeBase = DefaultCone;
            a.CollConeTop = DefaultCone;
        }
    }

    /// <summary>
    /// Edits are already live through the bindings, so OK only closes.
    /// </summary>
    private void OnOk(object? sender, RoutedEventArgs e) => Close();

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        if (Coll != null)
        {
            // Leg and box restores can change Enable flags; the handlers stay subscribed until
            // OnClosed, so the header toggle follows the restored values.
            Coll.MasterEnable = _masterSnapshot;
            if (_legSnapshot != null)
                for (int i = 0; i < Legs.Count && i < _legSnapshot.Count; i++)
                    Legs[i].CollRestore(_legSnapshot[i]);
            if (_boxSnapshot != null)
                for (int i = 0; i < Coll.Boxes.Count && i < _boxSnapshot.Count; i++)
                    Coll.Boxes[i].Restore(_boxSnapshot[i]);
        }
        Close();
    }
}
