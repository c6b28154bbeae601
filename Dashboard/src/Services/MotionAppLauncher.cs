/*
 * Starts, reveals and ends a companion executable named Galtevex.exe. Each call resolves its path:
 * beside the application, in a gui subfolder, or in a source checkout. Every launch passes this
 * process's id after --owner. The last started process lives in a static field that IsRunning,
 * StartHidden, Show and Terminate share, while Stop only forgets it. Launch methods return status
 * text instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using Dashboard.Services;

namespace Dashboard.Services;

public static class MotionAppLauncher
{
    private const string ExeName = "Galtevex.exe";

    /// <summary>
    /// Handle of the process started here; null before any launch and after Stop or Terminate.
    /// </summary>
    private static Process? _proc;

    private static string OwnerArg => "--owner " + Environment.ProcessId;
    /// <summary>
    /// False while the handle is null or the process has exited.
    /// </summary>
    public static bool IsRunning => _proc is { HasExited: false };

    public static string StartHidden()
    {
        if (IsRunning) return "motion app already running";
        var exe = Resolve();
        if (exe is null) return "Galtevex.exe not found — build Galtevex first";
        try
        {
            _proc = Process.Start(StartInfo(exe));
            return "motion app started (owner mode): " + exe;
        }
        catch (Exception ex)
        {
            return "motion app launch failed: " + ex.Message;
        }
    }

    public static string Show()
    {
        var exe = Resolve();
        if (exe is null) return "Galtevex.exe not found — build Galtevex first";
        try
        {
            // With nothing tracked running this acts like StartHidden; otherwise a second process
            // starts with the same arguments, and the handle stays on the first.
            if (!IsRunning) { _proc = Process.Start(StartInfo(exe)); return "motion app started (owner mode): " + exe; }
            Process.Start(StartInfo(exe));
            return "motion app: show requested";
        }
        catch (Exception ex)
        {
            return "motion app launch failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Drops the handle without ending the process, so IsRunning turns false and the next start
    /// launches a new one.
    /// </summary>
    public static void Stop() => _proc = null;

    public static void Terminate(int timeoutMs = 4_000)
    {
        // The field is cleared before the kill so IsRunning is false even if killing throws.
        var proc = _proc;
        _proc = null;
        try
        {
            if (proc is not null && !proc.HasExited)
            {
                proc.Kill(entireProcessTree: true);
                proc.WaitForExit(timeoutMs);
            }
        }
        catch { }
        finally { proc?.Dispose(); }

        try
        {
            // Also ends processes with the same name that are not tracked here; errors for each
            // one are ignored.
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
            {
                try
                {
                    if (!p.HasExited)
                    {
                        p.Kill(entireProcessTree: true);
                        p.WaitForExit(timeoutMs);
                    }
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
        catch { }
    }

    /// <summary>
    /// Adds --testing after the owner argument when AppChannel.IsTesting is true.
    /// </summary>
    private static ProcessStartInfo StartInfo(string exe) => new()
    {
        FileName = exe,
        Arguments = OwnerArg + (AppChannel.IsTesting ? " --testing" : ""),
        WorkingDirectory = Path.GetDirectoryName(exe),
        UseShellExecute = true,
    };

    private static string? Resolve()
    {
        var baseDir = AppContext.BaseDirectory;

        var beside = Path.Combine(baseDir, ExeName);
        if (File.Exists(beside)) return beside;

        var inGui = Path.Combine(baseDir, "gui", ExeName);
        if (File.Exists(inGui)) return inGui;

        var dir = new DirectoryInfo(baseDir);
        // Walks up at most eight levels to a TaldaLor.sln, for runs from a source checkout; Debug
        // is preferred over Release.
        for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
        {
            if (!File.Exists(Path.Combine(dir.FullName, "TaldaLor.sln"))) continue;
            foreach (var config in new[] { "Debug", "Release" })
            {
                var candidate = Path.Combine(dir.FullName, "Galtevex", "bin", config, "net10.0", ExeName);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }
}
