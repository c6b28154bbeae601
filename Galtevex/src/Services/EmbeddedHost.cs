using System;
using System.Diagnostics;
using System.Threading;

namespace Galtevex.Services;

// Embedded-mode lifetime (--owner <pid> or --owner=<pid>): when the Gui is
// hosted by another process it must end with its host instead of lingering
// as an orphan. The owner process is watched through its Exited event plus
// a poll timer; OwnerLost is raised once when it is gone. --testing is only
// recorded in OwnerIsTesting.
public static class EmbeddedHost
{
    static Timer? _watchdog;
    static int _fired;

    public static bool IsEmbedded { get; private set; }
    public static int OwnerPid { get; private set; }
    public static bool OwnerIsTesting { get; private set; }
    /// <summary>
    /// Volatile read because _fired is set from the Exited callback or the timer thread.
    /// </summary>
    public static bool OwnerGone => Volatile.Read(ref _fired) != 0;

    // Raised once when the owner process has ended.
    public static event Action? OwnerLost;

    public static void Init(System.Collections.Generic.IReadOnlyList<string> args)
    {
        OwnerIsTesting = HasFlag(args, "--testing");
        OwnerPid = ParseOwner(args);
        // A missing, unparsable, zero or negative pid leaves the app in normal standalone mode.
        if (OwnerPid <= 0) return;
        IsEmbedded = true;
        DebugLog.Instance.Info($"Embedded mode: owner pid {OwnerPid}");
        StartWatch();
    }

    static bool HasFlag(System.Collections.Generic.IReadOnlyList<string> args, string flag)
    {
        if (args == null) return false;
        for (int i = 0; i < args.Count; i++)
            if (string.Equals(args[i], flag, StringComparison.Ordinal)) return true;
        return false;
    }

    static int ParseOwner(System.Collections.Generic.IReadOnlyList<string> args)
    {
        if (args == null) return 0;
        for (int i = 0; i < args.Count; i++)
        {
            var a = args[i];
            if (a == "--owner" && i + 1 < args.Count &&
                int.TryParse(args[i + 1], out var pid)) return pid;
            if (a.StartsWith("--owner=", StringComparison.Ordinal) &&
                int.TryParse(a.AsSpan(8), out pid)) return pid;
        }
        return 0;
    }

    static void StartWatch()
    {
        Process? p = null;
        try { p = Process.GetProcessById(OwnerPid); }
        catch { /* already gone */ }
        // The owner is already gone at start-up, so OwnerLost fires at once, before any subscriber
        // may be attached.
        bool gone = false;
        try { gone = p == null || p.HasExited; }
        catch { /* exit state not readable: the poll decides */ }
        if (gone) { Fire(); return; }
        try
        {
            p.EnableRaisingEvents = true;
            p.Exited += (_, _) => Fire();
        }
        catch { /* no access to the process: the poll still covers it */ }
        // Fallback poll: Exited can be missed if the handle dies first.
        _watchdog = new Timer(_ => { if (!IsAlive(OwnerPid)) Fire(); }, null, 1500, 1500);
    }

    static bool IsAlive(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch
        {
            // An inaccessible process counts as dead, so access denial also shuts the Gui down.
            return false; // gone or not accessible
        }
    }

    static void Fire()
    {
        // The Exited event and the poll timer can both fire; the exchange lets only the first
        // caller continue.
        if (Interlocked.Exchange(ref _fired, 1) != 0) return;
        _watchdog?.Dispose();
        _watchdog = null;
        DebugLog.Instance.Info("Owner process gone — shutting down embedded Gui");
        // Invoked on whichever thread detected the exit, not the UI thread.
        OwnerLost?.Invoke();
    }
}
