using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Reactive;
using Avalonia.Threading;
using Dashboard.Localization;
using Dashboard.Services;
using Dashboard.ViewModels;

namespace Dashboard.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Design height-to-width ratio of the dashboard area; EnforceAspect keeps ClientSize.Height at
    /// Width * DesignRatio plus the debug panel height when it is shown.
    /// </summary>
    private const double DesignRatio = 1.4227941176470589;

    /// <summary>
    /// Re-entrancy guard: setting Height in EnforceAspect changes ClientSize again, and that would
    /// otherwise call EnforceAspect recursively.
    /// </summary>
    private bool _adjustingAspect;

    private DashboardViewModel? _vm;
    private ConfigWindow? _configWindow;

    public MainWindow()
    {
        InitializeComponent();
        DebugLog.Instance.Lines.CollectionChanged += OnLogChanged;

        // Fenstergröße ändern → Höhe auf DesignRatio nachziehen (Seitenverhältnis fest).
        this.GetObservable(ClientSizeProperty).Subscribe(new AnonymousObserver<Size>(_ => EnforceAspect()));
        DataContextChanged += OnDataContextChanged;
        // The motion-enabled state can change while another window has focus, so it is read again
        // each time the dashboard is activated.
        Activated += (_, _) => _vm?.RefreshMotionEnabled();   // z. B. nach Settings-Öffnen mit gespeicherter Option

        // Aerofly vorhanden, aber Plugin fehlt/veraltet → Installation anbieten.
        // (Im Tray-Modus gar nicht erst geprüft — nichts aufpoppen ohne sichtbares UI.)
        Opened += (_, _) =>
            Dispatcher.UIThread.Post(() => _ = CheckAeroflyPluginAsync(), DispatcherPriority.Background);
    }

    private async Task CheckAeroflyPluginAsync()
    {
        try
        {
            // Tray start means there is no visible UI, so the plugin prompt is skipped completely.
            if (SettingsStore.Load().StartToTray) return;

            var dirs = AeroflyPluginInstaller.DirsNeedingInstall();   // fehlt/veraltet
            if (dirs.Count == 0) return;

            string? sha = AeroflyPluginInstaller.BundledPluginSha();
            var s = SettingsStore.Load();
            // A refusal is stored per bundled plugin SHA, so the prompt comes back only when a
            // different plugin is bundled. A null SHA never counts as dismissed.
            if (sha != null && string.Equals(s.AeroflyPluginDismissedSha, sha, StringComparison.Ordinal))
                return;                                               // zu diesem Bundle bereits abgelehnt

            bool ok = await ConfirmDialog.ShowAsync(this, "Aerofly detected",
                "Aerofly was found on this system, but the motion plugin is missing or outdated.\n\nInstall it now? Restart Aerofly afterwards so it gets loaded.");
            if (!ok)
            {
                // This may store null when no SHA is available, and a null value never suppresses
                // the prompt later.
                s.AeroflyPluginDismissedSha = sha;
                SettingsStore.Save(s);
                return;
            }

            // Each directory is installed one after another, and all the result messages are shown
            // together in a single dialog.
            var results = new System.Collections.Generic.List<string>();
            foreach (string dir in dirs)
                results.Add(AeroflyPluginInstaller.Install(dir));

            await ConfirmDialog.ShowOkAsync(this, "Aerofly plugin", string.Join("\n\n", results));
        }
        catch (Exception ex)
        {
            // Errors here are only logged, because a failing check must not disturb the window
            // once it is open.
            DebugLog.Instance.Write("[aerofly] plugin check failed: " + ex.Message);
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Handlers are removed from the previous view model first, so a new DataContext does not
        // leave the old one subscribed twice or kept alive by these events.
        if (_vm is not null)
        {
            _vm.OpenConfigRequested           -= OpenConfigForm;
            _vm.LaunchMotionRequested         -= LaunchMotionApp;
            _vm.OpenSettingsRequested         -= OnOpenSettingsFromVm;
            _vm.OpenNetworkSettingsRequested  -= OnOpenNetworkFromVm;
        }
        _vm = DataContext as DashboardViewModel;
        if (_vm is not null)
        {
            _vm.OpenConfigRequested           += OpenConfigForm;
            _vm.LaunchMotionRequested         += LaunchMotionApp;
            _vm.OpenSettingsRequested         += OnOpenSettingsFromVm;
            _vm.OpenNetworkSettingsRequested  += OnOpenNetworkFromVm;
        }
    }

    private void EnforceAspect()
    {
        if (_adjustingAspect) return;
        var cs = ClientSize;
        // Skip while the client width or the window height is below 1 (minimized or not laid out
        // yet), where the ratio would give a meaningless height.
        if (cs.Width < 1 || Height < 1) return;   // minimiert / noch nicht sinnvoll
        // Höhe folgt der Breite im Design-Seitenverhältnis; Debug-Panel ist höher als der Design-Bereich.
        double dbgH = (DataContext is DashboardViewModel vm && vm.IsDebugVisible) ? 190.0 : 0.0;
        // Example: a width of 400 gives 400 * 1.4228 ≈ 569.1; with the debug panel shown the
        // target becomes about 759.1. The 190 must match the Height of the debug Border in the
        // XAML.
        double target = cs.Width * DesignRatio + dbgH;
        // The 2-pixel tolerance absorbs rounding, so small differences do not trigger another
        // resize and keep the window adjusting back and forth.
        if (Math.Abs(target - cs.Height) < 2) return;   // bereits passend
        _adjustingAspect = true;
        // Height is the outer window height and ClientSize.Height is the inner one, so the
        // difference is added back before Height is set.
        double chrome = Height - cs.Height;             // Fensterrand/Titelleiste mit einbeziehen
        Height = target + chrome;
        _adjustingAspect = false;
    }

    private void OnLogChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only appended lines scroll the list; removals and resets leave the scroll position
        // alone.
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add) return;
        // Posted at background priority so the ListBox has already added the new item when
        // ItemCount is read.
        Dispatcher.UIThread.Post(() =>
        {
            int n = DebugList.ItemCount;
            if (n > 0) DebugList.ScrollIntoView(n - 1);
        }, DispatcherPriority.Background);
    }

    // === Debug-Log: kopieren ===
    private async void OnDebugKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+C and Ctrl+Insert copy only the selected lines. The Copy button copies everything.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && (e.Key == Key.C || e.Key == Key.Insert))
        {
            await CopyDebugAsync(selectedOnly: true);
            e.Handled = true;
        }
    }

    private async void OnDebugCopyAll(object? sender, RoutedEventArgs e) => await CopyDebugAsync(false);

    private async Task CopyDebugAsync(bool selectedOnly)
    {
        System.Collections.IEnumerable? src;
        // If nothing is selected, the keyboard shortcut falls back to copying the whole log.
        if (selectedOnly && DebugList.SelectedItems is { Count: > 0 } sel)
            src = sel;
        else
            src = DebugList.ItemsSource;
        if (src is null) return;

        var sb = new System.Text.StringBuilder();
        foreach (var item in src)
            sb.AppendLine(item?.ToString());

        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip is null) return;
        var data = new DataTransfer();
        // TrimEnd removes the line break that AppendLine adds after the last line.
        data.Add(DataTransferItem.CreateText(sb.ToString().TrimEnd()));
        await clip.SetDataAsync(data);
    }

    // === Menü-Logik ===
    private void OnMenuSettings(object? sender, RoutedEventArgs e) => OpenSettings();

    private void OnMenuHelp(object? sender, RoutedEventArgs e)
    {
        AppLinks.OpenExternal("https://docs.vendor.example");
    }

    private void OnMenuCommunity(object? sender, RoutedEventArgs e)
    {
        AppLinks.OpenExternal("https://discord.gg/EXAMPLE");
    }

    private void OnMenuLogFile(object? sender, RoutedEventArgs e)
    {
        AppLinks.OpenLogFile();
    }

    private void OnMenuAbout(object? sender, RoutedEventArgs e)
    {
        new AboutWindow().ShowDialog(this);
    }

    private void OnSetEnglish(object? sender, RoutedEventArgs e)
        => Localizer.Instance.SetLanguage("en");

    private void OnSetGerman(object? sender, RoutedEventArgs e)
        => Localizer.Instance.SetLanguage("de");

    // === Einstellungen-Dialog ===
    private void OnOpenSettings(object? sender, RoutedEventArgs e) => OpenSettings();
    private void OnOpenSettingsFromVm() => OpenSettings();

    // Auf neue Version prüfen; falls vorhanden auf Wunsch laden und starten
    // (alles hinter einer Bestätigung — kein automatisches Update).
    private async Task ApplyUpdateAsync(string channel)
    {
        var loc = Localizer.Instance;
        DebugLog.Instance.Write($"[update] apply requested (channel {channel})");
        var svc = new Services.Update.AppUpdateService(channel);
        var r = await svc.CheckAsync();
        // An update result without a URL is handled as "no update", since there would be nothing
        // to download.
        if (r.Kind != Services.Update.AppUpdateKind.UpdateAvailable || r.Url is null)
        {
            DebugLog.Instance.Write("[update] apply: nichts zu tun (kein Update)");
            await ConfirmDialog.ShowOkAsync(this, loc["Upd_DlgTitle"], loc["Upd_None"]);
            return;
        }
        if (!await ConfirmDialog.ShowAsync(this, loc["Upd_InstallTitle"],
                string.Format(loc["Upd_InstallPrompt"], r.Version)))
        {
            DebugLog.Instance.Write("[update] apply abgebrochen (Nutzer)");
            return;
        }
        DebugLog.Instance.Write($"[update] applying {r.Version} ...");

        // Fortschritt von Download und Beenden des Galtevexs in einem
        // separaten Fortschrittsfenster anzeigen.
        var prog = new UpdateProgressWindow();
        prog.Show(this);
        prog.SetStatus(string.Format(loc["Upd_DownloadingVer"], r.Version));
        string? file = await svc.DownloadAsync(r, new Progress<double>(f => prog.SetProgress(f)));
        if (file is null)
        {
            prog.Close();
            await ConfirmDialog.ShowOkAsync(this, loc["Upd_DlgTitle"], loc["Upd_DownloadFailed"]);
            return;
        }

        prog.SetStatus(loc["Upd_StoppingMotion"]);
        DebugLog.Instance.Write("[update] terminating Galtevex before installer");
        // The motion software is stopped off the UI thread, with a wait of up to 4 s, before the
        // installer starts.
        await Task.Run(() => MotionAppLauncher.Terminate(timeoutMs: 4000));
        prog.SetStatus(loc["Upd_StartingInstaller"]);
        try
        {
            // The installer runs through the shell with silent flags. The app shuts down right
            // after, so the installer can replace its files. Off Windows the shell only runs a file
            // marked executable (otherwise it hands it to the desktop's opener).
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute);
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, Arguments = "/SILENT /UPDATED" });
        }
        catch (System.Exception ex)
        {
            // ShellExecute manchmal als verdächtig blockiert — Hinweis statt Stille
            prog.Close();
            DebugLog.Instance.Write($"[update] installer start failed: {ex.Message}");
            await ConfirmDialog.ShowOkAsync(this, loc["Upd_DlgTitle"],
                loc["Upd_InstallerStartFailed"] + ex.Message);
            return;
        }
        // The app only shuts down after the installer has started successfully. If starting it
        // fails, the app keeps running and shows the error.
        prog.SetStatus(loc["Upd_ShuttingDown"]);
        DebugLog.Instance.Write("[update] installer started -> shutting down for update");
        (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    private async Task OpenSettings()
    {
        var vm = new SettingsViewModel(SettingsStore.Load());
        var win = new SettingsWindow { DataContext = vm };
        // The dialog closes itself through the view model, so the view model needs no reference to
        // the window.
        vm.CloseRequested += win.Close;
        vm.RestoreRequested += RestoreWindow;

        bool debugUnlocked = false;
        // The unlock is only recorded here, and the config window opens after the modal dialog has
        // closed. |= keeps it true even if a later attempt fails.
        vm.ControllerDebugUnlockRequested += () => debugUnlocked |= UnlockControllerDebug(vm);

        await win.ShowDialog(this);   // modal: kehrt erst nach dem Schließen des Settings-Fensters zurück

        // An update request ends the method here, so settings are not reapplied and no config
        // window opens before the app may shut down.
        if (vm.ApplyRequested)
        {
            // „Check for Updates" gedrückt: vor evtl. Config-Fenster-Öffnen (das einen
            // eigenen Dialog-Kontext hätte) erledigen, dann nichts weiter.
            await ApplyUpdateAsync(vm.AppUpdateChannel);
            return;
        }

        // Aus den frisch gespeicherten Einstellungen aktualisieren
        if (DataContext is DashboardViewModel dvm)
        {
            // Settings are loaded again because the dialog has saved them to the store, and the
            // store is read as the source of truth.
            var s = SettingsStore.Load();
            dvm.IsDebugVisible = s.DebugEnabled;
            EnforceAspect();   // Höhe folgt dem ein-/ausgeblendeten Debug-Panel
            dvm.LogMessages = s.LogMessages;
            dvm.Skin = s.Skin;
        }

        // Geheime Codes wirken erst nach dem Schließen des Dialogs (sonst doppelter Dialog)
        if (debugUnlocked)
            OpenConfigForm(selectDebugTab: true);
    }

    /// <summary>Geheimcode: nur mit aktiver Rig-Verbindung die Controller-Log-Stufe
    /// entsperren. Ohne Verbindung keine Wirkung — der Toggle
    /// würde sonst verwaist gesetzt. Gibt true zurück, wenn der Code greift und verarbeitet wird.</summary>
    private bool UnlockControllerDebug(SettingsViewModel svm)
    {
        var loc = Localizer.Instance;
        var link = _vm?.Link;
        if (link is null)
        {
            svm.DebugUnlockStatus = loc["Set_CtrlDebugNoLink"];
            return false;
        }
        // Activate returns true only on the first activation, and that choice picks the status
        // text shown.
        bool first = ControllerLog.Instance.Activate(link);
        svm.DebugUnlockStatus = loc[first ? "Set_CtrlDebugOn" : "Set_CtrlDebugAlready"];
        return true;
    }

    // Dashboard-Fenster in eine sichere, sichtbare Standardposition bringen
    // (z. B. nach einer Skin-Wahl, bei der die Restore-Grenzen evtl. nicht mehr passen)
    private void RestoreWindow()
    {
        WindowState = WindowState.Normal;
        Width = 544; Height = 800;
        // Falls back to the primary screen when the window is not on any known screen. If neither
        // exists, the size is set but the position is left as it is.
        var scr = Screens.ScreenFromVisual(this) ?? Screens.Primary;
        if (scr != null)
        {
            var wa = scr.WorkingArea;
            // The working area is in physical pixels, so Width and Height are multiplied by the
            // screen scaling before centering.
            Position = new Avalonia.PixelPoint(
                wa.X + (wa.Width  - (int)(Width  * scr.Scaling)) / 2,
                wa.Y + (wa.Height - (int)(Height * scr.Scaling)) / 2);
        }
    }

    private void OpenConfigForm() => OpenConfigForm(selectDebugTab: false);

    // Wie OpenConfigForm, aber zusätzlich direkt auf den Netzwerk-Tab springen
    // (Klick auf die Status-Anzeige im Dashboard-Footer).
    private void OnOpenNetworkFromVm()
    {
        OpenConfigForm();
        _configWindow?.SelectNetworkTab();
    }

    private void OpenConfigForm(bool selectDebugTab)
    {
        // One config window at a time: a new one is created only when none exists or the previous
        // one has been hidden or closed; otherwise the existing one is brought to the front.
        if (_configWindow is null || !_configWindow.IsVisible)
        {
            var link = (DataContext as DashboardViewModel)?.Link;
            _configWindow = new ConfigWindow
            {
                DataContext = new ConfigViewModel(link)
            };
            var s = SettingsStore.Load();
            WindowPlacement.Apply(_configWindow, s.ConfigWindowX, s.ConfigWindowY, s.ConfigWindowWidth, s.ConfigWindowHeight);
            // The window position and size are saved when it closes and restored the next time it
            // is created.
            _configWindow.Closing += OnConfigWindowClosing;
            _configWindow.Show(this);   // nicht modal, Dashboard bleibt bedienbar
        }
        else _configWindow.Activate();
        if (selectDebugTab) _configWindow.SelectDebugTab();

        // Jedes Öffnen lädt die aktuellen Online-Einstellungen neu
        (_configWindow.DataContext as ConfigViewModel)?.ReloadCommand.Execute(null);
    }

    private void OnConfigWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Fenstermaße merken; ohne sinnvolle Werte (z. B. minimiert) nichts speichern.
        if (sender is not Window w) return;
        // Capture returns false when the values are not usable (for example when minimized), and
        // then the stored placement is kept.
        if (!WindowPlacement.Capture(w, out double x, out double y, out double width, out double height)) return;
        var s = SettingsStore.Load();
        (s.ConfigWindowX, s.ConfigWindowY, s.ConfigWindowWidth, s.ConfigWindowHeight) = (x, y, width, height);
        SettingsStore.Save(s);
    }

    private async void LaunchMotionApp()
    {
        if (!SettingsStore.Load().UseGaltevex)
        {
            bool ok = await ConfirmDialog.ShowAsync(this, "Galtevex",
                "The Galtevex is not enabled.\n\nEnable it now? (also under Config → Setup → App Options)");
            if (!ok) return;
            // Settings are loaded again right before saving, so other values changed in the
            // meantime are not overwritten with an older copy.
            var st = SettingsStore.Load(); st.UseGaltevex = true; SettingsStore.Save(st);
            _vm?.RefreshMotionEnabled();
            DebugLog.Instance.Write("[motion] enabled via motion button");
        }
        var r = MotionAppLauncher.Show();
        DebugLog.Instance.Write("[motion] " + r);
    }
}
