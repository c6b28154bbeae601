using System.Text.Json.Serialization;

namespace Galtevex.Services.Community;

public sealed class GetResponse : CommunityResponse
{
    [JsonPropertyName("meta")]   public ProfileMeta? Meta { get; set; }
    [JsonPropertyName("latest")] public RevInfo? Latest { get; set; }
}

public sealed class SyncResponse : CommunityResponse
{
    [JsonPropertyName("count")] public int Count { get; set; }
    /// <summary>
    /// Kept as the raw server string and not parsed here.
    /// </summary>
    [JsonPropertyName("now")]   public string Now { get; set; } = "";
    [JsonPropertyName("items")] public List<SyncItem> Items { get; set; } = new();
}

public sealed class BackupSlot
{
    [JsonPropertyName("slot")]        public string Slot { get; set; } = "";
    /// <summary>
    /// Stored as an int, so a size above int.MaxValue fails deserialization, and the call then
    /// returns a failed response.
    /// </summary>
    [JsonPropertyName("size")]        public int Size { get; set; }
    [JsonPropertyName("updated_utc")] public string UpdatedUtc { get; set; } = "";
    [JsonPropertyName("enc")]         public bool Enc { get; set; }
}

public sealed class RestoreResponse : CommunityResponse
{
    [JsonPropertyName("slot")]        public string Slot { get; set; } = "";
    [JsonPropertyName("enc")]         public bool Enc { get; set; }
    [JsonPropertyName("updated_utc")] public string UpdatedUtc { get; set; } = "";
    /// <summary>
    /// Payload and Sha256 are nullable, so a restore can succeed with either one absent.
    /// </summary>
    [JsonPropertyName("payload")]     public string? Payload { get; set; }
    [JsonPropertyName("sha256")]      public string? Sha256 { get; set; }
}

public sealed class BackupsResponse : CommunityResponse
{
    [JsonPropertyName("items")] public List<BackupSlot> Items { get; set; } = new();
}
