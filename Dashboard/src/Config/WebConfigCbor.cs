/*
 * Converts the dashboard configuration object to and from a flat CBOR map. Its keys are fixed
 * integer addresses grouped into blocks for rig geometry, speed and filter settings, setup flags,
 * network, per-actuator records, collision shapes and an LED strip. ToCbor walks each section and
 * writes one key per value, adding the actuator, box or range index to a block's base address.
 * FromCbor reads the same addresses back through small helpers that give a default for any absent
 * key. The two directions share only these constants, so a key moved on one side must move on the
 * other. The network and collision sections may be skipped on write but are always rebuilt on
 * read.
 */
using System;
using System.Collections.Generic;
using System.Net;
using PeterO.Cbor;
using Dashboard.Services;
using Dashboard.ViewModels.Config;

namespace Dashboard.Config
{
    /// <summary>
    /// Konvertiert zwischen der GUI-Konfiguration und der CBOR-Datei.
    /// </summary>
    public static class WebConfigCbor
    {
        // ---- feste Adressen ----------------------------------------------
        private const int K_schema = 8;
        private const int K_DOFsystem = 16;
        private const int K_actnumber = 32;

        /// <summary>
        /// K_cal, K_low and K_high are single values taken from WebSpeed. They sit below the
        /// actuator block at 0x1000, and no index is added to them.
        /// </summary>
        private const int K_cal  = 176;
        private const int K_low  = 192;
        private const int K_high = 208;

        /// <summary>
        /// Rig geometry block. Each key here holds one value, except K_crankAngle and K_reversedR,
        /// which take an index 0..5 added to the base. The 0x10 gap to the next key leaves room for
        /// those six.
        /// </summary>
        private const int RIG = 0x3000;   // 12288
        private const int K_l3 = RIG + 0x10;
        private const int K_l4 = RIG + 0x20;
        private const int K_l1 = RIG + 0x30;
        private const int K_l2 = RIG + 0x40;
        private const int K_standbyR = RIG + 0x50;
        private const int K_cJoint   = RIG + 0x60;
        private const int K_crankR   = RIG + 0x70;
        private const int K_crankAngle = RIG + 0x80;    // +i (i=0..5)
        private const int K_reversedR  = RIG + 0x90;    // +i

        private const int K_tlAxis = RIG + 0xA0;
        private const int K_tlFfx = RIG + 0xB0, K_tlFfy = RIG + 0xC0;
        private const int K_tlFmx = RIG + 0xD0, K_tlFmy = RIG + 0xE0;
        private const int K_tlRfx = RIG + 0xF0, K_tlRfy = RIG + 0x100;
        private const int K_tlRmx = RIG + 0x110, K_tlRmy = RIG + 0x120;
        private const int K_surgeFx = RIG + 0x130, K_surgeFy = RIG + 0x140;
        private const int K_surgeMx = RIG + 0x150, K_surgeMy = RIG + 0x160;
        private const int K_xy = RIG + 0x170;
        /// <summary>
        /// K_corX, K_corY and K_corZ are the three older correction keys. ToCbor does not write
        /// them, and FromCbor reads them only when the matching per-axis key is absent.
        /// </summary>
        private const int K_corX = RIG + 0x180, K_corY = RIG + 0x190, K_corZ = RIG + 0x1A0;
        /// <summary>
        /// Per-axis correction keys. Pitch uses Y and Z, roll uses X and Z, and yaw uses X and Y.
        /// Each key's letter matches the older key it falls back to on read: Y is surge or forward,
        /// Z is heave or up, and X is sway or side.
        /// </summary>
        private const int K_corPitchY = RIG + 0x1D0, K_corPitchZ = RIG + 0x1E0;
        private const int K_corRollX  = RIG + 0x1F0, K_corRollZ  = RIG + 0x200;
        private const int K_corYawX   = RIG + 0x210, K_corYawY   = RIG + 0x220;

        /// <summary>
        /// Filter block. Its values are written from WebSpeed, so filter settings travel with the
        /// speed section even though they have their own address range.
        /// </summary>
        private const int FILT     = 0x6000; // 24576
        private const int K_fType  = FILT + 0x20;   // 24608
        private const int K_fSize  = FILT + 0x30;   // 24624
        private const int K_spikeWindow = FILT + 0x40; // 24640
        private const int K_spikeSize   = FILT + 0x50; // 24656
        private const int K_spikeSmooth = FILT + 0x60; // 24672

        /// <summary>
        /// Setup block, where each key holds one WebSetup value. Addresses such as S+0x70, S+0xD0
        /// and S+0x110 have no key here, so FromCbor ignores anything a map holds at them.
        /// </summary>
        private const int S        = 0x7000; // 28672
        private const int K_onlineBt = S + 0x10;    // 28688
        private const int K_rgblcd   = S + 0x20;    // 28704
        private const int K_emerg    = S + 0x30;    // 28720
        private const int K_emergNc  = S + 0x40;    // 28736
        private const int K_check    = S + 0x50;    // 28752
        private const int K_encoder  = S + 0x60;    // 28768
        private const int K_extra01  = S + 0x80;    // 28800
        private const int K_mgmax    = S + 0x90;    // 28816
        private const int K_startpos = S + 0xA0;    // 28832
        private const int K_morph    = S + 0xB0;    // 28848
        private const int K_srs      = S + 0xC0;    // 28864
        private const int K_useEc    = S + 0xE0;    // 28896
        private const int K_servoHigh = S + 0xF0;   // 28912
        private const int K_brake    = S + 0x100;   // 28928
        private const int K_hours    = S + 0x120;   // 28960
        private const int K_motorTo  = S + 0x130;   // 28976
        private const int K_extra02  = S + 0x140;   // 28992
        private const int K_simpleSd = S + 0x150;   // 29008

        /// <summary>
        /// Network block. The IP-valued keys hold a 32-bit unsigned integer with the first octet in
        /// the lowest byte. FromIp produces that form and ToIp decodes it.
        /// </summary>
        private const int NET     = 0x9000;  // 36864
        private const int K_dhcp  = NET + 0x10;     // 36880
        private const int K_ip    = NET + 0x20;     // 36896
        private const int K_gw    = NET + 0x30;     // 36912
        private const int K_mask  = NET + 0x40;     // 36928
        private const int K_dns   = NET + 0x50;     // 36944
        private const int K_mcip  = NET + 0x60;     // 36960
        private const int K_mcport= NET + 0x70;     // 36976
        private const int K_udp   = NET + 0x80;     // 36992

        // ---- Actuator-Records (i = 0..7) ---------------------------------
        private const int ACT         = 0x1000; // 4096
        /// <summary>
        /// Each actuator key is a base plus the actuator index 0..7, so any two bases must stay at
        /// least 8 apart. The closest pair, K_input and K_isEC, are 0x10 apart. The bases are not
        /// listed in ascending order, so check the numeric values before adding a new one.
        /// </summary>
        private const int K_rotation    = ACT + 0x0;
        private const int K_parkenabled = ACT + 0x20;
        private const int K_offset      = ACT + 0x40;
        private const int K_eltGear     = ACT + 0x60;
        private const int K_mechGear    = ACT + 0x80;
        private const int K_ppr         = ACT + 0xA0;
        private const int K_parkpos     = ACT + 0xC0;
        private const int K_lsLen       = ACT + 0xE0;
        private const int K_lsPitch     = ACT + 0x100;
        private const int K_linSafety   = ACT + 0x120;
        private const int K_rangefaktor = ACT + 0x140;
        private const int K_limitless   = ACT + 0x160;
        private const int K_isBelt      = ACT + 0x180;
        private const int K_autohomeBelt= ACT + 0x1A0;
        private const int K_retreatBelt = ACT + 0x1C0;
        private const int K_input       = ACT + 0x1E0;
        private const int K_isEC        = ACT + 0x1F0;
        private const int K_shutdownBackoff = ACT + 0xC80; // 7296
        private const int K_homeOpp     = ACT + 0xCA0; // 7328
        private const int K_type        = ACT + 0xEA0; // 7840
        private const int K_motorType   = ACT + 0xF20; // 7968
        private const int K_pMaxTorque  = ACT + 0x200; // 4608
        private const int K_pPosTorq    = ACT + 0x220; // 4640
        private const int K_pNegTorq    = ACT + 0x240; // 4672
        private const int K_pExcDev     = ACT + 0x260; // 4704
        private const int K_pFollTo     = ACT + 0x280; // 4736
        private const int K_pMinPos     = ACT + 0x2A0; // 4768
        private const int K_pMaxPos     = ACT + 0x2C0; // 4800
        private const int K_pMaxSpeed   = ACT + 0x2E0; // 4832
        private const int K_pAutotune   = ACT + 0x300; // 4864
        private const int K_pStiff      = ACT + 0x320; // 4896
        private const int K_pInertia    = ACT + 0x340; // 4928
        private const int K_pDir        = ACT + 0x3A0; // 5024
        private const int K_pHomeTorque = ACT + 0x3C0; // 5056
        private const int K_isKin       = ACT + 0xCC0; // 7360
        private const int K_crank       = ACT + 0xCE0; // 7392
        private const int K_rod         = ACT + 0xD00; // 7424
        private const int K_middle      = ACT + 0xD20; // 7456
        private const int K_half        = ACT + 0xD40; // 7488
        private const int K_mount       = ACT + 0xD60; // 7520
        private const int K_rev         = ACT + 0xD80; // 7552
        private const int K_standby     = ACT + 0xDA0; // 7584
        private const int K_baseX       = ACT + 0xDC0; // 7616
        private const int K_baseY       = ACT + 0xDE0; // 7648
        private const int K_baseZ       = ACT + 0xE00; // 7680
        private const int K_topX        = ACT + 0xE20; // 7712
        private const int K_topY        = ACT + 0xE40; // 7744
        private const int K_topZ        = ACT + 0xE60; // 7776
        private const int K_tilt        = ACT + 0xF40; // 8000
        private const int K_servoActiveHigh = ACT + 0xE80; // 7808
        /// <summary>
        /// K_gainBase is absolute rather than ACT-relative, and it starts a strided table where
        /// gain g of actuator i sits at K_gainBase + 32*g + i. That leaves room for 68 gain names
        /// before the strided keys reach K_shutdownBackoff at 0x1C80 (7296).
        /// </summary>
        private const int K_gainBase    = 0x1400;      // 5120
        private const int K_socket      = ACT + 0xEC0; // 7872
        private const int K_actuatorCheck = ACT + 0xEE0; // 7904
        private const int K_pwmChannel  = ACT + 0xF00; // 7936

        // ---- Collision-Block ab 45056 ------------------------------------
        private const int COLL = 0xB000;             // 45056
        /// <summary>
        /// Collision block. K_collEnable is one global flag. The next seven bases take an actuator
        /// index 0..7, and the K_collBox bases take a box index.
        /// </summary>
        private const int K_collEnable     = COLL + 0x0;
        private const int K_collActEnable  = COLL + 0x10; // 45072
        private const int K_collRadius     = COLL + 0x20; // 45088
        private const int K_collJointEnable= COLL + 0x30; // 45104
        private const int K_collConeBase   = COLL + 0x40; // 45120
        private const int K_collConeTop    = COLL + 0x50; // 45136
        private const int K_collAxisBase   = COLL + 0x60; // 45152
        private const int K_collAxisTop    = COLL + 0x70; // 45168
        private const int K_collBoxEnable  = COLL + 0x80; // 45184 (+2)
        private const int K_collBoxCx      = COLL + 0x90; // +2
        private const int K_collBoxCy      = COLL + 0xA0; // +2
        private const int K_collBoxCz      = COLL + 0xB0; // +2
        private const int K_collBoxHx      = COLL + 0xC0; // +2
        private const int K_collBoxHy      = COLL + 0xD0; // +2
        private const int K_collBoxHz      = COLL + 0xE0; // +2
        private const int K_collBoxYaw     = COLL + 0xF0; // +2

        // ---- LED-Streifen / WLED ab 49152 --------------------------------
        private const int LED = 0xC000;             // 49152
        /// <summary>
        /// LED block. K_ledEnable is the same address as the block base LED, which FromCbor uses as
        /// the marker that the block exists. The range bases take a range index 0..7.
        /// </summary>
        private const int K_ledEnable   = LED + 0x0;
        private const int K_ledIp       = LED + 0x10;     // 4 IP-Bytes (LE)
        private const int K_ledBrightness = LED + 0x40;
        private const int K_ledName     = LED + 0x80;
        private const int K_ledRngAct   = LED + 0x100;    // +r (r=0..7)
        private const int K_ledRngStart = LED + 0x110;
        private const int K_ledRngCount = LED + 0x120;
        private const int K_ledRngFlags = LED + 0x130;
        private const int K_ledRngGap   = LED + 0x140;

        /// <summary>
        /// Builds a new CBOR map from web. Rig, Speed, Setup, Actuators and each actuator's
        /// EcParams are dereferenced without checks, so they must be non-null. Network, Collision
        /// and LedStrip may be null, and a null one leaves its whole block out. Nullable fields
        /// either skip their key or fall back to a written default, as noted at each line.
        /// </summary>
        public static CBORObject ToCbor(WebConfigFile web)
        {
            var map = CBORObject.NewMap();
            var rig = web.Rig;
            var speed = web.Speed;
            var setup = web.Setup;
            var net = web.Network;

            // A schema version of zero or less is left out of the map, and FromCbor then reads it
            // back as 0.
            if (rig.CborSchemaVersion > 0) map.Set(K_schema, rig.CborSchemaVersion);
            // DOFSystem is always written, and FromCbor also copies it into every actuator's
            // RigType.
            map.Set(K_DOFsystem, rig.DOFSystem);
            // An ActuatorCount of zero or less falls back to the array length. FromCbor assumes 6
            // when this key is missing.
            map.Set(K_actnumber, rig.ActuatorCount > 0 ? rig.ActuatorCount : web.Actuators.Length);

            // The platform and base lengths are always written, even when the kinematic branch
            // below drops the crank keys.
            map.Set(K_l1, rig.Platt_L1); map.Set(K_l2, rig.Platt_L2);
            map.Set(K_l3, rig.Base_L3);  map.Set(K_l4, rig.Base_L4);

            // StandbyR/Cjoint/Crank/crankAngle/reversed: nur schreiben, wenn
            // kein Aktuator kinematisch ist.
            bool anyKinematic = false;
            // A single actuator with IsKinematic set is enough to drop all rig-level crank keys.
            // FromCbor then reads those keys back as 0.
            foreach (var p in web.Actuators) if (p.IsKinematic != 0) { anyKinematic = true; break; }
            if (!anyKinematic)
            {
                map.Set(K_standbyR, rig.CrankStandbye);
                map.Set(K_cJoint, rig.CJoint);
                map.Set(K_crankR, rig.Crank);
                // Only the first six crank angles and reversed flags are stored. Shorter arrays
                // leave the missing indices unwritten, and those read back as 0.
                for (int i = 0; i < 6; i++)
                {
                    if (i < rig.CrankAngle.Length) map.Set(K_crankAngle + i, rig.CrankAngle[i]);
                    if (i < rig.Reversed.Length) map.Set(K_reversedR + i, rig.Reversed[i]);
                }
            }

            // The tilt and surge linkage points and the XY orientation are written whatever the
            // actuator types are.
            map.Set(K_tlAxis, rig.TlAxisInY);
            map.Set(K_tlFfx, rig.TlFrontFixX); map.Set(K_tlFfy, rig.TlFrontFixY);
            map.Set(K_tlFmx, rig.TlFrontMovX); map.Set(K_tlFmy, rig.TlFrontMovY);
            map.Set(K_tlRfx, rig.TlRearFixX); map.Set(K_tlRfy, rig.TlRearFixY);
            map.Set(K_tlRmx, rig.TlRearMovX); map.Set(K_tlRmy, rig.TlRearMovY);
            map.Set(K_surgeFx, rig.SurgeFixX); map.Set(K_surgeFy, rig.SurgeFixY);
            map.Set(K_surgeMx, rig.SurgeMovX); map.Set(K_surgeMy, rig.SurgeMovY);
            map.Set(K_xy, rig.XyOrientation);
            // Pro-Achse-Korrektur (Pitch/Roll/Yaw x Sway/Heave/Surge) mit
            // Fallback: ohne Pro-Achse-Werte werden die bisherigen 3
            // Achswerte geschrieben.
            bool perAxis = rig.HasPerAxisCor;
            // The older values are nullable. A null becomes 0 instead of leaving a key out, so
            // every per-axis key is always present and FromCbor never falls back to K_corX..K_corZ
            // for files written here.
            int swayFallback  = rig.CorXSway  ?? 0;
            int surgeFallback = rig.CorYSurge ?? 0;
            int heaveFallback = rig.CorZHeave ?? 0;
            // Example without per-axis values: CorXSway=3, CorYSurge=5 and CorZHeave=7 give
            // pitchY=5, pitchZ=7, rollX=3, rollZ=7, yawX=3 and yawY=5. Each older value is reused
            // for every per-axis key that shares its axis letter.
            map.Set(K_corPitchY, perAxis ? (rig.CorPitchFwd ?? 0) : surgeFallback);
            map.Set(K_corPitchZ, perAxis ? (rig.CorPitchUp   ?? 0) : heaveFallback);
            map.Set(K_corRollX,  perAxis ? (rig.CorRollSide  ?? 0) : swayFallback);
            map.Set(K_corRollZ,  perAxis ? (rig.CorRollUp   ?? 0) : heaveFallback);
            map.Set(K_corYawX,   perAxis ? (rig.CorYawSide ?? 0) : swayFallback);
            map.Set(K_corYawY,   perAxis ? (rig.CorYawFwd  ?? 0) : surgeFallback);

            // Speed and filter values come from the same WebSpeed object. Speed.InputAssign is not
            // stored; it only feeds LegacyInput for actuators without an InputSlot.
            map.Set(K_cal, speed.CalSpeed); map.Set(K_low, speed.LowSpeed); map.Set(K_high, speed.HighSpeed);
            map.Set(K_fType, speed.FilterType); map.Set(K_fSize, speed.FilterSize);
            map.Set(K_spikeWindow, speed.SpikeWindow); map.Set(K_spikeSize, speed.SpikeStrength); map.Set(K_spikeSmooth, speed.SpikeSmooth);

            // Setup values are written as they are. MasterGain is not among them, so FromCbor
            // cannot restore it and sets it to 1.0.
            map.Set(K_emerg, setup.EmergencyMode); map.Set(K_emergNc, setup.EmergencyNc);
            map.Set(K_extra01, setup.Extra01); map.Set(K_extra02, setup.Extra02);
            map.Set(K_brake, setup.BrakeDelay); map.Set(K_startpos, setup.StartPos);
            map.Set(K_morph, setup.TransitionSpeed);
            map.Set(K_mgmax, setup.MasterGainMax);
            map.Set(K_servoHigh, setup.ServoActiveHigh);
            map.Set(K_motorTo, setup.MotorTimeout); map.Set(K_srs, setup.Srs);
            map.Set(K_encoder, setup.Encoder); map.Set(K_check, setup.ActuatorCheck);
            map.Set(K_onlineBt, setup.OnlineBt); map.Set(K_rgblcd, setup.RgbLcd);
            map.Set(K_useEc, setup.EtherCat); map.Set(K_hours, setup.WorkhourValue);
            map.Set(K_simpleSd, setup.SimpleShutdown);

            // Netzwerk — nur wenn web.Network belegt ist (ein Werks-Preset laesst das Netz des Boards).
            if (net != null)
            {
                map.Set(K_dhcp, net.DhcpEnabled);
                // Blank or unparseable addresses encode as 0, which FromCbor turns into 0.0.0.0. A
                // null Network writes none of these keys, yet FromCbor still builds a Network
                // object filled with zeros.
                map.Set(K_ip, FromIp(net.Ip)); map.Set(K_gw, FromIp(net.Gateway));
                map.Set(K_mask, FromIp(net.Netmask)); map.Set(K_dns, FromIp(net.Dns));
                map.Set(K_mcip, FromIp(net.MulticastIp));
                map.Set(K_mcport, net.MulticastPort); map.Set(K_udp, net.UdpPort);
            }

            // Records are keyed by each actuator's own ActIndex, not its position in the array,
            // while FromCbor numbers actuators 0..count-1. A gap in the written indices therefore
            // reads back as an actuator with all default values. Records at an index not below the
            // stored count are written but never read.
            foreach (var a in web.Actuators)
            {
                // Per-actuator keys are base + ActIndex, and record bases sit at least 0x10 apart.
                // Only indices 0..7 fit without running into the next record, so other indices are
                // skipped silently. Duplicate indices overwrite each other, and the last one wins.
                int i = a.ActIndex;
                if (i < 0 || i >= 8) continue;
                // A null ActType or MotorType leaves the key out, and FromCbor then reads it as 0.
                if (a.ActType != null) map.Set(K_type + i, a.ActType.Value);
                if (a.MotorType != null) map.Set(K_motorType + i, a.MotorType.Value);
                map.Set(K_isBelt + i, a.Belt);
                map.Set(K_limitless + i, a.InfiniteLoop);
                map.Set(K_isEC + i, a.IsEthercat);
                map.Set(K_rotation + i, a.Direction);
                map.Set(K_ppr + i, a.EncoderCpr);
                map.Set(K_eltGear + i, a.GearPn98);
                map.Set(K_mechGear + i, a.GearboxRatio);
                map.Set(K_lsLen + i, a.LsLength);
                map.Set(K_lsPitch + i, a.LsPitch);
                map.Set(K_linSafety + i, a.LsSafety);
                map.Set(K_rangefaktor + i, a.RotRange);
                map.Set(K_parkpos + i, a.ParkPosition);
                map.Set(K_offset + i, a.ActuatorOffset);
                map.Set(K_shutdownBackoff + i, a.ShutdownBackoff);
                map.Set(K_retreatBelt + i, a.BeltRetreat);
                // Without an InputSlot, the old Speed.InputAssign entry is used. If that is also
                // missing, 0 is written.
                map.Set(K_input + i, a.InputSlot ?? LegacyInput(speed, i));
                map.Set(K_parkenabled + i, a.ParkEnable);
                map.Set(K_homeOpp + i, a.HomeOppositeRotation);
                map.Set(K_autohomeBelt + i, a.BeltAutohome);

                // EC-Motor-Direktparameter — immer schreiben.
                var ecParams = a.EcParams;
                // EcParams is written for every actuator, whether it uses EtherCAT or not. A null
                // EcParams would throw here.
                map.Set(K_pMaxTorque + i, ecParams.MaxTorque);
                map.Set(K_pPosTorq + i, ecParams.PosTorqueLimit);
                map.Set(K_pNegTorq + i, ecParams.NegTorqueLimit);
                // The cast to int keeps only the low 32 bits.
                map.Set(K_pExcDev + i, (int)ecParams.ExcessivePosDev);
                map.Set(K_pFollTo + i, ecParams.FollErrTimeout);
                map.Set(K_pMinPos + i, ecParams.MinPosLimit);
                map.Set(K_pMaxPos + i, ecParams.MaxPosLimit);
                // The cast to int keeps only the low 32 bits.
                map.Set(K_pMaxSpeed + i, (int)ecParams.MaxSpeed);
                map.Set(K_pAutotune + i, ecParams.AutoTuneMode);
                map.Set(K_pStiff + i, ecParams.StiffnessLevel);
                map.Set(K_pInertia + i, ecParams.InertiaLoad);
                map.Set(K_pDir + i, ecParams.Direction);
                map.Set(K_pHomeTorque + i, ecParams.HomeTorque);

                // These two keys are left out when null and read back as 0, so a null does not
                // survive a round trip.
                if (a.ServoActiveHigh != null) map.Set(K_servoActiveHigh + i, a.ServoActiveHigh.Value);
                if (a.ActuatorCheck != null) map.Set(K_actuatorCheck + i, a.ActuatorCheck.Value);
                // A missing Socket defaults to the actuator's own index, which matches the read
                // default.
                map.Set(K_socket + i, a.Socket ?? i);
                // A null PwmChannel is written as 0, the same value FromCbor uses for a missing
                // key.
                map.Set(K_pwmChannel + i, a.PwmChannel ?? 0);

                // A null EcGains writes no gain keys, and ReadGains then fills every gain with 0,
                // so the dictionary comes back non-null.
                if (a.EcGains != null)
                {
                    // Gain g of actuator i goes to 0x1400 + 32*g + i. For example, g=2 and i=3
                    // gives 5120+64+3 = 5187. The order of GainFieldNames fixes the key for each
                    // gain, so reordering that list would remap stored gains.
                    var names = EcMotorParamsVm.GainFieldNames;
                    for (int g = 0; g < names.Length; g++)
                    {
                        // Gains missing from the dictionary are left out. FromCbor reads them as
                        // 0.
                        if (a.EcGains.TryGetValue(names[g], out int v)) map.Set(K_gainBase + 32 * g + i, v);
                    }
                }

                // Kinematik/Mechanik-Records — immer schreiben.
                map.Set(K_isKin + i, a.IsKinematic);
                // Kinematic fields are stored for every actuator regardless of IsKinematic, unlike
                // the rig-level crank keys above.
                map.Set(K_crank + i, a.CrankLength);
                map.Set(K_rod + i, a.RodLength);
                map.Set(K_middle + i, a.MiddlePos);
                map.Set(K_half + i, a.HalfRange);
                map.Set(K_mount + i, a.MountAngle);
                map.Set(K_rev + i, a.Reversed);
                map.Set(K_standby + i, a.StandbyAngle);
                map.Set(K_tilt + i, a.TiltAngle);
                map.Set(K_baseX + i, a.BaseX);
                map.Set(K_baseY + i, a.BaseY);
                map.Set(K_baseZ + i, a.BaseZ);
                map.Set(K_topX + i, a.TopX);
                map.Set(K_topY + i, a.TopY);
                map.Set(K_topZ + i, a.TopZ);

                // Crash-Protection-Kapsel + Kugelgelenk-Limit: nur gesetzte
                // Werte schreiben.
                if (a.CollActEnable.HasValue)     map.Set(K_collActEnable + i, a.CollActEnable.Value);
                // A null value writes nothing, and on read the key falls back to 0.
                if (a.CollRadius.HasValue)        map.Set(K_collRadius + i, a.CollRadius.Value);
                if (a.JointLimitEnable.HasValue)  map.Set(K_collJointEnable + i, a.JointLimitEnable.Value);
                if (a.JointConeBase.HasValue)     map.Set(K_collConeBase + i, a.JointConeBase.Value);
                if (a.JointConeTop.HasValue)      map.Set(K_collConeTop + i, a.JointConeTop.Value);
                if (a.JointAxisBase.HasValue)     map.Set(K_collAxisBase + i, a.JointAxisBase.Value);
                if (a.JointAxisTop.HasValue)      map.Set(K_collAxisTop + i, a.JointAxisTop.Value);
            }

            // Collision-Block — nur wenn web.Collision belegt ist.
            var coll = web.Collision;
            // When Collision is null, no collision key is written. FromCbor still always builds a
            // collision object, so after a round trip the value is a disabled, all-zero block
            // instead of null.
            if (coll != null)
            {
                // coll.Boxes is dereferenced without a check, so a non-null Collision needs a
                // non-null Boxes array.
                map.Set(K_collEnable, coll.Enable);
                // Only two boxes have key slots, at +0 and +1. Any further boxes are dropped.
                for (int b = 0; b < coll.Boxes.Length && b < CollisionTabViewModel.MaxBoxes; b++)
                {
                    var bx = coll.Boxes[b];
                    // Each box field goes to its own base plus the box index b. For example, box
                    // 1's Cx is at COLL+0x90+1 = 45056+144+1 = 45201.
                    map.Set(K_collBoxEnable + b, bx.Enable);
                    map.Set(K_collBoxCx + b, bx.Cx);
                    map.Set(K_collBoxCy + b, bx.Cy);
                    map.Set(K_collBoxCz + b, bx.Cz);
                    map.Set(K_collBoxHx + b, bx.Hx);
                    map.Set(K_collBoxHy + b, bx.Hy);
                    map.Set(K_collBoxHz + b, bx.Hz);
                    map.Set(K_collBoxYaw + b, bx.Yaw);
                }
            }

            // LED-Streifen / WLED-Block — nur wenn web.LedStrip belegt ist.
            var led = web.LedStrip;
            // K_ledEnable equals LED, and that key is what FromCbor checks to decide whether the
            // LED block exists. If it were not written, the whole LED block would be lost on read.
            if (led != null)
            {
                // led.Ranges is dereferenced without a check in the loop below, so a non-null
                // LedStrip needs a non-null Ranges array.
                map.Set(K_ledEnable, led.Enable);
                // The address text is converted by WledTabViewModel.ParseIp and read back through
                // GU and FormatIp, so those two must agree on the byte order.
                map.Set(K_ledIp, WledTabViewModel.ParseIp(led.WledIp));
                map.Set(K_ledBrightness, led.Brightness);
                // The name is stored in 32 bytes, matching the length read back in FromCbor.
                map.Set(K_ledName, WledDiscovery.NameToBytes(led.WledName, WledTabViewModel.NameMaxBytes));
                // At most eight ranges are stored, one per key offset 0..7.
                for (int r = 0; r < led.Ranges.Length && r < WledTabViewModel.MaxRanges; r++)
                {
                    var rg = led.Ranges[r];
                    // Range r's fields sit at base + r. For example, range 2's Start is at
                    // LED+0x110+2 = 49152+272+2 = 49426.
                    map.Set(K_ledRngAct + r, rg.Actuator);
                    map.Set(K_ledRngStart + r, rg.Start);
                    map.Set(K_ledRngCount + r, rg.Leds);
                    // Only bit 0 of the flags carries ZeroAtEnd. Any non-zero value becomes 1.
                    map.Set(K_ledRngFlags + r, rg.ZeroAtEnd != 0 ? 1 : 0);
                    map.Set(K_ledRngGap + r, rg.Gap);
                }
            }

            return map;
        }

        /// <summary>
        /// Rebuilds a WebConfigFile from a map, reading every field through G, GD or GU so that a
        /// missing key gives that field's default instead of failing. Rig, Speed, Setup, Network
        /// and Collision are always created. LedStrip is created only when the LED marker key is
        /// present, so an absent block stays null.
        /// </summary>
        public static WebConfigFile FromCbor(CBORObject o)
        {
            // A missing actuator count means 6. Actuator records are read for at most 8 of them.
            int actuatorCount = G(o, K_actnumber, 6);
            var w = new WebConfigFile();
            // ActuatorCount keeps the stored value even above 8, while the actuator list below
            // stops at 8. Per-axis corrections are read as doubles through GD and the older
            // fallback keys as ints through G. A file holding both uses only the per-axis value.
            w.Rig = new WebRig
            {
                CborSchemaVersion = G(o, K_schema, 0),
                DOFSystem = G(o, K_DOFsystem, 0),
                ActuatorCount = actuatorCount,
                Platt_L1 = G(o, K_l1, 0), Platt_L2 = G(o, K_l2, 0),
                Base_L3 = G(o, K_l3, 0), Base_L4 = G(o, K_l4, 0),
                Crank = G(o, K_crankR, 0), CJoint = G(o, K_cJoint, 0), CrankStandbye = G(o, K_standbyR, 0),
                TlAxisInY = G(o, K_tlAxis, 0),
                TlFrontFixX = G(o, K_tlFfx, 0), TlFrontFixY = G(o, K_tlFfy, 0),
                TlFrontMovX = G(o, K_tlFmx, 0), TlFrontMovY = G(o, K_tlFmy, 0),
                TlRearFixX = G(o, K_tlRfx, 0), TlRearFixY = G(o, K_tlRfy, 0),
                TlRearMovX = G(o, K_tlRmx, 0), TlRearMovY = G(o, K_tlRmy, 0),
                SurgeFixX = G(o, K_surgeFx, 0), SurgeFixY = G(o, K_surgeFy, 0),
                SurgeMovX = G(o, K_surgeMx, 0), SurgeMovY = G(o, K_surgeMy, 0),
                XyOrientation = G(o, K_xy, 0),
                // Pro-Achse-Korrektur. Alte CBORs ohne K_corPitchY..K_corYawY:
                // Fallback auf die bisherigen 3 Achswerte.
                CorPitchFwd = o.ContainsKey(K_corPitchY) ? GD(o, K_corPitchY, 0) : G(o, K_corY, 0),
                CorPitchUp   = o.ContainsKey(K_corPitchZ) ? GD(o, K_corPitchZ, 0) : G(o, K_corZ, 0),
                CorRollSide  = o.ContainsKey(K_corRollX)  ? GD(o, K_corRollX, 0) : G(o, K_corX, 0),
                CorRollUp    = o.ContainsKey(K_corRollZ)  ? GD(o, K_corRollZ, 0) : G(o, K_corZ, 0),
                CorYawSide = o.ContainsKey(K_corYawX)  ? GD(o, K_corYawX, 0) : G(o, K_corX, 0),
                CorYawFwd  = o.ContainsKey(K_corYawY)  ? GD(o, K_corYawY, 0) : G(o, K_corY, 0)
            };
            // Exactly six entries are filled whatever the actuator count. This needs CrankAngle
            // and Reversed on a new WebRig to hold at least six elements.
            for (int i = 0; i < 6; i++)
            {
                w.Rig.CrankAngle[i] = G(o, K_crankAngle + i, 0);
                w.Rig.Reversed[i] = G(o, K_reversedR + i, 0);
            }
            // InputAssign is not set here, so after a round trip the input mapping lives only in
            // each actuator's InputSlot.
            w.Speed = new WebSpeed
            {
                CalSpeed = G(o, K_cal, 0), LowSpeed = G(o, K_low, 0), HighSpeed = G(o, K_high, 0),
                FilterType = G(o, K_fType, 0), FilterSize = G(o, K_fSize, 0),
                SpikeWindow = G(o, K_spikeWindow, 0), SpikeStrength = G(o, K_spikeSize, 0),
                SpikeSmooth = G(o, K_spikeSmooth, 0)
            };
            // MasterGain is fixed at 1.0 because no key stores it. MasterGainMax is read from
            // K_mgmax.
            w.Setup = new WebSetup
            {
                EmergencyMode = G(o, K_emerg, 0), EmergencyNc = G(o, K_emergNc, 0),
                Extra01 = G(o, K_extra01, 0), Extra02 = G(o, K_extra02, 0),
                BrakeDelay = G(o, K_brake, 0), StartPos = G(o, K_startpos, 0),
                TransitionSpeed = G(o, K_morph, 0), MasterGain = 1.0,
                MasterGainMax = G(o, K_mgmax, 0),
                ServoActiveHigh = G(o, K_servoHigh, 0), WorkhourValue = G(o, K_hours, 0),
                MotorTimeout = G(o, K_motorTo, 0), Srs = G(o, K_srs, 0), Encoder = G(o, K_encoder, 0),
                ActuatorCheck = G(o, K_check, 0), OnlineBt = G(o, K_onlineBt, 0), RgbLcd = G(o, K_rgblcd, 0),
                EtherCat = G(o, K_useEc, 0), SimpleShutdown = G(o, K_simpleSd, 0)
            };
            w.Network = new WebNetwork
            {
                DhcpEnabled = G(o, K_dhcp, 0), Ip = ToIp(GU(o, K_ip)),
                Gateway = ToIp(GU(o, K_gw)), Netmask = ToIp(GU(o, K_mask)), Dns = ToIp(GU(o, K_dns)),
                MulticastIp = ToIp(GU(o, K_mcip)), MulticastPort = G(o, K_mcport, 0), UdpPort = G(o, K_udp, 0)
            };

            var acts = new List<WebActuator>();
            // A zero or negative count gives no actuators. Each index i is both the ActIndex and
            // the key offset, so records come back in index order whatever order they were written
            // in.
            for (int i = 0; i < actuatorCount && i < 8; i++)
            {
                var ecParams = new WebEcMotorParams
                {
                    MaxTorque = G(o, K_pMaxTorque + i, 0),
                    PosTorqueLimit = G(o, K_pPosTorq + i, 0),
                    NegTorqueLimit = G(o, K_pNegTorq + i, 0),
                    ExcessivePosDev = G(o, K_pExcDev + i, 0),
                    FollErrTimeout = G(o, K_pFollTo + i, 0),
                    MinPosLimit = G(o, K_pMinPos + i, 0),
                    MaxPosLimit = G(o, K_pMaxPos + i, 0),
                    MaxSpeed = G(o, K_pMaxSpeed + i, 0),
                    AutoTuneMode = G(o, K_pAutotune + i, 0),
                    StiffnessLevel = G(o, K_pStiff + i, 0),
                    InertiaLoad = G(o, K_pInertia + i, 0),
                    Direction = G(o, K_pDir + i, 0),
                    HomeTorque = G(o, K_pHomeTorque + i, 0)
                };
                // ReadGains always returns one entry per gain name, so EcGains is never null after
                // reading.
                var ec = ReadGains(o, i);
                // Four defaults differ from 0: Direction and HomeOppositeRotation default to 1,
                // and InputSlot and Socket default to the actuator's index. ActuatorMax,
                // ActActuators and RigType are not stored per actuator; they are copied from the
                // constant 8, the stored count and the rig's DOF system.
                acts.Add(new WebActuator
                {
                    ActuatorMax = 8, ActIndex = i,
                    ActActuators = actuatorCount,
                    RigType = w.Rig.DOFSystem,
                    EncoderCpr = G(o, K_ppr + i, 0), GearPn98 = G(o, K_eltGear + i, 0),
                    GearboxRatio = G(o, K_mechGear + i, 0), RotRange = G(o, K_rangefaktor + i, 0),
                    Direction = G(o, K_rotation + i, 1),
                    LsLength = G(o, K_lsLen + i, 0), LsPitch = G(o, K_lsPitch + i, 0),
                    LsSafety = G(o, K_linSafety + i, 0), ParkPosition = G(o, K_parkpos + i, 0),
                    ParkEnable = G(o, K_parkenabled + i, 0),
                    ActuatorOffset = G(o, K_offset + i, 0), ActType = G(o, K_type + i, 0),
                    InfiniteLoop = G(o, K_limitless + i, 0), Belt = G(o, K_isBelt + i, 0),
                    BeltAutohome = G(o, K_autohomeBelt + i, 0), BeltRetreat = G(o, K_retreatBelt + i, 0),
                    ShutdownBackoff = G(o, K_shutdownBackoff + i, 0),
                    HomeOppositeRotation = G(o, K_homeOpp + i, 1),
                    IsKinematic = G(o, K_isKin + i, 0), CrankLength = G(o, K_crank + i, 0),
                    RodLength = G(o, K_rod + i, 0), MiddlePos = G(o, K_middle + i, 0),
                    HalfRange = G(o, K_half + i, 0), MountAngle = G(o, K_mount + i, 0),
                    Reversed = G(o, K_rev + i, 0), StandbyAngle = G(o, K_standby + i, 0),
                    TiltAngle = G(o, K_tilt + i, 0),
                    BaseX = G(o, K_baseX + i, 0), BaseY = G(o, K_baseY + i, 0), BaseZ = G(o, K_baseZ + i, 0),
                    TopX = G(o, K_topX + i, 0), TopY = G(o, K_topY + i, 0), TopZ = G(o, K_topZ + i, 0),
                    InputSlot = G(o, K_input + i, i),
                    MotorType = G(o, K_motorType + i, 0),
                    IsEthercat = G(o, K_isEC + i, 0),
                    ServoActiveHigh = G(o, K_servoActiveHigh + i, 0),
                    Socket = G(o, K_socket + i, i),
                    ActuatorCheck = G(o, K_actuatorCheck + i, 0),
                    PwmChannel = G(o, K_pwmChannel + i, 0),
                    EcParams = ecParams,
                    EcGains = ec,
                    CollActEnable = G(o, K_collActEnable + i, 0),
                    CollRadius = G(o, K_collRadius + i, 0),
                    JointLimitEnable = G(o, K_collJointEnable + i, 0),
                    JointConeBase = G(o, K_collConeBase + i, 0),
                    JointConeTop = G(o, K_collConeTop + i, 0),
                    JointAxisBase = G(o, K_collAxisBase + i, 0),
                    JointAxisTop = G(o, K_collAxisTop + i, 0)
                });
            }
            w.Actuators = acts.ToArray();

            // Collision-Block — immer gelesen.
            var coll = new WebCollision { Enable = G(o, K_collEnable, 0) };
            // Always exactly two boxes, matching the two key slots in ToCbor.
            var collBoxes = new WebCollisionBox[CollisionTabViewModel.MaxBoxes];
            // Boxes are read from their fixed slots regardless of K_collEnable, so a disabled
            // block can still carry box values.
            for (int box = 0; box < CollisionTabViewModel.MaxBoxes; box++)
                collBoxes[box] = new WebCollisionBox
                {
                    Enable = G(o, K_collBoxEnable + box, 0),
                    Cx = G(o, K_collBoxCx + box, 0),
                    Cy = G(o, K_collBoxCy + box, 0),
                    Cz = G(o, K_collBoxCz + box, 0),
                    Hx = G(o, K_collBoxHx + box, 0),
                    Hy = G(o, K_collBoxHy + box, 0),
                    Hz = G(o, K_collBoxHz + box, 0),
                    Yaw = G(o, K_collBoxYaw + box, 0)
                };
            coll.Boxes = collBoxes;
            w.Collision = coll;

            // LED-Streifen / WLED-Block — nur gelesen, wenn der Block im
            // CBOR steht.
            if (o.ContainsKey(LED))
            {
                // All eight ranges are always created. A range with no stored actuator gets -1,
                // which sets it apart from actuator 0.
                var rg = new WebLedRange[WledTabViewModel.MaxRanges];
                // ZeroAtEnd keeps only bit 0 of the stored flags, so a stored 3 reads as 1 and any
                // other flag bits are dropped.
                for (int r = 0; r < rg.Length; r++)
                    rg[r] = new WebLedRange
                    {
                        Actuator = G(o, K_ledRngAct + r, -1),
                        Start = G(o, K_ledRngStart + r, 0),
                        Leds = G(o, K_ledRngCount + r, 0),
                        ZeroAtEnd = G(o, K_ledRngFlags + r, 0) & 1,
                        Gap = G(o, K_ledRngGap + r, 0)
                    };
                // The name stays empty when the key is missing.
                string ledName = "";
                // A name stored as any type other than a byte string is ignored, and the name
                // stays empty.
                if (o.ContainsKey(K_ledName) && o[K_ledName].Type == CBORType.ByteString)
                    ledName = WledDiscovery.NameFromBytes(o[K_ledName].GetByteString(), 0, WledTabViewModel.NameMaxBytes);
                // Brightness defaults to 50 when absent, unlike the other LED fields. Enable is
                // read from the marker key LED itself.
                w.LedStrip = new WebLedStrip
                {
                    Enable = G(o, LED, 0),
                    WledName = ledName,
                    WledIp = WledTabViewModel.FormatIp(GU(o, K_ledIp)),
                    Brightness = G(o, K_ledBrightness, 50),
                    Ranges = rg
                };
            }
            return w;
        }

        /// <summary>
        /// Collects actuator i's gains from the strided gain table, using the same key layout
        /// ToCbor writes. The entries are keyed by the names in EcMotorParamsVm.GainFieldNames.
        /// </summary>
        private static Dictionary<string, int> ReadGains(CBORObject o, int i)
        {
            var names = EcMotorParamsVm.GainFieldNames;
            var d = new Dictionary<string, int>(names.Length);
            // Every name in GainFieldNames gets an entry, using 0 when the key is absent.
            // Read-back gains are therefore always complete, even if only some were written.
            for (int g = 0; g < names.Length; g++) d[names[g]] = G(o, K_gainBase + 32 * g + i, 0);
            return d;
        }

        /// <summary>
        /// Integer read delegated to ConfigCbor.GetInt, with a per-call fallback for an absent key.
        /// Every integer field in FromCbor goes through here.
        /// </summary>
        private static int G(CBORObject o, int key, int fallback) => ConfigCbor.GetInt(o, key, fallback);
        /// <summary>
        /// Reads a double. Both a missing key and a value that cannot be converted give the
        /// fallback, never an exception.
        /// </summary>
        private static double GD(CBORObject o, int key, double fallback)
        {
            if (!o.ContainsKey(key)) return fallback;
            // CBOR integers and floating-point values both go through ToObject<double>, so the
            // per-axis keys read back whether they were stored as integers or as floats.
            try { return o[key].ToObject<double>(); } catch { return fallback; }
        }
        private static uint GU(CBORObject o, int key) => ConfigCbor.GetUInt(o, key, 0);

        /// <summary>
        /// Renders the lowest byte first, so v = 0x0500000A gives 10.0.0.5. This reverses FromIp's
        /// byte order.
        /// </summary>
        private static string ToIp(uint v) => $"{(v & 0xFF)}.{((v >> 8) & 0xFF)}.{((v >> 16) & 0xFF)}.{((v >> 24) & 0xFF)}";
        private static uint FromIp(string s)
        {
            if (string.IsNullOrWhiteSpace(s) || !IPAddress.TryParse(s, out var ip)) return 0;
            byte[] bytes = ip.GetAddressBytes();
            // Only 4-byte addresses are encoded. Any other address length also gives 0.
            if (bytes.Length != 4) return 0;
            return (uint)(bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24));
        }

        /// <summary>Rueckfall auf die fruehere Eingangszuordnung (InputAssign)
        /// der Speed-Daten, falls fuer den Motor kein INPUT-Slot gesetzt ist.</summary>
        private static int LegacyInput(WebSpeed sp, int i)
        {
            // A missing array or an out-of-range index gives input 0.
            if (sp.InputAssign == null || i < 0 || i >= sp.InputAssign.Length) return 0;
            return sp.InputAssign[i];
        }
    }
}
