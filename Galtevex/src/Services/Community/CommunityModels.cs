/*
 * These are the wire models for the community service, mapped field by field through
 * JsonPropertyName to snake_case names. Every reply type derives from CommunityResponse and has a
 * parameterless constructor, which lets the client's generic senders create failure instances.
 * Several C# names differ from their wire names: game_name maps to Game, rig_type_name to Rig,
 * author_handle to Author, rev to Version and updated_utc to Updated. Fields absent from a reply
 * keep their initializers, such as empty strings and lists.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Galtevex.Services.Community;

/// <summary>
/// Every reply carries ok/error; a failed call is built locally as <c>new T { Ok = false, Error = … }</c>.
/// </summary>
public class CommunityResponse
{
    [JsonPropertyName("ok")]    public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>One listed profile (list.php items, get.php meta).</summary>
public sealed class ProfileMeta
{
    [JsonPropertyName("id")]            public int Id { get; set; }
    [JsonPropertyName("game_id")]       public int GameId { get; set; }
    [JsonPropertyName("title")]         public string Title { get; set; } = "";
    [JsonPropertyName("game_name")]     public string? Game { get; set; }
    [JsonPropertyName("rig_type_name")] public string? Rig { get; set; }
    [JsonPropertyName("author_handle")] public string? Author { get; set; }
    /// <summary>
    /// Version holds the server's rev field, not a separately named version.
    /// </summary>
    [JsonPropertyName("rev")]           public int Version { get; set; }
    [JsonPropertyName("summary")]       public string? Summary { get; set; }
    [JsonPropertyName("downloads")]     public int Downloads { get; set; }
    [JsonPropertyName("rating")]        public double Rating { get; set; }
    [JsonPropertyName("updated_utc")]   public string Updated { get; set; } = "";
}

public sealed class RevInfo
{
    [JsonPropertyName("rev_no")] public int RevNo { get; set; }
}

/// <summary>
/// Only id and revision number are carried, which is all that CommunityCache.NewerThanKnown
/// compares.
/// </summary>
public sealed class SyncItem
{
    [JsonPropertyName("id")]     public int Id { get; set; }
    [JsonPropertyName("rev_no")] public int RevNo { get; set; }
}

public sealed class ListResponse : CommunityResponse
{
    [JsonPropertyName("count")] public int Count { get; set; }
    [JsonPropertyName("items")] public List<ProfileMeta> Items { get; set; } = new();
}

public sealed class DownloadResponse : CommunityResponse
{
    /// <summary>
    /// The profile payload arrives as a parsed JsonObject, whereas a restored backup payload stays
    /// a string.
    /// </summary>
    [JsonPropertyName("payload")]     public JsonObject? Payload { get; set; }
    [JsonPropertyName("rev")]         public int Rev { get; set; }
    [JsonPropertyName("updated_utc")] public string? UpdatedUtc { get; set; }
}

public sealed class UploadResponse : CommunityResponse
{
    [JsonPropertyName("id")] public int Id { get; set; }
}

public sealed class BackupSaveResponse : CommunityResponse
{
    [JsonPropertyName("slot")] public string Slot { get; set; } = "";
}

public sealed class GetResponse : CommunityResponse
{
    [JsonPropertyName("meta")]   public ProfileMeta? Meta { get; set; }
    [JsonPropertyName("latest")] public RevInfo? Latest { get; set; }
}

public sealed class SyncResponse : CommunityResponse
{
    [JsonPropertyName("count")] public int Count { get; set; }
    /// <summary>
    /// The server's time arrives as the raw string it was sent as and is not parsed into a
    /// DateTime.
    /// </summary>
    [JsonPropertyName("now")]   public string Now { get; set; } = "";
    [JsonPropertyName("items")] public List<SyncItem> Items { get; set; } = new();
}

public sealed class BackupSlot
{
    [JsonPropertyName("slot")]        public string Slot { get; set; } = "";
    [JsonPropertyName("size")]        public int Size { get; set; }
    [JsonPropertyName("updated_utc")] public string UpdatedUtc { get; set; } = "";
    [JsonPropertyName("enc")]         public bool Enc { get; set; }
}

public sealed class RestoreResponse : CommunityResponse
{
    [JsonPropertyName("slot")]        public string Slot { get; set; } = "";
    /// <summary>
    /// Enc echoes the flag given to BackupAsync; the string payload is returned as stored.
    /// </summary>
    [JsonPropertyName("enc")]         public bool Enc { get; set; }
    [JsonPropertyName("updated_utc")] public string UpdatedUtc { get; set; } = "";
    [JsonPropertyName("payload")]     public string? Payload { get; set; }
    [JsonPropertyName("sha256")]      public string? Sha256 { get; set; }
}

public sealed class BackupsResponse : CommunityResponse
{
    [JsonPropertyName("items")] public List<BackupSlot> Items { get; set; } = new();
}
