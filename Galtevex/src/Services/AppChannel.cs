using System.Reflection;

namespace Galtevex.Services;

/// <summary>
/// Update channel this binary was built for, read from assembly metadata.
/// Reads as absent under `dotnet run`, so local dev builds resolve to the
/// default channel with no extra config.
/// </summary>
public static class AppChannel
{
    public static string Name { get; } =
        Meta("Channel") ?? "stable";

    /// <summary>
    /// Any channel name other than "stable", compared case-insensitively, counts as testing.
    /// </summary>
    public static bool IsTesting => EmbeddedHost.OwnerIsTesting
        || !string.Equals(Name, "stable", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Build time as a Unix epoch second count, read from the BuildDate
    /// metadata. 0 when absent.
    /// </summary>
    public static long BuildEpoch { get; } =
        long.TryParse(Meta("BuildDate"), System.Globalization.NumberStyles.Integer,
                      System.Globalization.CultureInfo.InvariantCulture, out var e) && e > 0 ? e : 0;

    private static string? Meta(string key)
    {
        foreach (var attr in Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>())
            if (attr.Key == key) return attr.Value;
        return null;
    }
}
