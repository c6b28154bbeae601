/*
 * Decides whether newer firmware exists for the device's reported version and, if so, downloads
 * and verifies it. CheckAsync branches on the current version first: older 4.x versions fetch one
 * unverified legacy image, and other pre-5 versions are reported current. For 5.x and up it
 * normalizes branding and channel and loads a JSON manifest through GetManifestAsync, rejecting it
 * unless signature, branch and channel match. It then compares version and build and passes the
 * manifest's length and CRC to DownloadFirmware, which caches the file and checks it with
 * VerifyIntegrity. Failures surface as Unknown or null rather than as exceptions from CheckAsync.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dashboard.Services.Firmware;

public readonly record struct FirmwareCheckResult(FirmwareCheckKind Kind, string FilePath, string LatestVersion)
{
    public static FirmwareCheckResult Unknown => new(FirmwareCheckKind.Unknown, null, null);
    public static FirmwareCheckResult UpToDate(string version) => new(FirmwareCheckKind.UpToDate, null, version);
    public static FirmwareCheckResult Available(string path, string version) => new(FirmwareCheckKind.UpdateAvailable, path, version);
}

/// <summary>Update-Check + Download des Firmware-Blobs vom Update-Server.</summary>
public sealed class FirmwareUpdater
{
    /// <summary>
    /// One client is shared by all instances and calls; its User-Agent header is added once, on the
    /// first CheckAsync that reaches the manifest step.
    /// </summary>
    private static readonly HttpClient Client = new();
    /// <summary>
    /// Read from the settings store on every access, so each URL built later picks up a changed
    /// setting.
    /// </summary>
    private static string BaseUrl => SettingsStore.Load().FirmwareUpdateUrl;
    private static string LegacyUrl => BaseUrl + "/pcb2/fw_pcb2_latest.bin";

    public async Task<FirmwareCheckResult> CheckAsync(
        string currentVersion, int currentBuild, string branding, string channel, bool forceOfferOnDiff = false)
    {
        try
        {
            // ParseVersion throws on a string without an underscore or with non-numeric parts; the
            // catch below turns that into Unknown.
            var current = ParseVersion(currentVersion);
            // Major 4 mit Minor < 41: alter Einzel-Download ohne Manifest.
            if (current.Major == 4 && current.Minor < 41)
            {
                // No manifest data is passed, so the legacy image is cached and returned without
                // length or CRC checks and labelled "legacy".
                var legacy = await DownloadFirmware(LegacyUrl);
                return legacy is null ? FirmwareCheckResult.Unknown : FirmwareCheckResult.Available(legacy, "legacy");
            }
            // Reached by 4_41 and later 4.x versions and by majors below 4, which get UpToDate
            // with their own version string.
            if (current.Major < 5)
                return FirmwareCheckResult.UpToDate(currentVersion);

            // Unknown brandings fall back to jalnera and any channel other than testing falls back
            // to stable, so both the URLs and the later match check use only these values.
            branding = NormalizeBranding(branding);
            channel = NormalizeChannel(channel);

            if (Client.DefaultRequestHeaders.UserAgent.Count == 0)
                Client.DefaultRequestHeaders.UserAgent.ParseAdd("TaldaLor-Updater");

            // Manifest (neuer JSON-Endpunkt, alter Pfad als Fallback).
            var info = await GetManifestAsync(branding, channel);
            // info is null when neither endpoint gave a manifest; a version and a firmware URL are
            // needed further down.
            if (info?.Signature != "jalnera-fw" || info.Version is null || info.Firmware?.Url is null)
                return FirmwareCheckResult.Unknown;

            // Eine Antwort fuer eine andere Marke/einen anderen Kanal wird weder offeriert noch geflasht.
            if (!Matches(info.Branch, branding) || !Matches(info.Channel, channel))
            {
                DebugLog.Instance.Write(
                    $"[firmware] manifest mismatch: erwartet {branding}/{channel}, " +
                    $"bekam {info.Branch}/{info.Channel} — ignoriert.");
                return FirmwareCheckResult.Unknown;
            }

            var latest = new Version(info.Version.Major, info.Version.Minor);
            var latestBuild = info.Version.Build;
            // Minor is padded to two digits: major 5, minor 7, build 3 gives "5_07 (build 3)", and
            // build 0 gives "5_07".
            var latestStr = latestBuild > 0
                ? $"{info.Version.Major}_{info.Version.Minor:00} (build {latestBuild})"
                : $"{info.Version.Major}_{info.Version.Minor:00}";

            int cmp = latest.CompareTo(current);
            // Build only breaks ties when major.minor is equal. For example, current 5_42 build 10
            // against manifest 5_42 build 8 gives cmp 0, newer false and differs true, so the
            // older image is offered only when forceOfferOnDiff is set.
            bool newer = cmp > 0 || (cmp == 0 && latestBuild > currentBuild);
            bool differs = cmp != 0 || latestBuild != currentBuild;
            if (!newer && !(forceOfferOnDiff && differs))
                return FirmwareCheckResult.UpToDate(latestStr);

            // The download goes through the branch/channel endpoint; the manifest's firmware URL
            // only supplies the cache file name.
            var url = $"{BaseUrl}/download_fw.php?branch={branding}&channel={channel}";
            var fileName = Path.GetFileName(info.Firmware.Url);
            var path = await DownloadFirmware(url, fileName, info.Firmware);
            return path is null ? FirmwareCheckResult.Unknown : FirmwareCheckResult.Available(path, latestStr);
        }
        catch (Exception ex)
        {
            DebugLog.Instance.Write("[firmware] check error: " + ex.Message);
            return FirmwareCheckResult.Unknown;
        }
    }

    private static async Task<FirmwareInfo> GetManifestAsync(string branding, string channel)
    {
        var newer = $"{BaseUrl}/download_fw.php?branch={branding}&channel={channel}&info";
        var legacy = $"{BaseUrl}/{branding}/{channel}/jalnera_fw_info.json";
        // The newer endpoint is tried first. A failed request or bad JSON is logged, and a wrong
        // signature is skipped; either way the legacy JSON path is tried next.
        foreach (var url in new[] { newer, legacy })
        {
            try
            {
                DebugLog.Instance.Write("[firmware] manifest GET " + url);
                var json = await Client.GetStringAsync(url);
                var info = JsonSerializer.Deserialize<FirmwareInfo>(json);
                if (info?.Signature == "jalnera-fw")
                    return info;
            }
            catch (Exception ex)
            {
                DebugLog.Instance.Write("[firmware] manifest error: " + ex.Message);
            }
        }
        return null;
    }

    /// <summary>Laedt auf Platte (Cache), prueft die im Manifest gemeldete Laenge/CRC und
    /// liefert den Pfad oder null. <paramref name="verify"/> null = ohne Pruefung.</summary>
    private static async Task<string> DownloadFirmware(string url, string fileName = null, FirmwareData verify = null)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaldaLor", "fw");
            Directory.CreateDirectory(folder);
            // The name comes from fileName, else from the URL's last path segment, e.g.
            // fw_pcb2_latest.bin for the legacy URL. A blank name or the endpoint's own script
            // name becomes a fixed file name.
            var name = string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(new Uri(url).AbsolutePath) : fileName;
            if (string.IsNullOrWhiteSpace(name) || name == "download_fw.php") name = "jalnera_fw_download.bin";
            var filePath = Path.Combine(folder, name);

            // Ein bereits geladenes File wird ebenfalls gegen das Manifest geprueft: ein
            // halb geschriebenes Cacheteil muss nachgeladen werden statt geflasht.
            if (File.Exists(filePath) && VerifyIntegrity(filePath, verify))
                return filePath;

            // Die Firmware ist binaer und wird deshalb als Stream auf Platte kopiert.
            using var response = await Client.GetAsync(url);
            if (!response.IsSuccessStatusCode) return null;
            // FileMode.Create truncates an older copy, and the using blocks close the file before
            // VerifyIntegrity reopens it.
            await using (var stream = await response.Content.ReadAsStreamAsync())
            await using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                await stream.CopyToAsync(fs);
            }

            if (!VerifyIntegrity(filePath, verify))
            {
                DebugLog.Instance.Write("[firmware] download integritaet fehlgeschlagen — verworfen: " + name);
                // Deleting keeps a rejected file from being served from the cache next time; a
                // failed delete is ignored.
                try { File.Delete(filePath); } catch { }
                return null;
            }
            return filePath;
        }
        catch (Exception ex)
        {
            DebugLog.Instance.Write("[firmware] download error: " + ex.Message);
            return null;
        }
    }

    /// <summary>Prueft die auf Platte liegende Firmware gegen die vom Server gemeldete
    /// Laenge und Transport-CRC32 (ueber die Datei ohne die letzten 8 Byte).</summary>
    private static bool VerifyIntegrity(string filePath, FirmwareData verify)
    {
        if (verify == null) return true;
        // A manifest length of 0 or less skips the size check.
        if (verify.Length > 0)
        {
            var actual = new FileInfo(filePath).Length;
            if (actual != verify.Length)
            {
                DebugLog.Instance.Write($"[firmware] laenge {actual} != manifest {verify.Length}");
                return false;
            }
        }
        // A CRC that is blank or not hex is skipped. A null result from ComputeTransportCrc32
        // (short or unreadable file) never equals the expected value and fails. For example,
        // "0x1A2B3C4D" drops the prefix and parses as hex.
        if (!string.IsNullOrWhiteSpace(verify.Crc32) && TryParseHex(verify.Crc32, out var expected))
        {
            var actual = new FirmwareFileValidator().ComputeTransportCrc32(filePath);
            if (actual != expected)
            {
                DebugLog.Instance.Write($"[firmware] crc32 0x{actual:X8} != manifest 0x{expected:X8}");
                return false;
            }
        }
        return true;
    }

    private static Version ParseVersion(string input)
    {
        var parts = input.Split('_');          // "5_42" -> Version(5,42)
        // Components after the second are ignored; a single part throws IndexOutOfRangeException.
        return new Version(int.Parse(parts[0]), int.Parse(parts[1]));
    }
    private static string NormalizeBranding(string b)
    {
        b = b?.Trim().ToLowerInvariant();
        return (b == "jalnera" || b == "galrolia" || b == "zenlarix") ? b : "jalnera";
    }
    private static string NormalizeChannel(string c)
    {
        c = c?.Trim().ToLowerInvariant();
        return c == "testing" ? "testing" : "stable";
    }
    private static bool Matches(string a, string b)
        => string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);

    private static bool TryParseHex(string s, out uint value)
    {
        s = (s ?? "").Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        return uint.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                             System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Shape of the manifest JSON; property names are mapped by JsonPropertyName, and missing
    /// fields stay null or 0.
    /// </summary>
    private sealed class FirmwareInfo
    {
        [JsonPropertyName("signature")] public string Signature { get; set; }
        [JsonPropertyName("channel")] public string Channel { get; set; }
        [JsonPropertyName("branch")] public string Branch { get; set; }
        [JsonPropertyName("version")] public VersionInfo Version { get; set; }
        [JsonPropertyName("firmware")] public FirmwareData Firmware { get; set; }
    }
    private sealed class VersionInfo
    {
        [JsonPropertyName("major")] public int Major { get; set; }
        [JsonPropertyName("minor")] public int Minor { get; set; }
        [JsonPropertyName("build")] public int Build { get; set; }
    }
    private sealed class FirmwareData
    {
        [JsonPropertyName("url")] public string Url { get; set; }
        [JsonPropertyName("length")] public int Length { get; set; }
        [JsonPropertyName("crc32")] public string Crc32 { get; set; }
        [JsonPropertyName("aes_encrypted")] public bool AesEncrypted { get; set; }
    }
}
