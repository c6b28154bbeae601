using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dashboard.Services;

/// <summary>
/// WLED <b>UDP sync listener</b> (port 65506).  Listening for ~35 s after
/// the user opens the discovery button catches every node whose sync
/// packet arrives in that time.
///
/// Packet decoding (at least 40 bytes): byte0 = ID 255, byte1 = 1,
/// bytes2-5 = node IPv4 address, bytes6-37 = name (up to 32
/// NUL-terminated UTF-8 bytes), byte38 = bit7 flag + 7-bit value,
/// bytes40-43 = sequence uint32 LE (when present).
/// </summary>
public static class WledDiscovery
{
    public const int Port = 65506;

    /// <summary>Listen on <see cref="Port"/> for <paramref name="duration"/>,
    /// calling <paramref name="onNode"/> for each decoded packet.
    /// Kernel-wake <c>ReceiveAsync</c> (no poll loop) bounded by a linked
    /// cancellation-source that auto-cancels on <paramref name="duration"/>.
    /// SO_REUSEADDR lets the port be shared with other listeners on the
    /// same host.</summary>
    public static async Task RunAsync(TimeSpan duration, Action<WledNode> onNode, CancellationToken ct)
    {
        using UdpClient udp = new(AddressFamily.InterNetwork);
        // Sharing the port lets another listener on this host bind 65506 as well; both options
        // have to be set before Bind or they have no effect.
        udp.ExclusiveAddressUse = false;
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.EnableBroadcast = true;
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the loop when the caller cancels or when the duration runs out,
        // whichever comes first, so there is no separate timer.
        cts.CancelAfter(duration);
        while (true)
        {
            UdpReceiveResult r;
            // Cancellation is the only way out of the loop; any other socket error propagates to
            // the caller.
            try { r = await udp.ReceiveAsync(cts.Token); }
            catch (OperationCanceledException) { return; }
            var node = Parse(r.Buffer);
            // onNode runs on the receive loop for every packet, so a node that broadcasts
            // repeatedly is reported once per packet and de-duplication is left to the caller.
            if (node != null) onNode(node);
        }
    }

    /// <summary>GET <c>http://&lt;ip&gt;/json/info</c> — returns name,
    /// build (<c>ver</c>) and LED count, or <c>null</c> when the instance
    /// answers but has no usable info.
    /// Throws on HTTP errors or when the 3 s timeout expires.</summary>
    public static async Task<WledInfo?> QueryInfoAsync(string ip, CancellationToken ct)
    {
        using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(3) };
        // A non-success status or the 3 s timeout throws here instead of returning null.
        string body = await http.GetStringAsync($"http://{ip}/json/info", ct);
        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;
        // A JSON array or scalar at the root counts as "no usable info", not as an error.
        if (root.ValueKind != JsonValueKind.Object) return null;
        string name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        string ver = root.TryGetProperty("ver", out var v) ? v.GetString() ?? "" : "";
        int leds = 0;
        if (root.TryGetProperty("leds", out var l) && l.ValueKind == JsonValueKind.Object
            && l.TryGetProperty("count", out var c) && c.TryGetInt32(out int ci))
            leds = ci;
        // Null is returned only when all three fields are missing; any one present yields a
        // WledInfo with defaults for the others.
        if (name.Length == 0 && ver.Length == 0 && leds == 0) return null;
        return new WledInfo(name.Trim(' ', '\t'), ver, leds);
    }

    public static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(35);

    // ── decoding ─────────────────────────────────────────────────────────

    /// <summary>Decode a WLED sync packet into an endpoint, or <c>null</c>.</summary>
    public static WledNode? Parse(byte[] b)
    {
        // The length check must come first because the fixed-offset reads below go up to byte 38.
        if (b.Length < 40 || b[0] != 255 || b[1] != 1) return null;
        if ((b[2] | b[3] | b[4] | b[5]) == 0) return null;          // no address ⇒ not an endpoint
        string ip = $"{b[2]}.{b[3]}.{b[4]}.{b[5]}";
        // The sequence is read only when bytes 40-43 exist, otherwise it is 0. Example: 01 00 00
        // 00 gives 1, and 00 01 00 00 gives 256.
        uint seq = (uint)(b.Length >= 44 ? (b[40] | (b[41] << 8) | (b[42] << 16) | (b[43] << 24)) : 0);
        // Bit 7 of byte 38 becomes the flag and the low 7 bits the value, so 0x85 gives value 5
        // with the flag set.
        return new WledNode(NameFromBytes(b, 6, 32), ip, b[38] & 0x7F, (b[38] & 0x80) != 0, seq);
    }

    /// <summary>UTF-8 up to the first NUL (at most <paramref name="max"/>
    /// bytes), with surrounding spaces/tabs removed.</summary>
    public static string NameFromBytes(byte[] b, int offset, int max)
    {
        int n = offset;
        while (n < offset + max && n < b.Length && b[n] != 0) n++;
        return System.Text.Encoding.UTF8.GetString(b, offset, n - offset).Trim(' ', '\t');
    }

    /// <summary>Encode a name as UTF-8, at most <paramref name="max"/>
    /// bytes, cut at a character boundary.</summary>
    public static byte[] NameToBytes(string name, int max)
    {
        string s = (name ?? "").Trim(' ', '\t');
        byte[] b = Encoding.UTF8.GetBytes(s);
        if (b.Length <= max) return b;
        // b.Length > max at this point, so b[cut] is in range and is the first byte that would be
        // dropped.
        int cut = max;
        while (cut > 0 && (b[cut] & 0xC0) == 0x80) cut--;           // don't split a multibyte char
        return b.AsSpan(0, cut).ToArray();
    }
}
