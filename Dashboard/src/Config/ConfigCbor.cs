using PeterO.Cbor;

namespace Dashboard.Config;

/// <summary>
/// Wire-Framing + CBOR-Helfer fuer den Config-Tab.
/// Wire: 250,250 | u16 LE Laenge | CBOR-Payload | 0x0A 0x0D
/// </summary>
public static class ConfigCbor
{
    /// <summary>Decodiert einen Wire-Frame (250,250 | len | CBOR | 10,13) zu einer CBOR-Map.</summary>
    public static CBORObject? Decode(byte[] frame)
    {
        // Six bytes is the smallest frame: two sync bytes, two length bytes and the two-byte
        // trailer.
        if (frame == null || frame.Length < 6 || frame[0] != 250 || frame[1] != 250)
        {
            return null;
        }
        // Length is little-endian, so bytes 0x10, 0x02 give 0x0210 = 528.
        int len = frame[2] | (frame[3] << 8);
        // The trailer is not checked; only header and payload must fit in the frame.
        if (len <= 0 || 4 + len > frame.Length)
        {
            return null;
        }
        byte[] payload = new byte[len];
        Array.Copy(frame, 4, payload, 0, len);
        try
        {
            CBORObject obj = CBORObject.DecodeFromBytes(payload);
            // Anything other than a map is rejected so callers can index it by key.
            return obj.Type == CBORType.Map ? obj : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Haengt eine CBOR-Map an den Wire-Frame an.</summary>
    public static byte[] Encode(CBORObject obj)
    {
        byte[] payload = obj.EncodeToBytes();
        // Payloads over 65535 bytes do not fit the u16 length field; only the low 16 bits are
        // written.
        byte[] frame = new byte[4 + payload.Length + 2];
        frame[0] = 250;
        frame[1] = 250;
        frame[2] = (byte)(payload.Length & 0xFF);
        frame[3] = (byte)((payload.Length >> 8) & 0xFF);
        Array.Copy(payload, 0, frame, 4, payload.Length);
        frame[^2] = 0x0A;
        frame[^1] = 0x0D;
        return frame;
    }

    public static int GetInt(CBORObject obj, int key, int fallback) =>
        obj.ContainsKey(key) ? obj[key].AsInt32() : fallback;

    /// <summary>
    /// Reads through AsInt32, so a stored float is not kept as a fraction; GetNum is the path for
    /// fractional values.
    /// </summary>
    public static decimal GetDec(CBORObject obj, int key, decimal fallback) =>
        obj.ContainsKey(key) ? obj[key].AsInt32() : fallback;

    /// <summary>Float-Reading-Pfad: float32 ODER ganzzahlig — Decimal im UI.
    /// NaN/±Inf lassen sich nicht als decimal darstellen und liefern den
    /// Fallback.</summary>
    public static decimal GetNum(CBORObject obj, int key, decimal fallback)
    {
        if (!obj.ContainsKey(key))
        {
            return fallback;
        }
        try
        {
            // NaN and infinity make the decimal cast throw, which is caught and gives the
            // fallback.
            return (decimal)obj[key].ToObject<double>();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>uint32-Pfad: Werte bis 4 294 967 295 passen nicht in int32,
    /// daher Lesen als int64 und Cast auf uint.</summary>
    public static uint GetUInt(CBORObject obj, int key, uint fallback) =>
        obj.ContainsKey(key) ? (uint)obj[key].AsNumber().ToInt64Checked() : fallback;

    /// <summary>int64-Pfad fuer Werte ausserhalb des int32-Bereichs.</summary>
    public static long GetLong(CBORObject obj, int key, long fallback) =>
        obj.ContainsKey(key) ? obj[key].AsNumber().ToInt64Checked() : fallback;
}
