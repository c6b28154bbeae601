using System.Net;
using System.Net.Sockets;

namespace TaldaLor.RigLink;

/// <summary>
/// Finds boards on the LAN: sends a discovery request
/// (<c>BoardDiscovery</c> payload grammar) and collects the replies.
/// </summary>
public static class BoardFinder
{
    // Winsock: an ICMP port-unreachable would otherwise make later receive
    // calls fail with WSAECONNRESET — turned off explicitly.
    private const int SioUdpConnReset = -1744830452;   // unchecked((int)0x9800000C)

    /// <summary>Where each round's request goes; defaults to the boards' group, settable by the host (settings) and tests.</summary>
    public static IPAddress Group { get; set; } = BoardDiscovery.MulticastGroup;
    public static int Port { get; set; } = BoardDiscovery.MulticastPort;

    /// <summary>One round: request to <see cref="Group"/>:<see cref="Port"/> and the
    /// unicast targets, then collect replies until <paramref name="window"/> elapses.</summary>
    public static async Task RunRoundAsync(IPAddress? localIp,
                                           IReadOnlyCollection<IPEndPoint> unicastTargets,
                                           TimeSpan window,
                                           Action<BoardInfo> onBoard,
                                           CancellationToken ct)
    {
        // Port 0 lets the OS pick an ephemeral port; replies come back to it.
        using var udp = new UdpClient(new IPEndPoint(localIp ?? IPAddress.Any, 0));
        if (OperatingSystem.IsWindows())
            udp.Client.IOControl(SioUdpConnReset, new byte[4], null);
        // TTL 1 keeps the multicast request on the local subnet.
        udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
        if (localIp != null)
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localIp.GetAddressBytes());
        // Stops this host's own request from being read back as a reply.
        udp.MulticastLoopback = false;

        var request = BoardDiscovery.BuildRequest();
        try { await udp.SendAsync(request, new IPEndPoint(Group, Port), ct); }
        catch (SocketException) { /* no route on this adapter — skip */ }
        foreach (var ep in unicastTargets)
        {
            try { await udp.SendAsync(request, ep, ct); }
            catch (SocketException) { /* fan-out is best-effort */ }
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The window starts after all sends, so slow sends do not shorten it.
        cts.CancelAfter(window);
        while (true)
        {
            UdpReceiveResult rx;
            try { rx = await udp.ReceiveAsync(cts.Token); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { return; }   // reset mid-round
            if (BoardDiscovery.TryParseReply(rx.Buffer, rx.RemoteEndPoint.Address, out var board))
                onBoard(board);
        }
    }
}
