/*
 * Loads and saves the web configuration as JSON, sharing one options object so loading matches
 * property names case-insensitively and saving writes indented text.
 */
using System.Text.Json;

namespace Dashboard.Config;

/// <summary>
/// Loads and saves the web configuration file (JSON).
/// </summary>
public static class WebConfigManager
{
    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>
    /// A file holding the JSON literal null gives a default WebConfigFile rather than null.
    /// </summary>
    public static WebConfigFile Load(string path)
        => JsonSerializer.Deserialize<WebConfigFile>(File.ReadAllText(path), Opts) ?? new WebConfigFile();

    public static void Save(string path, WebConfigFile web)
        => File.WriteAllText(path, JsonSerializer.Serialize(web, Opts));
}
