using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galtevex.Models;

namespace Galtevex.Storage;

/// <summary>
/// Loose-JSON store, one file per profile, under
/// <c>&lt;base&gt;/TaldaLor/library</c>, with a separate manifest file.
/// </summary>
public sealed class FileProfileStore : IProfileStore
{
    public string Root { get; }

    /// <summary>
    /// Explicit <paramref name="root"/> overrides the default — used by tests
    /// and by anyone keeping the library somewhere non-standard.
    /// </summary>
    public FileProfileStore(string? root = null)
    {
        // A null root selects the portable-or-AppData default.
        Root = root ?? ResolveDefaultRoot();
    }

    /// <summary>
    /// Portable installs keep the library next to the binary, so copying the
    /// folder carries the user's profiles along; installed installs use the
    /// AppData tree. Portable wins when present.
    /// </summary>
    public static string ResolveDefaultRoot()
    {
        var portable = Path.Combine(AppContext.BaseDirectory, "library");
        if (Directory.Exists(portable)) return portable;
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TaldaLor", "library");
    }

    /// <summary>
    /// Case-insensitive reads accept files whose keys differ in casing. Null properties are omitted
    /// on write.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private string ManifestPath => Path.Combine(Root, "library.json");
    private string ProfilesDir  => Path.Combine(Root, "profiles");

    public Workspace LoadManifest()
    {
        // A missing or unparseable manifest yields an empty workspace instead of an error.
        if (!File.Exists(ManifestPath)) return new Workspace();
        try
        {
            return JsonSerializer.Deserialize<Workspace>(File.ReadAllText(ManifestPath), Json)
                   ?? new Workspace();
        }
        catch
        {
            return new Workspace();
        }
    }

    /// <summary>
    /// Every profile file regardless of game filter. Filtering is the manifest's job.
    /// </summary>
    public IEnumerable<MotionProfile> LoadAllProfiles()
    {
        if (!Directory.Exists(ProfilesDir)) yield break;
        // Profiles sit in per-game subfolders, hence the recursive search. Leftover ".json.tmp"
        // files do not match the pattern.
        foreach (var file in Directory.EnumerateFiles(ProfilesDir, "*.json", SearchOption.AllDirectories))
        {
            MotionProfile? p;
            try
            {
                p = JsonSerializer.Deserialize<MotionProfile>(File.ReadAllText(file), Json);
            }
            catch
            {
                continue;   // one corrupt file must not sink the library
            }
            if (p != null) yield return p;
        }
    }

    public void SaveManifest(Workspace ws) => WriteAtomic(ManifestPath, JsonSerializer.Serialize(ws, Json));

    public void SaveProfile(MotionProfile profile, string gameKey)
    {
        // The timestamp is stamped before serializing, so the file carries its own save time.
        profile.ModifiedUtc = DateTime.UtcNow;
        // A profile in a different game folder is a separate file, so the same Id can exist once
        // per game.
        var path = Path.Combine(ProfilesDir, Sanitize(gameKey), $"{profile.Id}.json");
        WriteAtomic(path, JsonSerializer.Serialize(profile, Json));
    }

    public void DeleteProfile(string profileId, string gameKey)
    {
        var path = Path.Combine(ProfilesDir, Sanitize(gameKey), $"{profileId}.json");
        // Deleting a profile that does not exist does nothing.
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Write-temp-then-replace, so a failed write never leaves a half-written
    /// file in place of the old one.
    /// </summary>
    internal static void WriteAtomic(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // UTF-8 is written without a BOM.
        File.WriteAllText(tmp, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        // File.Replace requires the destination to exist; first write is a move.
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    internal static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        // Each invalid file-name character becomes '_'. A name that is empty or all whitespace
        // after trimming becomes "unknown".
        foreach (var ch in name) sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        var s = sb.ToString().Trim();
        return s.Length == 0 ? "unknown" : s;
    }
}
