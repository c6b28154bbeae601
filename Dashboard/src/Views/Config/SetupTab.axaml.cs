/*
 * Code-behind for the controller setup tab: it keeps the COM port list current and runs the
 * destructive controller commands. The port list is refreshed through the view model when the
 * control loads and each time the port drop-down opens, so ports attached later can appear. Each
 * button handler needs a SetupTabViewModel as DataContext and a Window as top level, and silently
 * does nothing without either. A handler asks for confirmation, sends one protocol request with a
 * label through the view model, and, except for reboot, then offers a restart.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TaldaLor.RigLink;
using Dashboard.ViewModels.Config;

namespace Dashboard.Views.Config;

public partial class SetupTab : UserControl
{
    public SetupTab()
    {
        InitializeComponent();
        // The Loaded refresh fills the list on first display; the drop-down handler below repeats
        // it on each opening.
        Loaded += (_, _) => (DataContext as SetupTabViewModel)?.RefreshComPorts();
    }

    private void OnComPortsDropDown(object? sender, System.EventArgs e)
        => (DataContext as SetupTabViewModel)?.RefreshComPorts();

    /// <summary>
    /// The reset is sent before the restart prompt, so declining the restart leaves the reset sent
    /// but the controller not rebooted.
    /// </summary>
    private async void OnFactoryResetRotating(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SetupTabViewModel vm) return;
        // The dialogs are shown with this Window as owner.
        var w = TopLevel.GetTopLevel(this) as Window; if (w is null) return;
        if (!await ConfirmDialog.ShowAsync(w, "Factory Reset", "Factory data reset for rotating rigs?")) return;
        vm.SendCommand(JALNERAProtocol.req_FactoryResetRotating, "FactoryResetRotating");
        if (await ConfirmDialog.ShowAsync(w, "Restart", "Restart controller now?"))
            vm.SendCommand(JALNERAProtocol.req_ResetDevice, "Reboot");
    }

    private async void OnFactoryResetLinear(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SetupTabViewModel vm) return;
        var w = TopLevel.GetTopLevel(this) as Window; if (w is null) return;
        if (!await ConfirmDialog.ShowAsync(w, "Factory Reset", "Factory data reset for linear rigs?")) return;
        vm.SendCommand(JALNERAProtocol.req_FactoryResetLinear, "FactoryResetLinear");
        if (await ConfirmDialog.ShowAsync(w, "Restart", "Restart controller now?"))
            vm.SendCommand(JALNERAProtocol.req_ResetDevice, "Reboot");
    }

    /// <summary>
    /// A reboot has only the single confirmation and no follow-up prompt.
    /// </summary>
    private async void OnReboot(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SetupTabViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        if (!await ConfirmDialog.ShowAsync(w, "Reboot", "Reboot the controller?")) return;
        vm.SendCommand(JALNERAProtocol.req_ResetDevice, "Reboot");
    }

    private async void OnResetWorkhour(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SetupTabViewModel vm) return;
        var w = TopLevel.GetTopLevel(this) as Window; if (w is null) return;
        if (!await ConfirmDialog.ShowAsync(w, "Reset Workhour", "Reset the workhour counter to zero?")) return;
        // Legacy controllers get the plain workhour request and all others the Stm variant.
        var req = vm.IsLegacy ? JALNERAProtocol.req_FactoryWorkhourReset : JALNERAProtocol.req_FactoryWorkhourResetStm;
        vm.SendCommand(req, "ResetWorkhour");
        if (await ConfirmDialog.ShowAsync(w, "Restart", "Restart controller now?"))
            vm.SendCommand(JALNERAProtocol.req_ResetDevice, "Reboot");
    }
}
