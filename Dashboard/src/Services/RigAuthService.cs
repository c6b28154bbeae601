using System;
using TaldaLor.RigLink;

namespace Dashboard.Services;

/// <summary>
/// Beantwortet die Auth-Frames (251) des Rigs mit dem gespeicherten Token und der Geraete-ID aus
/// dem Config-Readout. Das Rig fragt sie mit req_RigAuthData einmal je Verbindung an; ob das Token
/// gilt, entscheidet der Controller, hier wird nur zugestellt.
/// Frame zum Rig: FB FB | u16 LE Laenge | Token (32 Byte) [| Seriennummer] | 0A 0D.
/// </summary>
public sealed class RigAuthService : IDisposable
{
    private const int TokenBytes = 32;

    private readonly RigLink _link;
    private readonly Func<string?> _token;
    private readonly Action<string> _log;
    private readonly Func<string?> _deviceId;

    public RigAuthService(RigLink link, Func<string?> token, Action<string> log, Func<string?> deviceId)
    {
        _link = link;
        _token = token;
        _log = log;
        _deviceId = deviceId;
        _link.AuthReceived += OnAuthReceived;
    }

    /// <summary>Gueltig ist genau ein Base64-Text, der 32 Byte ergibt.</summary>
    public static bool ValidateToken(string token, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(token)) return false;
        var buf = new byte[TokenBytes + 3];
        if (!Convert.TryFromBase64String(token.Trim(), buf, out int n) || n != TokenBytes) return false;
        bytes = buf[..TokenBytes];
        return true;
    }

    /// <summary>Sendet das Token sofort ans Rig (Network-Tab "Activate").</summary>
    public static void SendTokenToRig(IRigLink link, string token, Action<string> log)
    {
        if (!ValidateToken(token, out var bytes))
        {
            log("token ungueltig — nicht gesendet");
            return;
        }
        log(link.Send(BuildFrame(bytes, null)) ? "token gesendet" : "token senden fehlgeschlagen");
    }

    // 251 vom Rig: mit dem aktuell gespeicherten Token antworten (Callback, damit ein neues
    // Token ohne Neustart gilt).
    private void OnAuthReceived(byte[] frame)
    {
        var token = _token();
        if (string.IsNullOrWhiteSpace(token))
        {
            _log($"251 empfangen ({frame.Length} B) — kein Token gespeichert, keine Antwort");
            return;
        }
        if (!ValidateToken(token, out var bytes))
        {
            _log("251 empfangen — gespeichertes Token ungueltig, keine Antwort");
            return;
        }
        byte[]? serial = null;
        var id = _deviceId();
        if (!string.IsNullOrEmpty(id))
        {
            try { serial = Convert.FromBase64String(id); }
            catch (FormatException) { serial = null; }
        }
        bool ok = _link.Send(BuildFrame(bytes, serial));
        _log($"251 empfangen — Token {(ok ? "gesendet" : "senden fehlgeschlagen")} (Geraet {id ?? "unbekannt"})");
    }

    private static byte[] BuildFrame(byte[] token, byte[]? serial)
    {
        int len = token.Length + (serial?.Length ?? 0);
        var frame = new byte[4 + len + 2];
        frame[0] = 0xFB;
        frame[1] = 0xFB;
        frame[2] = (byte)(len & 0xFF);
        frame[3] = (byte)((len >> 8) & 0xFF);
        token.CopyTo(frame, 4);
        serial?.CopyTo(frame, 4 + token.Length);
        frame[^2] = 0x0A;
        frame[^1] = 0x0D;
        return frame;
    }

    public void Dispose() => _link.AuthReceived -= OnAuthReceived;
}
