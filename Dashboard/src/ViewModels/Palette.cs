/*
 * Holds the dashboard's shared brushes as static readonly fields, each a SolidColorBrush parsed
 * from a hex colour string. Each brush is created once when the class is first used, and every
 * reader gets the same instance. The Emergency pair and the Settings and Update brushes are named
 * for states rather than colours.
 */
using Avalonia.Media;
using Dashboard.Config;
using Dashboard.Localization;
using Dashboard.Services;
using CommunityToolkit.Mvvm.Input;

namespace Dashboard.ViewModels;

/// <summary>
/// Centralised brushes used by the views.
/// </summary>
internal static class Palette
{
	public static readonly IBrush DarkRed = new SolidColorBrush(Color.Parse("#8B0000"));
	public static readonly IBrush Red = new SolidColorBrush(Color.Parse("#FF0000"));
	/// <summary>
	/// The idle and active brushes form a pair, so one element can switch between them.
	/// </summary>
	public static readonly IBrush EmergencyIdle = new SolidColorBrush(Color.Parse("#5A0E0E"));
	public static readonly IBrush EmergencyActive = new SolidColorBrush(Color.Parse("#FF3B30"));
	public static readonly IBrush Tan = new SolidColorBrush( Color.Parse("#D2B48C"));
	public static readonly IBrush LimeGreen = new SolidColorBrush( Color.Parse("#32CD32"));
	public static readonly IBrush LightBlue = new SolidColorBrush( Color.Parse("#ADD8E6"));
	public static readonly IBrush LightSteelBlue = new SolidColorBrush( Color.Parse("#B0C4DE"));
	public static readonly IBrush Yellow = new SolidColorBrush( Color.Parse("#FFFF00"));
	public static readonly IBrush Control = new SolidColorBrush( Color.Parse("#F0F0F0"));
	public static readonly IBrush SettingsIdle = new SolidColorBrush(Color.Parse("#2E2E2E"));
	public static readonly IBrush UpdateAmber = new SolidColorBrush( Color.Parse("#B7791F"));
}
