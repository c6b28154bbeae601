/*
 * Checks a channel manifest for a newer app build and downloads its installer. CheckAsync fetches
 * <Base>/<Channel>.json, validates it and compares its version with the running assembly,
 * returning an AppUpdateResult. DownloadAsync only acts on an UpdateAvailable result: it streams
 * the file to a per-user folder and checks its hash. Channel and version are fixed at
 * construction. Base is read from settings on each access, so a changed URL applies on the next
 * check.
 */
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dashboard.Services.Update;

/// <summary>
/// Non-available results carry Size 0 and null URL, hash and notes.
/// </summary>
public readonly record struct AppUpdateResult(
    AppUpdateKind Kind,
    string? Version, string? Url, string? Sha256, long Size,
    string? NotesDe, string? NotesEn)
{
    public static AppUpdateResult Unknown => new(AppUpdateKind.Unknown, null, null, null, 0, null, null);
    public static AppUpdateResult UpToDate(string v) => new(AppUpdateKind.UpToDate, v, null, null, 0, null, null);
    public static AppUpdateResult Available(string v, string url, string? sha, long size, string? de, string? en)
        => new(AppUpdateKind.UpdateAvailable, v, url, sha, size, de, en);
}

/// <summary>
/// Versioned manifest at &lt;Base&gt;/&lt;channel&gt;.json
///   {"signature":"jalnera-app","version":"…","url":"…","sha256":"…","size":N,"notes":{"de","en"}}
/// The build's channel comes from AssemblyMetadata("Channel"):
/// "stable" by default; "beta" maps to "testing". Conservative fail-safe:
/// network/parse error / invalid manifest, signature or version → Unknown
/// (NEVER an update nag); latest &lt;= current → UpToDate; otherwise
/// Available. A build from another channel checking the stable channel
/// is always offered the stable version.
/// Download verifies the SHA-256 when the manifest provides one.
/// </summary>
public sealed class AppUpdateService
{
    /// <summary>
    /// Reloads settings on every access instead of caching the URL.
    /// </summary>
    private static string Base => SettingsStore.Load().AppUpdateUrl;
    /// <summary>
    /// One HttpClient is shared by all instances, so its default headers are shared too.
    /// </summary>
    private static readonly HttpClient Client = new();

    public string Channel { get; }                 // requested channel
    public string BuildChannel { get; }            // baked into the exe
    public Version Current { get; }                // running assembly version

    public AppUpdateService(string? channel = null)
    {
        var asm = Assembly.GetExecutingAssembly();
        Current = asm.GetName().Version ?? new Version(0, 0, 0, 0);
        BuildChannel = ResolveChannel(asm);
        // For example " Beta " becomes "testing". A null or blank argument falls back to the
        // build's channel.
        Channel = !string.IsNullOrWhiteSpace(channel) ? Normalize(channel) : BuildChannel;
    }

    private static string Normalize(string channel)
    {
        string ch = channel.Trim().ToLowerInvariant();
        return ch == "beta" ? "testing" : ch;
    }

    private static bool IsStable(string channel)
        => string.Equals(channel, "stable", StringComparison.OrdinalIgnoreCase);

    public async Task<AppUpdateResult> CheckAsync()
    {
        string url = $"{Base}/{Channel}.json";
        DebugLog.Instance.Write($"[update] check '{Channel}' (current {Current}) -> {url}");
        try
        {
            // The Count check adds the user agent only on the first check, since the static client
            // keeps it.
            if (Client.DefaultRequestHeaders.UserAgent.Count == 0)
                Client.DefaultRequestHeaders.UserAgent.ParseAdd("TaldaLor-Dashboard-Updater");
            string body = await Client.GetStringAsync(url);
            var m = JsonSerializer.Deserialize<Manifest>(body);
            // A JSON "null" body gives m == null, which fails here. Malformed JSON or an HTTP
            // error status throws and ends up as Unknown in the catch.
            if (m?.Signature != "jalnera-app" || string.IsNullOrWhiteSpace(m.Version) || string.IsNullOrWhiteSpace(m.Url))
            {
                DebugLog.Instance.Write("[update] manifest invalid (signature/version/url) -> unknown");
                return AppUpdateResult.Unknown;
            }
            // TryParse needs two to four numeric parts: "2.0.1" parses, "2.0.1-rc" does not.
            if (!Version.TryParse(m.Version, out Version? latest))
            {
                DebugLog.Instance.Write("[update] bad version '" + m.Version + "' -> unknown");
                return AppUpdateResult.Unknown;
            }
            // Build from another channel checking stable: always offer stable.
            if (IsStable(Channel) && !IsStable(BuildChannel))
            {
                // This result ignores the version order: a testing build 2.1.0 checking stable
                // 2.0.5 is still offered 2.0.5.
                DebugLog.Instance.Write($"[update] channel switch {BuildChannel}->stable: offering {m.Version} (current {Current})");
                return AppUpdateResult.Available(m.Version, m.Url, m.Sha256, m.Size, m.Notes?.De, m.Notes?.En);
            }
            if (latest <= Current)
            {
                DebugLog.Instance.Write($"[update] up-to-date (latest {m.Version} <= current {Current})");
                return AppUpdateResult.UpToDate(m.Version);
            }
            DebugLog.Instance.Write($"[update] AVAILABLE {m.Version} (current {Current})");
            return AppUpdateResult.Available(m.Version, m.Url, m.Sha256, m.Size, m.Notes?.De, m.Notes?.En);
        }
        catch (Exception ex)
        {
            DebugLog.Instance.Write("[update] check failed: " + ex.GetType().Name + ": " + ex.Message);
            return AppUpdateResult.Unknown;
        }
    }

    /// <summary>Download the installer to %AppData%\TaldaLor\update
    /// (overwrites an existing file) with SHA-256 verification. Returns the
    /// path or null on failure. Progress is reported when the length is
    /// known.</summary>
    public async Task<string?> DownloadAsync(AppUpdateResult r, IProgress<double>? progress = null)
    {
        // Up-to-date, unknown or URL-less results return null without touching the network.
        if (r.Kind != AppUpdateKind.UpdateAvailable || string.IsNullOrEmpty(r.Url)) return null;
        try
        {
            string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "TaldaLor", "update");
            Directory.CreateDirectory(dir);
            // The name is the last URL segment, for example ".../v2/Setup.exe" gives "Setup.exe".
            string file = Path.Combine(dir, FileNameOf(r.Url!));
            DebugLog.Instance.Write("[update] downloading " + r.Url);
            // ResponseHeadersRead streams the body instead of buffering it, which makes chunked
            // progress possible.
            using (HttpResponseMessage resp = await Client.GetAsync(r.Url!, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!resp.IsSuccessStatusCode) { DebugLog.Instance.Write($"[update] download HTTP {(int)resp.StatusCode} -> abort"); return null; }
                // With no Content-Length, total is 0 and no progress is reported.
                long total = resp.Content.Headers.ContentLength ?? 0;
                await using var src = await resp.Content.ReadAsStreamAsync();
                // FileMode.Create truncates a leftover file of the same name.
                await using var fs = new FileStream(file, FileMode.Create, FileAccess.Write);
                byte[] buf = new byte[81920];
                long readTotal = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n));
                    readTotal += n;
                    // For example, 40 MB read of 80 MB reports 0.5.
                    if (total > 0) progress?.Report((double)readTotal / total);
                }
            }
            // This runs after the using block has disposed the file stream, so the complete file
            // can be reopened. Without a hash in the manifest the file is returned unverified.
            if (!string.IsNullOrEmpty(r.Sha256) && !Sha256Matches(file, r.Sha256))
            {
                DebugLog.Instance.Write("[update] SHA-256 mismatch -> discarded");
                // A failed delete is ignored; null is still returned.
                try { File.Delete(file); } catch { }
                return null;
            }
            DebugLog.Instance.Write("[update] downloaded + verified: " + file);
            return file;
        }
        catch (Exception ex)
        {
            DebugLog.Instance.Write("[update] download failed: " + ex.Message);
            return null;
        }
    }

    private static bool Sha256Matches(string file, string expected)
    {
        using var fs = File.OpenRead(file);
        byte[] hash = SHA256.HashData(fs);
        // Both sides are lowercased and the expected value trimmed, so the hex case in the
        // manifest does not matter.
        return string.Equals(Convert.ToHexString(hash).ToLowerInvariant(),
                             expected.Trim().ToLowerInvariant(), StringComparison.Ordinal);
    }

    private static string FileNameOf(string url)
    {
        int i = url.LastIndexOf('/');
        // A URL without '/' is used whole as the file name.
        return i < 0 ? url : url[(i + 1)..];
    }

    /// <summary>AssemblyMetadata("Channel"); fallback "stable".</summary>
    private static string ResolveChannel(Assembly asm)
    {
        // The first non-blank "Channel" entry wins and is normalised, so "beta" becomes "testing"
        // here as well.
        foreach (var attr in asm.GetCustomAttributes<AssemblyMetadataAttribute>())
            if (attr.Key == "Channel" && !string.IsNullOrWhiteSpace(attr.Value))
                return Normalize(attr.Value);
        return "stable";
    }

    /// <summary>Manifest field names:
    /// signature/version/url/sha256/size/notes{de,en}.</summary>
    private sealed class Manifest
    {
        [JsonPropertyName("signature")] public string? Signature { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        /// <summary>
        /// An absent "size" deserialises to 0.
        /// </summary>
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("notes")] public NotesObj? Notes { get; set; }
    }

    private sealed class NotesObj
    {
        [JsonPropertyName("de")] public string? De { get; set; }
        [JsonPropertyName("en")] public string? En { get; set; }
    }
}
