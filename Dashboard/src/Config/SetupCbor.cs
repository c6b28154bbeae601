using Dashboard.ViewModels.Config;
using PeterO.Cbor;

namespace Dashboard.Config;

/// <summary>
/// Setup-Block (0x7000): Not-Aus, Extra-Funktionen, Online-Taster, Bremse, Encoder, LCD,
/// Startposition, Morphing, Mastergain, Betriebsstunden, Motor-Timeout, EtherCAT, Shutdown.
/// Die Schalter "Mastergain" und "Timeout" haben keinen eigenen Key: 0 heisst aus.
/// </summary>
public static class SetupCbor
{
    private const int S = 0x7000;
    private const int K_onlineBt = S + 0x10;    // 28688
    private const int K_rgblcd   = S + 0x20;    // 28704
    private const int K_emerg    = S + 0x30;    // 28720
    private const int K_emergNc  = S + 0x40;    // 28736
    private const int K_check    = S + 0x50;    // 28752 global checkSensors
    private const int K_encoder  = S + 0x60;    // 28768 encoder direction
    private const int K_extra01  = S + 0x80;    // 28800
    private const int K_mgmax    = S + 0x90;    // 28816 masterGainMax (0 = aus)
    private const int K_startpos = S + 0xA0;    // 28832
    private const int K_morph    = S + 0xB0;    // 28848
    private const int K_srs      = S + 0xC0;    // 28864 adaptive pulsing
    private const int K_useEc    = S + 0xE0;    // 28896
    private const int K_brake    = S + 0x100;   // 28928
    private const int K_hours    = S + 0x120;   // 28960 Betriebssekunden
    private const int K_motorTo  = S + 0x130;   // 28976 (0 = aus)
    private const int K_extra02  = S + 0x140;   // 28992
    private const int K_simpleSd = S + 0x150;   // 29008

    /// <summary>Fehlende Keys lassen den Wert im Tab stehen.</summary>
    public static void Read(CBORObject obj, SetupTabViewModel s)
    {
        s.OnlineButtonType = ConfigCbor.GetInt(obj, K_onlineBt, s.OnlineButtonType);
        s.RgbLcd = ConfigCbor.GetInt(obj, K_rgblcd, s.RgbLcd ? 1 : 0) != 0;
        s.EmergencyMode = ConfigCbor.GetInt(obj, K_emerg, s.EmergencyMode);
        s.EmergencyNcCo = ConfigCbor.GetInt(obj, K_emergNc, s.EmergencyNcCo);
        s.ActuatorCheck = ConfigCbor.GetInt(obj, K_check, s.ActuatorCheck ? 1 : 0) != 0;
        s.EncoderDirection = ConfigCbor.GetInt(obj, K_encoder, s.EncoderDirection);
        s.Extra01 = ConfigCbor.GetInt(obj, K_extra01, s.Extra01);
        s.Extra02 = ConfigCbor.GetInt(obj, K_extra02, s.Extra02);
        if (obj.ContainsKey(K_mgmax))
        {
            decimal mg = ConfigCbor.GetDec(obj, K_mgmax, 0);
            s.MasterGainEnabled = mg > 0;
            if (mg > 0) s.MasterGainMax = mg;
        }
        s.StartOnlinePos = ConfigCbor.GetDec(obj, K_startpos, s.StartOnlinePos);
        s.MorphingSpeed = ConfigCbor.GetDec(obj, K_morph, s.MorphingSpeed);
        s.AdaptPulsing = ConfigCbor.GetInt(obj, K_srs, s.AdaptPulsing ? 1 : 0) != 0;
        s.UseEtherCat = ConfigCbor.GetInt(obj, K_useEc, s.UseEtherCat ? 1 : 0) != 0;
        s.BrakeDelay = ConfigCbor.GetDec(obj, K_brake, s.BrakeDelay);
        s.WorkSeconds = ConfigCbor.GetLong(obj, K_hours, s.WorkSeconds);
        if (obj.ContainsKey(K_motorTo))
        {
            decimal to = ConfigCbor.GetDec(obj, K_motorTo, 0);
            s.TimeoutEnabled = to > 0;
            if (to > 0) s.MotorTimeout = to;
        }
        s.SimpleShutdown = ConfigCbor.GetInt(obj, K_simpleSd, s.SimpleShutdown ? 1 : 0) != 0;
    }

    /// <summary>
    /// Betriebsstunden werden nur gelesen (Zaehler im Controller, Reset ueber den Setup-Befehl).
    /// Dezimalwerte werden auf int abgeschnitten.
    /// </summary>
    public static void Write(CBORObject obj, SetupTabViewModel s)
    {
        obj.Set(K_onlineBt, s.OnlineButtonType);
        obj.Set(K_rgblcd, s.RgbLcd ? 1 : 0);
        obj.Set(K_emerg, s.EmergencyMode);
        obj.Set(K_emergNc, s.EmergencyNcCo);
        obj.Set(K_check, s.ActuatorCheck ? 1 : 0);
        obj.Set(K_encoder, s.EncoderDirection);
        obj.Set(K_extra01, s.Extra01);
        obj.Set(K_extra02, s.Extra02);
        obj.Set(K_mgmax, s.MasterGainEnabled ? (int)s.MasterGainMax : 0);
        obj.Set(K_startpos, (int)s.StartOnlinePos);
        obj.Set(K_morph, (int)s.MorphingSpeed);
        obj.Set(K_srs, s.AdaptPulsing ? 1 : 0);
        obj.Set(K_useEc, s.UseEtherCat ? 1 : 0);
        obj.Set(K_brake, (int)s.BrakeDelay);
        obj.Set(K_motorTo, s.TimeoutEnabled ? (int)s.MotorTimeout : 0);
        obj.Set(K_simpleSd, s.SimpleShutdown ? 1 : 0);
    }
}
