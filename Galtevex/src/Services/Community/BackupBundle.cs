/*
 * BackupBundle is a versioned snapshot of motion profiles and games. CommunityCache keeps a
 * CommunityCacheIndex in index.json: it reads the file once when constructed, and each mutating
 * call rewrites the whole file. GetLastSync, NewerThanKnown and Note together track which scopes
 * were synced and which server revisions are already held.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Galtevex.Models;

namespace Galtevex.Services.Community;

public sealed class BackupBundle
{
    public int SchemaVersion { get; set; } = 1;
    public string CreatedUtc { get; set; } = "";
    public List<MotionProfile> Profiles { get; set; } = new();
    public List<GameEntry> Games { get; set; } = new();
}

// Persistent cache of what the community service has already sent us: the last sync time per
// scope and the rev seen for each server id.
public sealed class CommunityCache
{
    /// <summary>
    /// The same options are used for reading and writing. Names written in camelCase, such as
    /// lastSync, match on read only because of this, since default matching is case-sensitive.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    readonly string _indexPath;

    public CommunityCacheIndex Index { get; private set; } = new();

    public CommunityCache(string? dir = null)
    {
        // The directory is not created here; Save creates it on the first write.
        dir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaldaLor", "community-cache");
        _indexPath = Path.Combine(dir, "index.json");
        Load();
    }

    public void Load()
    {
        try
        {
            // A missing file leaves Index as it is. A malformed file, or one holding a literal
            // null, resets Index to empty.
            if (File.Exists(_indexPath))
                Index = JsonSerializer.Deserialize<CommunityCacheIndex>(File.ReadAllText(_indexPath), Json) ?? new();
        }
        catch { Index = new(); }
    }

    public void Save()
    {
        // Any IO error is swallowed, so the in-memory Index keeps the change without telling the
        // caller.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_indexPath)!);
            // Writing to a .tmp file and swapping it in replaces index.json whole. File.Replace
            // needs an existing target, which is why the first save uses File.Move.
            var tmp = _indexPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Index, Json));
            if (File.Exists(_indexPath)) File.Replace(tmp, _indexPath, null);
            else File.Move(tmp, _indexPath);
        }
        catch { }
    }

    /// <summary>
    /// Returns DateTime.MinValue for a scope that has never synced.
    /// </summary>
    public DateTime GetLastSync(string scope) => Index.LastSync.TryGetValue(scope, out var t) ? t : DateTime.MinValue;

    public void SetLastSync(string scope, DateTime utc)
    {
        Index.LastSync[scope] = utc;
        Save();
    }

    public int KnownRev(int serverId) => Index.Profiles.TryGetValue(serverId, out var e) ? e.Rev : 0;

    public void Note(int serverId, int rev, string? updatedUtc = null)
    {
        Index.Profiles[serverId] = new CacheEntry { Rev = rev, UpdatedUtc = updatedUtc ?? "" };
        Save();
    }

    public void Forget(int serverId)
    {
        if (Index.Profiles.Remove(serverId)) Save();
    }

    /// <summary>
    /// Unknown ids count as rev 0. Example: with rev 3 recorded for id 7, the items (7,3), (7,4)
    /// and (9,1) yield (7,4) and (9,1).
    /// </summary>
    public List<SyncItem> NewerThanKnown(IEnumerable<SyncItem> items)
        => items.Where(i => i.RevNo > KnownRev(i.Id)).ToList();
}

public sealed class CommunityCacheIndex
{
    public Dictionary<string, DateTime> LastSync { get; set; } = new();
    public Dictionary<int, CacheEntry> Profiles { get; set; } = new();
}

public sealed class CacheEntry
{
    public int Rev { get; set; }
    public string UpdatedUtc { get; set; } = "";
}
