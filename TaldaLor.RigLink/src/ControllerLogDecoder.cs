using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TaldaLor.RigLink;

/// <summary>
/// Controller log output over the same text channel: lines
/// <c>[tick][LEVEL][Tag] text</c> with <c>~</c> marking a line that was cut
/// short. A frame may end mid-line, so the decoder reassembles frames in order
/// into whole lines, buffering a cut tail across frames.
/// </summary>
public sealed record ControllerLogLine(string Raw, long? TickMs, char Level,
                                       string Module, string Text, bool Truncated);

/// <summary>
/// Holds the whole lines decoded from one frame, in wire order; empty when the frame fails the
/// length, prefix or CRC checks.
/// </summary>
public sealed class ControllerLogBatch
{
    public List<ControllerLogLine> Lines { get; } = [];

    /// <summary>A tick went backwards: the controller rebooted (worth tagging in a capture).</summary>
    public bool ControllerRestarted { get; internal set; }
}

public sealed partial class ControllerLogDecoder
{
    /// <summary>
    /// Cap on a buffered unterminated tail; a longer tail is emitted as a line of its own so memory
    /// stays bounded.
    /// </summary>
    private const int MaxPartial = 4096;

    [GeneratedRegex(@"^\[\s*(\d+)\]\[([EWID])\]\[([^\]\s]+)\s*\] ?(.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex HeaderRegex();

    /// <summary>
    /// -1 means no tick seen yet, so the first tick can never count as a restart; Reset leaves this
    /// alone, so restart detection spans resets.
    /// </summary>
    private long _lastTick = -1;
    private string _partial = "";

    public void Reset() => _partial = "";

    /// <summary>Decode one log frame into zero or more whole log lines.</summary>
    public ControllerLogBatch Decode(byte[] frame, int length)
    {
        var batch = new ControllerLogBatch();
        if (!TryGetPayload(frame, length, out int off, out int count))
            return batch;

        // Latin-1 maps each byte to one char, so a frame may split anywhere without corrupting a
        // character.
        string chunk = _partial + Encoding.Latin1.GetString(frame.AsSpan(off, count));
        _partial = "";

        int start = 0;
        while (true)
        {
            int nl = chunk.IndexOf('\n', start);
            if (nl < 0)
                break;
            AddLine(chunk.AsSpan(start, nl - start), batch);
            start = nl + 1;
        }
        // Text after the last newline is an incomplete line and waits for the next frame.
        if (start < chunk.Length)
        {
            _partial = chunk[start..];
            if (_partial.Length > MaxPartial)
            {
                // A line that never terminates: surface it rather than grow forever.
                AddLine(_partial.AsSpan(), batch);
                _partial = "";
            }
        }
        return batch;
    }

    /// <summary>Locate the log text inside a log frame (false on parse/CRC failure).</summary>
    public static bool TryGetPayload(byte[] frame, int length, out int offset, out int count)
    {
        offset = count = 0;
        // Clamps the length to the buffer so a larger received-length value cannot index past the
        // array.
        if (length > frame.Length) length = frame.Length;          // caller recvlen can't over-read
        if (length < 6 || frame[0] != 0xFE || frame[1] != 0xFE)
            return false;
        // Little-endian payload length, so bytes 0x05 0x01 give 261 and the terminator starts at
        // 265.
        int dataLen = frame[2] | (frame[3] << 8);
        int termStart = 4 + dataLen;
        if (termStart + 2 > length)
            return false;
        // The two bytes after the payload are either LF CR, meaning no checksum, or a
        // little-endian CRC over everything before them; a CRC that happens to equal 0x0D0A is
        // taken as LF CR and never checked.
        bool hasCrc = !(frame[termStart] == 0x0A && frame[termStart + 1] == 0x0D);
        if (hasCrc)
        {
            int crc = Crc16Arc(frame.AsSpan(0, termStart));
            if (crc != (frame[termStart] | (frame[termStart + 1] << 8)))
                return false;
        }
        offset = 4;
        count = dataLen;
        return true;
    }

    /// <summary>Split one line (newline excluded) into header fields; non-headers stay whole.</summary>
    public static ControllerLogLine ParseLine(string raw)
    {
        // The truncation marker is read from the raw line, so it is set whether or not the header
        // matched.
        bool marker = raw.EndsWith('~');
        Match m = HeaderRegex().Match(raw);
        // A line that fails the header pattern, or whose tick overflows a long, is kept whole with
        // no tick, level '?' and an empty module.
        if (!m.Success || !long.TryParse(m.Groups[1].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out long tick))
            return new ControllerLogLine(raw, null, '?', "", raw, marker);
        return new ControllerLogLine(raw, tick, m.Groups[2].Value[0], m.Groups[3].Value, m.Groups[4].Value, marker);
    }

    /// <summary>CRC16/ARC (poly 0xA001 reflected, init 0, no final xor).</summary>
    public static ushort Crc16Arc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    private void AddLine(ReadOnlySpan<char> line, ControllerLogBatch batch)
    {
        // Drops a CR before the newline so CRLF and LF endings give the same text; blank lines are
        // skipped.
        if (line.Length > 0 && line[^1] == '\r')
            line = line[..^1];
        if (line.IsEmpty)
            return;

        ControllerLogLine parsed = ParseLine(line.ToString());
        if (parsed.TickMs is long tick)
        {
            // Any backwards tick within the batch flags a restart; the new tick becomes the
            // baseline so later lines compare against it.
            if (_lastTick >= 0 && tick < _lastTick)
                batch.ControllerRestarted = true;
            _lastTick = tick;
        }
        batch.Lines.Add(parsed);
    }
}
