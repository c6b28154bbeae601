/*
 * Declares the managed entry points into the native jalnera_motion library. The library covers
 * configuration and metadata passed as UTF-8 strings, commands that drive the motion pipeline and
 * its input sources, status queries returned through out parameters, and bulk readers that fill
 * caller-owned arrays with telemetry, IMU, recorder and analysis samples. Every method is a static
 * extern P/Invoke using the C calling convention. Blittable arrays are pinned and passed as raw
 * pointers, so the native side writes into the caller's memory and learns each buffer's capacity
 * only from the size or count argument sent alongside it.
 */
using System.Runtime.InteropServices;

namespace Galtevex.Interop;

/// <summary>
/// Kept internal and free of wrappers: no marshalling helpers, size checks or error translation sit
/// between a caller and the native functions.
/// </summary>
internal static class JALNERANative
{
    /// <summary>
    /// The library name has no prefix or extension; the .NET runtime probes the platform-specific
    /// file names for it, and every import in the class resolves against this one value.
    /// </summary>
    private const string Lib = "jalnera_motion";
    /// <summary>
    /// Cdecl must match how the native exports are built; a mismatch can corrupt arguments or the
    /// stack on platforms where conventions differ, such as 32-bit Windows.
    /// </summary>
    private const CallingConvention Cc = CallingConvention.Cdecl;

    // ---- Config / Metadata ----

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetMetadata(byte[] buf, int bufSize);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetConfig(byte[] buf, int bufSize);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetDefaultConfig(byte[] buf, int bufSize);

    /// <summary>
    /// The config goes in as a null-terminated UTF-8 string, and a reply is written into resultBuf,
    /// which the caller allocates; native code knows its capacity only from resultBufSize.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_SetConfig(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string json,
        byte[] resultBuf, int resultBufSize);

    /// <summary>
    /// Sends the filter string as UTF-8 and returns an int, whereas SetDirectFilter takes the same
    /// kind of string and returns nothing.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_ValidateFilter([MarshalAs(UnmanagedType.LPUTF8Str)] string filterString);

    // ---- Ops ----

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Reset();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Start();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Stop();

    /// <summary>
    /// Flags such as ready and hold cross as int rather than bool, which keeps each one a plain
    /// 4-byte value and avoids the default bool marshalling rules.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetReady(int ready);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetHold(int hold);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_TriggerTransition();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetTransitionTime(double seconds);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetAirGroundTime(double seconds);

    /// <summary>
    /// Only a pointer to the first element reaches native code, so count must not exceed
    /// axisIds.Length; [In] marks the array as input to the callee.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetAxisIsolation([In] int[] axisIds, int count);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetOpenXr(int enabled, double gainPercent, double emalp);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_EnableTestSource();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_EnableGameSources();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SelectSource(int id);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetGeneratorConfig([MarshalAs(UnmanagedType.LPUTF8Str)] string json);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Generator_Trigger();

    /// <summary>
    /// The mask is a uint, so StageBypass flags can be cast and passed directly; for example
    /// InputCrop | SpeedLimit is 1 + 4 = 5, and All is 31.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetStageBypass(uint mask);

    /// <summary>
    /// Samples arrive as parallel arrays, with forcesStride doubles per sample in forces. Native
    /// code sees only pointers, so sampleCount, forceCount and forcesStride are its only size
    /// information. For example, 100 samples at stride 8 need 800 doubles in forces.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Playback_Load(
        int sampleCount,
        int forceCount,
        ulong forceMask,
        [In] double[] times,
        [In] byte[] ground,
        [In] byte[] paused,
        [In] double[] forces,
        int forcesStride);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Playback_SetConfig([MarshalAs(UnmanagedType.LPUTF8Str)] string json);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_Playback_GetInfo(byte[] buf, int bufSize);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Playback_Seek(double sec);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Playback_Trigger();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetInputMode(int mode);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Reguard();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetRawForce(int index, double value);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetGroundSignal(int onGround);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetDirectOutput(int slot, double value);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetDirectFilter([MarshalAs(UnmanagedType.LPUTF8Str)] string filterString);

    // ---- Statuses ----

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetSourceStatus(out int gameId, out int online, out int onGround, out int stale, out int lost);

    /// <summary>
    /// Status queries return their values through out parameters, which the marshaller passes as
    /// pointers to the caller's variables; the int result is separate from those values.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetTransitionStatus(out double progress, out int phase);

    /// <summary>
    /// linkType and mode are plain ints that can be cast to RigLinkType and RigLinkMode, whose
    /// members carry explicit integer values.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetRigLinkStatus(out int connected, out int linkType, out int comPort, out int mode);

    /// <summary>
    /// state can be cast to RigStateCategory, where Unknown is -1, the only negative member.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetRigState(out int state, out int alive);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetRigFwVersion(out int major, out int minor);

    // ---- Rig / Output ----

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SendRig(byte[] data, int len);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_PollRigIn(byte[] buf, int bufSize);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_IsOutputActive();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetActiveGameName(byte[] buf, int bufSize);

    // ---- Telemetry / Displays ----

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern double JALNERA_Motion_GetSourceUpdateHz();

    /// <summary>
    /// Each of these readers takes maxCount as the capacity of outValues, since native code
    /// receives only a pointer to the array.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetRawForces([Out] double[] outValues, int maxCount);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetChannelValues([Out] double[] outValues, int maxCount);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetCombinedForces([Out] double[] outValues, int maxCount);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetAxisValues([Out] double[] outValues, int maxCount);

    /// <summary>
    /// Returns one snapshot: seq and timeSec come back through out parameters, and the forces and
    /// channels arrays each carry their own capacity.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetTelemetry(
        out ulong seq, out double timeSec,
        [Out] double[] forces, int forcesMax,
        [Out] double[] channels, int channelsMax);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_SetTelemetryEnabled(int enabled);

    /// <summary>
    /// Polls by sequence number: sinceSeq goes in and newestSeq comes back, so newestSeq can be
    /// passed into the next call. Force and channel arrays are strided; with maxSamples 64 and
    /// forcesStride 6, outForces needs 384 doubles. The two clip arrays have no size argument of
    /// their own.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetTelemetrySince(
        ulong sinceSeq, out ulong newestSeq,
        [Out] double[] outTime, int maxSamples,
        [Out] double[] outForces, int forcesStride,
        [Out] double[] outChannels, int channelsStride,
        [Out] byte[] outForceClip, [Out] byte[] outChannelClip);

    // ---- IMU sensor plane ----

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_Imu_Connect();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Imu_Disconnect();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_Imu_GetStatus(
        byte[] buf, int bufSize);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_Imu_SetCalibration(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string json);

    /// <summary>
    /// Uses the same sinceSeq/newestSeq pattern as GetTelemetrySince, with imuStride doubles per
    /// sample in outImu; outValid has no size argument of its own.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_GetImuTelemetrySince(
        ulong sinceSeq, out ulong newestSeq,
        [Out] double[] outTime, int maxSamples,
        [Out] double[] outImu, int imuStride,
        [Out] byte[] outValid);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Imu_Calib_Begin(int mode);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Imu_Calib_Cancel();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Imu_Calib_Undo();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_Imu_Calib_Poll(
        byte[] buf, int bufSize);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_Imu_Calib_Result(
        byte[] buf, int bufSize);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_Imu_Calib_Apply(
        byte[] buf, int bufSize);

    /// <summary>
    /// No length accompanies m9, so the array must be at least as long as the native side reads.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Imu_SetMount([In] double[] m9);

    // ---- Analyze session ----

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_Analyze_Run(
        int sampleCount, int forceCount, ulong forceMask,
        [In] double[] times, [In] byte[] ground, [In] byte[] paused,
        [In] double[] forces, int forcesStride, double outHz);

    /// <summary>
    /// Unlike the *Since readers, this takes no sequence argument; maxSamples and the two strides
    /// are the only bounds native code receives for these arrays.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_Analyze_Fetch(
        int maxSamples,
        [Out] double[] outTime, [Out] double[] outForces, int forcesStride,
        [Out] byte[] outForceClip,
        [Out] double[] outChannels, int channelsStride,
        [Out] byte[] outChannelClip);

    // ---- Recorder ----

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Record_SetEnabled(int enabled, double intervalSec);

    /// <summary>
    /// Uses the same sequence pattern as GetTelemetrySince, and yields times, ground, paused and
    /// strided forces in the same layout that Playback_Load and Analyze_Run take as input.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_Record_GetSince(
        ulong sinceSeq, out ulong newestSeq,
        [Out] double[] outTime, int maxSamples,
        [Out] byte[] outGround, [Out] byte[] outPaused,
        [Out] double[] outForces, int forcesStride);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_Record_GetInfo(
        byte[] buf, int bufSize);

    // ---- Session report ----

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Stats_SetEnabled(int enabled);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Stats_Reset();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_Motion_Stats_SetTuning(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string json);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_Stats_GetReport(
        byte[] buf, int bufSize);

    // ---- Log / License ----

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_Motion_PollLog([Out] byte[] buf, int bufSize);

    /// <summary>
    /// The fingerprint is marshalled as a null-terminated UTF-8 string; nothing is returned.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_License_SetMachineFingerprint([MarshalAs(UnmanagedType.LPUTF8Str)] string fingerprint);

    /// <summary>
    /// isTesting crosses as an int flag and buildEpoch as a 64-bit integer.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_License_SetBuild(int isTesting, long buildEpoch);

    /// <summary>
    /// The token goes in as UTF-8, and a reply is written into the caller's resultBuf, the same
    /// shape as SetConfig.
    /// </summary>
    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_License_SetToken(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string token,
        byte[] resultBuf, int resultBufSize);

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern void JALNERA_License_ClearToken();

    [DllImport(Lib, CallingConvention = Cc)]
    public static extern int JALNERA_License_GetStatus(byte[] buf, int bufSize);
}
