/*
 * Maps up to eight actuator view models to and from a flat CBOR map whose integer keys are a
 * per-field base plus the axis index, so axis 3's encoder count sits at 0x10A0 + 3 = 0x10A3. Read
 * pulls values through the ConfigCbor helpers, which return a fallback when a key is absent. Where
 * a newer key is missing, Read falls back to legacy keys or to global keys. Write sets every
 * per-axis key, including the legacy belt, limitless and EC flags derived from the type and motor
 * type, so a reader of either key set gets the same result. Decimals travel as whole int32 values
 * in both directions.
 */
using Dashboard.ViewModels.Config;
using PeterO.Cbor;

namespace Dashboard.Config;

/// <summary>
/// Read/Write block of AxisConfig.
/// Sentinel type = -1: legacy device without type key.
/// </summary>
public static class ActuatorCbor
{
    private const int ACT = 0x1000;
    // servo_config_t
    private const int K_actnumber = 0x20;
    /// <summary>
    /// Write stores 1 for CW and 0 for CCW; Read turns 0 into CCW and any other value, or a missing
    /// key, into CW.
    /// </summary>
    private const int K_rotation = 0x1000;     // int positive=CW
    private const int K_parkenabled = 0x1020;
    private const int K_offset = 0x1040;
    private const int K_eltGear = 0x1060;
    private const int K_mechGear = 0x1080;
    private const int K_ppr = 0x10A0;
    private const int K_parkpos = 0x10C0;
    private const int K_lsLen = 0x10E0;
    private const int K_lsPitch = 0x1100;
    private const int K_linSafety = 0x1120;
    private const int K_rangefaktor = 0x1140;
    private const int K_limitless = 0x1160;
    private const int K_isBelt = 0x1180;
    private const int K_autohomeBelt = 0x11A0;
    private const int K_retreatBelt = 0x11C0;
    private const int K_input = 0x11E0;
    /// <summary>
    /// Sits only 0x10 past K_input, but with at most eight axes the input keys end at 0x11E7, so
    /// the two ranges do not overlap.
    /// </summary>
    private const int K_isEC = 0x11F0;
    private const int K_shutdownBackoff = 0x1C80;
    private const int K_homeOpp = 0x1CA0;
    private const int K_type = 0x1EA0;
    private const int K_motorType = 0x1F20;   // int: 0=pulse/dir 1=EC 2=PWM

    // rs_motor_params_t
    private const int K_p_maxTorque = 0x1200;
    private const int K_p_posTorq = 0x1220;
    private const int K_p_negTorq = 0x1240;
    private const int K_p_excDev = 0x1260;
    private const int K_p_follTo = 0x1280;
    private const int K_p_minPos = 0x12A0;
    private const int K_p_maxPos = 0x12C0;
    private const int K_p_maxSpeed = 0x12E0;
    private const int K_p_autotune = 0x1300;
    private const int K_p_stiff = 0x1320;
    private const int K_p_inertia = 0x1340;
    private const int K_p_dir = 0x13A0;
    private const int K_p_homeTorque = 0x13C0;
    /// <summary>
    /// Gain g of axis i lives at 0x1400 + 0x20 * g + i, so gain 2 of axis 3 is 0x1443. The order of
    /// EcMotorParamsVm.GainFieldNames decides which gain gets which slot, so reordering that array
    /// changes the wire mapping.
    /// </summary>
    private const int K_gainBase = 0x1400; // 0x1400 + 0x20 * gainIdx

    // PWM
    private const int K_servoActiveHigh = 0x1E80;     // per axis (global as fallback)
    /// <summary>
    /// A single key, not offset by axis. Read uses it as the default for every axis whose
    /// K_servoActiveHigh + i is absent.
    /// </summary>
    private const int K_servoGlobal = 0x70F0;         // global servoInterfaceActiveHigh
    private const int K_socket = 0x1EC0;
    private const int K_actuatorCheck = 0x1EE0;
    private const int K_pwmChannel = 0x1F00;
    /// <summary>
    /// Single global key that Read uses as the default for each missing K_actuatorCheck + i.
    /// </summary>
    private const int K_checkGlobal = 0x7050;         // global checkSensors

    // orientation / TCP tool coords / crank rocker
    private const int K_isKin = 0x1CC0;
    private const int K_crank = 0x1CE0;
    private const int K_rod = 0x1D00;
    private const int K_middle = 0x1D20;
    private const int K_half = 0x1D40;
    private const int K_mount = 0x1D60;
    private const int K_rev = 0x1D80;
    private const int K_standby = 0x1DA0;
    private const int K_baseX = 0x1DC0;
    private const int K_baseY = 0x1DE0;
    private const int K_baseZ = 0x1E00;
    private const int K_topX = 0x1E20;
    private const int K_topY = 0x1E40;
    private const int K_topZ = 0x1E60;
    // raw TCP tool angle
    private const int K_tilt = 0x1F20 + 0x20;

    /// <summary>
    /// SetCount runs before the loop, so Actuators already has the stored length (or keeps its own
    /// when the key is absent). The loop then fills at most the first eight entries.
    /// </summary>
    public static void Read(CBORObject obj, ActuatorTabViewModel tab)
    {
        // actnumber only (count); activeAxis is real UI state (not in the blob)
        tab.SetCount(ConfigCbor.GetInt(obj, K_actnumber, tab.Actuators.Count));
        foreach ((ActuatorVm a, int i) in tab.Actuators.Select((a, i) => (a, i)).Take(8))
        {
            // type sentinel = -1: legacy device without type key
            int ty = ConfigCbor.GetInt(obj, K_type + i, -1);
            ActuatorType actType;
            if (ty >= 0)
            {
                actType = (ActuatorType)ty;
            }
            else
            {
                // Legacy path: a set belt flag wins over the limitless flag, so a blob with both
                // gives Belt, and neither flag gives Rotating.
                actType = ConfigCbor.GetInt(obj, K_isBelt + i, 0) != 0 ? ActuatorType.Belt
                    : ConfigCbor.GetInt(obj, K_limitless + i, 0) != 0 ? ActuatorType.InfiniteLoop
                    : ActuatorType.Rotating;
            }
            // Find returns the first option when the number matches no enum value, so an unknown
            // stored type still yields a valid selection.
            a.ActType = EnumOptions.Find(ActuatorVm.ActTypeOptions, actType);
            int mt = ConfigCbor.GetInt(obj, K_motorType + i, -1);
            // A missing motor type is rebuilt from the legacy EC flag: nonzero gives 1, otherwise
            // 0.
            if (mt < 0)
            {
                mt = ConfigCbor.GetInt(obj, K_isEC + i, 0) != 0 ? 1 : 0;
            }
            // Clamping pins out-of-range numbers to the nearest end, so a stored 5 becomes 2.
            a.MotorType = EnumOptions.Find(ActuatorVm.MotorTypeOptions, (MotorType)Math.Clamp(mt, 0, 2));
            a.Direction = EnumOptions.Find(ActuatorVm.DirectionOptions,
                ConfigCbor.GetInt(obj, K_rotation + i, 1) == 0 ? RotationDirection.CCW : RotationDirection.CW);
            // GetDec reads the stored value as int32 and keeps a's current value when the key is
            // absent, so a missing numeric field leaves the UI value unchanged.
            a.EncoderCpr = ConfigCbor.GetDec(obj, K_ppr + i, a.EncoderCpr);
            a.ElectronicGear = ConfigCbor.GetDec(obj, K_eltGear + i, a.ElectronicGear);
            a.GearboxRatio = ConfigCbor.GetDec(obj, K_mechGear + i, a.GearboxRatio);
            a.LeadScrewLength = ConfigCbor.GetDec(obj, K_lsLen + i, a.LeadScrewLength);
            a.LeadScrewPitch = ConfigCbor.GetDec(obj, K_lsPitch + i, a.LeadScrewPitch);
            a.LinearSafety = ConfigCbor.GetDec(obj, K_linSafety + i, a.LinearSafety);
            a.RotationRange = ConfigCbor.GetDec(obj, K_rangefaktor + i, a.RotationRange);
            a.ParkPosition = ConfigCbor.GetDec(obj, K_parkpos + i, a.ParkPosition);
            a.HomingOffset = ConfigCbor.GetDec(obj, K_offset + i, a.HomingOffset);
            a.ShutdownBackoff = ConfigCbor.GetDec(obj, K_shutdownBackoff + i, a.ShutdownBackoff);
            a.BeltRelease = ConfigCbor.GetDec(obj, K_retreatBelt + i, a.BeltRelease);
            a.InputSlot = ConfigCbor.GetInt(obj, K_input + i, a.InputSlot);
            // Unlike the numeric fields, a missing boolean key resets its flag to false.
            // HomeOppositeRotation is the exception: it defaults to true.
            a.EnableParking = ConfigCbor.GetInt(obj, K_parkenabled + i, 0) != 0;
            a.HomeOppositeRotation = ConfigCbor.GetInt(obj, K_homeOpp + i, 1) != 0;
            a.BeltAutoHoming = ConfigCbor.GetInt(obj, K_autohomeBelt + i, 0) != 0;
            // global servoInterfaceActiveHigh is the fallback for a missing axis key
            int gServo = ConfigCbor.GetInt(obj, K_servoGlobal, 0);
            a.ServoActiveHigh = ConfigCbor.GetInt(obj, K_servoActiveHigh + i, gServo) != 0;
            // A missing socket key gives the axis index itself, so axis 2 defaults to socket 2.
            a.Socket = ConfigCbor.GetInt(obj, K_socket + i, i);
            // globaler checkSensors-Wert als Fallback fuer alle Achsen
            int gCheck = ConfigCbor.GetInt(obj, K_checkGlobal, 0);
            a.ActuatorCheck = ConfigCbor.GetInt(obj, K_actuatorCheck + i, gCheck) != 0;
            // Only a stored 1 selects Ch2; 0, a missing key or any other value selects Ch1.
            a.PwmChannel = EnumOptions.Find(
                ActuatorVm.PwmChannelOptions,
                ConfigCbor.GetInt(obj, K_pwmChannel + i, 0) == 1 ? PWMChannel.Ch2 : PWMChannel.Ch1);
            // EC-Motor-Params
            EcMotorParamsVm p = a.EcParams;
            // Each EC parameter keeps its current value when its key is missing. The string names
            // must be ones that EcMotorParamsVm.Get and Set accept.
            p.Set("maxTorque", ConfigCbor.GetDec(obj, K_p_maxTorque + i, p.Get("maxTorque")));
            p.Set("posTorqueLimit", ConfigCbor.GetDec(obj, K_p_posTorq + i, p.Get("posTorqueLimit")));
            p.Set("negTorqueLimit", ConfigCbor.GetDec(obj, K_p_negTorq + i, p.Get("negTorqueLimit")));
            p.Set("excessivePosDev", ConfigCbor.GetDec(obj, K_p_excDev + i, p.Get("excessivePosDev")));
            p.Set("follErrTimeout", ConfigCbor.GetDec(obj, K_p_follTo + i, p.Get("follErrTimeout")));
            p.Set("minPosLimit", ConfigCbor.GetDec(obj, K_p_minPos + i, p.Get("minPosLimit")));
            p.Set("maxPosLimit", ConfigCbor.GetDec(obj, K_p_maxPos + i, p.Get("maxPosLimit")));
            p.Set("maxSpeed", ConfigCbor.GetDec(obj, K_p_maxSpeed + i, p.Get("maxSpeed")));
            p.Set("autoTuneMode", ConfigCbor.GetDec(obj, K_p_autotune + i, p.Get("autoTuneMode")));
            p.Set("stiffnessLevel", ConfigCbor.GetDec(obj, K_p_stiff + i, p.Get("stiffnessLevel")));
            p.Set("inertiaLoad", ConfigCbor.GetDec(obj, K_p_inertia + i, p.Get("inertiaLoad")));
            p.Set("direction", ConfigCbor.GetDec(obj, K_p_dir + i, p.Get("direction")));
            p.Set("homeTorque", ConfigCbor.GetDec(obj, K_p_homeTorque + i, p.Get("homeTorque")));
            string[] gNames = EcMotorParamsVm.GainFieldNames;
            for (int g = 0; g < gNames.Length; g++)
            {
                p.Set(gNames[g], ConfigCbor.GetDec(obj, K_gainBase + (0x20 * g) + i, p.Get(gNames[g])));
            }
            a.IsKinematic = ConfigCbor.GetInt(obj, K_isKin + i, 0) != 0;
            a.MountAngle = ConfigCbor.GetDec(obj, K_mount + i, a.MountAngle);
            a.Reversed = ConfigCbor.GetInt(obj, K_rev + i, 0) != 0;
            a.StandbyAngle = ConfigCbor.GetDec(obj, K_standby + i, a.StandbyAngle);
            // Unlike its neighbours, a missing tilt key resets the angle to 0 instead of keeping
            // the current value.
            a.TiltAngle = ConfigCbor.GetDec(obj, K_tilt + i, 0m);
            a.BaseX = ConfigCbor.GetDec(obj, K_baseX + i, a.BaseX);
            a.BaseY = ConfigCbor.GetDec(obj, K_baseY + i, a.BaseY);
            a.BaseZ = ConfigCbor.GetDec(obj, K_baseZ + i, a.BaseZ);
            a.TopX = ConfigCbor.GetDec(obj, K_topX + i, a.TopX);
            a.TopY = ConfigCbor.GetDec(obj, K_topY + i, a.TopY);
            a.TopZ = ConfigCbor.GetDec(obj, K_topZ + i, a.TopZ);
            a.CrankLength = ConfigCbor.GetDec(obj, K_crank + i, a.CrankLength);
            a.RodLength = ConfigCbor.GetDec(obj, K_rod + i, a.RodLength);
            a.MiddlePos = ConfigCbor.GetDec(obj, K_middle + i, a.MiddlePos);
            a.HalfRange = ConfigCbor.GetDec(obj, K_half + i, a.HalfRange);
        }
    }

    /// <summary>
    /// Delegates to the list overload with the tab's actuators.
    /// </summary>
    public static void Write(CBORObject obj, ActuatorTabViewModel tab) => Write(obj, tab.Actuators);

    /// <summary>Same as above for a plain actuator list (RigView / coverage geometry).</summary>
    public static void Write(CBORObject obj, IReadOnlyList<ActuatorVm> actuators)
    {
        // actnumber only; activeAxis stays UI-local
        obj.Set(K_actnumber, actuators.Count);
        // The count written is the full list length, but per-axis keys are written for at most the
        // first eight actuators.
        foreach ((ActuatorVm a, int i) in actuators.Select((a, i) => (a, i)).Take(8))
        {
            ActuatorType t = a.ActType.Value;
            // The type number goes out together with the legacy flags below, so a reader without
            // K_type can still derive the type.
            obj.Set(K_type + i, (int)t);
            obj.Set(K_motorType + i, (int)a.MotorType.Value);
            // Belt and BeltTorque both set the legacy belt flag, so a legacy-path read of either
            // gives Belt.
            obj.Set(K_isBelt + i, (t is ActuatorType.Belt or ActuatorType.BeltTorque) ? 1 : 0);
            obj.Set(K_limitless + i, t == ActuatorType.InfiniteLoop ? 1 : 0);
            // The legacy EC flag is 1 only for EtherCAT, which mirrors Read turning a nonzero flag
            // into motor type 1.
            obj.Set(K_isEC + i, a.MotorType.Value == MotorType.EtherCAT ? 1 : 0);
            obj.Set(K_rotation + i, a.Direction.Value == RotationDirection.CW ? 1 : 0);
            // The explicit decimal-to-int cast truncates toward zero, so 12.7 goes out as 12 and
            // -3.9 as -3. Values beyond the int32 range throw OverflowException.
            obj.Set(K_ppr + i, (int)a.EncoderCpr);
            obj.Set(K_eltGear + i, (int)a.ElectronicGear);
            obj.Set(K_mechGear + i, (int)a.GearboxRatio);
            obj.Set(K_lsLen + i, (int)a.LeadScrewLength);
            obj.Set(K_lsPitch + i, (int)a.LeadScrewPitch);
            obj.Set(K_linSafety + i, (int)a.LinearSafety);
            obj.Set(K_rangefaktor + i, (int)a.RotationRange);
            obj.Set(K_parkpos + i, (int)a.ParkPosition);
            obj.Set(K_offset + i, (int)a.HomingOffset);
            obj.Set(K_shutdownBackoff + i, (int)a.ShutdownBackoff);
            obj.Set(K_retreatBelt + i, (int)a.BeltRelease);
            obj.Set(K_input + i, a.InputSlot);
            obj.Set(K_parkenabled + i, a.EnableParking ? 1 : 0);
            obj.Set(K_homeOpp + i, a.HomeOppositeRotation ? 1 : 0);
            obj.Set(K_autohomeBelt + i, a.BeltAutoHoming ? 1 : 0);
            // Only the per-axis key is written. The global fallback key that Read consults is left
            // as it already is in obj.
            obj.Set(K_servoActiveHigh + i, a.ServoActiveHigh ? 1 : 0);
            obj.Set(K_socket + i, a.Socket);
            obj.Set(K_actuatorCheck + i, a.ActuatorCheck ? 1 : 0);
            obj.Set(K_pwmChannel + i, a.PwmChannel.Value == PWMChannel.Ch2 ? 1 : 0);
            EcMotorParamsVm p = a.EcParams;
            obj.Set(K_p_maxTorque + i, (int)p.Get("maxTorque"));
            obj.Set(K_p_posTorq + i, (int)p.Get("posTorqueLimit"));
            obj.Set(K_p_negTorq + i, (int)p.Get("negTorqueLimit"));
            obj.Set(K_p_excDev + i, (int)p.Get("excessivePosDev"));
            obj.Set(K_p_follTo + i, (int)p.Get("follErrTimeout"));
            obj.Set(K_p_minPos + i, (int)p.Get("minPosLimit"));
            obj.Set(K_p_maxPos + i, (int)p.Get("maxPosLimit"));
            obj.Set(K_p_maxSpeed + i, (int)p.Get("maxSpeed"));
            obj.Set(K_p_autotune + i, (int)p.Get("autoTuneMode"));
            obj.Set(K_p_stiff + i, (int)p.Get("stiffnessLevel"));
            obj.Set(K_p_inertia + i, (int)p.Get("inertiaLoad"));
            obj.Set(K_p_dir + i, (int)p.Get("direction"));
            obj.Set(K_p_homeTorque + i, (int)p.Get("homeTorque"));
            string[] gNames = EcMotorParamsVm.GainFieldNames;
            for (int g = 0; g < gNames.Length; g++)
            {
                // Uses the same 0x1400 + 0x20 * g + i layout and name order as the Read loop.
                obj.Set(K_gainBase + (0x20 * g) + i, (int)p.Get(gNames[g]));
            }
            obj.Set(K_isKin + i, a.IsKinematic ? 1 : 0);
            obj.Set(K_mount + i, (int)a.MountAngle);
            obj.Set(K_rev + i, a.Reversed ? 1 : 0);
            obj.Set(K_standby + i, (int)a.StandbyAngle);
            // Truncated like the other angles, so a fractional tilt comes back from Read as its
            // whole-number part.
            obj.Set(K_tilt + i, (int)a.TiltAngle);
            obj.Set(K_baseX + i, (int)a.BaseX);
            obj.Set(K_baseY + i, (int)a.BaseY);
            obj.Set(K_baseZ + i, (int)a.BaseZ);
            obj.Set(K_topX + i, (int)a.TopX);
            obj.Set(K_topY + i, (int)a.TopY);
            obj.Set(K_topZ + i, (int)a.TopZ);
            obj.Set(K_crank + i, (int)a.CrankLength);
            obj.Set(K_rod + i, (int)a.RodLength);
            obj.Set(K_middle + i, (int)a.MiddlePos);
            obj.Set(K_half + i, (int)a.HalfRange);
        }
    }
}
