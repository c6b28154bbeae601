using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Galtevex.Localization;
using Galtevex.ViewModels;
using Galtevex.Services;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace Galtevex.Views;

public partial class MainWindow : Window
{
    private TrayIcon? _tray;
    private bool _forceClose;
    private bool _setupDone;
    private bool _untestedDialogOpen;

    private double _debugHeight = 120;
    private string _titleBase = "";

    public MainWindow()
    {
        InitializeComponent(true);
        if (IsTestingChannel()) Title += "   [TESTING]";
        // Captured after the testing suffix is added so UpdateLicenseTitle keeps "[TESTING]" when
        // appending the licence text.
        _titleBase = Title!;
        ZoomHost.LayoutTransform = _scale;
        DebugLog.Instance.Lines.CollectionChanged += OnLogChanged;
        // Tunnel routing lets the window see Ctrl+wheel before child controls such as scroll
        // viewers consume it.
        AddHandler(PointerWheelChangedEvent, OnZoomWheel, RoutingStrategies.Tunnel);
        KeyDown += OnZoomKey;
    }

    private static bool IsTestingChannel()
    {
        return AppChannel.IsTesting;
    }

    private static string Loc(string key) => Localizer.Instance[key];

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // OnOpened can run again when the window is shown after hiding to tray; the flag keeps
        // event handlers from being attached twice.
        if (_setupDone) return;
        _setupDone = true;

        if (DataContext is MainWindowViewModel vm)
        {
            // save is false so the stored zoom is applied without being written back on every
            // start.
            ApplyZoom(vm.InitialZoom, false);
            vm.Settings.ZoomEnabledChanged += ApplyScale;
            vm.PropertyChanged += OnVmPropertyChanged;
            vm.LicenseNotice += OnLicenseNotice;
            vm.UntestedSourceSelected += OnUntestedSource;
            UpdateLicenseTitle();
            _debugHeight = vm.InitialDebugHeight;
            vm.Settings.DebugConsoleVisibleChanged += ApplyDebugConsoleVisible;
            ApplyDebugConsoleVisible();

            SingleInstance.ShowRequested += OnShowRequested;
            if (EmbeddedHost.IsEmbedded)
            {
                SetupTray();
                EmbeddedHost.OwnerLost += OnOwnerLost;
                // The owner may already be gone before this handler was attached; checking
                // OwnerGone covers that case, which the event alone would miss.
                if (EmbeddedHost.OwnerGone) OnOwnerLost();
                HideToTray();
            }
            else if (vm.Settings.StartMinimized)
            {
                WindowState = WindowState.Minimized;
            }

        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.LicenseTitle))
            UpdateLicenseTitle();
    }

    private void UpdateLicenseTitle()
    {
        if (DataContext is MainWindowViewModel vm)
            Title = _titleBase + vm.LicenseTitle;
    }

    /// <summary>
    /// The notice may be raised off the UI thread, so the dialog is created via the dispatcher.
    /// </summary>
    private void OnLicenseNotice(string title, string body)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => ShowNoticeAsync(title, body));
    }

    private void OnUntestedSource(string gameName)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => _ = ShowUntestedSourceDialogIfNeededAsync(gameName));
    }

    private Task ShowNoticeAsync(string title, string message)
    {
        var tcs = new TaskCompletionSource<bool>();
        var okButton = new Button { Content = Loc("Common_Ok"), MinWidth = 80, IsDefault = true, IsCancel = true };
        var content = new StackPanel
        {
            Margin = new Avalonia.Thickness(18), Spacing = 14,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 380 },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Children = { okButton },
                },
            },
        };
        var dlg = new Window
        {
            Title = title, Icon = AppIcon.Value, Width = 420, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = content,
        };
        okButton.Click += (_, _) => { tcs.TrySetResult(true); dlg.Close(); };
        dlg.Closed += (_, _) => tcs.TrySetResult(true);
        // ShowDialog's task is discarded; completion is signalled through tcs so callers may await
        // or ignore it.
        _ = dlg.ShowDialog(this);
        return tcs.Task;
    }

    // ---- Zoom (Ctrl+Mausrad / Ctrl+0) ----
    private double _zoom = 1.0;
    private readonly ScaleTransform _scale = new(1.0, 1.0);

    /// <summary>
    /// Without a MainWindowViewModel as DataContext zoom counts as enabled.
    /// </summary>
    private bool ZoomEnabled =>
        DataContext is not MainWindowViewModel vm || vm.ZoomEnabled;

    private void ApplyZoom(double z, bool save)
    {
        // Zoom stays within 0.5–2.5; e.g. ten Ctrl+wheel steps up from 2.0 stop at 2.5.
        _zoom = Math.Clamp(z, 0.5, 2.5);
        ApplyScale();
        if (save && DataContext is MainWindowViewModel vm)
            vm.SaveZoom(_zoom);
    }

    private void ApplyScale()
    {
        // When zoom is disabled the scale falls back to 1.0 but _zoom is kept, so re-enabling
        // restores the previous level.
        _scale.ScaleX = _scale.ScaleY = ZoomEnabled ? _zoom : 1.0;
    }

    private void ApplyDebugConsoleVisible()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var visible = vm.Settings.DebugConsoleVisible;
        var splitRow = RootGrid.RowDefinitions[3];
        var listRow = RootGrid.RowDefinitions[4];
        if (!visible)
        {
            // Remembers the console height before collapsing so showing it again restores the
            // user's size; heights under 60 are not stored, so a row that was never laid out
            // (ActualHeight 0) keeps the earlier value.
            var h = listRow.ActualHeight;
            if (h >= 60) _debugHeight = h;
            splitRow.Height = new GridLength(0);
            // MinHeight must drop to 0 before Height, otherwise the 60 minimum set when visible
            // keeps the row open.
            listRow.MinHeight = 0;
            listRow.Height = new GridLength(0);
        }
        else
        {
            splitRow.Height = new GridLength(5);
            // Matches the 60 threshold used when saving the height, so a restored height is never
            // below what is accepted on hide.
            listRow.MinHeight = 60;
            listRow.Height = new GridLength(_debugHeight);
        }
        DebugSplitter.IsVisible = visible;
        DebugConsole.IsVisible = visible;
    }

    private void OnZoomWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        if (!ZoomEnabled) return;
        // Each wheel notch moves by 0.1 regardless of delta size; only the sign of Delta.Y
        // matters.
        ApplyZoom(_zoom + (e.Delta.Y > 0 ? 0.1 : -0.1), true);
        e.Handled = true;
    }

    private void OnZoomKey(object? sender, KeyEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        if (!ZoomEnabled) return;
        if (e.Key is Key.D0 or Key.NumPad0) ApplyZoom(1.0, true);
        else if (e.Key is Key.OemPlus or Key.Add) ApplyZoom(_zoom + 0.1, true);
        else if (e.Key is Key.OemMinus or Key.Subtract) ApplyZoom(_zoom - 0.1, true);
        else return;
        // Only reached for a recognised zoom key; other Ctrl combinations return earlier and stay
        // unhandled for other controls.
        e.Handled = true;
    }

    // ---- Debug-Log ----
    private void OnLogChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Collection changes can come from any thread; scrolling is posted to the UI thread at
        // Background priority so the list has picked up the new item before ScrollIntoView runs.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () =>
            {
                var last = DebugList.ItemCount - 1;
                if (last >= 0) DebugList.ScrollIntoView(last);
            },
            Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OnClearLog(object? sender, RoutedEventArgs e)
    {
        DebugLog.Instance.Clear();
    }

    private TelemetryWindow? _telemetry;

    private void OnTelemetryClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && !vm.CanUsePremium)
        {
            _ = ShowNoticeAsync(Loc("License_ProOnly_Title"), Loc("License_ProOnly"));
            return;
        }
        // Only one telemetry window exists at a time; a second click brings the open one to the
        // front.
        if (_telemetry is not null) { _telemetry.Activate(); return; }
        _telemetry = new TelemetryWindow(
            (DataContext as MainWindowViewModel)?.AppSettings);
        // Clearing the field on Closed lets the next click create a fresh window.
        _telemetry.Closed += (_, _) => _telemetry = null;
        _telemetry.Show();
    }

    // ---- Settings (nicht modal) ----
    private SettingsWindow? _settings;

    // ---- History (non-modal, singleton) ----
    private HistoryWindow? _historyWin;

    private void OnHistoryClick(object? sender, RoutedEventArgs e)
    {
        if (_historyWin is not null) { _historyWin.Activate(); return; }
        if (DataContext is not MainWindowViewModel vm || vm.History is null) return;
        // The history view starts on the game currently selected in the main window.
        vm.History.SelectedGame = vm.SelectedGame;
        _historyWin = new HistoryWindow { DataContext = vm.History };
        _historyWin.Closed += (_, _) => _historyWin = null;
        _historyWin.Show(this);
    }

    private void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        if (_settings is not null) { _settings.Activate(); return; }
        if (DataContext is not MainWindowViewModel vm) return;
        _settings = new SettingsWindow { DataContext = vm.Settings };
        _settings.Closed += (_, _) => _settings = null;
        _settings.Show(this);
    }

    // ---- Hauptmenüband ----
    private void OnMenuSettings(object? sender, RoutedEventArgs e) => OnSettingsClick(sender, e);
    private void OnMenuHelp(object? sender, RoutedEventArgs e)
        => AppLinks.OpenExternal("https://docs.example");
    private void OnMenuCommunity(object? sender, RoutedEventArgs e)
        => AppLinks.OpenExternal("https://discord.gg/example");
    private void OnMenuLogFile(object? sender, RoutedEventArgs e)
        => AppLinks.OpenLogFile();
    private void OnMenuAbout(object? sender, RoutedEventArgs e)
        => new AboutWindow().ShowDialog(this);

    private CommunityWindow? _community;

    private void OnCommunityClick(object? sender, RoutedEventArgs e)
    {
        // Submenü hier explizit schließen.
        ImportExportButton.Flyout?.Hide();
        if (_community is not null) { _community.Activate(); return; }
        Galtevex.ViewModels.CommunityViewModel cvm;
        if (DataContext is not MainWindowViewModel vm) return;
        cvm = vm.CreateCommunityViewModel();
        _community = new CommunityWindow { DataContext = cvm };
        // Null-conditional because the window may already be closed and the field reset when the
        // view model asks to close.
        cvm.CloseRequested += () => _community?.Close();
        _community.Opened += (_, _) => cvm.OnOpened();
        _community.Closed += (_, _) =>
        {
            _community = null;
            // Community updates are rechecked after the window closes, since profiles may have
            // changed there.
            vm.RecheckCommunityUpdates();
        };
        _community.Show(this);
    }

    // ---- Bearbeiten / Löschen ----
    private async void OnEditClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || !vm.CanEditSelected) return;
        // A null result means the edit was cancelled and nothing is changed.
        var d = await EditProfileAsync(vm.SelectedProfileName ?? "",
            vm.SelectedIsPreset, vm.SelectedIsReadOnly, vm.ExpertMode,
            vm.SelectedProfileCategory, vm.EditableCategories,
            vm.SelectedProfileRigCode, vm.ShowAllProfiles);
        if (d is not null) vm.EditSelected(d.Value.name, d.Value.preset, d.Value.readOnly, d.Value.category, d.Value.rig, d.Value.showAll);
    }

    private async void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || !vm.CanDeleteSelected) return;
        if (await ConfirmAsync(Loc("Delete_Title"),
                string.Format(Loc("Delete_Confirm"), vm.SelectedProfileName ?? "")))
            vm.DeleteSelected();
    }

    private Task<bool> ConfirmAsync(string title, string message)
    {
        var tcs = new TaskCompletionSource<bool>();

        var okButton = new Button { Content = Loc("Common_Ok"), MinWidth = 80, IsDefault = true };
        var cancelButton = new Button { Content = Loc("Common_Cancel"), MinWidth = 80, IsCancel = true };
        var content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 14,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                    Children = { cancelButton, okButton },
                },
            },
        };

        var dlg = new Window
        {
            Title = title, Icon = AppIcon.Value, Width = 400, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = content,
        };
        okButton.Click += (_, _) => { tcs.TrySetResult(true); dlg.Close(); };
        cancelButton.Click += (_, _) => { tcs.TrySetResult(false); dlg.Close(); };
        // Closing with the window's close button counts as cancel; after OK has already set true,
        // this call has no effect.
        dlg.Closed += (_, _) => tcs.TrySetResult(false);
        _ = dlg.ShowDialog(this);
        return tcs.Task;
    }

    // ---- Import / Export (FilePicker) ----
    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        ImportExportButton.Flyout?.Hide();
        if (DataContext is not MainWindowViewModel vm) return;
        var appData = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "TaldaLor");
        // If the folder does not exist the picker gets a null start location and uses its own
        // default.
        var startFolder = await StorageProvider.TryGetFolderFromPathAsync(appData);
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Loc("Import_Title"), AllowMultiple = false,
            SuggestedStartLocation = startFolder,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Motion-Profile")
                    { Patterns = new[] { "*.json", "*.xml", "*.Mover" } },
                new Avalonia.Platform.Storage.FilePickerFileType("JSON-Profil") { Patterns = new[] { "*.json" } },
                new Avalonia.Platform.Storage.FilePickerFileType("TaldaLor XML") { Patterns = new[] { "*.xml" } },
                new Avalonia.Platform.Storage.FilePickerFileType("FlyPT Mover") { Patterns = new[] { "*.Mover" } },
                Avalonia.Platform.Storage.FilePickerFileTypes.All,
            },
        });
        if (files.Count == 0) return;
        // Paths that are not local files yield null or empty and are ignored.
        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        // Extension checks ignore case, so "PROFILE.JSON" goes to the JSON importer; anything
        // neither .json nor .Mover, including .xml and files picked under "All", goes to
        // ImportOldProfiles.
        if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) vm.ImportJsonProfile(path);
        else if (path.EndsWith(".Mover", StringComparison.OrdinalIgnoreCase)) vm.ImportFlyptMover(path);
        else vm.ImportOldProfiles(path);
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        ImportExportButton.Flyout?.Hide();
        if (DataContext is not MainWindowViewModel vm) return;
        // Without an exportable profile only a status message is shown and no picker opens.
        if (!vm.CanExportProfile) { vm.StatusText = Loc("Export_None"); return; }
        var appData = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "TaldaLor");
        var startFolder = await StorageProvider.TryGetFolderFromPathAsync(appData);
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = Loc("Export_Title"),
            SuggestedStartLocation = startFolder,
            SuggestedFileName = vm.ExportSuggestedFileName,
            DefaultExtension = "json",
            FileTypeChoices = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("JSON-Profil") { Patterns = new[] { "*.json" } },
            },
        });
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        vm.ExportCurrentProfile(path);
    }

    /// <summary>
    /// Only the New and Copy flyouts are closed here; Import/Export items hide their own flyout at
    /// the start of their handlers.
    /// </summary>
    private void OnFlyoutItemClick(object? sender, RoutedEventArgs e)
    {
        // Flyout erst schließen, nachdem der Click-Handler der MenuItems
        // ausgeführt wurde. Sofortiges Hide() verhindert die Einträge-Ausführung.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            NewButton.Flyout?.Hide();
            CopyButton.Flyout?.Hide();
        });
    }
}
