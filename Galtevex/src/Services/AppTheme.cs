using Avalonia;
using Avalonia.Styling;

namespace Galtevex.Services;

/// <summary>
/// Switches the application's theme variant.
/// </summary>
public static class AppTheme
{
    /// <summary>
    /// Applies on the application. "dark" and "light" pick that variant;
    /// anything else follows the OS.
    /// </summary>
    public static void Apply(string theme)
    {
        // Without an application instance, for example during tests, this does nothing.
        if (Application.Current is null) return;
        // A null theme is treated as empty, so it follows the OS.
        Application.Current.RequestedThemeVariant = (theme ?? "").ToLowerInvariant() switch
        {
            "dark"  => ThemeVariant.Dark,
            "light" => ThemeVariant.Light,
            _       => ThemeVariant.Default,
        };
    }
}
