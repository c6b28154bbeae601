using TaldaLor.RigLink;
using Xunit;

namespace RigLink.Tests;

public class FramesTests
{
    /// <summary>
    /// A status frame: F9 F9, the id and the value as little-endian 16 bits, then 0x0A 0x0D.
    /// </summary>
    internal static byte[] Status(int id, int val) =>
        [0xF9, 0xF9, (byte)id, (byte)(id >> 8), (byte)val, (byte)(val >> 8), 0x0A, 0x0D];

    [Fact]
    public void Command_frames_carry_value_little_endian_and_leave_template_alone()
    {
        // 0x1234 goes out as 0x34, 0x12.
        var f = JALNERAProtocol.SetValue(JALNERAProtocol.set_MasterGain, 0x1234);
        Assert.Equal(new byte[] { 0xF9, 0xF9, 0x31, 0x00, 0x34, 0x12, 0x0A, 0x0D }, f);
        // SetValue works on a copy, so the shared template keeps its zero value bytes.
        Assert.Equal(0, JALNERAProtocol.set_MasterGain[4]);
        Assert.Equal(JALNERAProtocol.req_FactoryResetLinear, JALNERAProtocol.FactoryResetForRig(1));
        // Id 0xF0 carries the sink mask; the dashboard sink is 2.
        Assert.Equal(new byte[] { 0xF9, 0xF9, 0xF0, 0, 2, 0, 10, 13 }, JALNERAProtocol.DebugSinks(JALNERAProtocol.DebugSinkDashboard));
    }

    [Theory]
    [InlineData(new byte[] { 0xF9, 0xF9 }, RigFrameKind.Status249)]
    [InlineData(new byte[] { 0xFA, 0xFA, 1 }, RigFrameKind.RigData250)]
    [InlineData(new byte[] { 0xF8, 0xF8 }, RigFrameKind.Display248)]
    [InlineData(new byte[] { 0xF7, 0xF7 }, RigFrameKind.MotionData247)]
    [InlineData(new byte[] { 0xFB, 0xFB }, RigFrameKind.Auth251)]
    [InlineData(new byte[] { 0xFE, 0xFE }, RigFrameKind.Debug254)]
    [InlineData(new byte[] { 0xF9, 0xFA }, RigFrameKind.Unknown)]
    [InlineData(new byte[] { 0xF9 }, RigFrameKind.Unknown)]
    public void Classify_by_prefix(byte[] msg, RigFrameKind kind) => Assert.Equal(kind, MessageParser.Classify(msg));

    [Fact]
    public void Status_and_display_frames_parse_and_bad_ones_are_rejected()
    {
        Assert.True(MessageParser.TryParse249(Status(48, 25), out var s));
        Assert.Equal(new StatusUpdate(48, 25), s);
        // A wrong last trailer byte and a frame one byte short are both rejected.
        var bad = Status(48, 25); bad[7] = 0;
        Assert.False(MessageParser.TryParse249(bad, out _));
        Assert.False(MessageParser.TryParse249(Status(48, 25)[..7], out _));

        // A display frame is 38 bytes: F8 F8, two bytes, two 16-char Latin-1 lines at offsets
        // 4..35, then 0x0A 0x0D. '°' is one Latin-1 byte, so each line stays 16 bytes.
        var lcd = new byte[38];
        lcd[0] = lcd[1] = 0xF8;
        System.Text.Encoding.Latin1.GetBytes("press for start ".PadRight(16) + "Gain 10°".PadRight(16)).CopyTo(lcd, 4);
        lcd[36] = 0x0A; lcd[37] = 0x0D;
        Assert.True(MessageParser.TryParse248(lcd, out var l));
        Assert.Equal(("press for start ", "Gain 10°        "), (l.Line0, l.Line1));
        lcd[37] = 0;
        Assert.False(MessageParser.TryParse248(lcd, out _));
        Assert.False(MessageParser.TryParse248(lcd[..37], out _));
    }

    [Theory]
    [InlineData(0, false, RigPhase.Preparing)]
    [InlineData(12, false, RigPhase.Standby)]
    [InlineData(17, false, RigPhase.Online)]
    [InlineData(22, false, RigPhase.MovingToPark)]
    [InlineData(31, false, RigPhase.KillswitchActive)]
    [InlineData(34, false, RigPhase.ForceOffline)]
    [InlineData(255, false, RigPhase.PressForStart)]
    [InlineData(35, false, RigPhase.Unknown)]
    [InlineData(6, true, RigPhase.AtPark)]
    [InlineData(14, true, RigPhase.Online)]
    [InlineData(22, true, RigPhase.MovingToPark)]
    [InlineData(24, true, RigPhase.Standby)]
    [InlineData(32, true, RigPhase.KillswitchActive)]
    [InlineData(64, true, RigPhase.ForceOffline)]
    [InlineData(31, true, RigPhase.Unknown)]
    public void Phase_tables_current_and_legacy(int wert, bool legacy, RigPhase phase)
        => Assert.Equal(phase, RigPhaseMap.Map(wert, legacy));

    [Fact]
    public void Dashboard_phase_names_meet_the_mapped_phases()
    {
        // These names are aliases: PreStart and StandyBy equal PressForStart, Emergency equals
        // KillswitchActive, and Connected and Active equal Alive.
        Assert.Equal(RigPhase.PreStart, RigPhaseMap.Map(255));
        Assert.Equal(RigPhase.StandyBy, RigPhaseMap.Map(255));
        Assert.Equal(RigPhase.Emergency, RigPhaseMap.Map(31));
        Assert.Equal(ConnectionState.Connected, ConnectionState.Alive);
        Assert.Equal(ConnectionState.Active, ConnectionState.Alive);
        Assert.True(RigPhase.Standby.RendersOnline() && RigPhase.Online.RendersOnline());
        Assert.False(RigPhase.PressForStart.RendersOnline());
    }
}
