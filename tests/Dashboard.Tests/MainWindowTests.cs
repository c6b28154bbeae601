using Avalonia.Controls;
using Avalonia.Media;
using Dashboard.Config;
using Dashboard.Localization;
using Dashboard.Services;
using Dashboard.ViewModels;
using TaldaLor.RigLink;
using Xunit;
using static Dashboard.Tests.NetworkTests;

namespace Dashboard.Tests;

/// <summary>Main window: start, rig controls, skins; Settings, About, debug log; preset migration (CLI).</summary>
[Collection("rig")]
public class MainWindowTests
{
    /// <summary>Settings whose app update check stays on this machine (a closed port).</summary>
    static void LocalSettings() => SettingsStore.Save(new DashboardSettings { AppUpdateUrl = "http://127.0.0.1:9/app" });

    static Color C(IBrush b) => ((ISolidColorBrush)b).Color;

    /// <summary>The dashboard as App builds it over the rig stand-in; the rig is rebooted to Pre-Start first.</summary>
    static void WithDashboard(Action<DashboardViewModel, RigLink> body)
    {
        LocalSettings();
        var (_, link, _) = StartRig();
        var vm = Ui(() => new DashboardViewModel(link));   // on the UI thread, as App makes it
        bool booted = false;
        vm.PropertyChanged += (_, e) => booted |= e.PropertyName == nameof(vm.Lcd1) && vm.Lcd1.StartsWith("Restarting");
        try
        {
            Assert.True(Pump(() => C(vm.ConnectedBrush) == Colors.LimeGreen));
            link.Send(JALNERAProtocol.req_ResetDevice);
            Assert.True(Pump(() => booted && vm.Lcd1.StartsWith("Press for start")));
            body(vm, link);
        }
        finally
        {
            Ui(vm.Dispose);
            link.Stop();
        }
    }

    [Fact]
    public void Start_shows_connection_phase_lcd_and_firmware() => WithDashboard((vm, _) =>
    {
        Assert.Equal((Localizer.Instance["Online_Press"], Colors.LightBlue), Ui(() => (vm.OnlineText, C(vm.OnlineBrush))));
        Assert.StartsWith("Gain ", vm.Lcd2);
        for (int i = 0; i < 3; i++) Ui(() => vm.EncRightCommand.Execute(null));   // LCD menu page 3: firmware
        Assert.True(Pump(() => vm.Lcd2.StartsWith("FW 5.20 b70211")));
        Ui(() => vm.EncLeftCommand.Execute(null));
        Assert.True(Pump(() => vm.Lcd2.StartsWith("Spike ")));
    });

    [Fact]
    public void Rig_controls_send_their_commands_and_show_the_rigs_answer() => WithDashboard((vm, link) =>
    {
        Ui(() => vm.OnlineCommand.Execute(null));   // Pre-Start: the encoder press starts the rig
        Assert.True(Pump(() => vm.Lcd1.StartsWith("Standby") && C(vm.OnlineBrush) == Colors.LimeGreen));
        Ui(() => vm.OnlineCommand.Execute(null));
        Assert.True(Pump(() => vm.Lcd1.StartsWith("Online")));

        bool filter = link.State.FilterOn, spike = link.State.SpikeFilterOn;
        Ui(() => vm.FilterCommand.Execute(null));
        Ui(() => vm.SpikeFilterCommand.Execute(null));
        Assert.True(Pump(() => C(vm.FilterBrush) == (filter ? Colors.Tan : Colors.LimeGreen)
                               && C(vm.SpikeFilterBrush) == (spike ? Colors.Tan : Colors.LimeGreen)));

        int gain = vm.GainValue == 30 ? 20 : 30;
        Ui(() => (vm.GainValue, vm.FilterValue, vm.SpikeLevel, vm.SpikeWindow) = (gain, 50, 7, 9));
        Ui(() => vm.EncButtonCommand.Execute(null));   // LCD menu page 0
        Assert.True(Pump(() => vm.Lcd2.StartsWith($"Gain {gain} Filt 50")));
        Ui(() => vm.EncRightCommand.Execute(null));
        Ui(() => vm.EncRightCommand.Execute(null));
        Assert.True(Pump(() => vm.Lcd2.StartsWith($"Spike {(spike ? "off" : "on")} 7/9")));

        Ui(() => vm.ShutdownCommand.Execute(null));
        Assert.True(Pump(() => vm.Lcd1.StartsWith("At park")));
        Ui(() => vm.EmergencyCommand.Execute(null));
        Assert.True(Pump(() => vm.Lcd1.StartsWith("EMERGENCY STOP") && C(vm.EmergencyBrush) == Color.Parse("#FF3B30")));
        Ui(() => vm.EmergencyCommand.Execute(null));
        Assert.True(Pump(() => !vm.Lcd1.StartsWith("EMERGENCY") && C(vm.EmergencyBrush) == Color.Parse("#5A0E0E")));

        Ui(() => vm.ToggleConnectionCommand.Execute(null));   // pause: the link drops, the button turns yellow
        Assert.True(Pump(() => C(vm.ConnectedBrush) == Colors.Yellow && !vm.EmergencyCommand.CanExecute(null)));
        Ui(() => vm.ToggleConnectionCommand.Execute(null));
        Assert.True(Pump(() => C(vm.ConnectedBrush) == Colors.LimeGreen && vm.EmergencyCommand.CanExecute(null)));
    });

    [Fact]
    public void Settings_save_persists_and_applies_the_language() => Ui(() =>
    {
        LocalSettings();
        var label = new TextBlock();
        label[!TextBlock.TextProperty] = (Avalonia.Data.Binding)new TrExtension("Set_Save").ProvideValue(null!);
        var vm = new SettingsViewModel(SettingsStore.Load())
        { Language = "de", Theme = "Dark", Skin = "Hud", DebugEnabled = true, LogMessages = true, AppUpdateChannel = "testing" };
        try
        {
            vm.SaveCommand.Execute(null);
            var s = SettingsStore.Load();
            Assert.Equal(("de", "Dark", "Hud", true, true, "testing"),
                         (s.Language, s.Theme, s.Skin, s.DebugEnabled, s.LogMessages, s.AppUpdateChannel));
            Assert.Equal("Speichern", label.Text);   // open windows follow the switch
            Assert.Equal("Hud", new SettingsViewModel(s).Skin);
        }
        finally { Localizer.Instance.SetLanguage("en"); }
        Assert.Equal("Save", label.Text);
    });

    [Fact]
    public void Settings_rules_old_or_bad_file_beta_channel_and_debug_unlock()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaldaLor", "Dashboard", "settings.json");
        File.WriteAllText(file, """{ "AppUpdateChannel": "testing", "FirmwareChannel": "beta", "AppUpdateUrl": "http://127.0.0.1:9/app" }""");
        var old = SettingsStore.Load();   // version 0: both update channels reset, written back once
        Assert.Equal(("", "stable", 1), (old.AppUpdateChannel, old.FirmwareChannel, old.SettingsVersion));
        Assert.Contains("\"SettingsVersion\": 1", File.ReadAllText(file));
        File.WriteAllText(file, "{ not json");
        Assert.Equal("Classic", SettingsStore.Load().Skin);

        LocalSettings();
        var vm = new SettingsViewModel(new DashboardSettings { AppUpdateChannel = "Beta" });
        Assert.Equal("testing", vm.AppUpdateChannel);
        int unlocked = 0;
        vm.ControllerDebugUnlockRequested += () => unlocked++;
        for (int i = 0; i < 4; i++) vm.RegisterDebugLabelClick();
        Assert.Equal(0, unlocked);
        vm.RegisterDebugLabelClick();   // the fifth quick click on the Debug label
        Assert.Equal(1, unlocked);
    }

    [Fact]
    public void Gain_slider_maximum_follows_the_rigs_master_gain_max_up_to_40() => WithDashboard((vm, link) =>
    {
        byte[]? original = null;
        link.RigConfigReceived += raw => original ??= raw;
        link.Send(JALNERAProtocol.req_RigData);
        Assert.True(Pump(() => original != null));
        try
        {
            foreach (var (max, shown) in new[] { (25, 25.0), (55, 40.0) })
            {
                var map = ConfigCbor.Decode(original!)!;
                map.Set(28816, max);
                link.Send(ConfigCbor.Encode(map));
                link.Send(JALNERAProtocol.req_RigData);
                Assert.True(Pump(() => vm.GainMax == shown));
            }
        }
        finally { link.Send(ConfigCbor.Encode(ConfigCbor.Decode(original!)!)); }
    });

    [Fact]
    public void About_shows_version_and_disclaimer_and_the_debug_panel_the_link_messages() => WithDashboard((vm, link) =>
    {
        Assert.Matches(@"^\d+\.\d+\.\d+$", AppLinks.Version);
        Assert.Contains("as is", AppLinks.Disclaimer());
        link.Log += s => DebugLog.Instance.Write("[link] " + s);   // as App wires it
        Ui(() => vm.LogMessages = true);                          // Settings: message logging
        try { Assert.True(Pump(() => vm.LogLines.Any(l => l.Contains("[link] TX")) && vm.LogLines.Any(l => l.Contains("[link] RX")))); }
        finally { Ui(() => vm.LogMessages = false); }
        Assert.StartsWith("===== Dashboard-Session", File.ReadAllText(DebugLog.FilePath));   // the file too, from its header on
    });

    [Fact]
    public void Migrate_presets_keeps_a_saved_presets_geometry()
    {
        var dir = Directory.CreateTempSubdirectory("presets").FullName;
        decimal baseX = 0;
        WithRigConfig(cfg =>
        {
            baseX = cfg.Actuators.Actuators[0].BaseX += 7;   // a joint moved by hand
            cfg.SaveDiskFile(Path.Combine(dir, "rig.jalnera"));
        });
        File.WriteAllText(Path.Combine(dir, "broken.jalnera"), "{ not json");
        Assert.Equal(1, PresetMigrator.MigrateDirectory(dir));   // a broken file is logged, the rest migrated
        Assert.Contains("FAIL  broken.jalnera", File.ReadAllText(Path.Combine(dir, "_migration.log")));
        var loaded = new ConfigViewModel();
        loaded.LoadDiskFile(Path.Combine(dir, "rig.jalnera"));
        Assert.Equal(baseX, loaded.Actuators.Actuators[0].BaseX);
    }

    /// <summary>The skins bind by name at run time: each binding names a DashboardViewModel member.</summary>
    [Fact]
    public void Skin_bindings_name_members_of_the_dashboard()
    {
        var skins = Path.Combine(Repo(), "Dashboard", "src", "Views", "Skins");
        var paths = Directory.GetFiles(skins, "*.axaml").SelectMany(f =>
            System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(f), @"\{Binding (?:Path=)?([A-Za-z]\w*)|<Binding Path=""(\w+)""")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)).Distinct().ToList();
        Assert.True(paths.Count > 30);
        Assert.DoesNotContain(paths, p => typeof(DashboardViewModel).GetProperty(p) is null);
    }

    static string Repo([System.Runtime.CompilerServices.CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));
}
