/*
 * Finds the plugin DLL shipped in an "aerofly" folder beside the executable, compares it with the
 * copies in the Aerofly document folders, and copies it into a chosen folder's external_dll
 * subfolder. DirsNeedingInstall reads the bundled bytes once and compares them with each folder's
 * copy from AutoDetectAeroflyDirs. Install reports success or failure as a user-facing message
 * string and does not throw.
 */
using System.Security.Cryptography;

namespace Dashboard.Services;

/// <summary>
/// Detects the bundled Aerofly plugin, finds the Aerofly document folders whose installed copy
/// differs from it, and copies the plugin into a chosen Aerofly folder.
/// </summary>
public static class AeroflyPluginInstaller
{
    public const string PluginFileName = "Aerofly_FS_2_TaldaLor.dll";

    public static string? BundledPluginPath()
    {
        var p = Path.Combine(AppContext.BaseDirectory, "aerofly", PluginFileName);
        // A missing file gives null, which every caller here treats as "no plugin bundled".
        return File.Exists(p) ? p : null;
    }

    public static string? BundledPluginSha()
    {
        var src = BundledPluginPath();
        if (src is null) return null;
        // The hash is uppercase hex from Convert.ToHexString, and any read error gives null, the
        // same result as a missing plugin.
        try { using var sha = SHA256.Create(); using var fs = File.OpenRead(src); return Convert.ToHexString(sha.ComputeHash(fs)); }
        catch { return null; }
    }

    public static IReadOnlyList<string> DirsNeedingInstall()
    {
        var list = new List<string>();
        var src = BundledPluginPath();
        if (src is null) return list;
        byte[] srcBytes;
        // If the bundled plugin can't be read, the empty list means no folder is reported as
        // needing an install.
        try { srcBytes = File.ReadAllBytes(src); } catch { return list; }
        foreach (var dir in AutoDetectAeroflyDirs())
        {
            var pluginFile = Path.Combine(dir, "external_dll", PluginFileName);
            // A folder is listed when its copy is missing, unreadable or different in any byte.
            if (!FilesEqual(srcBytes, pluginFile)) list.Add(dir);
        }
        return list;
    }

    private static bool FilesEqual(byte[] srcBytes, string other)
    {
        try
        {
            if (!File.Exists(other)) return false;
            var otherBytes = File.ReadAllBytes(other);
            // The length check short-circuits, so files of different sizes are never compared byte
            // by byte.
            return otherBytes.Length == srcBytes.Length
                && otherBytes.AsSpan().SequenceEqual(srcBytes);
        }
        catch { return false; }
    }

    public static IReadOnlyList<string> AutoDetectAeroflyDirs()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var list = new List<string>();
        // Only these two folder names directly under Documents are checked, in this order.
        foreach (var name in new[] { "Aerofly FS 2", "Aerofly FS 4" })
        {
            var candidate = Path.Combine(docs, name);
            if (Directory.Exists(candidate)) list.Add(candidate);
        }
        return list;
    }

    public static string Install(string aeroflyDir)
    {
        var src = BundledPluginPath();
        if (src is null)
            return "Error: plugin DLL not found (" + Path.Combine(AppContext.BaseDirectory, "aerofly", PluginFileName)
                   + "). Was the installer/build created with the Aerofly plugin?";
        // The bundled plugin is checked before the target folder, so a missing plugin is reported
        // even when the folder is also invalid.
        if (string.IsNullOrWhiteSpace(aeroflyDir) || !Directory.Exists(aeroflyDir))
            return "Error: Aerofly folder not found (" + aeroflyDir + ").";
        try
        {
            var extDir = Path.Combine(aeroflyDir, "external_dll");
            Directory.CreateDirectory(extDir);
            // Overwriting replaces an older installed copy, and any copy or directory error ends
            // up in the catch message below.
            File.Copy(src, Path.Combine(extDir, PluginFileName), overwrite: true);
            return $"Aerofly plugin installed:\n{Path.Combine(extDir, PluginFileName)}\n\nRestart Aerofly so the plugin gets loaded.";
        }
        catch (Exception ex) { return "Error copying the plugin: " + ex.Message; }
    }
}
