using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Dashboard.Config;

public static class Il2Patcher
{
    /// <summary>
    /// The same port is written into both the motion and the telemetry device blocks.
    /// </summary>
    public const int Port = 20888;
    private static readonly string[] Devices = { "motiondevice", "telemetrydevice" };
    private const string SteamAppId = "307960";
    private const string ProcessName = "Il-2";
    private static readonly Regex DeviceKey = new(
        @"^\[KEY\s*=\s*(motiondevice|telemetrydevice)\s*\]$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string? AutoDetectGameDir() => SteamLocator.AppInstallDir(SteamAppId, IsValidGameDir);

    public static bool IsValidGameDir(string? dir) =>
        !string.IsNullOrWhiteSpace(dir) && File.Exists(CfgPath(dir));

    /// <summary>Writes 127.0.0.1:20888 for motion + telemetry into <c>data/startup.cfg</c>; returns a log text.
    /// Accepts the game folder or any folder inside it (e.g. <c>&lt;game&gt;\data</c>) — resolved by walking up.
    /// IL-2 rewrites its config files on exit, so the game must not be running.</summary>
    public static string Patch(string pickedDir)
    {
        // This check must come before any write, because IL-2 would overwrite the patch when it
        // exits.
        if (Process.GetProcessesByName(ProcessName).Length > 0)
            return "Error: IL-2 is running — it rewrites startup.cfg on exit, so the patch would be lost.\n" +
                   "Please close the game and run the patch again.";

        var gameDir = ResolveGameDir(pickedDir);
        if (gameDir is null)
            return $"Error: no IL-2 installation at \"{pickedDir}\" (data\\startup.cfg missing).\n" +
                   "Pick the game folder, e.g. ...\\steamapps\\common\\IL-2 Sturmovik Battle of Stalingrad.\n" +
                   "startup.cfg only exists once IL-2 has been started at least one time.";

        var cfg = CfgPath(gameDir);
        var log = new List<string> { "IL-2 found: " + gameDir };
        try
        {
            var content = File.ReadAllText(cfg);
            // The backup is written only the first time, so it keeps the file as it was before any
            // patching.
            var backup = cfg + ".jalnera.bak";
            if (!File.Exists(backup))
            {
                File.Copy(cfg, backup);
                log.Add("Backup of the original written: data\\" + Path.GetFileName(backup));
            }

            var patched = Rewrite(content, out var replaced);
            foreach (var section in replaced)
                log.Add($"Existing [KEY = {section}] block replaced.");

            WriteKeepingReadOnly(cfg, patched, log);
            log.Add($"[KEY = motiondevice] + [KEY = telemetrydevice] → 127.0.0.1:{Port}, " +
                    "decimation 1 (50 Hz), enable = true.");
            log.Add("Done — start IL-2. Telemetry flows once you sit in an aircraft in a mission,");
            log.Add("not in the main menu.");
        }
        catch (Exception ex)
        {
            log.Add("Error patching startup.cfg: " + ex.Message);
        }

        return string.Join("\n", log);
    }

    /// <summary>Pure text rewrite: strips the existing <c>[KEY = motiondevice]</c> /
    /// <c>[KEY = telemetrydevice]</c> blocks and appends one normalised block per device.</summary>
    public static string Rewrite(string cfgText, out List<string> replaced)
    {
        // The trailing newlines are trimmed so each appended block gets exactly one blank line
        // ahead of it. Running this on its own output gives the same text again.
        var body = StripBlocks(cfgText, out replaced).TrimEnd('\r', '\n');
        var sb = new StringBuilder(body);
        foreach (var device in Devices)
            sb.Append("\r\n\r\n").Append(Block(device));
        sb.Append("\r\n");
        return sb.ToString();
    }

    private static string Block(string device) =>
        "[KEY = " + device + "]\r\n" +
        "\taddr = \"127.0.0.1\"\r\n" +
        "\tdecimation = 1\r\n" +
        "\tenable = true\r\n" +
        $"\tport = {Port}\r\n" +
        "[END]";

    /// <summary>Drops every [KEY = motiondevice] / [KEY = telemetrydevice] block including its contents.
    /// Returns the text without them and reports which sections were removed.</summary>
    private static string StripBlocks(string text, out List<string> removed)
    {
        var removedNames = new List<string>();
        var lines = new List<string>();
        var inBlock = false;
        var swallowBlank = false;
        // Splitting on '\n' keeps each '\r', and the kept lines are written back raw, so the
        // file's original line endings are preserved.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var m = DeviceKey.Match(line);
            if (m.Success)
            {
                inBlock = true;
                swallowBlank = false;
                // Every removed header is recorded, so duplicate blocks show up more than once in
                // the log.
                removedNames.Add(m.Groups[1].Value.ToLowerInvariant());
                continue;
            }
            if (inBlock)
            {
                if (line.Equals("[END]", StringComparison.OrdinalIgnoreCase))
                {
                    inBlock = false;
                    swallowBlank = true;
                    continue;
                }
                if (line.StartsWith("[KEY", StringComparison.OrdinalIgnoreCase))
                    inBlock = false; // unterminated block — don't eat the following sections
                else
                    continue;
            }
            if (swallowBlank)
            {
                swallowBlank = false;
                if (line.Length == 0) continue; // absorb the blank separator left behind the removed block
            }
            lines.Add(raw);
        }
        removed = removedNames;
        return string.Join("\n", lines);
    }

    /// <summary>The file may be read-only — write it and put the flag back.</summary>
    private static void WriteKeepingReadOnly(string path, string content, List<string> log)
    {
        var attrs = File.GetAttributes(path);
        var readOnly = attrs.HasFlag(FileAttributes.ReadOnly);
        if (readOnly) File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
        File.WriteAllText(path, content, new UTF8Encoding(false));
        if (readOnly)
        {
            File.SetAttributes(path, attrs);
            log.Add("startup.cfg was read-only — patched and set back to read-only.");
        }
    }

    /// <summary>The picked folder may be the game folder or any folder inside it (typically
    /// <c>&lt;game&gt;\data</c>) — walk up until a startup.cfg is found, at most three levels.</summary>
    private static string? ResolveGameDir(string picked)
    {
        string? start;
        try { start = Path.GetFullPath(picked.Trim()); }
        catch { return null; }

        // This checks the picked folder and at most two of its parents, so <game>\data and one
        // deeper level still resolve to the game folder.
        for (int i = 0; i < 3 && start is not null; i++, start = Path.GetDirectoryName(start))
            if (IsValidGameDir(start)) return start;
        return null;
    }

    private static string CfgPath(string gameDir) => Path.Combine(gameDir, "data", "startup.cfg");
}
