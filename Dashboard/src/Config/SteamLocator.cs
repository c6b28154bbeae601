using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Dashboard.Config;

/// <summary>
/// Findet den Installationsordner eines Steam-Spiels: alle Steam-Bibliotheken aus
/// steamapps/libraryfolders.vdf, darin appmanifest_&lt;id&gt;.acf mit "installdir".
/// </summary>
public static class SteamLocator
{
    private static readonly Regex PathEntry = new("\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);
    private static readonly Regex InstallDir = new("\"installdir\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);

    /// <summary>
    /// Der erste Ordner, den <paramref name="isValid"/> annimmt, sonst null.
    /// </summary>
    public static string? AppInstallDir(string appId, Func<string?, bool> isValid)
    {
        foreach (var lib in Libraries())
        {
            try
            {
                var manifest = Path.Combine(lib, "steamapps", "appmanifest_" + appId + ".acf");
                if (!File.Exists(manifest)) continue;
                var m = InstallDir.Match(File.ReadAllText(manifest));
                if (!m.Success) continue;
                var dir = Path.Combine(lib, "steamapps", "common", Unescape(m.Groups[1].Value));
                if (isValid(dir)) return dir;
            }
            catch (Exception)
            {
                // unlesbare Bibliothek: naechste versuchen
            }
        }
        return null;
    }

    /// <summary>Steam-Hauptordner und alle dort eingetragenen Bibliotheken, ohne Doppelte.</summary>
    private static IEnumerable<string> Libraries()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in Roots())
        {
            if (!Directory.Exists(root) || !seen.Add(root)) continue;
            yield return root;
            var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            string text;
            try { text = File.Exists(vdf) ? File.ReadAllText(vdf) : ""; }
            catch (Exception) { text = ""; }
            foreach (Match m in PathEntry.Matches(text))
            {
                var lib = Unescape(m.Groups[1].Value);
                if (Directory.Exists(lib) && seen.Add(lib)) yield return lib;
            }
        }
    }

    private static IEnumerable<string> Roots()
    {
        foreach (var pf in new[] { "ProgramFiles(x86)", "ProgramFiles" })
        {
            var dir = Environment.GetEnvironmentVariable(pf);
            if (!string.IsNullOrEmpty(dir)) yield return Path.Combine(dir, "Steam");
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home))
        {
            yield return Path.Combine(home, ".steam", "steam");
            yield return Path.Combine(home, ".local", "share", "Steam");
        }
    }

    // VDF-Strings verdoppeln den Backslash ("C:\\Games\\Steam").
    private static string Unescape(string s) => s.Replace("\\\\", "\\");
}
