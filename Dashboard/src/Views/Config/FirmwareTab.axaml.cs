using System;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dashboard.Services;
using Dashboard.Services.Firmware;
using Dashboard.ViewModels.Config;
using TaldaLor.RigLink;

namespace Dashboard.Views.Config;

/// <summary>
/// Firmware tab: status banner, update channel and online check, and the expert file flash.
/// The view model holds the state; checking (FirmwareUpdater) and flashing (FlashService) run here.
/// </summary>
public partial class FirmwareTab : UserControl
{
    private FirmwareTabViewModel? _vm;
    private readonly FirmwareUpdater _updater = new();
    // Firmware file the last online check downloaded; the banner's Update button flashes it.
    private string? _downloadedFile;

    public FirmwareTab()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // The tab checks online each time it is shown while a controller is connected.
        Loaded += (_, _) => _ = CheckFirmwareAsync();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_vm is not null)
        {
            _vm.ChannelChangeRequested -= OnChannelChangeRequested;
            _vm.CheckFirmwareRequested -= OnCheckFirmwareRequested;
        }
        _vm = DataContext as FirmwareTabViewModel;
        if (_vm is not null)
        {
            _vm.ChannelChangeRequested += OnChannelChangeRequested;
            _vm.CheckFirmwareRequested += OnCheckFirmwareRequested;
        }
    }

    /// <summary>The selected channel is kept in the settings and checked at once.</summary>
    private void OnChannelChangeRequested()
    {
        if (_vm is null) return;
        var settings = SettingsStore.Load();
        settings.FirmwareChannel = _vm.ChannelKey;
        SettingsStore.Save(settings);
        _ = CheckFirmwareAsync();
    }

    private void OnCheckFirmwareRequested() => _ = CheckFirmwareAsync();

    private void OnCheckFirmware(object? sender, RoutedEventArgs e) => _ = CheckFirmwareAsync();

    /// <summary>
    /// Asks the update server for the channel's latest firmware of the connected controller. An
    /// update is downloaded first, so the banner only offers what can be flashed.
    /// </summary>
    private async Task CheckFirmwareAsync()
    {
        if (_vm is not { IsAlive: true, IsFlashing: false, ExpertMode: false } vm) return;
        var result = await _updater.CheckAsync(vm.FwVersion, vm.Build, vm.Branding, vm.ChannelKey);
        switch (result.Kind)
        {
            case FirmwareCheckKind.UpToDate:
                vm.LatestVersion = result.LatestVersion;
                vm.UpdateAvailable = false;
                vm.FirmwareUpToDate = true;
                break;
            case FirmwareCheckKind.UpdateAvailable:
                _downloadedFile = result.FilePath;
                vm.LatestVersion = result.LatestVersion;
                vm.FirmwareUpToDate = false;
                vm.UpdateAvailable = true;
                break;
            default:
                // No answer for this channel: an earlier result (maybe for the other channel) is not kept.
                vm.UpdateAvailable = vm.FirmwareUpToDate = false;
                break;
        }
    }

    private async void OnUpdate(object? sender, RoutedEventArgs e)
    {
        if (_vm is not { } vm || _downloadedFile is null) return;
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        if (!await ConfirmDialog.ShowAsync(window, "Firmware update",
                $"Flash firmware {vm.LatestVersion} now?\nDo not disconnect or power off the controller until it has finished."))
            return;
        await FlashAsync(_downloadedFile, vm.Encrypted, "Auto");
    }

    private async void OnBrowse(object? sender, RoutedEventArgs e)
    {
        if (_vm is not { } vm || TopLevel.GetTopLevel(this) is not { } top) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select firmware file",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Firmware") { Patterns = ["*.bin"] }],
        });
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path is null) return;
        vm.FlashFileName = path;
        var check = new FirmwareFileValidator().ValidateFile(path);
        vm.FileValid = check.Ok;
        vm.FlashEnabled = check.Ok;
        vm.StatusVisible = true;
        vm.FlashOutput = check.Ok ? "File OK: " + path : "File rejected: " + check.Error;
    }

    private void OnPortsDropDown(object? sender, EventArgs e)
    {
        if (_vm is null) return;
        // "Auto" stays first; the serial ports are listed as they are now.
        foreach (var port in _vm.FlashPorts.Skip(1).ToList()) _vm.FlashPorts.Remove(port);
        foreach (var port in SerialPort.GetPortNames()) _vm.FlashPorts.Add(port);
    }

    private async void OnFlashFile(object? sender, RoutedEventArgs e)
    {
        if (_vm is not { HasFile: true } vm) return;
        await FlashAsync(vm.FlashFileName, vm.Encrypted, vm.FlashPort);
    }

    /// <summary>
    /// One flash run. A controller in pre-start is asked to restart into its bootloader; the rig
    /// link lets go of the serial port while the flasher runs and takes it back afterwards.
    /// </summary>
    private async Task FlashAsync(string file, bool encrypted, string port)
    {
        if (_vm is not { IsFlashing: false } vm) return;
        var link = vm.Link;
        vm.IsFlashing = true;
        vm.FlashEnabled = false;
        vm.StatusVisible = true;
        vm.Progress = 0;
        vm.FlashOutput = "";

        // Ports present before the restart; the bootloader's port is the one that appears.
        var baseline = SerialPort.GetPortNames();
        if (vm.IsReady) link!.Send(JALNERAProtocol.req_bootloader);
        (link as RigLink)?.SetFlashing(true);
        link?.Pause();

        var flasher = new FlashService(port, FlashDeviceType.Unknown, encrypted);
        flasher.OnStatus += s => Dispatcher.UIThread.Post(() => vm.FlashOutput += s + Environment.NewLine);
        flasher.OnLog += s => DebugLog.Instance.Write("[flash] " + s);
        flasher.OnProgress += p => Dispatcher.UIThread.Post(() => vm.Progress = p);
        try
        {
            await Task.Run(() => flasher.FlashAsync(file, TimeSpan.FromSeconds(60), baseline));
            vm.UpdateAvailable = false;
        }
        catch (Exception ex)
        {
            vm.FlashOutput += "ERROR: " + ex.Message + Environment.NewLine;
            DebugLog.Instance.Write("[flash] failed: " + ex.Message);
        }
        finally
        {
            (link as RigLink)?.SetFlashing(false);
            link?.Resume();
            vm.IsFlashing = false;
            vm.FlashEnabled = vm.ExpertMode && vm.FileValid;
        }
    }

    private void OnOpenLink(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is string url) AppLinks.OpenExternal(url);
    }
}
