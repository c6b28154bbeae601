using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Dashboard.Config;
using Dashboard.Services;
using Dashboard.ViewModels.Config;
using Xunit;

namespace Dashboard.Tests;

/// <summary>Runs alone: the tests point HOME and the Documents folder of the whole process at a temp folder.</summary>
[CollectionDefinition("source tab", DisableParallelization = true)]
public sealed class SourceTabCollection { }

/// <summary>Source tab: each patch and install job through the tab's view model, on a home folder of its own.</summary>
[Collection("source tab")]
public sealed class SourceTabTests : IDisposable
{
    private const string CondorIni = "[General]\nEnabled=0\n[Connection]\nPort=1\n[Misc]\nSendIntervalMs=50\n";
    /// <summary>
    /// A complete UDP.ini with all three sections and a Port key, the only shape the Condor job
    /// patches. The running-game test reuses it so Condor finds something to patch.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("dash-source").FullName;
    /// <summary>
    /// Saved before the constructor overwrites them, and restored in Dispose. A null here unsets
    /// the variable again.
    /// </summary>
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _oldDocs = Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR");
    private readonly SourceTabViewModel _vm = new();
    private readonly List<string> _shown = new();

    public SourceTabTests()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        // The folder is created before the variable is set. The not-found test requires it to
        // exist and to stay empty.
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Directory.CreateDirectory(Docs("")).FullName);
        // Collects every success message in order, so tests can assert both the count and which
        // run said what.
        _vm.PatchSucceeded += _shown.Add;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", _oldDocs);
        // Runs after the variables are restored, so nothing else in the process is left pointing
        // into a deleted folder.
        Directory.Delete(_home, true);
    }

    /// <summary>
    /// Docs("") is the Documents folder itself.
    /// </summary>
    private string Docs(string rel) => Path.Combine(_home, "Documents", rel);

    private static string Put(string path, string text)
    {
        // Creates the parent folders, so a fixture can sit deep in a game's path.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Reads the files shipped next to the test assembly, so installed copies are compared with
    /// exactly what the job had to copy.
    /// </summary>
    private static string Bundled(params string[] parts) =>
        File.ReadAllText(Path.Combine(new[] { AppContext.BaseDirectory }.Concat(parts).ToArray()));

    /// <summary>A second Steam library listed in the main one's libraryfolders.vdf, holding the app.</summary>
    private string SteamGame(string appId, string name)
    {
        // Writes the main Steam folder's libraryfolders.vdf listing a second library, plus an
        // appmanifest naming the install folder. The game folder itself is only returned; callers
        // create what goes inside it.
        var lib = Path.Combine(_home, "SteamLibrary");
        Put(Path.Combine(_home, ".local", "share", "Steam", "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{lib}\"\n\t}}\n}}\n");
        Put(Path.Combine(lib, "steamapps", $"appmanifest_{appId}.acf"), $"\"AppState\"\n{{\n\t\"installdir\"\t\t\"{name}\"\n}}\n");
        return Path.Combine(lib, "steamapps", "common", name);
    }

    [Fact]
    public async Task DirtRally2_without_DiRT4_is_patched_and_shown()
    {
        var xml = Put(Docs("My Games/DiRT Rally 2.0/hardwaresettings/hardware_settings_config.xml"),
            "<hardware_settings_config><motion_platform><custom_udp enabled=\"false\" filename=\"a.xml\" ip=\"1.2.3.4\" port=\"1\" delay=\"5\" /></motion_platform></hardware_settings_config>");
        // The VR settings file must be patched too, and both results come in one message.
        File.Copy(xml, xml.Replace("config.xml", "config_vr.xml"));
        await _vm.PatchDirtRallyCommand.ExecuteAsync(null);
        Assert.Equal("OK: hardware_settings_config.xml\nOK: hardware_settings_config_vr.xml", Assert.Single(_shown));
        // The attribute values in document order: enabled, filename, ip, port, delay.
        Assert.Equal("true custom_motion_udp.xml 127.0.0.1 20778 1",
            string.Join(" ", XDocument.Load(xml).Descendants("custom_udp").Single().Attributes().Select(a => a.Value)));
        Assert.Equal(Bundled("patch", "dirt4_dirt_rally2", "custom_motion_udp.xml"),
            File.ReadAllText(Docs("My Games/DiRT Rally 2.0/motionplatforms/custom_motion_udp.xml")));
        // Without DiRT 4 present, no DiRT4 folder may be created.
        Assert.False(Directory.Exists(Docs("My Games/DiRT4")));
    }

    [Fact]
    public async Task Dcs_hook_is_copied_and_an_installed_one_kept()
    {
        await _vm.PatchDcsCommand.ExecuteAsync(null);
        var hook = Path.Combine(_home, "Saved Games", "DCS", "Scripts", "Hooks", "DCS_To_FlyPT_Mover.lua");
        Assert.Equal(Bundled("patch", "dcs", "DCS_To_FlyPT_Mover.lua"), File.ReadAllText(hook));
        // A hook already in place is left untouched on the next run, yet the run still reports it
        // as installed.
        File.WriteAllText(hook, "-- own");
        await _vm.PatchDcsCommand.ExecuteAsync(null);
        Assert.Equal("-- own", File.ReadAllText(hook));
        Assert.Equal(new[] { "DCS hook installed.", "DCS hook installed." }, _shown);
    }

    [Fact]
    public async Task Wrc_and_WrcGenerations_send_telemetry_here()
    {
        var wrc = Put(Docs("My Games/WRC/telemetry/config.json"),
            "{\"udp\":{\"packets\":[{\"structure\":\"wrc\",\"packet\":\"session_update\",\"port\":20777,\"bEnabled\":false}]}}");
        var wrcg = Put(Docs("My Games/WRCG/UserSettings.cfg"), "WRC.Telemetry.TelemetryPort = 1;\n");
        await _vm.PatchWrcCommand.ExecuteAsync(null);
        await _vm.PatchWrcGenerationsCommand.ExecuteAsync(null);
        var p = JsonNode.Parse(File.ReadAllText(wrc))!["udp"]!["packets"]![0]!;
        // frequencyHz is absent from the fixture, so the patch has to add it, with -1.
        Assert.Equal((20788, true, -1), ((int)p["port"]!, (bool)p["bEnabled"]!, (int)p["frequencyHz"]!));
        // The existing port line is rewritten in place, and the other three lines follow in this
        // order.
        Assert.Equal(new[] { "WRC.Telemetry.TelemetryPort = 20779;", "WRC.Telemetry.EnableTelemetry = true;",
                             "WRC.Telemetry.TelemetryRate = 60;", "WRC.Telemetry.TelemetryAdress = \"127.0.0.1\";" },
                     File.ReadAllLines(wrcg));
        Assert.Equal(2, _shown.Count);
    }

    /// <summary>
    /// A complete file gets its values changed and ExtendedData1 inserted before SendIntervalMs. A
    /// file without the Port key is left byte for byte and reports nothing.
    /// </summary>
    [Theory]
    [InlineData(CondorIni, "[General]\nEnabled=1\n[Connection]\nPort=55278\n[Misc]\nExtendedData1=1\nSendIntervalMs=15\n")]
    [InlineData("[General]\nEnabled=0\n[Misc]\nSendIntervalMs=50\n", null)]   // no Port key: left as it is
    public async Task Condor2_udp_ini_is_written_only_when_complete(string ini, string? patched)
    {
        var path = Put(Path.Combine(_home, "Condor2", "Settings", "UDP.ini"), ini);
        // RunCondor2 takes the install folder, not the ini path.
        await _vm.RunCondor2(Path.Combine(_home, "Condor2"));
        Assert.Equal(patched ?? ini, File.ReadAllText(path));
        Assert.Equal(patched is null ? 0 : 1, _shown.Count);
    }

    [Fact]
    public async Task Lfs_cfg_gets_outsim_and_outgauge()
    {
        var cfg = Put(Path.Combine(_home, "LFS", "cfg.txt"), "OutSim Mode 0\nOutGauge Port 1\n");
        await _vm.RunLfs(cfg);
        var lines = File.ReadAllLines(cfg);
        // Keys already in the file keep their lines. The missing ones are added after them.
        Assert.Equal(new[] { "OutSim Mode 2", "OutGauge Port 4124" }, lines[..2]);
        Assert.Equal(new[] { "OutSim IP 127.0.0.1", "OutSim Port 4123", "OutGauge IP 127.0.0.1" },
                     lines.Where(l => l.Contains(" IP ") || l.StartsWith("OutSim Port")));
        Assert.Equal("LFS cfg.txt updated.", Assert.Single(_shown));
    }

    [Fact]
    public async Task Il2_found_through_steam_keeps_one_backup_and_its_read_only_flag()
    {
        var game = SteamGame("307960", "IL-2 Sturmovik Battle of Stalingrad");
        const string original = "[KEY = graphics]\r\n\tfps = 1\r\n[END]\r\n\r\n[KEY = motiondevice]\r\n\tport = 1\r\n[END]\r\n";
        var cfg = Put(Path.Combine(game, "data", "startup.cfg"), original);
        // Set before patching, so the job must clear the flag to write and then put it back.
        File.SetAttributes(cfg, FileAttributes.ReadOnly);
        Assert.Equal(game, Il2Patcher.AutoDetectGameDir());
        await _vm.RunIl2(game);
        // The second run is given the data subfolder instead of the game folder. The backup must
        // still hold the original text, not the once-patched one.
        await _vm.RunIl2(Path.Combine(game, "data"));
        Assert.Equal(original, File.ReadAllText(cfg + ".jalnera.bak"));
        // After two runs the file equals one rewrite of the original, so a run over already
        // patched text changes nothing further.
        Assert.Equal(Il2Patcher.Rewrite(original, out _), File.ReadAllText(cfg));
        Assert.True(File.GetAttributes(cfg).HasFlag(FileAttributes.ReadOnly));
        Assert.Contains("Backup of the original written", _shown[0]);
        Assert.DoesNotContain("Backup", _shown[1]);
        Assert.Contains("read-only", _shown[1]);
    }

    [Fact]
    public async Task Rfactor2_found_through_steam_gets_the_plugin_copied_and_enabled()
    {
        var game = SteamGame("365960", "rFactor 2");
        // An empty exe at this path is enough for detection.
        Put(Path.Combine(game, "Bin64", "rFactor2.exe"), "");
        // The key really has a leading space. The other plugin's entry must stay at 0.
        var json = Put(Path.Combine(game, "UserData", "player", "CustomPluginVariables.JSON"), "{\"other.dll\":{\" Enabled\":0}}");
        Assert.Equal(game, Rfactor2Patcher.AutoDetectGameDir());
        await _vm.RunRfactor2(game);
        Assert.Equal(Bundled("patch", "rFactor2", Rfactor2Patcher.PluginFileName),
                     File.ReadAllText(Path.Combine(game, "Bin64", "Plugins", Rfactor2Patcher.PluginFileName)));
        var root = JsonNode.Parse(File.ReadAllText(json))!;
        Assert.Equal((0, 1), ((int)root["other.dll"]![" Enabled"]!, (int)root[Rfactor2Patcher.PluginFileName]![" Enabled"]!));
        Assert.Contains("Plugin activated in CustomPluginVariables.JSON.", Assert.Single(_shown));
    }

    [Fact]
    public async Task Aerofly_plugin_is_offered_until_the_installed_copy_matches()
    {
        var aerofly = Directory.CreateDirectory(Docs("Aerofly FS 4")).FullName;
        Assert.Equal(new[] { aerofly }, AeroflyPluginInstaller.DirsNeedingInstall());
        await _vm.RunInstallAerofly(AeroflyPluginInstaller.AutoDetectAeroflyDirs());
        Assert.StartsWith("Aerofly plugin installed:", Assert.Single(_shown));
        Assert.Empty(AeroflyPluginInstaller.DirsNeedingInstall());
        // Any difference from the bundled plugin, here extra bytes, makes the folder need
        // installing again.
        File.AppendAllText(Path.Combine(aerofly, "external_dll", AeroflyPluginInstaller.PluginFileName), "older");
        Assert.Single(AeroflyPluginInstaller.DirsNeedingInstall());
    }

    [Fact]
    public async Task Fs25_zip_goes_to_the_overriding_mods_folder_once()
    {
        // A mods folder outside the profile, named by an active override in gameSettings.xml.
        var mods = Path.Combine(_home, "elsewhere");
        var profile = Docs("My Games/FarmingSimulator2025");
        Put(Path.Combine(profile, "gameSettings.xml"),
            $"<gameSettings><modsDirectoryOverride active=\"true\" directory=\"{mods}\" /></gameSettings>");
        Assert.Equal(profile, Fs25ModInstaller.AutoDetectProfileDir());
        await _vm.RunInstallFs25(profile);
        // The second install finds the zip current and reports so instead of copying again.
        await _vm.RunInstallFs25(profile);
        using (var zip = ZipFile.OpenRead(Path.Combine(mods, Fs25ModInstaller.ZipFileName)))
            Assert.Contains(zip.Entries, e => e.FullName == "modDesc.xml");
        Assert.Contains("Mod installed", _shown[0]);
        Assert.Contains("Mod already up to date", _shown[1]);
        // With the override active, the profile's own mods folder is never created.
        Assert.False(Directory.Exists(Path.Combine(profile, "mods")));
    }

    /// <summary>An empty home: failures of the plain jobs only reach the debug log, the picked-folder jobs show their error.</summary>
    [Theory]
    [InlineData("dirt", null)]
    [InlineData("wrc", null)]
    [InlineData("wrcg", null)]
    [InlineData("condor", null)]
    [InlineData("aerofly", null)]
    [InlineData("il2", "Error: no IL-2 installation")]
    [InlineData("rf2", "Error: no rFactor 2")]
    [InlineData("fs25", "Error: \"")]
    public async Task Game_not_found_is_refused_without_writing(string job, string? shown)
    {
        // Every job with nothing installed. The picked-folder jobs get the bare home, which holds
        // no game.
        await (job switch
        {
            "dirt" => _vm.PatchDirtRallyCommand.ExecuteAsync(null),
            "wrc" => _vm.PatchWrcCommand.ExecuteAsync(null),
            "wrcg" => _vm.PatchWrcGenerationsCommand.ExecuteAsync(null),
            "condor" => _vm.RunCondor2(_home),
            "aerofly" => _vm.RunInstallAerofly(new[] { Path.Combine(_home, "none") }),
            "il2" => _vm.RunIl2(_home),
            "rf2" => _vm.RunRfactor2(_home),
            _ => _vm.RunInstallFs25(_home),
        });
        if (shown is null) Assert.Empty(_shown);
        else Assert.StartsWith(shown, Assert.Single(_shown));
        // No failing job may leave a file or folder in Documents.
        Assert.Empty(Directory.GetFileSystemEntries(Docs("")));
    }

    /// <summary>A process under the game's name: IL-2 and rFactor 2 refuse, Condor patches and says so.</summary>
    [Theory]
    [InlineData("Il-2", "Error: IL-2 is running")]
    [InlineData("rFactor2", "Error: rFactor 2 is running")]
    [InlineData("Condor", "Warning: Condor is running")]
    public async Task Running_game_is_refused_or_warned(string process, string first)
    {
        // Placed where RunCondor2(_home) looks, so Condor has a complete file and patches while
        // warning.
        Put(Path.Combine(_home, "Settings", "UDP.ini"), CondorIni);
        var exe = Path.Combine(_home, process);
        // A copy of /bin/sleep under the game's name gives a process with that name. This only
        // runs where /bin/sleep exists.
        File.Copy("/bin/sleep", exe);
        // Sleeps 30 s. It is killed in finally even if the job throws, so no process outlives the
        // test.
        using var game = Process.Start(exe, "30");
        try
        {
            await (process switch { "Il-2" => _vm.RunIl2(_home), "rFactor2" => _vm.RunRfactor2(_home), _ => _vm.RunCondor2(_home) });
        }
        finally { game.Kill(); }
        Assert.StartsWith(first, Assert.Single(_shown));
    }
}
