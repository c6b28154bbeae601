using System.Linq;
using Dashboard.ViewModels.Config;
using PeterO.Cbor;

namespace Dashboard.Config;

/// <summary>
/// Rig tab section of the schema-v8 configuration.
/// The geometry fields arrive via `LegacyRigKinematics` (generated from L1..L4 + orientation).
/// </summary>
public static class RigConfigCbor
{
    private const int BASE = 0;
    private const int RIG = 0x3000;
    /// <summary>
    /// This key lies outside the RIG section, in the base block.
    /// </summary>
    private const int K_DOFsystem = BASE + 0x10;    // 16 — DOFsystem enum
    private const int K_Base_L3 = RIG + 0x10;       // 12304 base L3
    private const int K_Base_L4 = RIG + 0x20;       // 12320 base L4
    private const int K_Platt_L1 = RIG + 0x30;      // 12336 platform L1
    private const int K_Platt_L2 = RIG + 0x40;      // 12352 platform L2
    private const int K_tl_axis = RIG + 0xA0;       // 12448 two-link sliding axis
    private const int K_tl_ffx = RIG + 0xB0;        // 12464 X Front Fixed
    private const int K_tl_ffy = RIG + 0xC0;        // 12480 Y Front Fixed
    private const int K_tl_fmx = RIG + 0xD0;        // 12496 X Front Moving
    private const int K_tl_fmy = RIG + 0xE0;        // 12512 Y Front Moving
    private const int K_tl_rfx = RIG + 0xF0;        // 12528 X Rear Fixed
    private const int K_tl_rfy = RIG + 0x100;       // 12544 Y Rear Fixed
    private const int K_tl_rmx = RIG + 0x110;       // 12560 X Rear Moving
    private const int K_tl_rmy = RIG + 0x120;       // 12576 Y Rear Moving
    private const int K_surge_fx = RIG + 0x130;     // 12592 surge fixed X
    private const int K_surge_fy = RIG + 0x140;     // 12608 surge fixed Y
    private const int K_surge_mx = RIG + 0x150;     // 12624 surge moving X
    private const int K_surge_my = RIG + 0x160;     // 12640 surge moving Y
    private const int K_xy = RIG + 0x170;           // 12656 XY orientation angle
    private const int K_cor_x = RIG + 0x180;        // 12672 legacy center (X=Side)
    private const int K_cor_y = RIG + 0x190;        // 12688 legacy center (Y=Forward)
    private const int K_cor_z = RIG + 0x1A0;        // 12704 legacy center (Z=Up)
    // Six center-of-motion fields in their dedicated slots
    private const int K_cor_pitch_y = RIG + 0x1D0;    // 12752 RIG_corPitchY
    private const int K_cor_pitch_z = RIG + 0x1E0;    // 12768 RIG_corPitchZ
    private const int K_cor_roll_x = RIG + 0x1F0;     // 12784 RIG_corRollX
    private const int K_cor_roll_z = RIG + 0x200;     // 12800 RIG_corRollZ
    private const int K_cor_yaw_x = RIG + 0x210;      // 12816 RIG_corYawX
    private const int K_cor_yaw_y = RIG + 0x220;      // 12832 RIG_corYawY

    public static void Read(CBORObject obj, RigTabViewModel rig)
    {
        if (obj.ContainsKey(K_DOFsystem))
        {
            // An unknown enum value leaves the current rig type unchanged instead of failing.
            var option = RigTypes.All.FirstOrDefault(o => (int)o.Value == obj[K_DOFsystem].AsInt32());
            if (option != null)
            {
                rig.SelectedRigType = option;
            }
        }
        // Any missing key keeps the view model's current value as the default.
        rig.L1 = ConfigCbor.GetDec(obj, K_Platt_L1, rig.L1);
        rig.L2 = ConfigCbor.GetDec(obj, K_Platt_L2, rig.L2);
        rig.L3 = ConfigCbor.GetDec(obj, K_Base_L3, rig.L3);
        rig.L4 = ConfigCbor.GetDec(obj, K_Base_L4, rig.L4);
        rig.XyOrientation = ConfigCbor.GetDec(obj, K_xy, rig.XyOrientation);
        // Center of motion — six fields; the old three-axis fields are still read (older files with only cor_x..cor_z)
        ReadCor(obj, rig);
        rig.TlSlidingAxis = ConfigCbor.GetDec(obj, K_tl_axis, rig.TlSlidingAxis);
        rig.TlFrontFixX = ConfigCbor.GetDec(obj, K_tl_ffx, rig.TlFrontFixX);
        rig.TlFrontFixY = ConfigCbor.GetDec(obj, K_tl_ffy, rig.TlFrontFixY);
        rig.TlFrontMovX = ConfigCbor.GetDec(obj, K_tl_fmx, rig.TlFrontMovX);
        rig.TlFrontMovY = ConfigCbor.GetDec(obj, K_tl_fmy, rig.TlFrontMovY);
        rig.TlRearFixX = ConfigCbor.GetDec(obj, K_tl_rfx, rig.TlRearFixX);
        rig.TlRearFixY = ConfigCbor.GetDec(obj, K_tl_rfy, rig.TlRearFixY);
        rig.TlRearMovX = ConfigCbor.GetDec(obj, K_tl_rmx, rig.TlRearMovX);
        rig.TlRearMovY = ConfigCbor.GetDec(obj, K_tl_rmy, rig.TlRearMovY);
        rig.SurgeFixX = ConfigCbor.GetDec(obj, K_surge_fx, rig.SurgeFixX);
        rig.SurgeFixY = ConfigCbor.GetDec(obj, K_surge_fy, rig.SurgeFixY);
        rig.SurgeMovX = ConfigCbor.GetDec(obj, K_surge_mx, rig.SurgeMovX);
        rig.SurgeMovY = ConfigCbor.GetDec(obj, K_surge_my, rig.SurgeMovY);
    }

    public static void Write(CBORObject obj, RigTabViewModel rig)
    {
        obj.Set(K_DOFsystem, (int)rig.SelectedRigType.Value);
        // The (int) cast truncates toward zero, so 12.7 is stored as 12. Lengths and orientation
        // lose any fractional part.
        obj.Set(K_Platt_L1, (int)rig.L1);
        obj.Set(K_Platt_L2, (int)rig.L2);
        obj.Set(K_Base_L3, (int)rig.L3);
        obj.Set(K_Base_L4, (int)rig.L4);
        obj.Set(K_xy, (int)rig.XyOrientation);
        // Six center-of-motion fields to the dedicated slots (the three-axis fields are not written anymore).
        obj.Set(K_cor_pitch_y, (double)rig.CorPitchFwd);
        obj.Set(K_cor_pitch_z, (double)rig.CorPitchUp);
        obj.Set(K_cor_roll_x, (double)rig.CorRollSide);
        obj.Set(K_cor_roll_z, (double)rig.CorRollUp);
        obj.Set(K_cor_yaw_x, (double)rig.CorYawSide);
        obj.Set(K_cor_yaw_y, (double)rig.CorYawFwd);
        obj.Set(K_tl_axis, (int)rig.TlSlidingAxis);
        obj.Set(K_tl_ffx, (int)rig.TlFrontFixX);
        obj.Set(K_tl_ffy, (int)rig.TlFrontFixY);
        obj.Set(K_tl_fmx, (int)rig.TlFrontMovX);
        obj.Set(K_tl_fmy, (int)rig.TlFrontMovY);
        obj.Set(K_tl_rfx, (int)rig.TlRearFixX);
        obj.Set(K_tl_rfy, (int)rig.TlRearFixY);
        obj.Set(K_tl_rmx, (int)rig.TlRearMovX);
        obj.Set(K_tl_rmy, (int)rig.TlRearMovY);
        obj.Set(K_surge_fx, (int)rig.SurgeFixX);
        obj.Set(K_surge_fy, (int)rig.SurgeFixY);
        obj.Set(K_surge_mx, (int)rig.SurgeMovX);
        obj.Set(K_surge_my, (int)rig.SurgeMovY);
    }

    /// <summary>
    /// Center of motion — six axes from the dedicated slots; the three-axis fields are still read as fallback
    /// (older configs): these then fill the pitch, roll AND yaw values with the same values (Roll X=Side/Z=Up,
    /// Yaw X=Side/Y=Fwd, Pitch Y=Fwd/Z=Up).
    /// </summary>
    private static void ReadCor(CBORObject obj, RigTabViewModel rig)
    {
        // If even one dedicated slot is present, the legacy three-axis keys are ignored; dedicated
        // slots that are missing keep their current values.
        if (obj.ContainsKey(K_cor_pitch_y) || obj.ContainsKey(K_cor_pitch_z) || obj.ContainsKey(K_cor_roll_x) || obj.ContainsKey(K_cor_roll_z) || obj.ContainsKey(K_cor_yaw_x) || obj.ContainsKey(K_cor_yaw_y))
        {
            rig.CorPitchFwd = ConfigCbor.GetNum(obj, K_cor_pitch_y, rig.CorPitchFwd);
            rig.CorPitchUp = ConfigCbor.GetNum(obj, K_cor_pitch_z, rig.CorPitchUp);
            rig.CorRollSide = ConfigCbor.GetNum(obj, K_cor_roll_x, rig.CorRollSide);
            rig.CorRollUp = ConfigCbor.GetNum(obj, K_cor_roll_z, rig.CorRollUp);
            rig.CorYawSide = ConfigCbor.GetNum(obj, K_cor_yaw_x, rig.CorYawSide);
            rig.CorYawFwd = ConfigCbor.GetNum(obj, K_cor_yaw_y, rig.CorYawFwd);
            return;
        }
        // The defaults for the legacy keys are current values chosen to match each axis, so a
        // missing axis keeps what the rig already shows.
        var sx = ConfigCbor.GetNum(obj, K_cor_x, rig.CorYawSide);
        var sy = ConfigCbor.GetNum(obj, K_cor_y, rig.CorYawFwd);
        var sz = ConfigCbor.GetNum(obj, K_cor_z, rig.CorPitchUp);
        // Each legacy axis fans out to both rotations that use it: Y feeds pitch and yaw forward,
        // and Z feeds pitch and roll up.
        rig.CorPitchFwd = sy; rig.CorPitchUp = sz;
        rig.CorRollSide = sx; rig.CorRollUp = sz;
        rig.CorYawSide = sx; rig.CorYawFwd = sy;
    }
}
