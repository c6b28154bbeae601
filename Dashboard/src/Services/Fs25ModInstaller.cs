/*
 * Installs the bundled mod as a single zip into the game's mods folder. Install first finds the
 * bundled mod folder beside the executable. It then resolves the user's folder through
 * ResolveModsDir, which accepts a profile folder (honouring an active modsDirectoryOverride in
 * gameSettings.xml) or any folder named mods. It zips the bundle to a temporary file, compares the
 * installed zip against the source files, and copies only when they differ. All steps append to
 * one list of lines that becomes the report, and failures come back as error text rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Dashboard.Services;

/// <summary>
/// FS25_TaldaLor als Zip in den Mod-Ordner von Farming Simulator 25 kopieren.
/// Akzeptiert den Profilordner (auch mit modsDirectoryOverride in der
/// gameSettings.xml) oder direkt den mods-Ordner.
/// </summary>
public static class Fs25ModInstaller
{
    public const string ModName = "FS25_TaldaLor";
    public const string ZipFileName = "FS25_TaldaLor.zip";
    public const string ModTitle = "TaldaLor Telemetry";

    private const string ProfileDirName = "FarmingSimulator2025";
    private const string GameProcess = "FarmingSimulator2025Game";

    /// <summary>
    /// Ausgelieferter Mod — neben der AppImage/dem exe unter fs25 gebündelt.
    /// </summary>
    public static string? BundledModDir()
    {
        // The mod counts as bundled only when modDesc.xml exists under fs25 in the application
        // base directory.
        var dir = Path.Combine(AppContext.BaseDirectory, "fs25", ModName);
        return File.Exists(Path.Combine(dir, "modDesc.xml")) ? dir : null;
    }

    /// <summary>Standard-Profilordner unter Dokumente\My Games, falls vorhanden.</summary>
    public static string? AutoDetectProfileDir()
    {
        // GetFolderPath can return an empty string when the documents folder is unavailable, so
        // that case ends as null.
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrEmpty(docs))
            return null;

        var profile = Path.Combine(docs, "My Games", ProfileDirName);
        return Directory.Exists(profile) ? profile : null;
    }

    /// <summary>
    /// Profilordner → dessen mods-Ordner (oder die Umleitung aus gameSettings.xml);
    /// ein mods-Ordner bleibt, wie er ist; alles andere → null.
    /// </summary>
    public static string? ResolveModsDir(string dir, List<string> log)
    {
        string full;
        try
        {
            // Surrounding spaces from pasted paths are trimmed, and an invalid path makes
            // GetFullPath throw, which ends as null.
            full = Path.GetFullPath(dir.Trim());
        }
        catch
        {
            return null;
        }

        // Trailing separators are removed so GetFileName yields the last folder name, e.g.
        // "D:\Games\mods\" becomes "D:\Games\mods", whose name is "mods".
        full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // A profile folder is checked before the mods-name test, and an active override replaces
        // its default mods subfolder, which Install creates if missing.
        if (IsProfileDir(full))
        {
            var redirected = ReadModsOverride(full);
            if (redirected is not null)
            {
                log.Add("gameSettings.xml redirects the mods folder (modsDirectoryOverride): " + redirected);
                return redirected;
            }

            return Path.Combine(full, "mods");
        }

        return string.Equals(Path.GetFileName(full), "mods", StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// A folder without gameSettings.xml or game.xml still counts as a profile when it is named
    /// FarmingSimulator2025.
    /// </summary>
    private static bool IsProfileDir(string dir) =>
        File.Exists(Path.Combine(dir, "gameSettings.xml"))
        || File.Exists(Path.Combine(dir, "game.xml"))
        || string.Equals(Path.GetFileName(dir), ProfileDirName, StringComparison.OrdinalIgnoreCase);

    internal static string? ReadModsOverride(string profileDir)
    {
        try
        {
            var settingsPath = Path.Combine(profileDir, "gameSettings.xml");
            if (!File.Exists(settingsPath))
                return null;

            // Only the first modsDirectoryOverride element anywhere in the document is considered.
            var element = XDocument.Load(settingsPath).Descendants("modsDirectoryOverride").FirstOrDefault();
            if (element is null)
                return null;

            // A missing active attribute casts to null and fails the case-insensitive comparison
            // with "true".
            if (!string.Equals((string?)element.Attribute("active"), "true", StringComparison.OrdinalIgnoreCase))
                return null;

            var directory = ((string?)element.Attribute("directory"))?.Trim();
            if (string.IsNullOrEmpty(directory))
                return null;

            // Environment variables are expanded, and a relative directory is resolved against the
            // profile folder, e.g. "mods2" becomes the profile folder plus mods2; any XML or path
            // error means no override.
            directory = Environment.ExpandEnvironmentVariables(directory);
            return Path.GetFullPath(Path.IsPathRooted(directory) ? directory : Path.Combine(profileDir, directory));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Installiert/aktualisiert den Mod; liefert den Bericht für den Nutzer.</summary>
    public static string Install(string profileOrModsDir)
    {
        var src = BundledModDir();
        if (src is null)
            return "Error: FS25 mod files not found (" + Path.Combine(AppContext.BaseDirectory, "fs25", ModName) + "). Was the installer/build created with the FS25 mod?";

        var log = new List<string>();
        var modsDir = ResolveModsDir(profileOrModsDir, log);
        if (modsDir is null)
            return "Error: \"" + profileOrModsDir + "\" is neither the Farming Simulator 25 profile folder nor a mods folder.\nPick Documents\\My Games\\FarmingSimulator2025 or its mods folder. The profile folder only exists once the game has been started at least one time.";

        // Checked once up front; it decides whether an IOException is reported as the game holding
        // the file, and whether a restart hint is added.
        var gameRunning = IsGameRunning();
        var target = Path.Combine(modsDir, ZipFileName);
        // A unique temporary name avoids clashes with other runs; the finally block deletes it
        // whether or not it was copied.
        var tmpZip = Path.Combine(Path.GetTempPath(), $"{ModName}_{Guid.NewGuid():N}.zip");

        try
        {
            BuildZip(src, tmpZip);
            var existed = File.Exists(target);
            // The source folder is compared with the installed zip, not the fresh temporary zip,
            // so differences in compressed bytes alone never force a rewrite.
            if (existed && SameContent(src, target))
            {
                log.Add("Mod already up to date: " + target);
            }
            else
            {
                Directory.CreateDirectory(modsDir);
                // The archive is assembled outside the mods folder and then copied over the target
                // in a single call.
                File.Copy(tmpZip, target, overwrite: true);
                log.Add("Mod " + (existed ? "updated" : "installed") + ": " + target);
            }
        }
        catch (IOException) when (gameRunning)
        {
            // Reached only for I/O errors while the game was seen running at the start; other
            // failures get the general message below.
            return "Error: FS25_TaldaLor.zip could not be written — Farming Simulator 25 is running and holds the file.\nClose the game and install again.";
        }
        catch (Exception ex)
        {
            return "Error installing the FS25 mod: " + ex.Message;
        }
        finally
        {
            try
            {
                File.Delete(tmpZip);
            }
            catch
            {
            }
        }

        // An unpacked folder of the same name would give the game the mod twice, so it is reported
        // after a successful install.
        if (Directory.Exists(Path.Combine(modsDir, ModName)))
            log.Add("Warning: an unpacked \"FS25_TaldaLor\" folder sits next to the zip — remove it, the game must not see the mod twice.");

        if (gameRunning)
            log.Add("Farming Simulator 25 is running — it reads mods at startup, so restart the game.");

        log.Add("Next: load your savegame and tick \"TaldaLor Telemetry\" in the mod selection — once per savegame.");
        log.Add("Motion runs only while you drive a vehicle yourself.");
        return string.Join("\n", log);
    }

    private static bool IsGameRunning()
    {
        try
        {
            // If process enumeration fails, the game is treated as not running.
            return Process.GetProcessesByName(GameProcess).Length != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Alle Dateien des Mods mit Zip-Eintragsnamen, ordinal sortiert.</summary>
    private static List<(string Source, string Entry)> BundleFiles(string srcDir) =>
        Directory.GetFiles(srcDir, "*", SearchOption.AllDirectories)
            .Select(p => (Source: p, Entry: Path.GetRelativePath(srcDir, p).Replace('\\', '/')))
            .OrderBy(t => t.Entry, StringComparer.Ordinal)
            .ToList();

    private static void BuildZip(string srcDir, string zipPath)
    {
        // Entries carry forward-slash relative names in ordinal order, e.g. "sub\a.lua" becomes
        // "sub/a.lua", the same names SameContent looks up.
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (source, entry) in BundleFiles(srcDir))
            zip.CreateEntryFromFile(source, entry, CompressionLevel.Optimal);
    }

    private static bool SameContent(string srcDir, string zipPath)
    {
        try
        {
            var files = BundleFiles(srcDir);
            using var zip = ZipFile.OpenRead(zipPath);
            // Directory entries have an empty Name and are not counted, so an extra or missing
            // file makes the zip count as stale.
            if (zip.Entries.Count(e => e.Name.Length > 0) != files.Count)
                return false;

            foreach (var (source, entryName) in files)
            {
                var entry = zip.GetEntry(entryName);
                if (entry is null)
                    return false;

                using var stream = entry.Open();
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                // Each entry is decompressed into memory and compared byte for byte with its
                // source file; a mismatch, missing entry or read error means the target is
                // rewritten.
                if (!ms.ToArray().AsSpan().SequenceEqual(File.ReadAllBytes(source)))
                    return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
