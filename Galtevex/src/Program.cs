using System;
using Avalonia;
using Galtevex.Services;

namespace Galtevex;

sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // A second start only asks the running instance to show itself.
        if (!SingleInstance.TryAcquire()) return;
        // --owner/--testing must be known before the main window reads AppChannel.
        EmbeddedHost.Init(args);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
