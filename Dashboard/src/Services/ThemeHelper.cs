/*
 * Maps a theme name to the application's requested theme variant.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Dashboard.Services;

/// <summary>
/// Setzt die Theme-Variante der Anwendung anhand ihres Namens.
/// </summary>
public static class ThemeHelper
{
    public static readonly string[] Names = ["Default", "Light", "Dark"];

    public static void Apply(string name)
    {
        // Does nothing before an application exists; "Light" and "Dark" map directly, and any
        // other name falls back to Default.
        if (Application.Current is not { } app)
            return;

        app.RequestedThemeVariant = name switch
        {
            "Light" => ThemeVariant.Light,
            "Dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }
}
