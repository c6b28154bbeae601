using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using Dashboard.Config;
using Dashboard.Localization;
using Dashboard.Services;
using Dashboard.ViewModels;
using Dashboard.ViewModels.Config;
using PeterO.Cbor;
using TaldaLor.RigLink;
using Xunit;

namespace Dashboard.Tests;

/// <summary>Network tab: board search and list, the controller's network settings, token activation.</summary>
[Collection("rig")]
public class NetworkTests
{
    /// <summary>
    /// Settings and debug.log of the test run go to a folder of its own, and the run gets one UI thread: it creates
    /// Avalonia's dispatcher (bound to the thread that first touches it) and runs its loop, jobs and timers, for the
    /// whole run, so what the code posts runs there whichever thread a test is on. Objects that make DispatcherTimers
    /// or check access (DashboardViewModel, TestTab, DebugTab…) are made and driven there: Ui(() => new …); a test
    /// never runs a MainLoop of its own (Pump waits while the UI thread runs timers and jobs).
    /// </summary>
    [ModuleInitializer]
    internal static void OwnConfigDirAndUiThread()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("dash-tests").FullName);
        using var ready = new ManualResetEventSlim();
        new Thread(() => { _ = Dispatcher.UIThread; ready.Set(); Dispatcher.UIThread.MainLoop(CancellationToken.None); })
            { IsBackground = true, Name = "UI" }.Start();
        ready.Wait();
    }

    /// <summary>Runs f on the UI thread (the code's own objects are changed there).</summary>
    internal static T Ui<T>(Func<T> f) => Dispatcher.UIThread.Invoke(f);
    internal static void Ui(Action a) => Dispatcher.UIThread.Invoke(a);

    /// <summary>Waits until done, checked on the UI thread, or until ms are over.</summary>
    internal static bool Pump(Func<bool> done, int ms = 8000)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !Ui(done); Thread.Sleep(20))
            if (DateTime.UtcNow > end) return false;
        return true;
    }

    /// <summary>The link to the rig stand-in as App starts it; its log lines are collected.</summary>
    internal static (OwnerTransport, RigLink, List<string>) StartRig()
    {
        var t = new OwnerTransport();
        var link = new RigLink(t);
        var log = new List<string>();
        link.Log += s => { lock (log) log.Add(s); };
        link.Start();
        return (t, link, log);
    }

    /// <summary>ControllerBoards started as App starts it, from fresh settings.</summary>
    static (ControllerBoards, OwnerTransport, RigLink, List<string>) StartBoards(DashboardSettings s)
    {
        SettingsStore.Save(s);
        var (t, link, log) = StartRig();
        Ui(() => { ControllerBoards.Instance.PrepareBeforeUdpStart(t, s); ControllerBoards.Instance.Start(t, link, s); });
        return (ControllerBoards.Instance, t, link, log);
    }

    static bool Logged(List<string> log, string text) { lock (log) return log.Any(l => l.Contains(text)); }

    /// <summary>A config window on the rig stand-in with its configuration read; the rig's own configuration is put back after.</summary>
    internal static void WithRigConfig(Action<ConfigViewModel> body)
    {
        var (_, link, _) = StartRig();
        byte[]? original = null;
        link.RigConfigReceived += raw => original ??= raw;
        var cfg = new ConfigViewModel(link);
        try
        {
            cfg.ReloadCommand.Execute(null);
            Assert.True(Pump(() => cfg.HasReceivedConfig));
            body(cfg);
        }
        finally
        {
            if (original != null) link.Send(ConfigCbor.Encode(ConfigCbor.Decode(original)!));
            cfg.Dispose();
            link.Stop();
        }
    }

    /// <summary>Transmits the tabs, spoils them, reads the rig's configuration back.</summary>
    internal static void TransmitAndReload(ConfigViewModel cfg, Action spoil, Func<bool> back)
    {
        cfg.Transmit();
        spoil();
        cfg.ReloadCommand.Execute(null);
        Assert.True(Pump(back));
    }

    [Fact]
    public void Search_lists_the_rig_and_selects_it_as_the_links_unicast_target()
    {
        var (boards, _, link, log) = StartBoards(new DashboardSettings { MulticastIp = "127.0.0.1" });
        try
        {
            boards.SearchNow();
            BoardEntry? e = null;
            Assert.True(Pump(() => (e = boards.Boards.SingleOrDefault(b => b.IsSelected && !b.IsMulticast)) != null));
            Assert.Equal(("U0lNUklHLTAx", "127.0.0.1", "5.20 b70211", "LAN", "02:49:47:2D:30:31"),
                         (e!.DeviceId, e.IpText, e.FirmwareText, e.PathText, e.MacText));
            Assert.Equal(L("Boards_WarnNeedsPro"), e.WarnText);
            Assert.True(Pump(() => Logged(log, "udp target: mode 1 127.0.0.1:53241")));
        }
        finally { Ui(boards.Stop); link.Stop(); }
    }

    [Fact]
    public void Several_boards_hold_and_three_silent_rounds_fall_back_to_multicast()
    {
        // A second board of the test's own answers at a remembered address, the rig stand-in at the group.
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var mute = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = (ushort)((IPEndPoint)peer.Client.LocalEndPoint!).Port;
        _ = Task.Run(async () =>
        {
            var r = new byte[48];
            "M4S!"u8.CopyTo(r); r[4] = 1; r[5] = 48; r[24] = 1; r[25] = 0x01;
            while (true) await peer.SendAsync(r, (await peer.ReceiveAsync()).RemoteEndPoint);
        });
        var s = new DashboardSettings { MulticastIp = "127.0.0.1", Boards = { new KnownBoard { DeviceId = "AAAAAAAAAAAA", LastIp = "127.0.0.1", LastPort = port } } };
        var (boards, t, link, log) = StartBoards(s);
        var choose = string.Format(L("Boards_StatusChoose"), 2);
        try
        {
            Ui(boards.ViewAttached);
            Assert.True(Pump(() => boards.StatusText == choose));
            Pump(() => false, 1500);
            Assert.True(Ui(() => boards.StatusText == choose && !boards.Boards.Any(b => b.IsSelected)));
            // Nobody answers at the group port now, and no board is remembered: multicast after three rounds.
            Ui(() =>
            {
                boards.Stop();
                foreach (var b in boards.Boards.Where(b => !b.IsMulticast).ToList()) boards.Forget(b);
                s = SettingsStore.Load();
                s.MulticastPort = (ushort)((IPEndPoint)mute.Client.LocalEndPoint!).Port;
                boards.Start(t, link, s);
            });
            Assert.True(Pump(() => Logged(log, "udp target: mode 0"), 10000));
            Assert.Equal(L("Boards_StatusFallback"), Ui(() => boards.StatusText));
        }
        finally { Ui(() => { boards.ViewDetached(); boards.Stop(); }); link.Stop(); }
    }

    [Fact]
    public void Select_rename_and_forget_persist_and_come_back_on_the_next_start()
    {
        var (boards, t, link, _) = StartBoards(new DashboardSettings { MulticastIp = "127.0.0.1" });
        try
        {
            boards.SearchNow();
            BoardEntry? e = null;
            Assert.True(Pump(() => (e = boards.Boards.SingleOrDefault(b => b.IsSelected && !b.IsMulticast)) != null));
            Ui(() => boards.Select(boards.Boards.Single(b => b.IsMulticast)));
            Assert.Equal(ControllerBoards.MulticastChoice, SettingsStore.Load().SelectedBoard);
            var back = Ui(() =>
            {
                boards.Select(e!);
                boards.Rename(e!, "  Rig A ");
                boards.Stop();
                boards.Start(t, link, SettingsStore.Load());
                return boards.Boards.Single(b => b.DeviceId == e!.DeviceId);
            });
            Assert.Equal(("Rig A", true, "127.0.0.1"), (back.Name, back.IsSelected, back.IpText));
            // A round started while the link reconnected would pick the only board again after the forget.
            Pump(() => false, 1200);
            Assert.True(Pump(() => link.State.Connection == ConnectionState.Connected && !boards.IsSearching));
            Ui(() => { boards.Forget(back); boards.Stop(); });
            var s = SettingsStore.Load();
            Assert.Null(s.SelectedBoard);
            Assert.Empty(s.Boards);
        }
        finally { Ui(boards.Stop); link.Stop(); }
    }

    [Fact]
    public void Network_settings_are_read_from_and_transmitted_to_the_rig() => WithRigConfig(cfg =>
    {
        var n = cfg.Network;
        Assert.Equal(("U0lNUklHLTAx", "DISABLED", "127.0.0.1", "255.0.0.0", 53241), (n.SerialNumber, n.AuthLevelText, n.IpAddress, n.Netmask, n.UdpPort));
        n.Gateway = "127.0.0.254";
        n.DashboardUrl = "http://127.0.0.1/m4";
        TransmitAndReload(cfg, () => n.Gateway = n.DashboardUrl = "", () => n.Gateway == "127.0.0.254");
        Assert.Equal("http://127.0.0.1/m4", n.DashboardUrl);
    });

    [Fact]
    public void A_valid_token_is_saved_sent_and_answers_the_rigs_auth_request_an_invalid_one_reverts()
    {
        SettingsStore.Save(new DashboardSettings());
        var (_, link, _) = StartRig();
        var answers = new List<string>();
        // As App builds it: the token is read from the settings store on each auth request.
        using var auth = new RigAuthService(link, () => SettingsStore.Load().JalneraToken, s => { lock (answers) answers.Add(s); }, () => null);
        try
        {
            var vm = new NetworkTabViewModel { Link = link, Token = "bm90IGEgdG9rZW4=" };
            vm.ActivateCommand.Execute(null);
            Assert.Equal(("", null), (vm.Token, SettingsStore.Load().JalneraToken));
            var token = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
            vm.Token = " " + token + " ";
            vm.ActivateCommand.Execute(null);
            Assert.Equal((token, token), (vm.Token, SettingsStore.Load().JalneraToken));
            Assert.True(Pump(() => DebugLog.Instance.Lines.Any(l => l.EndsWith("[auth] token gesendet"))));
            link.Send(JALNERAProtocol.req_RigAuthData);
            Assert.True(Pump(() => { lock (answers) return answers.Any(a => a.Contains("Token gesendet")); }));
        }
        finally { link.Stop(); }
    }

    [Fact]
    public void A_token_is_Base64_of_exactly_32_bytes()
    {
        Assert.False(RigAuthService.ValidateToken(Convert.ToBase64String(new byte[33]), out var b));
        Assert.Empty(b);
        Assert.False(RigAuthService.ValidateToken("#" + Convert.ToBase64String(new byte[32])[1..], out _));
    }

    [Fact]
    public void Addresses_are_packed_with_the_first_octet_in_the_low_byte()
    {
        var n = new NetworkTabViewModel { IpAddress = "192.168.1.42", Gateway = "::1", Netmask = "x", DashboardUrl = "http://ä" };
        var map = CBORObject.NewMap();
        NetworkCbor.Write(map, n);
        Assert.Equal((0x2A01A8C0u, 0u, 0u), (ConfigCbor.GetUInt(map, 0x9020, 9), ConfigCbor.GetUInt(map, 0x9030, 9), ConfigCbor.GetUInt(map, 0x9040, 9)));
        Assert.Equal(new byte[] { 0x68, 0x74, 0x74, 0x70, 0x3A, 0x2F, 0x2F, 0xE4 }, map[0x9090].GetByteString());
        map[0x9090] = CBORObject.FromObject(new byte[] { 0x61, 0, 0 });
        var r = new NetworkTabViewModel();
        NetworkCbor.Read(map, r);
        Assert.Equal(("192.168.1.42", "0.0.0.0", "a"), (r.IpAddress, r.Gateway, r.DashboardUrl));
    }

    static string L(string key) => Localizer.Instance[key];
}
