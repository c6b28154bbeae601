using System;
using Avalonia;
using Dashboard.Config;

namespace Dashboard;

sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // CLI mode: migrate legacy flat preset files into the controller/ and
        // system/ subfolder layout. Just runs the migration.
        if (args.Length >= 2 && args[0] == "--migrate-presets")
        {
            // The process returns without starting Avalonia, so no window or rig link is ever
            // created in this mode.
            var n = PresetMigrator.MigrateDirectory(args[1]);
            System.Console.WriteLine($"migrated {n} preset(s) in {args[1]}");
            return;
        }
        // GUI mode — configure and run the Avalonia app. Unhandled and
        // unobserved exceptions are routed into the debug log.
        InstallCrashGuards();
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    static void InstallCrashGuards()
    {
        // Logging failures are swallowed so the handler never throws while a crash is already in
        // progress.
        System.AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try
            {
                var ex = e.ExceptionObject as System.Exception;
                Services.DebugLog.Instance.Write($"[FATAL] unhandled ({(e.IsTerminating ? "terminating" : "non-fatal")}): {ex}");
            }
            catch { }
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            try
            {
                Services.DebugLog.Instance.Write($"[FATAL] unobserved task exception: {e.Exception}");
            }
            catch { }
            // Marking the exception observed stops the runtime from escalating it. The log is best
            // effort, so this runs even if writing fails.
            e.SetObserved();
        };
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
