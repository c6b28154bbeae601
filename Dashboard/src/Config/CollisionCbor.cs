/*
 * Transfers the collision-protection settings between a CBOR map and the collision and actuator
 * tabs. The map holds one global enable key, per-axis capsule, joint-limit, cone and axis values
 * at a base key plus the axis index, and per-box enable, centre, half-extent and yaw values at a
 * base key plus the box index. Actuators are capped at eight, so axis keys stay within their
 * 0x10-wide block; for example, axis 3's radius is 0xB023. Read and Write walk the same keys in
 * the same order, and decimals travel as whole int32 values.
 */
using Dashboard.Services;
using Dashboard.ViewModels.Config;
using PeterO.Cbor;

namespace Dashboard.Config;

/// <summary>
/// Kollisionsschutz-Block: 0xB000 Globalenable, 0xB010..0xB070 je Achse
/// (Kapsel + Jointlimit + Kegel/Achse), 0xB080..0xB0F0 je Box
/// (Enable, Zentrum, Halbachsen, Yaw).
/// </summary>
public static class CollisionCbor
{
    private const int COLL = 0xB000;
    private const int K_enable = 0xB000;
    private const int K_actEnable = 0xB010;
    private const int K_radius = 0xB020;
    private const int K_jointEnable = 0xB030;
    private const int K_coneBase = 0xB040;
    private const int K_coneTop = 0xB050;
    private const int K_axisBase = 0xB060;
    private const int K_axisTop = 0xB070;
    private const int K_boxEnable = 0xB080;
    private const int K_boxCx = 0xB090;
    private const int K_boxCy = 0xB0A0;
    private const int K_boxCz = 0xB0B0;
    private const int K_boxHx = 0xB0C0;
    private const int K_boxHy = 0xB0D0;
    private const int K_boxHz = 0xB0E0;
    private const int K_boxYaw = 0xB0F0;

    public static void Read(CBORObject obj, CollisionTabViewModel coll, ActuatorTabViewModel acts)
    {
        // Ohne die Kollisionsschutz-Keys ist der Enable/Box-Readback nicht
        // bestaetigt; nur DebugLog, kein Abbruch.
        if (!obj.ContainsKey(K_enable))
        {
            DebugLog.Instance.Write(
                "[collision] Readback ohne 0xB000-Keys — Controller-FW ohne Kollisionsschutz? "
                + "Enables/Boxen werden NICHT aus dem Controller bestaetigt "
                + "(Felder behalten ihren UI-Stand).");
        }
        // When keys are absent, every enable flag here falls back to false, while the decimal
        // fields keep their current UI values.
        coll.MasterEnable = ConfigCbor.GetInt(obj, K_enable, 0) != 0;
        foreach ((ActuatorVm a, int i) in acts.Actuators.Select((a, i) => (a, i)).Take(8))
        {
            a.CollCapsuleEnable = ConfigCbor.GetInt(obj, K_actEnable + i, 0) != 0;
            a.CollRadius = ConfigCbor.GetDec(obj, K_radius + i, a.CollRadius);
            a.CollJointLimit = ConfigCbor.GetInt(obj, K_jointEnable + i, 0) != 0;
            a.CollConeBase = ConfigCbor.GetDec(obj, K_coneBase + i, a.CollConeBase);
            a.CollConeTop = ConfigCbor.GetDec(obj, K_coneTop + i, a.CollConeTop);
            a.CollAxisBase = ConfigCbor.GetDec(obj, K_axisBase + i, a.CollAxisBase);
            a.CollAxisTop = ConfigCbor.GetDec(obj, K_axisTop + i, a.CollAxisTop);
        }
        // Boxes are not capped at eight, so the length of coll.Boxes alone decides how many box
        // indexes are read.
        foreach ((CollisionBoxVm b, int i) in coll.Boxes.Select((b, i) => (b, i)))
        {
            b.Enable = ConfigCbor.GetInt(obj, K_boxEnable + i, 0) != 0;
            b.Cx = ConfigCbor.GetDec(obj, K_boxCx + i, b.Cx);
            b.Cy = ConfigCbor.GetDec(obj, K_boxCy + i, b.Cy);
            b.Cz = ConfigCbor.GetDec(obj, K_boxCz + i, b.Cz);
            b.Hx = ConfigCbor.GetDec(obj, K_boxHx + i, b.Hx);
            b.Hy = ConfigCbor.GetDec(obj, K_boxHy + i, b.Hy);
            b.Hz = ConfigCbor.GetDec(obj, K_boxHz + i, b.Hz);
            b.Yaw = ConfigCbor.GetDec(obj, K_boxYaw + i, b.Yaw);
        }
    }

    public static void Write(CBORObject obj, CollisionTabViewModel coll, ActuatorTabViewModel acts)
    {
        // The master enable is always written, so a later Read of this map never takes the
        // missing-key log path.
        obj.Set(K_enable, coll.MasterEnable ? 1 : 0);
        foreach ((ActuatorVm a, int i) in acts.Actuators.Select((a, i) => (a, i)).Take(8))
        {
            obj.Set(K_actEnable + i, a.CollCapsuleEnable ? 1 : 0);
            // The int cast drops the fraction, so a radius of 12.7 is stored as 12.
            obj.Set(K_radius + i, (int)a.CollRadius);
            obj.Set(K_jointEnable + i, a.CollJointLimit ? 1 : 0);
            obj.Set(K_coneBase + i, (int)a.CollConeBase);
            obj.Set(K_coneTop + i, (int)a.CollConeTop);
            obj.Set(K_axisBase + i, (int)a.CollAxisBase);
            obj.Set(K_axisTop + i, (int)a.CollAxisTop);
        }
        // Box keys use the same base-plus-index layout as Read, one slot per box under each base
        // key.
        foreach ((CollisionBoxVm b, int i) in coll.Boxes.Select((b, i) => (b, i)))
        {
            obj.Set(K_boxEnable + i, b.Enable ? 1 : 0);
            obj.Set(K_boxCx + i, (int)b.Cx);
            obj.Set(K_boxCy + i, (int)b.Cy);
            obj.Set(K_boxCz + i, (int)b.Cz);
            obj.Set(K_boxHx + i, (int)b.Hx);
            obj.Set(K_boxHy + i, (int)b.Hy);
            obj.Set(K_boxHz + i, (int)b.Hz);
            obj.Set(K_boxYaw + i, (int)b.Yaw);
        }
    }
}
