using System.Reflection;

namespace Dashboard.Services;

/// <summary>
/// Which build channel this app is: <c>stable</c> (default) or a testing channel
/// (<c>nightly</c>, <c>dev-*</c>, …), read from the assembly's <c>AssemblyMetadata</c>
/// "Channel" entry.
/// </summary>
public static class AppChannel
{
    private static string Resolve()
    {
        foreach (var a in Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>())
            if (a.Key == "Channel") return a.Value ?? "stable";
        return "stable";
    }

    /// <summary>Channel name as built: "stable" or a testing channel like "nightly"/"dev-&lt;branch&gt;".</summary>
    public static string Name { get; } = Resolve();

    /// <summary>True for any build that isn't stable.</summary>
    public static bool IsTesting { get; } =
        !string.Equals(Name, "stable", StringComparison.OrdinalIgnoreCase);
}
