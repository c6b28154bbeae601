using System.Net;
using System.Net.Sockets;
using TaldaLor.RigLink;
using Xunit;

namespace RigLink.Tests;

public class DiscoveryTests
{
    /// <summary>
    /// A 48-byte reply: the magic "M4S!", byte 5 holding the length, the device id in bytes 8..16,
    /// the port little-endian in bytes 26..27, the IPv4 address in 28..31 and the MAC in 32..37.
    /// </summary>
    static byte[] Reply()
    {
        var r = new byte[48];
        "M4S!"u8.CopyTo(r); r[4] = 1; r[5] = 48;
        for (int i = 8; i < 17; i++) r[i] = (byte)i;
        r[17] = 5; r[18] = 3; r[19] = 1; r[20] = 7; r[24] = 2; r[25] = 0x05;
        r[26] = 0x3D; r[27] = 0xD0;                       // 53309
        r[28] = 10; r[29] = 0; r[30] = 0; r[31] = 9;
        r[32] = 0xAA; r[37] = 0x01; r[42] = 6; r[44] = 12;
        return r;
    }

    [Fact]
    public void Request_and_reply_layout()
    {
        // A request is 12 bytes: "M4S?", a 1 and zeros.
        Assert.Equal(new byte[] { (byte)'M', (byte)'4', (byte)'S', (byte)'?', 1, 0, 0, 0, 0, 0, 0, 0 }, BoardDiscovery.BuildRequest());
        Assert.True(BoardDiscovery.TryParseReply(Reply(), null, out var b));
        Assert.Equal(("CAkKCwwNDg8Q", "10.0.0.9", (ushort)53309, "AA:00:00:00:00:01"), (b!.DeviceId, b.Ip!.ToString(), b.UdpPort, b.Mac));
        Assert.Equal(("5.03 b7", "W5500", true, false, true), (b.FirmwareText, b.PathText, b.UnicastOk, b.LanLicensed, b.MotionActive));
        Assert.Equal((6, 12, (IPAddress?)null), (b.RigType, b.RigStatus, b.DashboardIp));
        // A given source address takes the place of the IP carried in the reply.
        Assert.True(BoardDiscovery.TryParseReply(Reply(), IPAddress.Loopback, out b));
        Assert.Equal(IPAddress.Loopback, b!.Ip);
    }

    [Theory]
    [InlineData(47, -1, 0)]
    [InlineData(48, 3, (byte)'?')]
    [InlineData(48, 4, 0)]
    [InlineData(48, 5, 47)]
    public void Bad_replies_are_rejected(int length, int at, byte value)
    {
        var r = Reply();
        if (at >= 0) r[at] = value;
        Assert.False(BoardDiscovery.TryParseReply(r.AsSpan(0, length), null, out _));
    }

    [Fact]
    public async Task A_round_collects_a_board_answering_on_loopback()
    {
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var (group, port) = (BoardFinder.Group, BoardFinder.Port);
        // Group and Port are static, so they are pointed at the loopback peer and restored in
        // finally.
        BoardFinder.Group = IPAddress.Loopback;
        BoardFinder.Port = ((IPEndPoint)peer.Client.LocalEndPoint!).Port;
        try
        {
            var answer = Task.Run(async () =>
            {
                var rx = await peer.ReceiveAsync();
                // The peer answers only a datagram equal to the request.
                if (rx.Buffer.SequenceEqual(BoardDiscovery.BuildRequest())) await peer.SendAsync(Reply(), rx.RemoteEndPoint);
            });
            var found = new List<BoardInfo>();
            await BoardFinder.RunRoundAsync(IPAddress.Loopback, [], TimeSpan.FromMilliseconds(500), found.Add, CancellationToken.None);
            await answer;
            Assert.Equal(IPAddress.Loopback, Assert.Single(found).Ip);
        }
        finally { (BoardFinder.Group, BoardFinder.Port) = (group, port); }
    }
}
