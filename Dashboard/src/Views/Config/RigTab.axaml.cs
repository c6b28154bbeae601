/*
 * Code-behind for a configuration tab whose buttons open windows built from the view model's
 * actuators: a kinematic matrix window, a 3D rig view, a coverage window, a rig designer and a
 * collision window. Each handler first requires a RigTabViewModel DataContext with non-null
 * Actuators, and otherwise does nothing. The windows other than the 3D view open modally over the
 * hosting Window when there is one, and modelessly otherwise. A modal designer session that
 * commits changes is followed by a refresh of the 3D rig view.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dashboard.Services.RigView;
using Dashboard.Services;
using Avalonia.Threading;
using System.Threading.Tasks;
using Dashboard.ViewModels.Config;

namespace Dashboard.Views.Config;

public partial class RigTab : UserControl
{
    public RigTab()
    {
        InitializeComponent();
    }

    private void OnAdvanced(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RigTabViewModel vm || vm.Actuators == null) return;
        var win = new KinematicMatrixWindow();
        win.SetActuators(vm.Actuators.Actuators);
        // When the tab is not hosted in a Window, there is no owner for a modal dialog, so the
        // window is shown modelessly.
        if (TopLevel.GetTopLevel(this) is Window parent)
            win.ShowDialog(parent);
        else
            win.Show();
    }

    private void OnRigView3D(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RigTabViewModel vm || vm.Actuators == null) return;
        // Any exception from opening the 3D view is written to the debug log and swallowed, so the
        // click handler does not throw.
        try { RigViewLauncher.Open(vm, vm.Actuators.Actuators); }
        catch (System.Exception ex) { DebugLog.Instance.Write($"RigView open failed: {ex.Message}"); }
    }

    private void OnCoverage(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RigTabViewModel vm || vm.Actuators == null) return;
        var win = new RigCoverageWindow();
        win.Compute(vm);
        if (TopLevel.GetTopLevel(this) is Window parent)
            win.ShowDialog(parent);
        else
            win.Show();
    }

    /// <summary>
    /// Launch RIG designer.
    /// </summary>
    private void OnRigDesigner(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RigTabViewModel vm || vm.Actuators == null) return;
        var window = new RigDesignerWindow();
        window.Setup(vm, vm.Actuators);

        var topLevel = TopLevel.GetTopLevel(this) as Window;
        if (topLevel != null)
        {
            // This continuation runs only after the modal designer closes; the modeless branch
            // below never triggers a refresh.
            window.ShowDialog(topLevel).ContinueWith(_ =>
            {
                // Dialog returned — refresh RigView if designer committed changes.
                if (window.ChangesCommitted)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        RigViewLauncher.Refresh(vm, vm.Actuators!.Actuators);
                    });
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        else
        {
            window.Show();
        }
    }

    private void OnCollision(object? sender, RoutedEventArgs e)
    {
        // The collision window also needs the view model's Collision data.
        if (DataContext is not RigTabViewModel vm ||
            vm.Actuators == null ||
            vm.Collision == null) return;
        var win = new CollisionWindow();
        win.Setup(vm.Collision, vm.Actuators);
        if (TopLevel.GetTopLevel(this) is Window parent)
            win.ShowDialog(parent);
        else
            win.Show();
    }
}
