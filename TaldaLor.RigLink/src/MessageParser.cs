using System.Text;

namespace TaldaLor.RigLink;

/// <summary>
/// Byte-level parsing of the rig's reply frames.
/// Validation beyond the frame layout is the caller's job.
/// </summary>
public static class MessageParser
{
    /// <summary>
    /// Little-endian and advances the cursor by 2; there is no bounds check, so callers must check
    /// the length first. Byte 0x0A then 0x0D gives 3338, the end marker.
    /// </summary>
    public static short ReadInt16(byte[] buf, ref int from)
    {
        short value = (short)(buf[from] | (buf[from + 1] << 8));
        from += 2;
        return value;
    }

    private static string ReadDisplay(byte[] buf, ref int from)
    {
        // Fixed 16-byte field taken as is; trailing padding and any control bytes are kept in the
        // string.
        string text = Encoding.Latin1.GetString(buf, from, 16);
        from += 16;
        return text;
    }

    /// <summary>Classify a datagram by its two-byte prefix; see <see cref="RigFrameKind"/>.</summary>
    public static RigFrameKind Classify(byte[] msg)
    {
        // Shorter messages cannot carry a prefix and count as unknown; only the first two bytes
        // are inspected.
        if (msg.Length < 2)
            return RigFrameKind.Unknown;
        return (msg[0], msg[1]) switch
        {
            (0xF9, 0xF9) => RigFrameKind.Status249,
            (0xFA, 0xFA) => RigFrameKind.RigData250,
            (0xF8, 0xF8) => RigFrameKind.Display248,
            (0xF7, 0xF7) => RigFrameKind.MotionData247,
            (0xFB, 0xFB) => RigFrameKind.Auth251,
            (0xFE, 0xFE) => RigFrameKind.Debug254,
            _ => RigFrameKind.Unknown,
        };
    }

    /// <summary>Display 248: u16 at offset 2, then two 16-char lines; end marker at 36.</summary>
    public static bool TryParse248(byte[] msg, out LcdUpdate lcd)
    {
        lcd = default;
        // 2-byte prefix, 2-byte field, two 16-byte rows and a 2-byte end marker make 38 bytes.
        if (msg.Length < 38)
            return false;
        int from = 2;
        // The leading 16-bit field is skipped; only the display rows are returned.
        _ = ReadInt16(msg, ref from);
        string line0 = ReadDisplay(msg, ref from);                // row 0 ← bytes 4..19
        string line1 = ReadDisplay(msg, ref from);                // row 1 ← bytes 20..35
        // A wrong end marker rejects the frame and leaves lcd at its default.
        if (ReadInt16(msg, ref from) != JALNERAProtocol.EndMarker)
            return false;
        lcd = new LcdUpdate(line0, line1);
        return true;
    }

    /// <summary>Status 249: u16 id + u16 value; end marker at 6.</summary>
    public static bool TryParse249(byte[] msg, out StatusUpdate status)
    {
        status = default;
        // 2-byte prefix plus three 16-bit fields make 8 bytes; any extra bytes are ignored.
        if (msg.Length < 8)
            return false;
        int from = 2;
        short id = ReadInt16(msg, ref from);
        short value = ReadInt16(msg, ref from);
        if (ReadInt16(msg, ref from) != JALNERAProtocol.EndMarker)
            return false;
        status = new StatusUpdate(id, value);
        return true;
    }
}

/// <summary>Classification for datagrams on the rig's Ethernet links (first two bytes).</summary>
public enum RigFrameKind
{
    Unknown,
    Status249,      // F9 F9
    RigData250,     // FA FA
    Display248,     // F8 F8: LCD frame
    MotionData247,  // F7 F7
    Auth251,        // FB FB
    Debug254,       // FE FE + LE16 length + text + CRC16/ARC or CR LF
    Geometry250 = RigData250,   // the motion software's name for the rig data (geometry) frame
}

/// <summary>Display 248 content.</summary>
/// <param name="Line0">Wire bytes 4..19, Latin-1.</param>
/// <param name="Line1">Wire bytes 20..35, Latin-1.</param>
public readonly record struct LcdUpdate(string Line0, string Line1);

/// <summary>Status 249 content.</summary>
/// <param name="Id">Status identifier.</param>
/// <param name="Wert">Status value.</param>
public readonly record struct StatusUpdate(short Id, short Wert);
