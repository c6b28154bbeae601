/*
 * Each public call on CommunityClient turns its arguments into a relative URL or a JSON body, then
 * hands it to one of two private senders. GetAsync and PostAsync fetch the token, attach it as a
 * bearer header, send the request and parse the reply into the requested CommunityResponse
 * subtype. The parse is driven by the body, not by the status code. The HTTP status shows up only
 * in the error text when the body does not deserialize into that subtype. Each failure is logged
 * through DebugLog under the endpoint name, with the query string removed.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Galtevex.Services.Community;

public sealed class PublishOptions
{
    public string   Visibility { get; set; } = "private";
    public string?  GroupName { get; set; }
    public string?  GroupPassword { get; set; }
    public string?  Title { get; set; }
    public string?  Summary { get; set; }
    public string?  Description { get; set; }
    public string?  AuthorHandle { get; set; }
    public string?  GameName { get; set; }
    public int      RigTypeCode { get; set; }
    public string?  RigTypeName { get; set; }
    public bool     PositionMode { get; set; } = true;
    public string?  AppVersion { get; set; }
    public string?  Notes { get; set; }
}

public sealed class ListQuery
{
    /// <summary>
    /// Sort, Limit and Offset are sent on every list call, so their defaults of top, 100 and 0
    /// always reach the server.
    /// </summary>
    public string  Scope { get; set; } = "public";
    public string? GroupName { get; set; }
    public string? GroupPassword { get; set; }
    public int?    GameId { get; set; }
    public string? Category { get; set; }
    public int?    RigTypeCode { get; set; }
    public string? Search { get; set; }
    public string  Sort { get; set; } = "top";
    public int     Limit { get; set; } = 100;
    public int     Offset { get; set; } = 0;
}

// HTTP client for the profiles/backup service. All calls are async, bearer-authed with the
// license token, and surface failures as a failed response (ok=false) instead of throwing.
public sealed class CommunityClient
{
    public const string DefaultBaseUrl = "https://profiles-service.example/profiles/api/";

    /// <summary>
    /// The 25-second timeout covers the whole send. A timeout surfaces as a caught exception and so
    /// as a failed response.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// The provider is called again on every request and on every HasToken read, so a changed token
    /// is used without rebuilding the client.
    /// </summary>
    readonly Func<string> _tokenProvider;
    readonly string _baseUrl;

    public CommunityClient(Func<string> tokenProvider, string? baseUrl = null)
    {
        _tokenProvider = tokenProvider;
        // The base URL is joined to paths by plain concatenation, so it must end with a slash.
        _baseUrl = baseUrl ?? DefaultBaseUrl;
    }

    public bool HasToken => !string.IsNullOrEmpty(_tokenProvider());

    public Task<ListResponse> ListAsync(ListQuery q, CancellationToken ct = default)
    {
        // Scope is always the first parameter, which lets AddQ begin every later pair with an
        // ampersand. Example: scope group, GroupName "my team" and GameId 12 give
        // list.php?scope=group&group=my%20team&game=12&sort=top&limit=100&offset=0.
        var sb = new StringBuilder("list.php?scope=").Append(Enc(q.Scope));
        // The group credentials are added only when the scope is exactly "group", compared
        // case-sensitively.
        if (q.Scope == "group") { AddQ(sb, "group", q.GroupName); AddQ(sb, "pw", q.GroupPassword); }
        if (q.GameId.HasValue)      AddQ(sb, "game", q.GameId.Value.ToString());
        if (!string.IsNullOrEmpty(q.Category)) AddQ(sb, "cat", q.Category);
        if (q.RigTypeCode.HasValue) AddQ(sb, "rig", q.RigTypeCode.Value.ToString());
        if (!string.IsNullOrEmpty(q.Search)) AddQ(sb, "q", q.Search);
        AddQ(sb, "sort", q.Sort);
        AddQ(sb, "limit", q.Limit.ToString());
        AddQ(sb, "offset", q.Offset.ToString());
        return GetAsync<ListResponse>(sb.ToString(), ct);
    }

    public Task<GetResponse> GetAsync(int id, string? groupName = null, string? groupPw = null, CancellationToken ct = default)
    {
        var sb = new StringBuilder("get.php?id=").Append(id);
        // get.php and download.php take group_name and group_password, while list.php and sync.php
        // use group and pw.
        AddQ(sb, "group_name", groupName);
        AddQ(sb, "group_password", groupPw);
        return GetAsync<GetResponse>(sb.ToString(), ct);
    }

    public Task<DownloadResponse> DownloadAsync(int id, int rev = 0, string? groupName = null, string? groupPw = null, CancellationToken ct = default)
    {
        var sb = new StringBuilder("download.php?id=").Append(id);
        // A rev of 0 or below leaves the rev parameter out entirely.
        if (rev > 0) AddQ(sb, "rev", rev.ToString());
        AddQ(sb, "group_name", groupName);
        AddQ(sb, "group_password", groupPw);
        return GetAsync<DownloadResponse>(sb.ToString(), ct);
    }

    public Task<SyncResponse> SyncAsync(string scope, DateTime sinceUtc, int? gameId = null, string? groupName = null, string? groupPw = null, CancellationToken ct = default)
    {
        var sb = new StringBuilder("sync.php?scope=").Append(Enc(scope));
        // The timestamp uses invariant culture, a 24-hour clock and no zone marker, and the
        // DateTime Kind is not checked. DateTime.MinValue becomes 0001-01-01 00:00:00 before
        // escaping.
        AddQ(sb, "since", sinceUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        if (gameId.HasValue) AddQ(sb, "game", gameId.Value.ToString());
        if (scope == "group") { AddQ(sb, "group", groupName); AddQ(sb, "pw", groupPw); }
        return GetAsync<SyncResponse>(sb.ToString(), ct);
    }

    public Task<UploadResponse> UploadAsync(Galtevex.Models.MotionProfile profile, PublishOptions opt, CancellationToken ct = default)
    {
        // Title falls back to profile.Name and description to profile.Notes. Category, DOF count
        // and forces are derived from the profile itself rather than taken from the options.
        var body = new Dictionary<string, object?>
        {
            ["visibility"] = opt.Visibility, ["group_name"] = opt.GroupName, ["group_password"] = opt.GroupPassword,
            ["title"] = opt.Title ?? profile.Name, ["summary"] = opt.Summary, ["description"] = opt.Description ?? profile.Notes,
            ["author_handle"] = opt.AuthorHandle,
            ["game_id"] = profile.GameId, ["game_name"] = opt.GameName,
            ["category"] = SharedProfilePayload.DeriveCategory(profile),
            ["rig_type_code"] = opt.RigTypeCode, ["rig_type_name"] = opt.RigTypeName,
            ["dof_count"] = SharedProfilePayload.DeriveDofCount(profile.MotionConfig),
            ["position_mode"] = opt.PositionMode, ["tags"] = profile.Gui.Tags,
            ["forces_used"] = SharedProfilePayload.DeriveForcesUsed(profile.MotionConfig),
            ["app_version"] = opt.AppVersion, ["schema_version"] = profile.SchemaVersion, ["notes"] = opt.Notes,
            ["payload"] = SharedProfilePayload.ToPayload(profile)
        };
        return PostAsync<UploadResponse>("upload.php", body, ct);
    }

    public Task<UploadResponse> UpdateAsync(int serverId, Galtevex.Models.MotionProfile profile, string? notes = null, CancellationToken ct = default)
    {
        // An update sends only the id, a fresh payload, the profile name as title and the notes;
        // the other published metadata is not resent.
        var body = new Dictionary<string, object?> { ["id"] = serverId, ["payload"] = SharedProfilePayload.ToPayload(profile), ["title"] = profile.Name, ["notes"] = notes };
        return PostAsync<UploadResponse>("update.php", body, ct);
    }

    public Task<BackupSaveResponse> BackupAsync(string slot, string payload, bool enc, CancellationToken ct = default)
        => PostAsync<BackupSaveResponse>("backup.php", new Dictionary<string, object?> { ["slot"] = slot, ["payload"] = payload, ["enc"] = enc }, ct);

    public Task<BackupSaveResponse> DeleteBackupAsync(string slot, CancellationToken ct = default)
        => PostAsync<BackupSaveResponse>("backup.php", new Dictionary<string, object?> { ["slot"] = slot, ["action"] = "delete" }, ct);

    public Task<RestoreResponse> RestoreAsync(string slot, CancellationToken ct = default)
        => GetAsync<RestoreResponse>("restore.php?slot=" + Enc(slot), ct);

    public Task<BackupsResponse> ListBackupsAsync(CancellationToken ct = default)
        => GetAsync<BackupsResponse>("backups.php", ct);

    async Task<T> GetAsync<T>(string pathAndQuery, CancellationToken ct) where T : CommunityResponse, new()
    {
        var ep = Endpoint(pathAndQuery);
        var token = _tokenProvider();
        // With no token, the call fails before any request is built or sent.
        if (string.IsNullOrEmpty(token)) return Fail<T>(ep, "no license token");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + pathAndQuery);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A reply that is JSON but has no ok field parses with Ok false and a null Error;
            // LogFail then logs it as "?".
            var parsed = TryParse<T>(raw) ?? new T { Ok = false, Error = $"HTTP {(int)resp.StatusCode}: {Truncate(raw)}" };
            if (!parsed.Ok) LogFail(ep, parsed.Error);
            return parsed;
        }
        catch (Exception ex) { return Fail<T>(ep, ex.Message); }
    }

    async Task<T> PostAsync<T>(string path, object body, CancellationToken ct) where T : CommunityResponse, new()
    {
        var ep = Endpoint(path);
        var token = _tokenProvider();
        if (string.IsNullOrEmpty(token)) return Fail<T>(ep, "no license token");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path)
            {
                Content = JsonContent.Create(body, options: Raw)
            };
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var parsed = TryParse<T>(raw) ?? new T { Ok = false, Error = $"HTTP {(int)resp.StatusCode}: {Truncate(raw)}" };
            if (!parsed.Ok) LogFail(ep, parsed.Error);
            return parsed;
        }
        catch (Exception ex) { return Fail<T>(ep, ex.Message); }
    }

    static T Fail<T>(string endpoint, string error) where T : CommunityResponse, new()
    {
        LogFail(endpoint, error);
        return new T { Ok = false, Error = error };
    }

    static void LogFail(string endpoint, string? error) => DebugLog.Instance.Warn($"Community {endpoint}: {error ?? "?"}");

    // Strip any ?query off the path so the log shows just which endpoint was hit.
    static string Endpoint(string pathAndQuery)
    {
        var q = pathAndQuery.IndexOf('?');
        return q < 0 ? pathAndQuery : pathAndQuery[..q];
    }

    /// <summary>
    /// Uses default options, so only the JsonPropertyName spellings match. A malformed body or a
    /// literal null yields null, which sends the caller to its HTTP-status fallback.
    /// </summary>
    static T? TryParse<T>(string raw) where T : CommunityResponse
    {
        try { return JsonSerializer.Deserialize<T>(raw); } catch { return null; }
    }

    static void AddQ(StringBuilder sb, string key, string? value)
    {
        // Null or empty values are skipped, so optional filters add nothing to the URL.
        if (string.IsNullOrEmpty(value)) return;
        sb.Append('&').Append(key).Append('=').Append(Enc(value));
    }

    static string Enc(string s) => Uri.EscapeDataString(s);
    /// <summary>
    /// Example: a 500-character error page is cut to its first 200 characters plus an ellipsis.
    /// </summary>
    static string Truncate(string s) => s.Length > 200 ? s[..200] + "…" : s;

    /// <summary>
    /// Used only for request bodies; replies are parsed with default options in TryParse.
    /// </summary>
    static readonly JsonSerializerOptions Raw = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
}
