/*
 * Loads and saves the dashboard settings as indented JSON in the roaming application data folder,
 * upgrading older files on load. A missing, unreadable or null-deserializing file yields fresh
 * settings stamped with the current version, and write failures are ignored.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Dashboard.Services;

/// <summary>
/// Next to the other configs: %APPDATA%\TaldaLor\Dashboard\settings.json.
/// </summary>
public static class SettingsStore
{
    private static readonly string DirPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TaldaLor", "Dashboard");

    private static readonly string FilePath = Path.Combine(DirPath, "settings.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private const int CurrentVersion = 1;

    public static DashboardSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize<DashboardSettings>(File.ReadAllText(FilePath), Options);
                if (loaded is not null) return Migrate(loaded);
            }
        }
        catch
        {
            // Defaults.
        }

        return new DashboardSettings { SettingsVersion = CurrentVersion };
    }

    private static DashboardSettings Migrate(DashboardSettings s)
    {
        // Files at version 1 or later pass through unchanged.
        if (s.SettingsVersion >= CurrentVersion)
            return s;

        // An older file gets its update channel cleared and its firmware channel set to "stable",
        // then is saved so the reset runs once, unless that save fails.
        s.AppUpdateChannel = "";
        s.FirmwareChannel = "stable";
        s.SettingsVersion = CurrentVersion;
        Save(s);

        return s;
    }

    public static void Save(DashboardSettings settings)
    {
        try
        {
            Directory.CreateDirectory(DirPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
        }
        catch
        {
            // Not persisted — runtime settings still work.
        }
    }
}
