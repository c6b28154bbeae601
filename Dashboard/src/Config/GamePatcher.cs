using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;

namespace Dashboard.Config;

/// <summary>
/// Any rig not listed in the switch falls through to null, which PathFor passes on, so callers must
/// handle a rig without a preset.
/// </summary>
public static class FactoryPresets
{
    /// <summary>
    /// Returns only the base name, without a folder or extension. PathFor adds both.
    /// </summary>
    public static string? FileFor(RigType rig) => rig switch
    {
        RigType.RotatingActuator6Dof => "6dof_rot_factory",
        RigType.LinearActuator6Dof   => "6dof_lin_factory",
        RigType.SFX100               => "6dof_sfx100_factory",
        RigType.SFX150               => "6dof_sfx150_factory",
        RigType.PT100_4Act           => "6dof_pt3dof100_factory",
        RigType.PT150_4Act           => "6dof_pt3dof150_factory",
        RigType.PT100_4Act_TL        => "6dof_pt3dof100TL_factory",
        RigType.PT150_4Act_TL        => "6dof_pt3dof150TL_factory",
        RigType.PT100_4Act_TL_SR     => "6dof_pt3dof100TLSG_factory",
        RigType.PT150_4Act_TL_SR     => "6dof_pt3dof150TLSG_factory",
        RigType.PT100_4Act_TL_TL_SR  => "6dof_pt3dof100TLSGTL_factory",
        RigType.PT150_4Act_TL_TL_SR  => "6dof_pt3dof150TLSGTL_factory",
        RigType.SFX150_3Act_2Front_1Back => "6dof_sfx150_3act_1back_factory",
        RigType.SFX150_3Act_2Back_1Front => "6dof_sfx150_3act_1front_factory",
        RigType.JALNERA_MK3              => "6dof_jalnera_mk3_factory",
        RigType.JALNERA_MK3_EC           => "6dof_jalnera_mk3+ec_factory",
        RigType.MXP_Prime            => "6dof_mxp_prime",
        RigType.MXP_Bumble           => "6dof_mxp_bumble",
        RigType.VN_Motion_6Dof       => "6dof_vn_motion",
        RigType.DR_PS600             => "6dof_dr_ps600",
        RigType.DR_PS500             => "6dof_dr_ps500",
        RigType.DR_PS400             => "6dof_dr_ps400",
        RigType.JALNERA_MK4              => "6dof_jalnera_mk4_factory",
        _                            => null
    };

    public static string? PathFor(RigType rig)
    {
        var file = FileFor(rig);
        // A rig with no preset returns null rather than a path. Otherwise the result is
        // <app>\cfg\<name>.jalnera, and whether that file exists is not checked here.
        return file is null ? null : Path.Combine(AppContext.BaseDirectory, "cfg", file + ".jalnera");
    }
}

/// <summary>
/// Every method here returns its log text rather than throwing, so the caller can show the result
/// directly. Locations come from the current user's Documents or profile folder.
/// </summary>
public static class GamePatcher
{
    /// <summary>
    /// Prepends the app folder and "patch" to the given parts. For example, ("dcs",
    /// "DCS_To_FlyPT_Mover.lua") becomes &lt;app&gt;\patch\dcs\DCS_To_FlyPT_Mover.lua.
    /// </summary>
    private static string PatchAsset(params string[] parts) =>
        Path.Combine(new[] { AppContext.BaseDirectory, "patch" }.Concat(parts).ToArray());

    /// <summary>
    /// Takes the process name without ".exe". Any matching process counts as running.
    /// </summary>
    private static bool IsRunning(string processName) => Process.GetProcessesByName(processName).Length > 0;

    /// <summary>
    /// DiRT 4 and DiRT Rally 2.0 share the same bundled motion file and the same XML edits. Each
    /// game sits in its own try, so a failure in one still lets the other be patched; a game without
    /// its My Games folder is not installed and is skipped.
    /// </summary>
    public static string PatchDirtRally2()
    {
        var log = new List<string>();
        // A running game only adds a warning, and the files below are still changed.
        if (IsRunning("dirtrally2")) log.Add("Warning: dirtrally2 is running — please close it and patch again.");
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        // The if guards the whole try statement, so a missing game folder skips both the copy and
        // the XML edits.
        if (Directory.Exists(Path.Combine(docs, "My Games", "DiRT4")))
        try
        {
            var dir = Path.Combine(docs, "My Games", "DiRT4", "motionplatforms");
            var target = Path.Combine(dir, "custom_motion_udp.xml");
            Directory.CreateDirectory(dir);
            var src = PatchAsset("dirt4_dirt_rally2", "custom_motion_udp.xml");
            // If the bundled source is absent, the copy is skipped without a log line. Otherwise
            // an existing target is overwritten.
            if (File.Exists(src)) File.Copy(src, target, true);

            // The normal and VR settings files are edited separately, and each adds its own OK or
            // error line.
            UpdateHardwareSettingsXml(Path.Combine(docs, "My Games", "DiRT4", "hardwaresettings", "hardware_settings_config.xml"), log);
            UpdateHardwareSettingsXml(Path.Combine(docs, "My Games", "DiRT4", "hardwaresettings", "hardware_settings_config_vr.xml"), log);
        }
        catch (Exception ex) { log.Add("DiRT4 error: " + ex.Message); }

        if (Directory.Exists(Path.Combine(docs, "My Games", "DiRT Rally 2.0")))
        try
        {
            var dir = Path.Combine(docs, "My Games", "DiRT Rally 2.0", "motionplatforms");
            var target = Path.Combine(dir, "custom_motion_udp.xml");
            Directory.CreateDirectory(dir);
            var src = PatchAsset("dirt4_dirt_rally2", "custom_motion_udp.xml");
            if (File.Exists(src)) File.Copy(src, target, true);

            UpdateHardwareSettingsXml(Path.Combine(docs, "My Games", "DiRT Rally 2.0", "hardwaresettings", "hardware_settings_config.xml"), log);
            UpdateHardwareSettingsXml(Path.Combine(docs, "My Games", "DiRT Rally 2.0", "hardwaresettings", "hardware_settings_config_vr.xml"), log);
        }
        catch (Exception ex) { log.Add("DiRT Rally 2.0 error: " + ex.Message); }

        // Nothing logged means neither game folder exists; a normal run returns its "OK:" lines.
        if (log.Count == 0) log.Add("DiRT 4 / DiRT Rally 2.0 not found (" + Path.Combine(docs, "My Games") + ").");
        return string.Join("\n", log);
    }

    /// <summary>
    /// Has its own try, so a failure in one XML file still lets the second file and the other game
    /// be patched.
    /// </summary>
    private static void UpdateHardwareSettingsXml(string xmlPath, List<string> log)
    {
        try
        {
            if (!File.Exists(xmlPath)) { log.Add("File not found: " + xmlPath); return; }

            var doc = new XmlDocument();
            doc.Load(xmlPath);
            // Takes the first custom_udp element under a motion_platform element at any depth.
            var node = doc.SelectSingleNode("//motion_platform/custom_udp");
            if (node?.Attributes is null) { log.Add("<custom_udp> not found in " + xmlPath); return; }

            // If one of these attributes is missing, the indexer yields null and the assignment
            // throws. The catch below logs it, and Save is never reached, so the file stays as it
            // was.
            node.Attributes["enabled"].Value = "true";
            node.Attributes["filename"].Value = "custom_motion_udp.xml";
            node.Attributes["ip"].Value = "127.0.0.1";
            node.Attributes["port"].Value = "20778";
            node.Attributes["delay"].Value = "1";
            // Saved only after all five attributes are set, so the file never ends up half-edited.
            doc.Save(xmlPath);
            log.Add("OK: " + Path.GetFileName(xmlPath));
        }
        catch (Exception ex) { log.Add("XML error " + Path.GetFileName(xmlPath) + ": " + ex.Message); }
    }

    public static string PatchDcs()
    {
        var log = new List<string>();
        if (IsRunning("dcs")) log.Add("Warning: dcs is running — please close it and patch again.");
        try
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var dest = Path.Combine(profile, "Saved Games", "DCS", "Scripts", "Hooks");
            var target = Path.Combine(dest, "DCS_To_FlyPT_Mover.lua");
            Directory.CreateDirectory(dest);
            var src = PatchAsset("dcs", "DCS_To_FlyPT_Mover.lua");
            // Copies only when no hook exists yet. An existing hook file is left unchanged, even
            // if the bundled one differs.
            if (File.Exists(src) && !File.Exists(target)) File.Copy(src, target);
            // Reports on the target, so a hook that was already present counts as installed even
            // when the bundled source is missing.
            log.Add(File.Exists(target) ? "DCS hook installed." : "DCS hook source not found.");
        }
        catch (Exception ex) { log.Add("DCS error: " + ex.Message); }
        return string.Join("\n", log);
    }

    public static string PatchCondor2(string condorMainDir)
    {
        var log = new List<string>();
        if (IsRunning("Condor")) log.Add("Warning: Condor is running — please close it and patch again.");
        var iniPath = Path.Combine(condorMainDir, "Settings", "UDP.ini");
        // Each result carries the running-process warning ahead of it.
        if (!File.Exists(iniPath)) return string.Join("\n", log.Append("UDP.ini not found (" + iniPath + ") — pick a different folder."));
        try
        {
            var lines = File.ReadAllLines(iniPath);
            var changed = 0;
            var miscOk = false;
            // Each section header starts a scan that runs to the end of the file and does not stop
            // at the next header. Any later line with the same key is therefore rewritten and
            // counted too.
            for (int i = 0; i < lines.Length; i++)
            {
                var section = lines[i].Trim();
                if (section == "[General]")
                    for (int j = i + 1; j < lines.Length; j++)
                        if (lines[j].StartsWith("Enabled=")) { changed++; lines[j] = "Enabled=1"; }
                if (section == "[Connection]")
                    for (int j = i + 1; j < lines.Length; j++)
                        if (lines[j].StartsWith("Port=")) { changed++; lines[j] = "Port=55278"; }
                if (section == "[Misc]")
                    for (int j = i + 1; j < lines.Length; j++)
                    {
                        // miscOk records that ExtendedData1 already exists somewhere after [Misc],
                        // so no line needs inserting below.
                        if (lines[j].StartsWith("ExtendedData1=")) { changed++; miscOk = true; lines[j] = "ExtendedData1=1"; }
                        if (lines[j].StartsWith("SendIntervalMs=")) { changed++; lines[j] = "SendIntervalMs=15"; }
                    }
            }
            // If ExtendedData1 is missing, it is inserted right after the [Misc] header. For lines
            // [A, [Misc], B] with i=1: the resize gives [A, [Misc], B, null], the copy of 1
            // element gives [A, [Misc], B, B], and the assignment gives [A, [Misc],
            // ExtendedData1=1, B].
            if (!miscOk)
                for (int i = 0; i < lines.Length; i++)
                    if (lines[i].StartsWith("[Misc]"))
                    {
                        miscOk = true; changed++;
                        Array.Resize(ref lines, lines.Length + 1);
                        Array.Copy(lines, i + 1, lines, i + 2, lines.Length - i - 2);
                        lines[i + 1] = "ExtendedData1=1";
                    }
            // The file is written only when exactly four edits were counted, one each for Enabled,
            // Port, ExtendedData1 and SendIntervalMs. A repeated key pushes the count past 4, and
            // a missing one leaves it below 4; either way the file is left untouched.
            if (changed == 4) { File.WriteAllLines(iniPath, lines); return string.Join("\n", log.Append("UDP.ini patched (Enabled=1, ExtendedData1=1, SendIntervalMs=15, Port=55278).")); }
            return string.Join("\n", log.Append("UDP.ini not fully patched — set manually: Enabled=1, ExtendedData1=1, SendIntervalMs=15, Port=55278."));
        }
        catch (Exception ex) { return string.Join("\n", log.Append("Condor2 error: " + ex.Message)); }
    }

    public static string PatchWrc()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var configPath = Path.Combine(docs, "My Games", "WRC", "telemetry", "config.json");
        // This return comes before the process check, so the message carries no running-game
        // warning.
        if (!File.Exists(configPath))
            return "WRC error: config.json not found (" + configPath + ").\nStart EA SPORTS WRC once (to the main menu), quit it, then patch again.";
        var log = new List<string>();
        if (IsRunning("wrc")) log.Add("Warning: WRC is running — restart the game for the patch to take effect.");
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(configPath));
            // A missing "udp" or "packets" leaves packets null, which ends in the not-found error
            // below. A top-level JSON null makes the indexer throw, which the catch reports.
            var packets = root!["udp"]?["packets"]?.AsArray();
            var found = false;
            var changed = false;
            if (packets != null)
                foreach (var p in packets)
                {
                    // Only entries whose structure is "wrc" and whose packet is "session_update"
                    // are edited. Other packets are left as they are.
                    if (p?["structure"]?.ToString() != "wrc") continue;
                    if (p["packet"]?.ToString() != "session_update") continue;
                    found = true;
                    // A missing port reads as 0 and a missing bEnabled as false, which forces a
                    // rewrite. A value of the wrong JSON type makes GetValue throw, and the catch
                    // reports it.
                    var port = p["port"]?.GetValue<int>() ?? 0;
                    var enabled = p["bEnabled"]?.GetValue<bool>() ?? false;
                    // An entry already on 20788 and enabled is left alone, including its
                    // frequencyHz.
                    if (port == 20788 && enabled) { log.Add("Already patched (wrc/session_update → port 20788, enabled)."); continue; }
                    p["port"] = 20788;
                    p["bEnabled"] = true;
                    p["frequencyHz"] = -1;
                    changed = true;
                    log.Add($"Port {port} → 20788, bEnabled {enabled} → true, frequencyHz → -1 (session_update).");
                }
            // This error return drops the log, including any running-game warning.
            if (!found)
                return "WRC error: no 'wrc'/'session_update' entry found in config.json — delete the telemetry folder and start the game once to regenerate it.";
            // The file is rewritten, indented, only when at least one entry changed. A fully
            // patched config is not touched.
            if (changed)
            {
                File.WriteAllText(configPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                log.Add("config.json updated.");
            }
            return string.Join("\n", log);
        }
        catch (Exception ex) { return "WRC error: " + ex.Message; }
    }

    public static string PatchWrcGenerations()
    {
        var cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                               "My Games", "WRCG", "UserSettings.cfg");
        if (!File.Exists(cfg))
            return "WRCG error: UserSettings.cfg not found (" + cfg + ").\nStart WRC Generations once, quit it, then patch again.";
        var log = new List<string>();
        if (IsRunning("WRCG")) log.Add("Warning: WRC Generations is running — close it and patch again.");

        var wanted = new Dictionary<string, string>
        {
            ["WRC.Telemetry.EnableTelemetry"] = "true",
            ["WRC.Telemetry.TelemetryRate"] = "60",
            ["WRC.Telemetry.TelemetryPort"] = "20779",
        };
        try
        {
            var lines = File.ReadAllLines(cfg).ToList();
            // pending starts as a copy of wanted and loses each key found in the file. Whatever is
            // left is appended at the end.
            var pending = new Dictionary<string, string>(wanted);
            var addressFound = false;
            for (int i = 0; i < lines.Count; i++)
            {
                // Matching is by prefix after leading whitespace. A matched line is replaced whole
                // as "key = value;", which drops its indentation and any trailing text.
                foreach (var key in wanted.Keys)
                    if (lines[i].TrimStart().StartsWith(key))
                    {
                        lines[i] = key + " = " + wanted[key] + ";";
                        pending.Remove(key);
                        break;
                    }
                // Re-read after the loop above, so it sees the line as possibly rewritten.
                var trimmed = lines[i].TrimStart();
                if (trimmed.StartsWith("WRC.Telemetry.TelemetryAdress") || trimmed.StartsWith("WRC.Telemetry.TelemetryAddress"))
                {
                    // The spelling already in the file is kept. Only the value is replaced.
                    var key = trimmed.StartsWith("WRC.Telemetry.TelemetryAddress")
                        ? "WRC.Telemetry.TelemetryAddress"
                        : "WRC.Telemetry.TelemetryAdress";
                    lines[i] = key + " = \"127.0.0.1\";";
                    addressFound = true;
                }
            }
            foreach (var kv in pending) lines.Add(kv.Key + " = " + kv.Value + ";");
            if (!addressFound) lines.Add("WRC.Telemetry.TelemetryAdress = \"127.0.0.1\";");  // game stores the "Adress" typo, not "Address"
            // Written on every successful run, even when every value already matched.
            File.WriteAllLines(cfg, lines);
            log.Add("UserSettings.cfg patched (EnableTelemetry=true, Rate=60, 127.0.0.1:20779).");
            log.Add("In-game: set V-Sync ON and physics sync HIGH (needed for stable telemetry).");
            return string.Join("\n", log);
        }
        catch (Exception ex) { return "WRCG error: " + ex.Message; }
    }

    /// <summary>
    /// No process check is done here. A missing cfgPath makes ReadAllLines throw, which is reported
    /// as an LFS error.
    /// </summary>
    public static string PatchLfs(string cfgPath)
    {
        var settings = new Dictionary<string, string>
        {
            ["OutSim Mode"] = "2", ["OutSim Delay"] = "1", ["OutSim IP"] = "127.0.0.1",
            ["OutSim Port"] = "4123", ["OutSim ID"] = "1", ["OutSim Opts"] = "1ff",
            ["OutGauge Mode"] = "2", ["OutGauge Delay"] = "1", ["OutGauge IP"] = "127.0.0.1",
            ["OutGauge Port"] = "4124", ["OutGauge ID"] = "1",
        };
        try
        {
            var lines = File.ReadAllLines(cfgPath).ToList();
            var changed = false;
            var pending = new Dictionary<string, string>(settings);
            // Lines are matched by prefix without trimming, so an indented entry is not recognised
            // and its key gets appended again below. Each match is rewritten as "key value".
            for (int i = 0; i < lines.Count; i++)
                foreach (var key in settings.Keys)
                    if (lines[i].StartsWith(key)) { lines[i] = key + " " + settings[key]; pending.Remove(key); changed = true; break; }
            // Keys not found in the file are appended after one blank line, in dictionary order.
            if (pending.Count > 0)
            {
                lines.Add("");
                foreach (var kv in pending) lines.Add(kv.Key + " " + kv.Value);
                changed = true;
            }
            if (changed) { File.WriteAllLines(cfgPath, lines); return "LFS cfg.txt updated."; }
            return "No matching entries found.";
        }
        catch (Exception ex) { return "LFS error: " + ex.Message; }
    }
}
