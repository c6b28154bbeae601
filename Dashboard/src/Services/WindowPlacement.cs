using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Dashboard.Services;

/// <summary>
/// Fensterposition/-größe anwenden/merken. Position als einfache double-x/y;
/// ein ungültiger Wert wird beim Öffnen von der Bildschirm-Prüfung abgefangen.
/// </summary>
public static class WindowPlacement
{
    public static void Apply(Window w, double? x, double? y, double width, double height)
    {
        // A stored size below the window minimum is ignored, keeping the size from the XAML.
        if (width >= w.MinWidth && height >= w.MinHeight)
        {
            w.Width = width;
            w.Height = height;
        }

        if (x is null || y is null)
            return;

        w.WindowStartupLocation = WindowStartupLocation.Manual;
        // Casting truncates fractions; off-screen values are corrected after Opened.
        w.Position = new PixelPoint((int)x.Value, (int)y.Value);

        // Abgetrennter Bildschirm zwischen zwei Läufen → Fenster taucht nirgends
        // sichtbar auf. Erst nach dem Öffnen prüfbar — dann existieren die Screens.
        w.Opened += OnOpenedEnsureVisible;
    }

    private static void OnOpenedEnsureVisible(object? sender, EventArgs e)
    {
        if (sender is not Window w) return;
        // Unsubscribing here means a reopened window is not moved again.
        w.Opened -= OnOpenedEnsureVisible; // nur einmal
        EnsureOnScreen(w);
    }

    /// <summary>
    /// Liegt die Fensterecke auf keinem vorhandenen Bildschirm → Fenster
    /// mittig auf den Haupt-/ersten Bildschirm setzen.
    /// </summary>
    public static void EnsureOnScreen(Window w)
    {
        var screens = w.Screens;
        if (screens is null || screens.All.Count == 0) return;

        // Only the top-left corner is tested; a window hanging mostly off-screen still counts as
        // visible.
        if (screens.All.Any(s => s.Bounds.Contains(w.Position)))
            return;

        var screen = screens.Primary ?? screens.All[0];
        var wa = screen.WorkingArea;
        // Width is in DIPs and working area in pixels; at 1.5 scaling an 800-wide window is 1200
        // px.
        var fw = (int)(w.Width * screen.Scaling);
        var fh = (int)(w.Height * screen.Scaling);
        // Max(0) pins an oversized window to the top-left of the working area rather than above or
        // left of it.
        w.Position = new PixelPoint(wa.X + Math.Max(0, (wa.Width - fw) / 2), wa.Y + Math.Max(0, (wa.Height - fh) / 2));
    }

    /// <summary>
    /// Aktuelle Lage nur im Fenster-Modus merken — aus dem maximierten/Vollbild-
    /// Zustand hätte der Start sonst wieder Fensterposition UND -größe verloren.
    /// </summary>
    public static bool Capture(Window w, out double x, out double y, out double width, out double height)
    {
        x = y = width = height = 0;
        if (w.WindowState != WindowState.Normal)
            return false;

        x = w.Position.X;
        y = w.Position.Y;
        width = w.Width;
        height = w.Height;
        return true;
    }
}
