using System;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Galtevex.Services;

/// <summary>
/// The application icon, loaded once from the project assets and shared by
/// the windows that show it.
/// </summary>
public static class AppIcon
{
    /// <summary>
    /// Loaded on first use of AppIcon. A missing asset would surface as an exception at that point.
    /// </summary>
    public static WindowIcon Value { get; } =
        new WindowIcon(AssetLoader.Open(new Uri("avares://Galtevex/Assets/jalnera_logo.ico")));
}
