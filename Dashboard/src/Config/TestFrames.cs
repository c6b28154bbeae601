using System;

namespace Dashboard.Config;

/// <summary>
/// Test-Frames des Test-Tabs: acht Kanaele, Reglerwerte 1..16777214, Mitte 0x7FFFFF.
/// Wire: F7 F7 | Modus (0 = direkt, 1 = Pose) | 0 | 8 Werte | 0A 0D.
/// Direkt: je Aktuator ein u24 LE. Pose: je Kanal ein float32 LE in mm (Sway, Surge, Heave),
/// Grad (Yaw, Roll, Pitch) bzw. -1..1 (Belt, Wind).
/// </summary>
public static class TestFrames
{
    public const int Channels = 8;
    private const int Min = 1;
    private const int Max = 0xFFFFFE;
    private const int Center = 0x7FFFFF;
    private const byte ModeDirect = 0;
    private const byte ModePose = 1;

    public static byte[] BuildDirect(int[] values)
    {
        var frame = Frame(ModeDirect, 3);
        for (int i = 0; i < Channels; i++)
        {
            int v = Value(values, i);
            int o = 4 + 3 * i;
            frame[o] = (byte)(v & 0xFF);
            frame[o + 1] = (byte)((v >> 8) & 0xFF);
            frame[o + 2] = (byte)((v >> 16) & 0xFF);
        }
        return frame;
    }

    public static byte[] BuildFloat(int[] values, decimal rangeTranslation, decimal rangeRotation)
    {
        var frame = Frame(ModePose, 4);
        for (int i = 0; i < Channels; i++)
        {
            // -1..1 um die Mitte, dann auf den Bereich der Achse skaliert.
            double n = (Value(values, i) - Center) / (double)(Max - Center);
            double scale = i < 3 ? (double)rangeTranslation : i < 6 ? (double)rangeRotation : 1.0;
            BitConverter.TryWriteBytes(frame.AsSpan(4 + 4 * i, 4), (float)(n * scale));
        }
        if (!BitConverter.IsLittleEndian)
            for (int i = 0; i < Channels; i++) Array.Reverse(frame, 4 + 4 * i, 4);
        return frame;
    }

    private static int Value(int[] values, int i) => i < values.Length ? Math.Clamp(values[i], Min, Max) : Center;

    private static byte[] Frame(byte mode, int bytesPerValue)
    {
        var frame = new byte[4 + Channels * bytesPerValue + 2];
        frame[0] = 0xF7;
        frame[1] = 0xF7;
        frame[2] = mode;
        frame[^2] = 0x0A;
        frame[^1] = 0x0D;
        return frame;
    }
}
