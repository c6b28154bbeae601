using System.Net;
using System.Net.Sockets;
using System.Text;
using Dashboard.Localization;
using Dashboard.Services;
using Dashboard.ViewModels.Config;
using Xunit;

namespace Dashboard.Tests;

/// <summary>WLED tab: node search, node check, the LED section of the configuration.</summary>
[Collection("rig")]
public class WledTests
{
    /// <summary>A node's announcement as WledDiscovery reads it.</summary>
    static byte[] Announcement(string name, byte flags = 0x80 | 32)
    {
        // 44 bytes is a full announcement. The parse test cuts it to 40 and 39.
        var p = new byte[44];
        p[0] = 255; p[1] = 1; p[2] = 127; p[5] = 201;
        // A name longer than 32 UTF-8 bytes would run into byte 38, which holds the flags.
        Encoding.UTF8.GetBytes(name).CopyTo(p, 6);
        p[38] = flags; p[40] = 0x01; p[41] = 0x01;
        return p;
    }

    [Fact]
    public async Task Search_lists_an_announcing_node_until_stopped()
    {
        var vm = new WledTabViewModel();
        // Not awaited here. The search keeps listening until StopSearch.
        var search = vm.SearchCommand.ExecuteAsync(null);
        // Port 0 binds any free port. Only the destination port matters to the search.
        using var node = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var expected = new WledNode("Test node", "127.0.0.201", 32, true, 257);
        // Up to 50 sends 100 ms apart, about 5 s. A datagram can arrive before the search listens.
        for (int i = 0; i < 50 && !vm.Found.Contains(expected); i++)
        {
            await node.SendAsync(Announcement("Test node"), new IPEndPoint(IPAddress.Loopback, WledDiscovery.Port));
            await Task.Delay(100);
        }
        vm.StopSearch();
        // Lets the search finish, so SearchStatus holds the final count.
        await search;
        Assert.Contains(expected, vm.Found);
        Assert.Equal(string.Format(Localizer.Instance["Wled_SearchDone"], vm.Found.Count), vm.SearchStatus);
    }

    [Fact]
    public async Task Check_asks_the_node_for_its_info_and_compares_its_leds_with_the_ranges()
    {
        // The node's /json/info on a port of the test's own.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // The free port is taken from a listener that is stopped again, so HttpListener can bind
        // it.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        http.Start();
        // Answers exactly one request. Any path other than /json/info gets "{}".
        var serve = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(ctx.Request.Url!.AbsolutePath == "/json/info" ? """{"name":"WLED-Rig","ver":"0.14.4","leds":{"count":300}}""" : "{}");
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        // The check asks the IP field's port 80; here the query it makes is pointed at the test's port.
        var info = await WledDiscovery.QueryInfoAsync($"127.0.0.1:{port}", CancellationToken.None);
        // Throws after 5 s instead of hanging when no request arrives.
        await serve.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new WledInfo("WLED-Rig", "0.14.4", 300), info);
        var vm = new WledTabViewModel();
        // With the default ranges 432 LEDs are needed. Setting range 5 to 0 gives 360, so it held
        // 72.
        Assert.Equal(432, vm.NeededLeds);
        vm.Ranges[5].Leds = 0;
        Assert.Equal(360, vm.NeededLeds);
    }

    [Fact]
    public void Brightness_name_ip_and_ranges_are_transmitted_with_the_configuration() => NetworkTests.WithRigConfig(cfg =>
    {
        var w = cfg.Wled;
        (w.Enable, w.Brightness, w.WledName, w.WledIp) = (true, 80, "Rig LEDs", "127.0.0.7");
        (w.Ranges[7].Actuator, w.Ranges[7].Start, w.Ranges[7].Leds, w.Ranges[7].ZeroAtEnd, w.Ranges[7].Gap) = (7, 432, 10, true, 3);
        // The fields are cleared after sending, so the asserts below only pass if the reload
        // brings them back.
        NetworkTests.TransmitAndReload(cfg, () => (w.Enable, w.Brightness, w.WledName, w.WledIp, w.Ranges[7].ZeroAtEnd) = (false, 5, "", "", false),
                                       () => w.Brightness == 80);
        Assert.Equal((true, "Rig LEDs", "127.0.0.7"), (w.Enable, w.WledName, w.WledIp));
        Assert.Equal((7, 432, 10, true, 3), (w.Ranges[7].Actuator, w.Ranges[7].Start, w.Ranges[7].Leds, w.Ranges[7].ZeroAtEnd, w.Ranges[7].Gap));
    });

    [Fact]
    public void Announcements_without_header_or_address_are_ignored()
    {
        // Spaces and the tab around the name are trimmed.
        Assert.Equal(new WledNode("Ab", "127.0.0.201", 82, false, 257), WledDiscovery.Parse(Announcement(" Ab\t", 82)));
        // 40 bytes still parse; Build is then 0.
        Assert.Equal(0u, WledDiscovery.Parse(Announcement("A")[..40])!.Build);
        var p = Announcement("A");
        Assert.Null(WledDiscovery.Parse(p[..39]));
        // Changing byte 1 or zeroing bytes 2 and 5 makes the parse refuse the packet.
        p[1] = 2;
        Assert.Null(WledDiscovery.Parse(p));
        p = Announcement("A");
        p[2] = p[5] = 0;
        Assert.Null(WledDiscovery.Parse(p));
    }

    [Fact]
    public void Names_are_limited_to_32_utf8_bytes_cut_between_characters()
    {
        // '€' is 3 UTF-8 bytes, so 10 × 3 + 2 = 32 bytes, exactly the limit. One more character
        // gives 33.
        var vm = new WledTabViewModel { WledName = new string('€', 10) + "ab" };   // 32 bytes
        Assert.False(vm.NameTooLong);
        vm.WledName += "c";
        Assert.True(vm.NameTooLong);
        // 11 '€' are 33 bytes. The cut stops at 30 so no character is split.
        Assert.Equal(30, WledDiscovery.NameToBytes(new string('€', 11), 32).Length);
        // Reading stops at the first zero byte; the 'A' after it is ignored.
        Assert.Equal("€€", WledDiscovery.NameFromBytes([0xE2, 0x82, 0xAC, 0xE2, 0x82, 0xAC, 0, 0x41], 0, 32));
    }

    [Fact]
    public void Node_addresses_are_packed_with_the_first_octet_in_the_low_byte()
    {
        // 192 = 0xC0 lands in the low byte and 42 = 0x2A in the high one. Surrounding spaces are
        // trimmed.
        Assert.Equal(0x2A01A8C0u, WledTabViewModel.ParseIp(" 192.168.1.42 "));
        Assert.Equal("192.168.1.42", WledTabViewModel.FormatIp(0x2A01A8C0u));
        // IPv6 and host names pack to 0, and 0 formats as "".
        Assert.Equal((0u, 0u, ""), (WledTabViewModel.ParseIp("::1"), WledTabViewModel.ParseIp("rig"), WledTabViewModel.FormatIp(0)));
        Assert.True(new WledTabViewModel { WledIp = "rig" }.IpInvalid);
        Assert.False(new WledTabViewModel { WledIp = "0.0.0.0" }.IpInvalid);
    }
}
