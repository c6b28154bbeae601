using TaldaLor.RigConfig;
using TaldaLor.RigLink;
using Xunit;

namespace RigLink.Tests;

/// <summary>
/// The rig session as the Dashboard runs it: RigLink over the real OwnerTransport and the native
/// mmftoserial library (the stand-in from stubs/, on LD_LIBRARY_PATH as the README's test command sets it).
/// </summary>
public class OwnerTransportTests
{
    static bool WaitFor(Func<bool> cond, int ms = 5000)
    {
        var end = Environment.TickCount64 + ms;
        while (!cond())
        {
            if (Environment.TickCount64 > end) return false;
            Thread.Sleep(20);
        }
        return true;
    }

    [Fact]
    public void Native_link_comes_alive_echoes_a_set_and_reads_back_a_written_config()
    {
        using var link = new TaldaLor.RigLink.RigLink(new OwnerTransport());
        byte[]? config = null;
        link.RigConfigReceived += f => Volatile.Write(ref config, f);
        link.Start();

        Assert.True(WaitFor(() => link.State.Connection == ConnectionState.Alive), "no rigstatus over the native link");
        Assert.True(WaitFor(() => link.State.Build != 0 && link.State.Branding != ""), "no build/branding after the firmware reply");
        Assert.Matches(@"^([5-9]|\d\d+)_\d\d$", link.State.Firmware);

        int gain = link.State.Gain == 17 ? 18 : 17;
        Assert.True(link.Send(JALNERAProtocol.SetValue(JALNERAProtocol.set_MasterGain, (ushort)gain)));
        Assert.True(WaitFor(() => link.State.Gain == gain), "gain echo missing");

        // The connect burst asked for the configuration; write it back with one length changed.
        Assert.True(WaitFor(() => Volatile.Read(ref config) != null), "no 250 configuration frame");
        var map = RigGeometryCbor.Decode(config!)!;
        int l1 = (int)RigGeometryCbor.ReadGeometry(map)!.L1 + 10;
        map.Set(0x3030, l1);
        var body = map.EncodeToBytes();
        var frame = new byte[body.Length + 6];
        frame[0] = frame[1] = 250;
        frame[2] = (byte)body.Length;
        frame[3] = (byte)(body.Length >> 8);
        body.CopyTo(frame, 4);
        frame[^2] = 0x0A;
        frame[^1] = 0x0D;
        Assert.True(link.SendRigData(frame));
        link.RequestRigData();
        Assert.True(WaitFor(() => Volatile.Read(ref config) is { } c && RigGeometryCbor.FromMsg250(c)?.L1 == l1),
            "written configuration not read back");
    }
}
