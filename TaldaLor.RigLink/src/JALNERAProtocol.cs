namespace TaldaLor.RigLink;

/// <summary>
/// The Dashboard⇄rig wire protocol: the command frames and the motion axis bits.
/// </summary>
public static class JALNERAProtocol
{
    /// <summary>Receive buffer size.</summary>
    public const int BufferSize = 8192;

    /// <summary>End marker for the bidirectional frames.</summary>
    public const short EndMarker = 3338;

    // Debug/log output sink bits.
    public const ushort DebugSinkUsart = 0x0001;
    /// <summary>
    /// Sink bits are OR-combined, so 0x0003 sends log output to both the USART and the dashboard.
    /// </summary>
    public const ushort DebugSinkDashboard = 0x0002;

    // --- GET commands ---------------------------------------------------------

    public static readonly byte[] req_RigData = [0xF9, 0xF9, 0xFA, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_RigAuthData = [0xF9, 0xF9, 0xFB, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_RigStatus = [0xF9, 0xF9, 0x00, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_ConnectionStatus = [0xF9, 0xF9, 0x01, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_FwVersion = [0xF9, 0xF9, 0x02, 0x00, 0x01, 0x00, 10, 13];
    public static readonly byte[] req_FwBuild = [0xF9, 0xF9, 0x0A, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_FwBranding = [0xF9, 0xF9, 0x0C, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_bootloader = [0xF9, 0xF9, 0x03, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_Softoverride = [0xF9, 0xF9, 0x04, 0x00, 0x01, 0x00, 10, 13];
    public static readonly byte[] req_EmergencyStatus = [0xF9, 0xF9, 0x05, 0x00, 0x02, 0x00, 10, 13];
    public static readonly byte[] req_OnlineStatus = [0xF9, 0xF9, 0x06, 0x00, 0x02, 0x00, 10, 13];
    public static readonly byte[] req_Shutdown = [0xF9, 0xF9, 0x07, 0x00, 0x02, 0x00, 10, 13];
    public static readonly byte[] req_FactoryResetRotating = [0xF9, 0xF9, 0x08, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_FactoryResetLinear = [0xF9, 0xF9, 0x08, 0x00, 0x01, 0x00, 10, 13];
    public static readonly byte[] req_FactoryWorkhourReset = [0xF9, 0xF9, 0x08, 0x00, 0x05, 0x00, 10, 13];
    public static readonly byte[] req_FactoryWorkhourResetStm = [0xF9, 0xF9, 0x08, 0x00, 0x0F, 0x27, 10, 13]; // LE of 9999
    public static readonly byte[] req_ResetDevice = [0xF9, 0xF9, 0x09, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_ActuatorStatus = [0xF9, 0xF9, 0x10, 0x00, 0x02, 0x00, 10, 13];
    public static readonly byte[] req_Mastergain = [0xF9, 0xF9, 0x30, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_Filterenabled = [0xF9, 0xF9, 0x41, 0x00, 0x02, 0x00, 10, 13];
    public static readonly byte[] req_Filterwert = [0xF9, 0xF9, 0x40, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_SpikeFilterEnabled = [0xF9, 0xF9, 0x42, 0x00, 0x02, 0x00, 10, 13];
    public static readonly byte[] req_SpikeFilterWert = [0xF9, 0xF9, 0x43, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_SpikeWindowWert = [0xF9, 0xF9, 0x44, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_Homing = [0xF9, 0xF9, 0x50, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] req_Display = [0xF9, 0xF9, 0x60, 0x00, 0x00, 0x00, 10, 13];

    // --- SET commands ---------------------------------------------------------

    public static readonly byte[] set_DebugSinks = [0xF9, 0xF9, 0xF0, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] set_EncButton = [0xF9, 0xF9, 0x70, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] set_EncLeft = [0xF9, 0xF9, 0x71, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] set_EncRight = [0xF9, 0xF9, 0x72, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] set_Emergency_ON = [0xF9, 0xF9, 0x05, 0x00, 0x01, 0x00, 10, 13];
    public static readonly byte[] set_Emergency_OFF = [0xF9, 0xF9, 0x05, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] set_Emergency_Switch = [0xF9, 0xF9, 0x05, 0x00, 0xFF, 0x00, 10, 13];
    public static readonly byte[] set_OnlineSwitch_ON = [0xF9, 0xF9, 0x06, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] set_OnlineSwitch_OFF = [0xF9, 0xF9, 0x06, 0x00, 0x01, 0x00, 10, 13];
    public static readonly byte[] set_OnlineSwitch_SWITCH = [0xF9, 0xF9, 0x06, 0x00, 0xFF, 0x00, 10, 13];
    public static readonly byte[] set_ShutDown = [0xF9, 0xF9, 0x07, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] set_MasterGain = [0xF9, 0xF9, 0x31, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] set_FilterValue = [0xF9, 0xF9, 0x40, 0x00, 0x01, 0x00, 10, 13];
    public static readonly byte[] set_FilterOn = [0xF9, 0xF9, 0x41, 0x00, 0x01, 0x00, 10, 13];
    public static readonly byte[] set_FilterOff = [0xF9, 0xF9, 0x41, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] set_FilterSwitch = [0xF9, 0xF9, 0x41, 0x00, 0xFF, 0x00, 10, 13];
    public static readonly byte[] set_SpikeFilterOn = [0xF9, 0xF9, 0x42, 0x00, 0x01, 0x00, 10, 13];
    public static readonly byte[] set_SpikeFilterOff = [0xF9, 0xF9, 0x42, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] set_SpikeFilterSwitch = [0xF9, 0xF9, 0x42, 0x00, 0xFF, 0x00, 10, 13];
    public static readonly byte[] set_SpikeFilterValue = [0xF9, 0xF9, 0x43, 0x00, 0x00, 0x00, 10, 13];
    public static readonly byte[] set_SpikeWindowValue = [0xF9, 0xF9, 0x44, 0x00, 0x00, 0x00, 10, 13];

    // --- board identity requests ----------------------------------------------

    /// <summary>Board IP request ("Dashboard-IP").</summary>
    public static readonly byte[] send_server_ip = [68, 97, 115, 104, 98, 111, 97, 114, 100, 45, 73, 80, 10, 13];

    /// <summary>Board ID request ("Dashboard-ID").</summary>
    public static readonly byte[] req_udp_id = [68, 97, 115, 104, 98, 111, 97, 114, 100, 45, 73, 68, 10, 13];

    /// <summary>
    /// Axis bits for the trigger byte of a motion pose: 0 = no motion,
    /// otherwise OR-combinable axis bits, 255 = all.
    /// </summary>
    public const byte MotionPose_Axis_no = 0;
    /// <summary>
    /// Group masks are unions of the single-axis bits below: trans is sway|surge|heave, rot is
    /// yaw|roll|pitch, and notilt is every bit except the two tilt bits.
    /// </summary>
    public const byte MotionPose_Axis_trans = 0xE0;
    public const byte MotionPose_Axis_rot = 0x1C;
    public const byte MotionPose_Axis_all = 0xFF;
    public const byte MotionPose_Axis_notilt = 0xFC;
    public const byte MotionPose_Axis_sway = 0x80;
    public const byte MotionPose_Axis_surge = 0x40;
    public const byte MotionPose_Axis_heave = 0x20;
    public const byte MotionPose_Axis_yaw = 0x10;
    public const byte MotionPose_Axis_roll = 0x08;
    public const byte MotionPose_Axis_pitch = 0x04;
    public const byte MotionPose_Axis_tiltroll = 0x02;
    public const byte MotionPose_Axis_tiltpitch = 0x01;

    /// <summary>
    /// Copies the template and places the mask little-endian at bytes 4..5; a mask of 0x0002 gives
    /// bytes 0x02 0x00.
    /// </summary>
    public static byte[] DebugSinks(ushort mask) => SetValue(set_DebugSinks, mask);

    /// <summary>
    /// The rig number is truncated to 16 bits, so values outside 0..65535 wrap; number 1 gives the
    /// same bytes as req_FactoryResetLinear.
    /// </summary>
    public static byte[] FactoryResetForRig(int rigNumber) =>
        SetValue(req_FactoryResetRotating, (ushort)rigNumber);

    /// <summary>
    /// Every command frame is 8 bytes: F9 F9 prefix, command id, a zero byte, a little-endian
    /// 16-bit value, then LF CR. The template is never modified, so shared static arrays stay
    /// intact.
    /// </summary>
    public static byte[] SetValue(byte[] template, ushort value)
    {
        var frame = new byte[8];
        Array.Copy(template, frame, 8);
        frame[4] = (byte)value;
        frame[5] = (byte)(value >> 8);
        return frame;
    }
}
