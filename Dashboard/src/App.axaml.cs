using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Dashboard.ViewModels;
using Dashboard.Services;
using Dashboard.Config;
using Dashboard.Views;
using TaldaLor.RigLink;
using PeterO.Cbor;

namespace Dashboard;

public class App : Application
{
    private RigLink? _link;
    private RigAuthService? _auth;
    private string? _deviceId;        // Base64 CKey serial, from the config readout
    private const int K_AuthSerial = 0xA010;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Settings are loaded first because the language, theme, debug flags and window bounds
            // below all read from them.
            DebugLog.Instance.Write("[app] Dashboard starting");
            _settings = SettingsStore.Load();
            DebugLog.Instance.Write(
                $"[app] settings: autoconnect={_settings.Autoconnect}, " +
                $"com='{_settings.ComPort}', mcast={_settings.MulticastIp}:{_settings.MulticastPort}, " +
                $"udp={_settings.UdpPort}, debug={_settings.DebugEnabled}");

            if (!string.IsNullOrEmpty(_settings.Language))
                Localization.Localizer.Instance.SetLanguage(_settings.Language);

            // Apply saved theme
            ThemeHelper.Apply(_settings.Theme);

            // Build the view-model (creates the RigLink transport + auth) before the
            // window.
            var vm = CreateViewModel();
            vm.IsDebugVisible = _settings.DebugEnabled;
            vm.LogMessages = _settings.LogMessages;

            var window = new MainWindow { DataContext = vm };
            ApplyWindowBounds(window);
            desktop.MainWindow = window;

            // The store is reloaded here so values saved elsewhere during the session are kept,
            // and only the bounds and current language are written over them.
            window.Closing += (_, _) =>
            {
                // Persist window position/size so it reopens where it was left.
                var s = SettingsStore.Load();
                CaptureWindowBounds(window, s);
                s.Language = Localization.Localizer.Instance.CurrentLanguage;
                SettingsStore.Save(s);
            };

            // Launch the motion app only when the setting asks for it.
            if (_settings.UseGaltevex)
                DebugLog.Instance.Write("[motion] " + MotionAppLauncher.StartHidden());

            desktop.ShutdownRequested += (_, _) =>
            {
                // Each step has its own try so one failure is logged and the rest of the teardown
                // still runs. Auth goes first because it was built on top of the link, and the
                // view-model is disposed last.
                try { _auth?.Dispose(); } catch (Exception ex) { DebugLog.Instance.Write("[app] shutdown auth: " + ex.Message); }
                try { Dashboard.Services.ControllerLog.Instance.Deactivate(); } catch (Exception ex) { DebugLog.Instance.Write("[app] shutdown ctrl-log: " + ex.Message); }
                try { Dashboard.Services.ControllerBoards.Instance.Stop(); } catch (Exception ex) { DebugLog.Instance.Write("[app] shutdown boards: " + ex.Message); }
                try { _link?.Stop(); } catch (Exception ex) { DebugLog.Instance.Write("[app] shutdown link: " + ex.Message); }
                try { MotionAppLauncher.Stop(); } catch (Exception ex) { DebugLog.Instance.Write("[app] shutdown motion: " + ex.Message); }
                try { vm.Dispose(); } catch (Exception ex) { DebugLog.Instance.Write("[app] shutdown vm: " + ex.Message); }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// Builds the main RigLink transport configured from the saved settings,
    /// then the view-model on top of it.
    private DashboardViewModel CreateViewModel()
    {
        try
        {
            // The link and transport are only started here. Port, autoconnect, board preparation
            // and UDP are applied afterwards, in that order.
            var transport = new OwnerTransport();
            _link = new RigLink(transport);
            _link.Log += s => DebugLog.Instance.Write("[link] " + s);
            // The device id is filled in from the rig's config readout. Until one arrives, the
            // auth service receives null from its device-id callback.
            _link.RigConfigReceived += OnRigConfigForDeviceId;   // harvest the CKey serial
            // The token and device id are passed as callbacks, so auth reads the latest values on
            // each use rather than copies taken at startup.
            _auth = new RigAuthService(_link, () => SettingsStore.Load().JalneraToken,
                                       s => DebugLog.Instance.Write("[auth] " + s),
                                       () => _deviceId);
            // The auth is subscribed before the link starts.
            _link.Start();

            // A blank or whitespace port is skipped, so the transport keeps its own default.
            if (!string.IsNullOrWhiteSpace(_settings.ComPort))
                transport.SetStandardPort(_settings.ComPort);
            transport.SetAutoconnect(_settings.Autoconnect);
            // Driver-board preparation runs before the UDP connection comes up.
            ControllerBoards.Instance.PrepareBeforeUdpStart(transport, _settings);
            transport.StartUdp(_settings.MulticastIp, _settings.MulticastPort, _settings.UdpPort);
            transport.SetTimerPrecision(_settings.UseHighPrecTimer);
            ControllerBoards.Instance.Start(transport, _link, _settings);

            DebugLog.Instance.Write(
                $"[app] link configured (port/autoconnect/udp, highprec={_settings.UseHighPrecTimer}) — UI ready");
            return new DashboardViewModel(_link);
        }
        catch (Exception ex)
        {
            // No rig link — run the UI standalone rather than crash on startup.
            DebugLog.Instance.Write("[app] LINK FAILED — running without rig link: " + ex.Message);
            // Anything half-built is dropped, so shutdown sees null and never stops a link that
            // failed to start.
            _auth?.Dispose();
            _auth = null;
            _link = null;
            return new DashboardViewModel();
        }
    }

    // Harvest the rig's CKey serial out of the RIG_CONFIG readout.
    private void OnRigConfigForDeviceId(byte[] raw)
    {
        try
        {
            // A readout that does not decode, or has no serial key, leaves the previous device id
            // in place. Decode errors are swallowed so a bad readout never reaches the link's
            // event caller.
            var d = ConfigCbor.Decode(raw);
            if (d != null && d.ContainsKey(K_AuthSerial))
                _deviceId = Convert.ToBase64String(d[K_AuthSerial].GetByteString());
        }
        catch { }
    }

    private DashboardSettings _settings = new();

    // Restore the saved window size/position on startup.
    private void ApplyWindowBounds(Avalonia.Controls.Window w) =>
        WindowPlacement.Apply(w, _settings.WindowX, _settings.WindowY,
            _settings.WindowWidth, _settings.WindowHeight);

    // Snapshot the current window bounds into the settings object (if available).
    private static void CaptureWindowBounds(Avalonia.Controls.Window w,
                                            DashboardSettings s)
    {
        // Settings are only overwritten when a capture is reported, so the last saved bounds
        // survive otherwise.
        if (WindowPlacement.Capture(w, out var x, out var y, out var width, out var height))
        {
            s.WindowX = x;
            s.WindowY = y;
            s.WindowWidth = width;
            s.WindowHeight = height;
        }
    }
}
