/*
 * Moves the three speed values and the lowpass and spike-filter settings between a CBOR map and
 * the dynamics tab. Each value sits under one fixed key, with no per-axis offset.
 */
using Dashboard.ViewModels.Config;
using PeterO.Cbor;

namespace Dashboard.Config;

/// <summary>
/// Dynamik-/Geschwindigkeits-/Filter-Block:
/// cal=Homing, low=Transition, high=Motion.
/// Filter: Type/Size (Lowpass), Spikefilter Window/Size/Smooth.
/// </summary>
public static class DynamicsCbor
{
    private const int K_cal = 0xB0;
    private const int K_low = 0xC0;
    private const int K_high = 0xD0;
    private const int FILT = 0x6000;
    private const int K_fType = 0x6020;
    private const int K_fSize = 0x6030;
    private const int K_spikeWindow = 0x6040;
    private const int K_spikeSize = 0x6050;
    private const int K_spikeSmooth = 0x6060;

    public static void Read(CBORObject obj, DynamicsTabViewModel d)
    {
        // A missing key keeps the tab's current value.
        d.HomingSpeed = ConfigCbor.GetDec(obj, K_cal, d.HomingSpeed);
        d.TransitionSpeed = ConfigCbor.GetDec(obj, K_low, d.TransitionSpeed);
        d.MotionSpeed = ConfigCbor.GetDec(obj, K_high, d.MotionSpeed);
        // The filter type index is clamped into the FilterTypes array. With three types, a stored
        // 7 becomes 2 and a negative value becomes 0.
        d.FilterTypeIndex = Math.Clamp(ConfigCbor.GetInt(obj, K_fType, d.FilterTypeIndex), 0, d.FilterTypes.Length - 1);
        d.LowpassSize = ConfigCbor.GetDec(obj, K_fSize, d.LowpassSize);
        d.SpikeWindow = ConfigCbor.GetDec(obj, K_spikeWindow, d.SpikeWindow);
        d.SpikeFilterSize = ConfigCbor.GetDec(obj, K_spikeSize, d.SpikeFilterSize);
        d.SpikeSmooth = ConfigCbor.GetDec(obj, K_spikeSmooth, d.SpikeSmooth);
    }

    public static void Write(CBORObject obj, DynamicsTabViewModel d)
    {
        // Decimal speeds and sizes are truncated toward zero by the int cast, and values beyond
        // the int32 range throw.
        obj.Set(K_cal, (int)d.HomingSpeed);
        obj.Set(K_low, (int)d.TransitionSpeed);
        obj.Set(K_high, (int)d.MotionSpeed);
        obj.Set(K_fType, d.FilterTypeIndex);
        obj.Set(K_fSize, (int)d.LowpassSize);
        obj.Set(K_spikeWindow, (int)d.SpikeWindow);
        obj.Set(K_spikeSize, (int)d.SpikeFilterSize);
        obj.Set(K_spikeSmooth, (int)d.SpikeSmooth);
    }
}
