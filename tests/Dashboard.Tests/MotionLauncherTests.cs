using System.Reflection;
using Dashboard.Services;
using Xunit;

namespace Dashboard.Tests;

/// <summary>The motion app the Dashboard starts: the build puts Galtevex where MotionAppLauncher looks for it.</summary>
public class MotionLauncherTests
{
    [Fact]
    public void Resolve_finds_the_built_Galtevex_in_gui_as_an_executable_file()
    {
        var resolve = typeof(MotionAppLauncher).GetMethod("Resolve", BindingFlags.NonPublic | BindingFlags.Static)!;
        var exe = (string?)resolve.Invoke(null, null);
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "gui", "Galtevex.exe"), exe);
        // Started with shell execute, an executable file runs directly: the apphost beside its own app.
        Assert.True(OperatingSystem.IsWindows() || File.GetUnixFileMode(exe).HasFlag(UnixFileMode.UserExecute));
        foreach (var f in new[] { "Galtevex.dll", "Galtevex.runtimeconfig.json", "RigView/web/index.html" })
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "gui", f)), f);
    }
}
