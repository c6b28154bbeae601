using System;
using System.Net;
using Dashboard.ViewModels.Config;
using PeterO.Cbor;

namespace Dashboard.Config;

// ═══════════════════════════════════════════════════════════════════════════
//  Schema v8 NETWORK section (keys 0x9000 / 0xA000)
//  — IPs are uint32 with the octets from the LSB, serial as a byte string.
// ═══════════════════════════════════════════════════════════════════════════
public static class NetworkCbor
{
    private const int NET = 0x9000;
    private const int AUTH = 0xA000;

    /// <summary>
    /// Keys sit 0x10 apart within a section; the comments give their decimal values.
    /// </summary>
    private const int K_dhcp = NET + 0x0010;    // 36880 NET_dhcp (1 = DHCP on)
    private const int K_ip = NET + 0x0020;      // 36896 NET_ipAddress (uint32)
    private const int K_gw = NET + 0x0030;      // 36912 NET_gateway
    private const int K_mask = NET + 0x0040;    // 36928 NET_netmask
    private const int K_dns = NET + 0x0050;     // 36944 NET_dns
    private const int K_mcip = NET + 0x0060;    // 36960 NET_multicastIp
    private const int K_mcport = NET + 0x0070;  // 36976 NET_multicastPort
    private const int K_udp = NET + 0x0080;     // 36992 NET_udpPort
    private const int K_url = NET + 0x0090;     // 37008 NET_dashboardUrl (str, NUL-terminated)
    private const int K_serial = AUTH + 0x0010; // 40976 serial (byte string)
    private const int K_authlevel = AUTH + 0x0020; // 40992 auth level

    public static void Read(CBORObject obj, NetworkTabViewModel n)
    {
        // Absent keys (DHCP, IPs) leave the view model's current values unchanged, rather than
        // setting them to off and 0.0.0.0.
        n.DhcpEnabled = ConfigCbor.GetInt(obj, K_dhcp, n.DhcpEnabled ? 1 : 0) != 0;
        if (obj.ContainsKey(K_ip)) n.IpAddress = ToIp(ConfigCbor.GetUInt(obj, K_ip, 0));
        if (obj.ContainsKey(K_gw)) n.Gateway = ToIp(ConfigCbor.GetUInt(obj, K_gw, 0));
        if (obj.ContainsKey(K_mask)) n.Netmask = ToIp(ConfigCbor.GetUInt(obj, K_mask, 0));
        if (obj.ContainsKey(K_dns)) n.Dns = ToIp(ConfigCbor.GetUInt(obj, K_dns, 0));
        if (obj.ContainsKey(K_mcip)) n.MulticastIp = ToIp(ConfigCbor.GetUInt(obj, K_mcip, 0));
        n.MulticastPort = ConfigCbor.GetInt(obj, K_mcport, n.MulticastPort);
        n.UdpPort = ConfigCbor.GetInt(obj, K_udp, n.UdpPort);
        // Trailing NULs are stripped because the stored string is NUL-terminated or padded.
        if (obj.ContainsKey(K_url)) n.DashboardUrl = System.Text.Encoding.Latin1.GetString(obj[K_url].GetByteString()).TrimEnd('\0');
        // The serial is shown as Base64 of its raw bytes; Write never stores it back.
        if (obj.ContainsKey(K_serial)) n.SerialNumber = Convert.ToBase64String(obj[K_serial].GetByteString());
        n.AuthLevel = ConfigCbor.GetLong(obj, K_authlevel, n.AuthLevel);
    }

    public static void Write(CBORObject obj, NetworkTabViewModel n)
    {
        obj.Set(K_dhcp, n.DhcpEnabled ? 1 : 0);
        obj.Set(K_ip, FromIp(n.IpAddress));
        obj.Set(K_gw, FromIp(n.Gateway));
        obj.Set(K_mask, FromIp(n.Netmask));
        obj.Set(K_dns, FromIp(n.Dns));
        obj.Set(K_mcip, FromIp(n.MulticastIp));
        obj.Set(K_mcport, n.MulticastPort);
        obj.Set(K_udp, n.UdpPort);
        obj.Set(K_url, System.Text.Encoding.Latin1.GetBytes(n.DashboardUrl ?? ""));
        // The serial stays untouched
    }

    // uint32 = octet0 in the LSB
    private static string ToIp(uint v) => $"{v & 0xFF}.{(v >> 8) & 0xFF}.{(v >> 16) & 0xFF}.{(v >> 24) & 0xFF}";

    private static uint FromIp(string? s)
    {
        if (!IPAddress.TryParse(s, out var ip))
        {
            return 0;
        }
        var b = ip.GetAddressBytes();
        // IPv6 addresses parse successfully but have 16 bytes; they are stored as 0.
        if (b.Length != 4)
        {
            return 0;
        }
        return (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
    }
}
