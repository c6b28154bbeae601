using Galtevex.Models;

namespace Galtevex.Services;

/// <summary>
/// Wire-Kodierung der Einstellungsbefehle an die Motion-Plattform.
/// Paket: 249 249 cmdLow cmdHigh valLow valHigh 0A 0D.
/// </summary>
public static class RigCommands
{
    private const byte H = 249;
    private const byte F0 = 10, F1 = 13;

    public const int CmdOnlineSwitch = 6;   // 0xff = Umschalten, 0 = Online, 1 = Offline
    public const int CmdPark         = 7;
    public const int CmdGain         = 49;  // MasterGain
    public const int CmdEmalp        = 64;  // emalp
    public const int CmdSpikeStrength = 67; // spikeStrength
    public const int CmdSpikeWindow   = 68; // spikeWindow
    public const int CmdSpikeSmooth   = 69; // spikeSmooth
    public const int CmdBeltRetreat   = 70; // beltRetreat
    public const int CmdCorPitchFwd  = 81;
    public const int CmdCorPitchUp   = 82;
    public const int CmdCorRollSide  = 83;
    public const int CmdCorRollUp    = 84;
    public const int CmdCorYawSide   = 85;
    public const int CmdCorYawFwd    = 86;
    public const int CmdRequestData  = 250;

    public static byte[] Value16(int cmd, int value)
        => new byte[] { H, H, (byte)(cmd & 0xFF), (byte)((cmd >> 8) & 0xFF),
                        (byte)(value & 0xFF), (byte)((value >> 8) & 0xFF), F0, F1 };

    /// <summary>Online/offline via val=0xff toggle (regardless of current state).</summary>
    public static byte[] OnlineToggle() => Value16(CmdOnlineSwitch, 0xFF);
    public static byte[] Online() => Value16(CmdOnlineSwitch, 0);
    public static byte[] Offline() => Value16(CmdOnlineSwitch, 1);
    /// <summary>PARK (cmd 7, val 0).</summary>
    public static byte[] Park() => Value16(CmdPark, 0);
    /// <summary>
    /// "Send Request" — cmd 250, val 0.
    /// </summary>
    public static byte[] RequestData() => Value16(CmdRequestData, 0);

    /// <summary>Dasselbe 16-Bit-Paket mit s16-Payload (auf short geklemmt) — die COR-Faktoren sind
    /// signed.</summary>
    public static byte[] ValueS16(int cmd, int value) => Value16(cmd, Math.Clamp(value, short.MinValue, short.MaxValue));

    /// <summary>
    /// Die sechs COR-Faktoren; nichts, solange COR nicht aktiviert ist.
    /// </summary>
    public static IEnumerable<byte[]> CorFrames(HardwareConfig h)
    {
        // Disabled COR yields no frames at all, not zeros.
        if (!h.CorEnabled)
            yield break;

        // Reihenfolge pitchFwd→pitchUp→rollSide→rollUp→yawSide→yawFwd.
        yield return ValueS16(CmdCorPitchFwd, h.CorPitchFwd);
        yield return ValueS16(CmdCorPitchUp,  h.CorPitchUp);
        yield return ValueS16(CmdCorRollSide, h.CorRollSide);
        yield return ValueS16(CmdCorRollUp,   h.CorRollUp);
        yield return ValueS16(CmdCorYawSide,  h.CorYawSide);
        yield return ValueS16(CmdCorYawFwd,   h.CorYawFwd);
    }

    /// <summary>All setting commands of a profile; COR frames only with allowCor.</summary>
    public static IEnumerable<byte[]> FromSettings(HardwareConfig h, bool allowCor = true)
    {
        yield return Value16(CmdGain,          h.MasterGain);
        yield return Value16(CmdEmalp,         h.Emalp);
        yield return Value16(CmdSpikeStrength, h.SpikeStrength);

        yield return Value16(CmdSpikeWindow, h.SpikeWindow);
        yield return Value16(CmdSpikeSmooth, h.SpikeSmooth);
        yield return Value16(CmdBeltRetreat, h.BeltRetreat);
        // The COR frames come last, after the six base settings.
        if (allowCor) foreach (var frame in CorFrames(h)) yield return frame;  // COR behind CorEnabled
    }

    /// <summary>
    /// Hex-Text → Bytes.
    /// Akzeptiert „51 0A 0D", „51,0A,0D" oder nacktes „510A0D". Ohne gültige
    /// Bytes null.
    /// </summary>
    public static byte[]? ParseHex(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        // 0x-Prefixe werden zu Token-Trennern.
        var cleaned = input.Replace("0x", " ", StringComparison.OrdinalIgnoreCase);
        var tokens = cleaned.Split(new[] { ' ', ',', ';', '\t', '\r', '\n' },
                                   StringSplitOptions.RemoveEmptyEntries);
        var bytes = new List<byte>();
        // Several tokens are each read as one byte; a single token of one or two characters is one
        // byte.
        if (tokens.Length > 1 || (tokens.Length == 1 && tokens[0].Length <= 2))
        {
            // Ein Token-Verbund oder genau ein Ein-zwei-Hex-Text.
            foreach (var t in tokens)
            {
                // Any token longer than two characters rejects the whole input rather than
                // skipping it.
                if (t.Length is < 1 or > 2
                    || !byte.TryParse(t, System.Globalization.NumberStyles.HexNumber,
                                      System.Globalization.CultureInfo.InvariantCulture, out var b))
                    return null;
                bytes.Add(b);
            }
        }
        else if (tokens.Length == 1)
        {
            // Nacktes Hex zusammengeklebt — Paare lesen.
            var t = tokens[0];
            // An odd-length glued string is rejected, since it cannot split into byte pairs.
            if (t.Length % 2 != 0) return null;
            for (int i = 0; i < t.Length; i += 2)
            {
                if (!byte.TryParse(t.AsSpan(i, 2), System.Globalization.NumberStyles.HexNumber,
                                   System.Globalization.CultureInfo.InvariantCulture, out var b))
                    return null;
                bytes.Add(b);
            }
        }
        return bytes.Count == 0 ? null : bytes.ToArray();
    }

    public static string ToHex(IEnumerable<byte> bytes) =>
        string.Join(" ", bytes.Select(b =>
            b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
}
