using TaldaLor.RigLink.Geometry;
using PeterO.Cbor;

namespace TaldaLor.RigConfig;

/// <summary>
/// Decodes the 250 geometry message into a <see cref="GeometryInput"/> and further into a
/// <see cref="RigGeometry"/>. The CBOR is decoded with PeterO.
/// </summary>
public static class RigGeometryCbor
{
    // Integer labels (rig parameters, then per actuator i: label + i; collision last)
    private const int K_dofsystem = 16, K_actnumber = 32;
    private const int RIG = 0x3000, K_l1 = 0x3030, K_l2 = 0x3040, K_l3 = 0x3010, K_l4 = 0x3020;
    private const int K_xy = 0x3170, K_corX = 0x3180, K_corY = 0x3190, K_corZ = 0x31A0;
    private const int K_corPitchY = 0x31D0, K_corPitchZ = 0x31E0, K_corRollX = 0x31F0, K_corRollZ = 0x3200, K_corYawX = 0x3210, K_corYawY = 0x3220;
    private const int K_tlAxis = 0x30A0, K_tlFfx = 0x30B0, K_tlFfy = 0x30C0, K_tlFmx = 0x30D0, K_tlFmy = 0x30E0;
    private const int K_tlRfx = 0x30F0, K_tlRfy = 0x3100, K_tlRmx = 0x3110, K_tlRmy = 0x3120;
    private const int K_surgeFx = 0x3130, K_surgeFy = 0x3140, K_surgeMx = 0x3150, K_surgeMy = 0x3160;
    private const int ACT = 0x1000; // per actuator i: field label + i, fields with stride 0x20
    private const int K_lsLen = 0x10e0, K_linSafety = 0x1120;
    // Per actuator (stride 0x20): CrankLength, RodLength, MiddlePos, HalfRange, MountAngle, ReverseDirection,
    //   StandbyAngle, BasePosX/Y/Z, TopPosX/Y/Z, then Type and TiltAngle
    private const int K_type = ACT + 0x0EA0, K_crank = ACT + 0x0CE0, K_rod = ACT + 0x0D00, K_middle = ACT + 0x0D20, K_half = ACT + 0x0D40;
    /// <summary>
    /// Actuator fields are 0x20 apart. For example, actuator 3's crank length is at 0x1CE0 + 3 =
    /// 0x1CE3.
    /// </summary>
    private const int K_mount = ACT + 0x0D60, K_rev = ACT + 0x0D80, K_standby = ACT + 0x0DA0;
    private const int K_baseX = ACT + 0x0DC0, K_baseY = ACT + 0x0DE0, K_baseZ = ACT + 0x0E00;
    private const int K_topX = ACT + 0x0E20, K_topY = ACT + 0x0E40, K_topZ = ACT + 0x0E60;
    private const int K_tilt = ACT + 0x0F40;
    // Collision
    private const int COLL = 0xB000;
    /// <summary>
    /// Collision fields are 0x10 apart. Per-actuator ones add i and per-box ones add b, so actuator
    /// 2's radius is at 0xB022.
    /// </summary>
    private const int K_collEnable = COLL, K_collActEn = COLL + 0x10, K_collRadius = COLL + 0x20, K_collJoint = COLL + 0x30;
    private const int K_collConeB = COLL + 0x40, K_collConeT = COLL + 0x50, K_collAxisB = COLL + 0x60, K_collAxisT = COLL + 0x70;
    private const int K_boxEn = COLL + 0x80, K_boxCx = COLL + 0x90, K_boxCy = COLL + 0xa0, K_boxCz = COLL + 0xb0;
    private const int K_boxHx = COLL + 0xc0, K_boxHy = COLL + 0xd0, K_boxHz = COLL + 0xe0, K_boxYaw = COLL + 0xf0;
    private const int CollMaxBoxes = 2;
    private const int ActTypeRotating = 1;
    // Actuator server: authenticated serial (byte string in the 250 stream), optional.
    private const int K_authSerial = 0xA010;

    /// <summary>PeterO parsing of a 250 CBOR map. Null if not a 250 frame / not a map.</summary>
    public static CBORObject? Decode(byte[] frame)
    {
        // Frame layout: two 250 marker bytes, a 16-bit little-endian body length at bytes 2–3,
        // then the CBOR body from byte 4. Anything shorter than 6 bytes is rejected before the
        // length is read.
        if (frame is null || frame.Length < 6 || frame[0] != 250 || frame[1] != 250) return null;
        // Low byte first, so bytes 0x10, 0x01 give 0x0110 = 272.
        int len = frame[2] | (frame[3] << 8);
        // A zero length or a body running past the buffer gives null. Bytes after 4 + len are
        // ignored, so a frame may carry padding or further data.
        if (len <= 0 || 4 + len > frame.Length) return null;
        var body = new byte[len];
        Array.Copy(frame, 4, body, 0, len);
        try
        {
            // DecodeFromBytes throws on malformed CBOR. The catch below turns that into null, so
            // callers see a bad body the same as a missing frame.
            var o = CBORObject.DecodeFromBytes(body);
            return o.Type == CBORType.Map ? o : null;
        }
        catch { return null; }
    }

    /// <summary>CBOR map -> <see cref="GeometryInput"/>.</summary>
    public static GeometryInput? ReadGeometry(CBORObject obj)
    {
        // A missing rig type reads as 0 and is still passed to Classify.
        int dof = GetInt(obj, K_dofsystem, 0);
        // A missing count means 8 actuators. Values are forced into 1..8, so 0 becomes 1 and 12
        // becomes 8. Keeping i below 8 keeps every label + i inside its own 0x10 or 0x20 field
        // slot.
        int act = Math.Clamp(GetInt(obj, K_actnumber, 8), 1, 8);
        var actuators = new ActuatorInput[act];
        for (int i = 0; i < act; i++)
        {
            // Only type 1 is rotating. A missing label (-1) or any other value is read as linear.
            int t = GetInt(obj, K_type + i, -1);
            actuators[i] = new ActuatorInput
            {
                Kind = t == ActTypeRotating ? ActuatorKind.Rotating : ActuatorKind.Linear,
                BaseX = GetInt(obj, K_baseX + i, 0), BaseY = GetInt(obj, K_baseY + i, 0), BaseZ = GetInt(obj, K_baseZ + i, 0),
                TopX = GetInt(obj, K_topX + i, 0), TopY = GetInt(obj, K_topY + i, 0), TopZ = GetInt(obj, K_topZ + i, 0),
                CrankLength = GetInt(obj, K_crank + i, 0), RodLength = GetInt(obj, K_rod + i, 0), MiddlePos = GetInt(obj, K_middle + i, 0),
                HalfRange = GetInt(obj, K_half + i, 0), MountAngle = GetInt(obj, K_mount + i, 0), StandbyAngle = GetInt(obj, K_standby + i, 0),
                TiltAngle = GetInt(obj, K_tilt + i, 0), Reversed = GetInt(obj, K_rev + i, 0) != 0,
                LeadScrewLength = GetInt(obj, K_lsLen + i, 0), LinearSafety = GetInt(obj, K_linSafety + i, 0),
                CollCapsuleEnable = GetInt(obj, K_collActEn + i, 0) != 0,
                CollRadius = GetInt(obj, K_collRadius + i, 30),
                CollJointLimit = GetInt(obj, K_collJoint + i, 0) != 0,
                CollConeBase = GetInt(obj, K_collConeB + i, 0), CollConeTop = GetInt(obj, K_collConeT + i, 0),
                CollAxisBase = GetInt(obj, K_collAxisB + i, 0), CollAxisTop = GetInt(obj, K_collAxisT + i, 0)
            };
        }
        // Both boxes are always built. An absent box is all zeros with enable false, so the array
        // length is fixed at CollMaxBoxes.
        var boxes = new CollisionBoxInput[CollMaxBoxes];
        for (int b = 0; b < CollMaxBoxes; b++)
        {
            boxes[b] = new CollisionBoxInput(
                GetInt(obj, K_boxEn + b, 0) != 0,
                GetInt(obj, K_boxCx + b, 0), GetInt(obj, K_boxCy + b, 0), GetInt(obj, K_boxCz + b, 0),
                GetInt(obj, K_boxHx + b, 0), GetInt(obj, K_boxHy + b, 0), GetInt(obj, K_boxHz + b, 0),
                GetInt(obj, K_boxYaw + b, 0));
        }

        return new GeometryInput
        {
            RigTypeCode = dof,
            Kind = RigGeometryKind.Classify(dof),
            L1 = GetInt(obj, K_l1, 0), L2 = GetInt(obj, K_l2, 0), L3 = GetInt(obj, K_l3, 0), L4 = GetInt(obj, K_l4, 0),
            Cor = ReadCor(obj),
            XyOrientationDeg = GetInt(obj, K_xy, 0),
            TlSlidingAxis = GetInt(obj, K_tlAxis, 0),
            TlFrontFixX = GetInt(obj, K_tlFfx, 0), TlFrontFixY = GetInt(obj, K_tlFfy, 0), TlFrontMovX = GetInt(obj, K_tlFmx, 0), TlFrontMovY = GetInt(obj, K_tlFmy, 0),
            TlRearFixX = GetInt(obj, K_tlRfx, 0), TlRearFixY = GetInt(obj, K_tlRfy, 0), TlRearMovX = GetInt(obj, K_tlRmx, 0), TlRearMovY = GetInt(obj, K_tlRmy, 0),
            SurgeFixX = GetInt(obj, K_surgeFx, 0), SurgeFixY = GetInt(obj, K_surgeFy, 0), SurgeMovX = GetInt(obj, K_surgeMx, 0), SurgeMovY = GetInt(obj, K_surgeMy, 0),
            Actuators = actuators,
            CollisionEnable = GetInt(obj, K_collEnable, 0) != 0,
            CollisionBoxes = boxes
        };
    }

    /// <summary>
    /// 250 frame -> <see cref="GeometryInput"/>. <c>null</c> when there is no 250 frame / map.
    /// </summary>
    public static GeometryInput? FromMsg250(byte[] frame)
    {
        // Decode failures give null here. Label read errors in ReadGeometry are not caught.
        var obj = Decode(frame);
        return obj is not null ? ReadGeometry(obj) : null;
    }

    /// <summary>
    /// The actuator product serial of the 250 stream as base64 text, without normalisation.
    /// <c>null</c> when the device did not send a non-empty serial.
    /// </summary>
    public static string? SerialB64FromMsg250(byte[] frame)
    {
        var obj = Decode(frame);
        // A missing serial label is not an error, since the serial is optional.
        if (obj is null || !obj.ContainsKey(K_authSerial)) return null;
        try
        {
            // GetByteString throws if the value is not a byte string. The catch maps that to null,
            // as it does for an empty string.
            var raw = obj[K_authSerial].GetByteString();
            return raw is { Length: > 0 } ? Convert.ToBase64String(raw) : null;
        }
        catch { return null; }
    }

    /// <summary>One-stop: 250 CBOR frame → <see cref="GeometryInput"/> → ready <see cref="RigGeometry"/>.</summary>
    public static RigGeometry? BuildGeometry(byte[] frame)
    {
        // Build runs only on successfully read input, so RigGeometryFactory never sees null.
        var input = FromMsg250(frame);
        return input is not null ? RigGeometryFactory.Build(input) : null;
    }

    /// <summary>
    /// One-stop JSON generation: raw 250 frame → compact JSON via <c>RigGeometryFactory.FrameJson</c>
    /// (with <paramref name="pose"/> if supplied). <c>null</c> when the frame cannot be decoded.
    /// </summary>
    public static string? FrameJson(byte[] frame, double[]? pose = null)
    {
        var input = FromMsg250(frame);
        return input is not null ? RigGeometryFactory.FrameJson(input, pose) : null;
    }

    /// <summary>
    /// Only a missing label falls back. A present value that AsInt32 cannot convert throws, and
    /// that exception leaves ReadGeometry and the one-stop methods uncaught.
    /// </summary>
    private static int GetInt(CBORObject o, int key, int fallback) => o.ContainsKey(key) ? o[key].AsInt32() : fallback;

    /// <summary>
    /// Tolerant floating-point read: returns the value as double, or <paramref name="fallback"/>
    /// when the label is missing or not numeric.
    /// </summary>
    private static double GetNum(CBORObject o, int key, double fallback)
    {
        if (!o.ContainsKey(key)) return fallback;
        try { return o[key].ToObject<double>(); }
        catch { return fallback; }
    }

    /// <summary>
    /// Reads the correction axis set: if any of the 6 new labels is present they are read as-is;
    /// otherwise falls back to the legacy K_corX/Y/Z labels.
    /// </summary>
    private static CorSet ReadCor(CBORObject o)
    {
        // Any single new label switches to the new set. The new labels that are missing then read
        // as 0 instead of taking legacy values.
        bool hasNew = o.ContainsKey(K_corPitchY) || o.ContainsKey(K_corPitchZ) || o.ContainsKey(K_corRollX)
                      || o.ContainsKey(K_corRollZ) || o.ContainsKey(K_corYawX) || o.ContainsKey(K_corYawY);
        // The legacy labels are read as integers. The new labels go through the tolerant double
        // read.
        if (!hasNew) return CorSet.FromLegacy(GetInt(o, K_corX, 0), GetInt(o, K_corY, 0), GetInt(o, K_corZ, 0));
        return new CorSet(
            GetNum(o, K_corPitchY, 0), GetNum(o, K_corPitchZ, 0),
            GetNum(o, K_corRollX, 0), GetNum(o, K_corRollZ, 0),
            GetNum(o, K_corYawX, 0), GetNum(o, K_corYawY, 0));
    }
}
