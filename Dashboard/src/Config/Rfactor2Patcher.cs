/*
 * Installs a plugin DLL into an rFactor 2 installation and switches it on in the game's plugin
 * JSON. IsValidGameDir is the single test of a game root (Bin64\rFactor2.exe present), used both
 * by Steam detection and by resolving a picked folder. Patch refuses while the game runs, copies
 * the DLL unless an identical copy is already there, then sets the plugin's " Enabled" entry to 1.
 * Every outcome comes back as newline-joined log text instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dashboard.Config;

/// <summary>
/// Patches rFactor 2 for the taldalor plugin: copies the bundled
/// plugin DLL to `<game>\Bin64\Plugins\taldalor_rFactor2_mmf.dll` and activates it in
/// `<game>\UserData\player\CustomPluginVariables.JSON`.
/// </summary>
public static class Rfactor2Patcher
{
    public const string PluginFileName = "taldalor_rFactor2_mmf.dll";
    private const string SteamAppId = "365960";   // rFactor 2

    /// <summary>Finds rFactor 2 via Steam (no dependence on the C: root).</summary>
    public static string? AutoDetectGameDir()
    {
        // IsValidGameDir filters the candidates, so only a directory containing Bin64\rFactor2.exe
        // is returned.
        var g = SteamLocator.AppInstallDir(SteamAppId, IsValidGameDir);
        if (g != null)
        {
            return g;
        }
        // Not found via Steam → fall back to the historical default path (C:\Program Files (x86)\Steam\…).
        var fallback = @"C:\Program Files (x86)\Steam\steamapps\common\rFactor 2";
        return IsValidGameDir(fallback) ? fallback : null;
    }

    /// <summary>Patches the game directory. Returns the activity/result log (one line each) — also shown on errors.</summary>
    public static string Patch(string pickedDir)
    {
        // Any process named rFactor2 aborts before a file is touched.
        if (Process.GetProcessesByName("rFactor2").Length > 0)
        {
            return "Error: rFactor 2 is running — please close it and run the patch again.";
        }
        var gameDir = ResolveGameDir(pickedDir);
        if (gameDir is null)
        {
            return $"Error: no rFactor 2 at \"{pickedDir}\" (Bin64\\rFactor2.exe missing).\nPlease pick the game folder, e.g. ...\\Steam\\steamapps\\common\\rFactor 2.";
        }
        var log = new List<string> { "rFactor 2 found: " + gameDir };

        // 1) Plugin DLL into Bin64\Plugins (bundled next to the app: patch/rFactor2/)
        var src = Path.Combine(AppContext.BaseDirectory, "patch", "rFactor2", PluginFileName);
        if (!File.Exists(src))
        {
            log.Add("Error: plugin source not found (" + src + ").");
            log.Add("Was the build/installer created completely?");
            return string.Join("\n", log);
        }
        var pluginDst = Path.Combine(gameDir, "Bin64", "Plugins", PluginFileName);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pluginDst)!);
            // Skips the copy when the installed DLL matches byte for byte; a missing destination
            // or read error counts as different, so the copy goes ahead.
            if (FilesEqual(src, pluginDst))
            {
                log.Add("Plugin DLL already up to date: Bin64\\Plugins\\" + PluginFileName);
            }
            else
            {
                // Only picks the log wording; the copy overwrites either way.
                var existed = File.Exists(pluginDst);
                File.Copy(src, pluginDst, overwrite: true);
                log.Add("Plugin DLL " + (existed ? "updated" : "installed") + ": Bin64\\Plugins\\" + PluginFileName);
            }
        }
        catch (Exception e)
        {
            // Returning here leaves the JSON unchanged after a failed copy.
            log.Add("Error copying the plugin DLL: " + e.Message);
            return string.Join("\n", log);
        }

        // 2) CustomPluginVariables.JSON — activate the plugin (otherwise it stays inactive in the game).
        var playerDir = Path.Combine(gameDir, "UserData", "player");
        var jsonPath = Path.Combine(playerDir, "CustomPluginVariables.JSON");
        // Without UserData\player no JSON is created; the log explains how to finish, and the DLL
        // step still counts.
        if (!Directory.Exists(playerDir))
        {
            log.Add("Note: UserData\\player does not exist yet (rFactor 2 has never been started).");
            log.Add("Please start rFactor 2 once, then run the patch again —");
            log.Add("or enable the plugin in the game under Settings > Plugins.");
        }
        else
        {
            try
            {
                // A missing file or a non-object root starts from an empty object; in an existing
                // object only this plugin's entry changes. Unparsable JSON throws and leaves the
                // file as it was.
                var root = File.Exists(jsonPath)
                    ? JsonNode.Parse(File.ReadAllText(jsonPath)) as JsonObject
                    : null;
                root ??= new JsonObject();
                bool wasEnabled = false;
                try
                {
                    // The key really begins with a space; a non-numeric value makes the cast
                    // throw, which is treated as not enabled.
                    wasEnabled = ((int?)root[PluginFileName]?[" Enabled"]) == 1;
                }
                catch
                {
                }
                // A non-object value under the plugin key is replaced by a new object.
                if (root[PluginFileName] is not JsonObject entry)
                {
                    root[PluginFileName] = entry = new JsonObject();
                }
                entry[" Enabled"] = 1;
                File.WriteAllText(jsonPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                log.Add(wasEnabled ? "Plugin already activated in CustomPluginVariables.JSON." : "Plugin activated in CustomPluginVariables.JSON.");
                log.Add("Done — start rFactor 2; the plugin shows up under Settings > Plugins.");
            }
            catch (Exception e)
            {
                log.Add("Warning: could not update CustomPluginVariables.JSON (" + e.Message + ").");
                log.Add("Please enable the plugin manually in the game under Settings > Plugins.");
            }
        }
        return string.Join("\n", log);
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    public static bool IsValidGameDir(string? dir) =>
        !string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir!, "Bin64", "rFactor2.exe"));

    /// <summary>Accepts the game root itself or a path one/two levels below (Bin64 / Bin64\Plugins inside).</summary>
    private static string? ResolveGameDir(string picked)
    {
        string? full;
        try
        {
            // An input GetFullPath rejects yields null, which Patch reports as no game found.
            full = Path.GetFullPath(picked.Trim());
        }
        catch
        {
            return null;
        }
        // Tries the path and up to two parents: for ...\rFactor 2\Bin64\Plugins, levels 0 and 1
        // fail and level 2 matches. At a drive root GetDirectoryName gives null, ending the loop.
        for (int level = 0; level < 3 && full != null; level++, full = Path.GetDirectoryName(full))
        {
            if (IsValidGameDir(full))
            {
                return full;
            }
        }
        return null;
    }

    private static bool FilesEqual(string a, string b)
    {
        try
        {
            if (!File.Exists(a) || !File.Exists(b))
            {
                return false;
            }
            var da = File.ReadAllBytes(a);
            var db = File.ReadAllBytes(b);
            return da.AsSpan().SequenceEqual(db);
        }
        catch
        {
            return false;
        }
    }
}
