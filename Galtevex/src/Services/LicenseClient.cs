using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galtevex.Interop;
using Galtevex.Models;

namespace Galtevex.Services;

/// <summary>Outcome of one activation request.</summary>
public sealed class LicenseResult
{
    public bool Ok { get; init; }
    public string? Tier { get; init; }
    public string? Error { get; init; }
    public string? Message { get; init; }
    /// <summary>The server holds the request for manual review.</summary>
    public bool Review { get; init; }
    public bool Expired { get; init; }
    public bool Revoked { get; init; }
}

/// <summary>
/// Licence bridge: the licence server issues a signed token (for a customer key, a
/// controller's auth blob or a LAN controller serial); the native core checks that token and
/// alone decides the tier. The token is cached on disk and is also the bearer token of the
/// community service.
/// </summary>
public sealed class LicenseClient
{
    private static readonly string TokenPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaldaLor", "license.token");

    private readonly MotionCoreClient _core;
    private readonly string? _baseUrl;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(25) };

    public LicenseClient(MotionCoreClient core, string? serverUrl = null)
    {
        _core = core;
        // No address set: no request leaves the machine and every activation is refused.
        if (!string.IsNullOrWhiteSpace(serverUrl)) _baseUrl = serverUrl.EndsWith('/') ? serverUrl : serverUrl + "/";
        MachineFingerprintHex = ComputeFingerprint();
    }

    /// <summary>Token the core accepted; null while none is held.</summary>
    public string? CurrentToken { get; private set; }

    public string MachineFingerprintHex { get; }

    /// <summary>Hands fingerprint, build and the cached token to the core (after it is loaded).</summary>
    public void Attach()
    {
        _core.SetMachineFingerprint(MachineFingerprintHex);
        _core.SetLicenseBuild(AppChannel.IsTesting, AppChannel.BuildEpoch);
        string? cached = null;
        try { if (File.Exists(TokenPath)) cached = File.ReadAllText(TokenPath).Trim(); } catch { }
        if (!string.IsNullOrEmpty(cached) && _core.SetLicenseToken(cached).IsLicensed)
            CurrentToken = cached;
    }

    public LicenseStatus Status() => _core.GetLicenseStatus();

    /// <summary>Renews the held token with the server; a failure keeps the current one.</summary>
    public async Task RefreshAsync()
    {
        var token = CurrentToken;
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            var r = await RequestAsync("refresh.php", new() { ["token"] = token });
            if (r.Ok) Apply(r);
            else DebugLog.Instance.Warn("License: refresh failed — " + (r.Error ?? r.Message ?? "?"));
        }
        catch (Exception ex) { DebugLog.Instance.Warn("License: refresh failed — " + ex.Message); }
    }

    public Task<LicenseResult> ActivateWithKeyAsync(string key)
        => ActivateAsync("activate.php", new() { ["key"] = key });

    public Task<LicenseResult> ActivateWithControllerAsync(string blob24)
        => ActivateAsync("entitlement.php", new() { ["blob"] = blob24 });

    public Task<LicenseResult> ActivateWithSerialAsync(string serialB64)
        => ActivateAsync("entitlement_lan.php", new() { ["serial"] = serialB64 });

    public void SignOut()
    {
        _core.ClearLicenseToken();
        CurrentToken = null;
        try { if (File.Exists(TokenPath)) File.Delete(TokenPath); } catch { }
    }

    private async Task<LicenseResult> ActivateAsync(string endpoint, Dictionary<string, string> body)
    {
        Reply r;
        try { r = await RequestAsync(endpoint, body); }
        catch (Exception ex) { return new LicenseResult { Ok = false, Error = ex.Message }; }
        if (!r.Ok)
            return new LicenseResult
            {
                Ok = false, Error = r.Error, Message = r.Message,
                Review = r.Review, Expired = r.Expired, Revoked = r.Revoked,
            };
        // The server's word is not enough: only a token the core accepts licenses this machine.
        var status = Apply(r);
        return status is { IsLicensed: true }
            ? new LicenseResult { Ok = true, Tier = status.Tier, Message = r.Message }
            : new LicenseResult { Ok = false, Tier = status?.Tier, Error = "token rejected", Message = r.Message };
    }

    /// <summary>Gives the reply's token to the core; keeps and caches it when the core accepts it.</summary>
    private LicenseStatus? Apply(Reply r)
    {
        if (string.IsNullOrEmpty(r.Token)) return null;
        var status = _core.SetLicenseToken(r.Token);
        if (!status.IsLicensed) return status;
        CurrentToken = r.Token;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            File.WriteAllText(TokenPath, r.Token);
        }
        catch { }
        return status;
    }

    private async Task<Reply> RequestAsync(string endpoint, Dictionary<string, string> body)
    {
        if (_baseUrl is null) return new Reply { Error = "no licence server set (LicenseServerUrl)" };
        body["fingerprint"] = MachineFingerprintHex;
        body["build"] = AppChannel.IsTesting ? "TESTING" : "RELEASE";
        using var resp = await _http.PostAsync(_baseUrl + endpoint, JsonContent.Create(body));
        var raw = await resp.Content.ReadAsStringAsync();
        try { return JsonSerializer.Deserialize<Reply>(raw) ?? new Reply { Error = $"HTTP {(int)resp.StatusCode}" }; }
        catch { return new Reply { Error = $"HTTP {(int)resp.StatusCode}" }; }
    }

    /// <summary>Stable per machine and user: SHA-256 of machine name, user and OS, first 16 bytes.</summary>
    private static string ComputeFingerprint()
    {
        var id = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.Platform;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)), 0, 16);
    }

    private sealed class Reply
    {
        [JsonPropertyName("ok")]      public bool Ok { get; set; }
        [JsonPropertyName("token")]   public string? Token { get; set; }
        [JsonPropertyName("error")]   public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("review")]  public bool Review { get; set; }
        [JsonPropertyName("expired")] public bool Expired { get; set; }
        [JsonPropertyName("revoked")] public bool Revoked { get; set; }
    }
}
