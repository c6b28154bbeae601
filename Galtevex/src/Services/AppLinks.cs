using System;
using System.Diagnostics;
using System.IO;

namespace Galtevex.Services;

/// <summary>
/// Brand constants and opening things in the user's shell. Kept here so the
/// UI has one place these strings live.
/// </summary>
public static class AppLinks
{
    public const string DocsUrl    = "https://docs.taldalor.example";
    public const string DiscordUrl = "https://discord.gg/EXAMPLE";
    /// <summary>
    /// The shared copyright footer — one string so every place that shows it agrees.
    /// </summary>
    public const string Copyright = "© 2025 TaldaLor LLC";

    /// <summary>Open a URL or file with the shell, swallowing failures (no shell, headless).</summary>
    public static void OpenExternal(string target)
    {
        // UseShellExecute lets the OS choose the handler for either a URL or a file path.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { DebugLog.Instance.Write("WARN", $"[menu] cannot open {target}: {ex.Message}"); }
    }

    /// <summary>
    /// Open the diagnostic log with its registered app, making sure the file
    /// exists first.
    /// </summary>
    public static void OpenLogFile()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DebugLog.FilePath)!);
            // An empty file is created so the shell has something to open on a fresh install.
            if (!File.Exists(DebugLog.FilePath)) File.WriteAllText(DebugLog.FilePath, "");
        }
        catch { /* an unwritable log can still be opened by hand */ }
        // This runs even if creating the file failed. OpenExternal then logs the failure instead
        // of throwing.
        OpenExternal(DebugLog.FilePath);
    }

    /// <summary>
    /// The disclaimer text embedded as DISCLAIMER.txt. "" if unreadable.
    /// </summary>
    public static string Disclaimer()
    {
        try
        {
            using var s = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("DISCLAIMER.txt");
            // A missing resource yields "", the same as a read failure.
            if (s == null) return "";
            using var r = new StreamReader(s);
            return r.ReadToEnd().Trim();
        }
        catch { return ""; }
    }

    /// <summary>Running version as shown in the header (e.g. "1.5.5").</summary>
    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Only major.minor.build is shown; the revision part is dropped.
            return v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }
}
