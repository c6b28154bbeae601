using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace TaldaLor.RigLink;

/// One board as parsed from a discovery reply.
public sealed record BoardInfo(
    string     DeviceId,
    IPAddress? Ip,
    ushort     UdpPort,
    string     Mac,
    int        FwMajor,
    int        FwMinor,
    int        Branding,
    uint       Build,
    BoardNetPath Path,
    bool       UnicastOk,
    bool       LanLicensed,
    bool       MotionActive,
    IPAddress? DashboardIp,
    int        RigType,
    int        RigStatus)
{
    /// "2.01 b7" on a dev build, "2.01" on a release build.
    public string FirmwareText =>
        Build == 0 ? $"{FwMajor}.{FwMinor:D2}" : $"{FwMajor}.{FwMinor:D2} b{Build}";

    /// <summary>
    /// Any path byte other than 1 or 2 parses to Unknown and shows as "?".
    /// </summary>
    public string PathText => Path switch
    {
        BoardNetPath.Lwip  => "LAN",
        BoardNetPath.W5500 => "W5500",
        _                  => "?",
    };
}

/// Multicast discovery of the rig boards.
public static class BoardDiscovery
{
    public const byte Version = 1;
    public const int  RequestLength = 12;
    public const int  ReplyLength   = 48;
    public const int  MulticastPort = 51324;
    public static readonly IPAddress MulticastGroup = IPAddress.Parse("232.11.12.14");

    /// <summary>
    /// Bit masks for the flags byte at offset 25; several can be set at once.
    /// </summary>
    private const byte FlagUnicast = 0x01, FlagLanOk = 0x02, FlagMotion = 0x04;

    public static byte[] BuildRequest()
    {
        // Bytes 5 to 11 stay zero as the array is freshly allocated.
        var p = new byte[RequestLength];
        p[0] = (byte)'M'; p[1] = (byte)'4'; p[2] = (byte)'S'; p[3] = (byte)'?';
        p[4] = Version;
        // [5..12) left zero.
        return p;
    }

    /// Parse a 48-byte reply. Validates magic/version/length; the UDP source
    /// address is preferred for the IP.
    public static bool TryParseReply(ReadOnlySpan<byte> b, IPAddress? from, out BoardInfo? info)
    {
        info = null;
        if (b.Length < ReplyLength) return false;
        // Replies use '!' where requests use '?', so a host hearing its own query on the group
        // rejects it here.
        if (b[0] != 'M' || b[1] != '4' || b[2] != 'S' || b[3] != '!') return false;
        var version = b[4];
        var len     = b[5];
        // The length byte must cover the whole 48-byte layout; newer versions may add bytes beyond
        // it, which are ignored.
        if (version < 1 || len < ReplyLength) return false;

        var build    = BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(20, 4));
        var flags    = b[25];
        var udpPort  = BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(26, 2));
        // Bytes are taken in network order, so 28..31 read as the dotted address left to right.
        var replyIp  = new IPAddress(b.Slice(28, 4));
        var mac      = string.Join(":", b.Slice(32, 6).ToArray().Select(x => x.ToString("X2")));
        var dashIp   = new IPAddress(b.Slice(38, 4));
        var rigType   = BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(42, 2));
        var rigStatus = b[44];

        // Bytes 8 to 16 form the id; nine bytes encode to exactly twelve Base64 characters with no
        // padding.
        var deviceId = Convert.ToBase64String(b.Slice(8, 9));

        info = new BoardInfo(
            DeviceId:     deviceId,
            Ip:           from ?? replyIp, // prefer the UDP source address
            UdpPort:      udpPort,
            Mac:          mac,
            FwMajor:      b[17],
            FwMinor:      b[18],
            Branding:     b[19],
            Build:        build,
            Path:         b[24] switch { 1 => BoardNetPath.Lwip, 2 => BoardNetPath.W5500, _ => BoardNetPath.Unknown },
            UnicastOk:    (flags & FlagUnicast) != 0,
            LanLicensed:  (flags & FlagLanOk) != 0,
            MotionActive: (flags & FlagMotion) != 0,
            DashboardIp:  dashIp.Equals(IPAddress.Any) ? null : dashIp,
            RigType:      rigType,
            RigStatus:    rigStatus);
        return true;
    }
}
