using System.Collections.Concurrent;
using TaldaLor.RigLink;
using Xunit;
using static RigLink.Tests.FramesTests;

namespace RigLink.Tests;

/// <summary>Test transport: frames queued by the test come in, frames RigLink sends are recorded.</summary>
sealed class QueueTransport : IRigTransport
{
    public readonly ConcurrentQueue<byte[]> Inbound = new();
    public readonly ConcurrentQueue<byte[]> Sent = new();
    public void Start() { }
    public void Stop() { }
    public bool Send(byte[] frame) { Sent.Enqueue(frame); return true; }
    /// <summary>
    /// Returns 0 when nothing is queued; the buffer must hold the whole frame, or CopyTo throws.
    /// </summary>
    public int Receive(byte[] buffer)
    {
        if (!Inbound.TryDequeue(out var f)) return 0;
        f.CopyTo(buffer, 0);
        return f.Length;
    }
    public RigLinkStatus Status() => new(true, true, RigLinkStatus.LinkSerial, 5);
    public void Pause() { }
    public void Resume() { }
    public double OutputTimeFrameMs => 1;
    public void Dispose() { }
    /// <summary>
    /// Frames are compared by content, because each send is a new array.
    /// </summary>
    public bool SentFrame(byte[] f) => Sent.Any(s => s.SequenceEqual(f));
}

public class RigSessionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own transport and a started
    /// link.
    /// </summary>
    readonly QueueTransport _t = new();
    readonly TaldaLor.RigLink.RigLink _link;

    public RigSessionTests() { _link = new TaldaLor.RigLink.RigLink(_t); _link.Start(); }
    public void Dispose() => _link.Dispose();

    /// <summary>
    /// Polls every 5 ms and returns false on timeout, so the Assert.True around it reports the
    /// failure.
    /// </summary>
    static bool WaitFor(Func<bool> cond, int ms = 2000)
    {
        var end = Environment.TickCount64 + ms;
        while (!cond()) { if (Environment.TickCount64 > end) return false; Thread.Sleep(5); }
        return true;
    }

    void Feed(params byte[][] frames) { foreach (var f in frames) _t.Inbound.Enqueue(f); }

    [Fact]
    public void Status_frames_become_state_and_the_alive_edge_sends_the_burst()
    {
        byte[]? config = null;
        _link.RigConfigReceived += b => config = b;
        var lcd = new byte[38]; lcd[0] = lcd[1] = 0xF8; lcd[36] = 0x0A; lcd[37] = 0x0D;
        "Standby         Gain 12         "u8.ToArray().CopyTo(lcd, 4);
        // Gain 55 and spike window 99 get clamped; ids 10 and 11 together give Build 0x10007; id
        // 240 sets the sink mask to 3; and the 250 frame with the empty CBOR map 0xA0 is handed
        // out whole as the config.
        Feed(Status(2, 0x0502), Status(0, 12), Status(48, 55), Status(64, 0), Status(65, 1), Status(66, 1),
             Status(67, 30), Status(68, 99), Status(10, 0x0007), Status(11, 1), Status(12, 1), Status(6, 0),
             Status(240, 3), lcd, [0xFA, 0xFA, 1, 0, 0xA0, 0x0A, 0x0D]);
        // The wait is on the last frames fed, so the earlier ones in the queue have been handled
        // too.
        Assert.True(WaitFor(() => config != null && _link.State.DebugLogSinks == 3));
        var s = _link.State;
        Assert.Equal((ConnectionState.Connected, RigPhase.Standby, false, "5_02"), (s.Connection, s.Phase, s.Emergency, s.Firmware));
        Assert.Equal((40, 1, 30, 60), (s.Gain, s.FilterValue, s.SpikeLevel, s.SpikeWindow));   // clamped to RigRanges
        Assert.Equal((true, true, true, 0x10007, "mxp"), (s.FilterOn, s.SpikeFilterOn, s.IsOnline, s.Build, s.Branding));
        Assert.Equal(("Standby         ", "Gain 12         "), (s.Lcd1, s.Lcd2));
        Assert.Equal(7, config!.Length);
        // These requests make up the burst sent on the edge to Alive.
        foreach (var f in new[] { JALNERAProtocol.req_RigStatus, JALNERAProtocol.req_Mastergain, JALNERAProtocol.req_Display,
                                  JALNERAProtocol.req_RigData, JALNERAProtocol.req_RigAuthData, JALNERAProtocol.req_FwBuild })
            Assert.True(_t.SentFrame(f));
        Assert.True(_link.SetDebugLogSinks(2));
    }

    [Fact]
    public void Legacy_firmware_reads_the_legacy_table_and_id_10_as_spike()
    {
        // Firmware 4.07 selects the legacy table, where 32 is the killswitch and id 10 is the
        // spike flag instead of the build.
        Feed(Status(2, 0x0407), Status(0, 32), Status(10, 1), Status(12, 2));
        Assert.True(WaitFor(() => _link.State.SpikeActive));
        Assert.Equal((RigPhase.KillswitchActive, true, "", 0), (_link.State.Phase, _link.State.Emergency, _link.State.Branding, _link.State.Build));
        Assert.False(_link.SetDebugLogSinks(1));   // only firmware 5 and later
        // The build request is sent only to firmware 5 and later.
        Assert.False(_t.SentFrame(JALNERAProtocol.req_FwBuild));
    }

    [Fact]
    public void Back_to_prestart_asks_for_auth_again_and_Reconnect_drops_keeping_levels()
    {
        // Reaching an alive phase sends one auth request.
        Feed(Status(0, 12), Status(48, 20));
        Assert.True(WaitFor(() => _link.State.Gain == 20));
        int AuthCount() => _t.Sent.Count(f => f.SequenceEqual(JALNERAProtocol.req_RigAuthData));
        Assert.Equal(1, AuthCount());
        // Phase 255 (PressForStart) asks for auth again.
        Feed(Status(0, 255));
        Assert.True(WaitFor(() => AuthCount() == 2));
        int probes = _t.Sent.Count(f => f.SequenceEqual(JALNERAProtocol.req_FwVersion));
        // Reconnect resets the phase to Unknown but keeps the gain, and the version probes start
        // again.
        _link.Reconnect();
        Assert.True(WaitFor(() => _link.State.Connection == ConnectionState.Disconnected));
        Assert.Equal((RigPhase.Unknown, 20), (_link.State.Phase, _link.State.Gain));
        Assert.True(WaitFor(() => _t.Sent.Count(f => f.SequenceEqual(JALNERAProtocol.req_FwVersion)) > probes));
        Feed(Status(0, 12));
        Assert.True(WaitFor(() => AuthCount() == 3));   // new connection, new auth
    }

    [Fact]
    public void Watchdog_drops_a_silent_rig()
    {
        Feed(Status(0, 17));
        Assert.True(WaitFor(() => _link.State.Connection == ConnectionState.Alive));
        // After 2.5 s of silence the rig still counts as alive, and it must drop within another
        // 1.5 s.
        Thread.Sleep(2500);
        Assert.Equal(ConnectionState.Alive, _link.State.Connection);
        Assert.True(WaitFor(() => _link.State.Connection == ConnectionState.Disconnected, 1500));
    }
}
