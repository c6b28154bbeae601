using System.Text;
using TaldaLor.RigLink;
using Xunit;

namespace RigLink.Tests;

public class ControllerLogTests
{
    /// <summary>
    /// Builds a debug frame: two 0xFE bytes, the text length as little-endian 16 bits, the Latin-1
    /// text, then two trailer bytes. With crc the trailer is CRC-16/ARC over header and text, low
    /// byte first; without it the trailer is the bytes 0x0A, 0x0D.
    /// </summary>
    static byte[] Frame(string text, bool crc)
    {
        var t = Encoding.Latin1.GetBytes(text);
        var f = new byte[4 + t.Length + 2];
        f[0] = f[1] = 0xFE; f[2] = (byte)t.Length; f[3] = (byte)(t.Length >> 8);
        t.CopyTo(f, 4);
        ushort c = crc ? ControllerLogDecoder.Crc16Arc(f.AsSpan(0, 4 + t.Length)) : (ushort)0x0D0A;
        f[^2] = (byte)c; f[^1] = (byte)(c >> 8);
        return f;
    }

    [Fact]
    public void Lines_are_reassembled_across_frames_and_restart_is_flagged()
    {
        var d = new ControllerLogDecoder();
        // The trailing "[12" has no newline, so it is held back and finished by the next frame.
        var b1 = d.Decode(Frame("[  100][I][Net] link up\r\n[12", crc: true), 64);
        Assert.Equal(("link up", 100L, 'I', "Net"), (b1.Lines.Single().Text, b1.Lines[0].TickMs, b1.Lines[0].Level, b1.Lines[0].Module));
        // The line ending in '~' comes back with Truncated set, and the empty line between the two
        // newlines yields no entry.
        var b2 = d.Decode(Frame("0][W][Rig] too long~\n\nplain text\n", crc: false), 64);
        Assert.Equal(2, b2.Lines.Count);
        Assert.Equal((120L, "Rig", true), (b2.Lines[0].TickMs, b2.Lines[0].Module, b2.Lines[0].Truncated));
        Assert.Equal((null, '?', "plain text"), (b2.Lines[1].TickMs, b2.Lines[1].Level, b2.Lines[1].Text));
        Assert.False(b2.ControllerRestarted);
        // The tick here (5) is below the last one seen (120), and this is the frame that reports a
        // restart.
        Assert.True(d.Decode(Frame("[5][E][Boot] reset\n", crc: true), 64).ControllerRestarted);
    }

    [Fact]
    public void Reset_drops_a_cut_tail()
    {
        var d = new ControllerLogDecoder();
        d.Decode(Frame("[1][D][A] half", false), 64);
        d.Reset();
        Assert.Equal("x", d.Decode(Frame("[2][D][A] x\n", false), 64).Lines.Single().Text);
    }

    [Fact]
    public void Bad_frames_yield_no_lines()
    {
        var d = new ControllerLogDecoder();
        var badCrc = Frame("[1][I][A] x\n", crc: true); badCrc[^1] ^= 0xFF;
        var badPrefix = Frame("[1][I][A] x\n", crc: false); badPrefix[1] = 0xFD;
        var good = Frame("[1][I][A] x\n", crc: false);
        Assert.Empty(d.Decode(badCrc, badCrc.Length).Lines);
        Assert.Empty(d.Decode(badPrefix, badPrefix.Length).Lines);
        Assert.Empty(d.Decode(good, good.Length - 1).Lines);   // length cuts the terminator
        // 0xBB3D is the standard CRC-16/ARC check value for "123456789".
        Assert.Equal(0xBB3D, ControllerLogDecoder.Crc16Arc("123456789"u8));
    }
}
