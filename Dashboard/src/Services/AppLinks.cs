/*
 * Opens URLs and files through the OS shell and supplies the about-box texts: the disclaimer and
 * the version string. Failures are logged or turn into empty strings instead of being thrown.
 */
using System.Diagnostics;
using System.Reflection;

namespace Dashboard.Services;

public static class AppLinks
{
    public const string DocsUrl    = "https://docs.taldalor.example";
    public const string DiscordUrl = "https://discord.gg/INVITE_CODE";

    /// <summary>Short copyright notice.</summary>
    public const string Copyright = "© 2025 TaldaLor LLC";

    public static void OpenExternal(string target)
    {
        try
        {
            // With shell execute, the OS chooses the handler, so the same call opens both web
            // links and local files such as the log.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DebugLog.Instance.Write($"[menu] cannot open {target}: {ex.Message}");
        }
    }

    /// <summary>Opens the debug log (creating it first, if missing) with the OS default app.</summary>
    public static void OpenLogFile()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DebugLog.FilePath)!);
            // An empty log file is created so the shell has something to open, and errors here are
            // ignored because OpenExternal still runs and logs its own failure.
            if (!File.Exists(DebugLog.FilePath)) File.WriteAllText(DebugLog.FilePath, "");
        }
        catch { }
        OpenExternal(DebugLog.FilePath);
    }

    /// <summary>No-warranty disclaimer text from the embedded DISCLAIMER.txt resource.</summary>
    public static string Disclaimer()
    {
        try
        {
            using var s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("DISCLAIMER.txt");
            // The resource name must match the manifest name exactly, and a missing resource gives
            // an empty disclaimer.
            if (s is null) return "";
            using var r = new StreamReader(s);
            return r.ReadToEnd().Trim();
        }
        catch { return ""; }
    }

    /// <summary>Assembly version as Major.Minor.Build, e.g. "5.4.107".</summary>
    public static string Version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }
}
