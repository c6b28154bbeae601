using Dashboard.Services;
using Dashboard.ViewModels.Config;
using PeterO.Cbor;

namespace Dashboard.Config;

/// <summary>
/// LED section codec (0xC000 keys in the binary config): enable, WLED IP, brightness and name,
/// plus per-actuator LED ranges.
///
/// If the config has no 0xC000 key, Read leaves the tab values untouched.
/// </summary>
public static class WledCbor
{
    /// <summary>
    /// Same value as K_enable, so the presence of the enable key decides whether the LED section
    /// exists.
    /// </summary>
    private const int LED = 0xC000;
    private const int K_enable = 0xC000;
    private const int K_ip = 0xC010;
    private const int K_brightness = 0xC040;
    private const int K_name = 0xC080;
    private const int K_rngAct = 0xC100;     // 0xC100 + i: actuator id
    private const int K_rngStart = 0xC110;  // 0xC110 + i: first LED index
    private const int K_rngCount = 0xC120;   // 0xC120 + i: LED count
    private const int K_rngFlags = 0xC130;   // 0xC130 + i: bit0 = ZeroAtEnd
    private const int K_rngGap = 0xC140;     // 0xC140 + i: gap after the range

    private const int FlagZeroAtEnd = 1 << 0;

    public static void Read(CBORObject obj, WledTabViewModel w)
    {
        // no LED keys: the tab keeps its previous values
        if (!obj.ContainsKey(LED))
        {
            DebugLog.Instance.Write("[wled] config without 0xC000 keys (FW without LED strips or file without LED section) — tab keeps its values");
            return;
        }

        // Enable and IP fall back to off and 0 when their keys are missing, while brightness, name
        // and ranges keep the tab's current values.
        w.Enable = ConfigCbor.GetInt(obj, K_enable, 0) != 0;
        w.WledIp = WledTabViewModel.FormatIp(ConfigCbor.GetUInt(obj, K_ip, 0u));
        w.Brightness = ConfigCbor.GetInt(obj, K_brightness, w.Brightness);
        if (obj.ContainsKey(K_name) && obj[K_name].Type == CBORType.ByteString)
            w.WledName = WledDiscovery.NameFromBytes(obj[K_name].GetByteString(), 0, WledTabViewModel.NameMaxBytes);

        // At most 8 ranges, because the per-range keys step by 0x10, so a ninth index would reach
        // the next key block (0xC100 + 8 is still below 0xC110, but range i uses 0xC100+i through
        // 0xC140+i).
        for (int i = 0; i < w.Ranges.Count && i < WledTabViewModel.MaxRanges; i++)
        {
            var r = w.Ranges[i];
            r.Actuator = ConfigCbor.GetInt(obj, K_rngAct + i, r.Actuator);
            r.Start    = ConfigCbor.GetInt(obj, K_rngStart + i, r.Start);
            r.Leds     = ConfigCbor.GetInt(obj, K_rngCount + i, r.Leds);
            // A missing flags key clears ZeroAtEnd instead of keeping the old value.
            r.ZeroAtEnd = (ConfigCbor.GetInt(obj, K_rngFlags + i, 0) & FlagZeroAtEnd) != 0;
            r.Gap      = ConfigCbor.GetInt(obj, K_rngGap + i, r.Gap);
        }
    }

    /// <summary>
    /// Every LED key is always written, so a later Read of this object never takes the early-return
    /// path.
    /// </summary>
    public static void Write(CBORObject obj, WledTabViewModel w)
    {
        obj.Set(K_enable, w.Enable ? 1 : 0);
        obj.Set(K_ip, WledTabViewModel.ParseIp(w.WledIp));
        obj.Set(K_brightness, w.Brightness);
        // The name is stored as a fixed 32-byte byte string, matching the 32-byte read in Read.
        obj.Set(K_name, WledDiscovery.NameToBytes(w.WledName, WledTabViewModel.NameMaxBytes));

        for (int i = 0; i < w.Ranges.Count && i < WledTabViewModel.MaxRanges; i++)
        {
            var r = w.Ranges[i];
            obj.Set(K_rngAct + i, r.Actuator);
            obj.Set(K_rngStart + i, r.Start);
            obj.Set(K_rngCount + i, r.Leds);
            obj.Set(K_rngFlags + i, r.ZeroAtEnd ? FlagZeroAtEnd : 0);
            obj.Set(K_rngGap + i, r.Gap);
        }
    }
}
