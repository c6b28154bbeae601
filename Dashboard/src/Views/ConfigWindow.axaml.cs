using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Dashboard.ViewModels;
using Dashboard.ViewModels.Config;
using Dashboard.Config;
using Avalonia.Markup.Xaml;

namespace Dashboard.Views;

public partial class ConfigWindow : Window
{
    /// <summary>
    /// Both .jalnera and .json files are offered when loading. Saving suggests .jalnera.
    /// </summary>
    static readonly FilePickerFileType JalneraType = new("TaldaLor config")
    {
        Patterns = ["*.jalnera", "*.json"],
    };

    private ConfigViewModel? _vm;

    public ConfigWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;

        // Block closing while a firmware update runs.
        Closing += OnClosing;
        // The same unhooking as in OnDataContextChanged, because a closed window gets no further
        // DataContext change. The DataContext is disposed only if it implements IDisposable.
        Closed += (_, _) =>
        {
            if (_vm is not null)
            {
                _vm.FactoryPresetRequested -= OnFactoryPresetRequested;
                _vm.Debug.PropertyChanged -= OnDebugPropertyChanged;
            }
            (DataContext as IDisposable)?.Dispose();
        };
    }

    /// <summary>Opens the Debug tab while it is active and no firmware flash is running.</summary>
    public void SelectDebugTab()
    {
        if (_vm is null) return;                                // not loaded yet
        if (_vm.Debug is not { IsActive: true }) return;
        // Uses a pattern so that a null Firmware also blocks the switch.
        if (_vm.Firmware is not { IsFlashing: false }) return;  // never interrupt a flash
        Tabs.SelectedItem = DebugTabItem;
    }

    /// <summary>Opens the Network tab unless a firmware flash is running.</summary>
    public void SelectNetworkTab()
    {
        if (_vm is null) return;                                // not loaded yet
        if (_vm.Firmware is not { IsFlashing: false }) return;  // never interrupt a flash
        Tabs.SelectedItem = NetworkTabItem;
    }

    /// <summary>Jumps to the Debug tab when the debug state becomes active, and back
    /// to the first tab when it turns off while the Debug tab is selected.
    /// Marshalled via the dispatcher.</summary>
    private void OnDebugPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DebugTabViewModel.IsActive)) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Runs on the UI thread because the view model may raise IsActive from another thread.
            // The state is read again here rather than taken from the event, since it may have
            // changed before the post runs. Turning debug off only moves the selection when the
            // Debug tab is showing, so another tab the user picked stays selected.
            if (_vm?.Debug is { IsActive: true }) SelectDebugTab();
            else if (!ReferenceEquals(Tabs.SelectedItem, DebugTabItem)) return;
            else Tabs.SelectedIndex = 0;
        });
    }

    /// <summary>
    /// Closing cannot wait for an await, so Cancel has to be set before the first await. The dialog
    /// shown afterwards is only a notice, and closing stays blocked whatever the user clicks.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_vm?.Firmware is not { IsFlashing: true }) return;
        e.Cancel = true;
        await ConfirmDialog.ShowOkAsync(this, "Firmware update in progress",
            "A firmware update is running.\nPlease wait until it has completely finished before closing this window.");
    }

    /// <summary>
    /// Handlers are removed from the previous view model before the new one is attached. Without
    /// this, swapping the DataContext would leave the old model raising events into this window and
    /// holding a reference to it.
    /// </summary>
    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (_vm is not null)
        {
            _vm.FactoryPresetRequested -= OnFactoryPresetRequested;
            _vm.Debug.PropertyChanged -= OnDebugPropertyChanged;
        }
        _vm = DataContext as ConfigViewModel;
        if (_vm is not null)
        {
            _vm.FactoryPresetRequested += OnFactoryPresetRequested;
            _vm.Debug.PropertyChanged += OnDebugPropertyChanged;
        }
    }

    /// <summary>Asks first, then loads the factory presets for the given rig type.</summary>
    private async void OnFactoryPresetRequested(RigType rig)
    {
        if (await ConfirmDialog.ShowAsync(this, "Factory defaults",
            "Load factory presets for this rig type?"))
        {
            // Null-conditional because the DataContext may have been replaced or cleared while the
            // dialog was open.
            _vm?.LoadFactory(rig);
        }
    }

    /// <summary>
    /// The checks run in a fixed order and each one stops with a notice without sending anything.
    /// First a config must have been received, then the controller must be connected, then the rig
    /// must be in a safe position. Only after all three does the user confirm the write.
    /// </summary>
    private async void OnTransmit(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        if (!_vm.HasReceivedConfig)
        {
            await ConfirmDialog.ShowOkAsync(this, "Transmit",
                "No configuration has been received from the controller yet.\n\n"
              + "Use \"Reload\" first, then transmit.");
            return;
        }
        if (!_vm.IsControllerConnected)
        {
            await ConfirmDialog.ShowOkAsync(this, "Transmit",
                "Controller not connected — no data sent.");
            return;
        }
        if (!_vm.IsRigInSafePosition)
        {
            await ConfirmDialog.ShowOkAsync(this, "Rig not in a safe position",
                "The controller accepts a new configuration only from the Pre-Start menu, with the rig offline / parked.\n\n"
              + $"Current rig status: {_vm.RigPositionText}.\n\n"
              + "Park the rig and bring the controller to Pre-Start, then transmit again. No data sent.");
            return;
        }

        if (await ConfirmDialog.ShowAsync(this, "Transmit configuration",
            "The configuration will be written to the controller.\n\n"
          + "Depending on which values were changed, the controller will restart to apply them. "
          + "Make sure the rig is in a safe position (parked / offline) before continuing.\n\n"
          + $"Current rig status: {_vm.RigPositionText}.\n\n"
          + "Transmit now?"))
        {
            _vm.Transmit();
        }
    }

    /// <summary>Load Config from Disk — loads into the window only (no transmit).</summary>
    private async void OnLoadDisk(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load config (.jalnera)",
            AllowMultiple = false,
            FileTypeFilter = new[] { JalneraType },
        });
        // A cancelled picker returns no files, and a file with no local path gives null. Both
        // cases are ignored.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path)) _vm.LoadDiskFile(path);
    }

    /// <summary>Save Config to Disk — .jalnera.</summary>
    private async void OnSaveDisk(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save config (.jalnera)",
            DefaultExtension = "jalnera",
            SuggestedFileName = "config.jalnera",
            FileTypeChoices = new[] { JalneraType },
        });
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path)) _vm.SaveDiskFile(path);
    }
}
