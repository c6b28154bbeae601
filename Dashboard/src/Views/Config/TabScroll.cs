using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Dashboard.Views.Config;

/// Gives any <see cref="ScrollViewer"/> mouse-wheel scrolling WITHOUT a
/// <c>Focusable=true</c> / click hack.
///
/// This handles the wheel on the tunnelling path so the tab list / response
/// box scrolls vertically on hover alone.
public static class TabScroll
{
    public static readonly AttachedProperty<bool> WheelToScrollProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, bool>(
            "WheelToScroll", typeof(TabScroll));

    public static void SetWheelToScroll(ScrollViewer o, bool v) => o.SetValue(WheelToScrollProperty, v);
    public static bool GetWheelToScroll(ScrollViewer o) => o.GetValue(WheelToScrollProperty);

    static TabScroll()
    {
        WheelToScrollProperty.Changed.AddClassHandler<ScrollViewer>((sv, e) =>
        {
            // Tunnel routing lets the viewer see the wheel before any child under the pointer can
            // consume it.
            if (e.GetNewValue<bool>()) sv.AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
            else sv.RemoveHandler(InputElement.PointerWheelChangedEvent, OnWheel);
        });
    }

    private static void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        // A pure horizontal wheel (shift-wheel or tilt) still scrolls vertically, since this only
        // moves the Y offset.
        double dy = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
        if (dy == 0) return;
        double max = Math.Max(0, sv.Extent.Height - sv.Viewport.Height);
        // Content that fits the viewport leaves the event unhandled, so it can still reach other
        // handlers.
        if (max <= 0) return;
        // e.Delta.Y is +1 per wheel notch (60 px/notch); up = -dy.
        double y = Math.Clamp(sv.Offset.Y - dy * 60, 0, max);
        sv.Offset = sv.Offset.WithY(y);
        // Marking handled on the tunnel pass stops the event before the bubbling pass reaches the
        // inner controls.
        e.Handled = true;
    }
}
