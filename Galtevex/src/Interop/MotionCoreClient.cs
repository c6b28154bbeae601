/*
 * Wraps the native motion core behind managed methods, turning its C-style calls into .NET values.
 * Text from the core comes back through a two-call protocol: ask for the size with no buffer, then
 * fill an array of that size and drop the trailing terminator byte. Most JSON results are bound
 * case-insensitively and fall back to a new empty object when the text is empty or null, while the
 * playback and record info getters return default instead. Status getters turn nonzero out-ints
 * into bools or enum casts. Bulk data moves through caller-owned arrays whose lengths or strides
 * tell the core their capacity.
 */
using System;
using System.Text.Json;
using Galtevex.Models;

namespace Galtevex.Interop;

/// <summary>
/// Managed facade over the native motion API (P/Invoke surface in JALNERANative).
/// </summary>
public sealed class MotionCoreClient
{
    // Synthetic source ids.
    public const int GeneratorSourceId = -300;
    public const int AutoSourceId = -1;
    public const int PlaybackSourceId = -400;
    /// <summary>
    /// One buffer owned by the instance and reused by every TryPollLog call, so each poll
    /// overwrites the previous line's bytes; at most 512 bytes of a line are read.
    /// </summary>
    private readonly byte[] _logBuf = new byte[512];

    // Case-insensitive member binding for the core's JSON.
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Probe with null to get the byte size, then read UTF-8.</summary>
    private delegate int BufferFn(byte[]? buf, int bufSize);

    /// <summary>
    /// Two-call read: the probe reports the byte count including the terminator, so a size of 0 or
    /// 1 (or a negative value) yields an empty string without a second call. Example: for "abc" the
    /// probe returns 4, a 4-byte array is filled, and 3 bytes are decoded.
    /// </summary>
    private static string ReadString(BufferFn fn)
    {
        var size = fn(null, 0);
        if (size <= 1)
            return string.Empty;
        var buf = new byte[size];
        fn(buf, size);
        // size - 1 drops the terminator byte so it does not end up as a NUL character in the
        // string.
        return System.Text.Encoding.UTF8.GetString(buf, 0, size - 1);
    }

    public string GetMetadataJson() => ReadString(JALNERANative.JALNERA_Motion_GetMetadata);
    public string GetConfigJson() => ReadString(JALNERANative.JALNERA_Motion_GetConfig);
    public string GetDefaultConfigJson() => ReadString(JALNERANative.JALNERA_Motion_GetDefaultConfig);

    /// <summary>
    /// Empty text and a JSON null both give a new Metadata; malformed JSON still throws from
    /// JsonSerializer.
    /// </summary>
    public Metadata GetMetadata() =>
        GetMetadataJson() is { Length: > 0 } json
            ? JsonSerializer.Deserialize<Metadata>(json, JsonOpts) ?? new Metadata()
            : new Metadata();

    /// <summary>
    /// Uses the same probe-then-read protocol as ReadString, but the config string is passed to the
    /// core on both calls.
    /// </summary>
    public SetConfigResult SetConfig(string json)
    {
        var size = JALNERANative.JALNERA_Motion_SetConfig(json, null!, 0);
        // When the core reports no result text, "{}" deserializes to a SetConfigResult with only
        // its default member values.
        var resultJson = "{}";
        if (size > 1)
        {
            var resultBytes = new byte[size];
            JALNERANative.JALNERA_Motion_SetConfig(json, resultBytes, size);
            resultJson = System.Text.Encoding.UTF8.GetString(resultBytes, 0, size - 1);
        }
        return JsonSerializer.Deserialize<SetConfigResult>(resultJson, JsonOpts) ?? new SetConfigResult();
    }

    /// <summary>Checks whether a filter DSL string compiles (for the UI Validate button).</summary>
    public bool ValidateFilter(string filter) =>
        JALNERANative.JALNERA_Motion_ValidateFilter(filter) != 0;

    public void Reset() => JALNERANative.JALNERA_Motion_Reset();
    public void Start() => JALNERANative.JALNERA_Motion_Start();
    public void Stop() => JALNERANative.JALNERA_Motion_Stop();
    public void SetReady(bool ready) => JALNERANative.JALNERA_Motion_SetReady(ready ? 1 : 0);
    public void SetHold(bool hold) => JALNERANative.JALNERA_Motion_SetHold(hold ? 1 : 0);
    /// <summary>
    /// Recenter goes through the core's transition trigger; its progress can then be read with
    /// GetTransitionStatus.
    /// </summary>
    public void Recenter() => JALNERANative.JALNERA_Motion_TriggerTransition();
    public void SetTransitionTime(double s) => JALNERANative.JALNERA_Motion_SetTransitionTime(s);
    public void SetAirGroundTime(double s) => JALNERANative.JALNERA_Motion_SetAirGroundTime(s);
    /// <summary>
    /// An empty array is passed as null with a count of 0 rather than as a zero-length array.
    /// </summary>
    public void SetAxisIsolation(int[] axisIds) =>
        JALNERANative.JALNERA_Motion_SetAxisIsolation(axisIds.Length == 0 ? null! : axisIds, axisIds.Length);

    /// <summary>
    /// The flag crosses the boundary as 1 or 0, like every other bool in this class.
    /// </summary>
    public void SetOpenXr(bool enabled, double gainPercent, double emalp) =>
        JALNERANative.JALNERA_Motion_SetOpenXr(enabled ? 1 : 0, gainPercent, emalp);

    public TransitionStatus GetTransitionStatus()
    {
        var ok = JALNERANative.JALNERA_Motion_GetTransitionStatus(out double progress, out int phase) != 0;
        // The phase int is cast to GuardPhase without a range check, so unknown values pass
        // through. When ok is false, progress and phase hold whatever the core wrote.
        return new TransitionStatus(ok, (GuardPhase)phase, progress);
    }

    public RigLinkStatus GetRigLinkStatus()
    {
        // Each out value is a plain int; ok reflects only the call's return value.
        var ok = JALNERANative.JALNERA_Motion_GetRigLinkStatus(
            out int connected, out int linkType, out int port, out int mode) != 0;
        // connected becomes true for any nonzero value, and the link type and mode are cast to
        // their enums without a range check.
        return new RigLinkStatus(
            ok, connected != 0, (RigLinkType)linkType, port, (RigLinkMode)mode);
    }

    public RigStateInfo GetRigState()
    {
        // The state int is passed through unchanged; only alive is turned into a bool.
        var ok = JALNERANative.JALNERA_Motion_GetRigState(out int state, out int alive) != 0;
        return new RigStateInfo(ok, state, alive != 0);
    }

    public RigFwVersion GetRigFwVersion()
    {
        var ok = JALNERANative.JALNERA_Motion_GetRigFwVersion(out int maj, out int min) != 0;
        return new RigFwVersion(ok, maj, min);
    }

    /// <summary>
    /// The whole array is sent, using its length as the byte count.
    /// </summary>
    public void SendRig(byte[] data) => JALNERANative.JALNERA_Motion_SendRig(data, data.Length);

    /// <summary>
    /// The array length is the capacity given to the core; the returned int comes straight from the
    /// core.
    /// </summary>
    public int PollRigInbound(byte[] buf) => JALNERANative.JALNERA_Motion_PollRigIn(buf, buf.Length);

    public bool IsOutputActive() => JALNERANative.JALNERA_Motion_IsOutputActive() != 0;

    // ─────────────────────────────────────────────────────────────────────
    // License bridge.
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>Passes the machine fingerprint to the core.</summary>
    public void SetMachineFingerprint(string fingerprint) =>
        JALNERANative.JALNERA_License_SetMachineFingerprint(fingerprint);

    /// <summary>Passes the build flavour and build epoch to the core.</summary>
    public void SetLicenseBuild(bool isTesting, long buildEpoch) =>
        JALNERANative.JALNERA_License_SetBuild(isTesting ? 1 : 0, buildEpoch);

    /// <summary>Hands a license token to the core and returns the resulting status.</summary>
    public LicenseStatus SetLicenseToken(string? token)
    {
        // A null token is passed through to the core as is; the ! only silences the compiler. Like
        // SetConfig, the token is sent on both the probe and the read call.
        var size = JALNERANative.JALNERA_License_SetToken(token!, null!, 0);
        var resultJson = "{}";
        if (size > 1)
        {
            var resultBytes = new byte[size];
            JALNERANative.JALNERA_License_SetToken(token!, resultBytes, size);
            resultJson = System.Text.Encoding.UTF8.GetString(resultBytes, 0, size - 1);
        }
        // "{}" or a JSON null result gives a new LicenseStatus with its default values.
        return JsonSerializer.Deserialize<LicenseStatus>(resultJson, JsonOpts) ?? new LicenseStatus();
    }

    public void ClearLicenseToken() => JALNERANative.JALNERA_License_ClearToken();

    /// <summary>Current license status snapshot.</summary>
    public LicenseStatus GetLicenseStatus() =>
        JsonSerializer.Deserialize<LicenseStatus>(ReadString(JALNERANative.JALNERA_License_GetStatus), JsonOpts) ?? new LicenseStatus();

    // ── Local sources + telemetry ─────────────────────────────────────

    public void EnableTestSource() => JALNERANative.JALNERA_Motion_EnableTestSource();
    public void EnableGameSources() => JALNERANative.JALNERA_Motion_EnableGameSources();

    public void SelectSource(int id) => JALNERANative.JALNERA_Motion_SelectSource(id);

    /// <summary>
    /// The generator is selected through the same call as any source, using its synthetic id.
    /// </summary>
    public void SelectGenerator() => JALNERANative.JALNERA_Motion_SelectSource(GeneratorSourceId);
    /// <summary>Exit local source mode → Auto source.</summary>
    public void SelectAutoSource() => JALNERANative.JALNERA_Motion_SelectSource(AutoSourceId);

    public void SetGeneratorConfig(string json) => JALNERANative.JALNERA_Motion_SetGeneratorConfig(json);
    public void GeneratorTrigger() => JALNERANative.JALNERA_Motion_Generator_Trigger();
    /// <summary>System-level per-stage bypass.</summary>
    public void SetStageBypass(StageBypass mask) => JALNERANative.JALNERA_Motion_SetStageBypass((uint)mask);

    // Record/Playback:
    public void SelectPlayback() => JALNERANative.JALNERA_Motion_SelectSource(PlaybackSourceId);

    /// <summary>Loads one run into the playback buffer. forces = n×forceCount
    /// row-major; ground/paused nullable.</summary>
    public void PlaybackLoad(int sampleCount, int forceCount, ulong forceMask,
        double[] times, byte[]? ground, byte[]? paused, double[] forces, int forcesStride)
        => JALNERANative.JALNERA_Motion_Playback_Load(sampleCount, forceCount, forceMask,
            times, ground, paused, forces, forcesStride);

    /// <summary>Sets the playback window, loop and speed.</summary>
    public void SetPlaybackConfig(double startSec, double endSec, bool loop, double speed) =>
        JALNERANative.JALNERA_Motion_Playback_SetConfig(JsonSerializer.Serialize(
            new { start_s = startSec, end_s = endSec, loop, speed }));

    /// <summary>Shot mode: start/end/repeat with loop off, sent in one config call.</summary>
    public void SetPlaybackShot(double startSec, double endSec, double speed,
        double repeatSec) =>
        JALNERANative.JALNERA_Motion_Playback_SetConfig(JsonSerializer.Serialize(
            new { shot_start_s = startSec, shot_end_s = endSec,
                  loop = false, speed, shot = true,
                  shot_repeat_s = repeatSec }));

    public void PlaybackTrigger() => JALNERANative.JALNERA_Motion_Playback_Trigger();

    /// <summary>Seeks the playback cursor.</summary>
    public void SeekPlayback(double sec) => JALNERANative.JALNERA_Motion_Playback_Seek(sec);

    /// <summary>
    /// Unlike GetMetadata, an empty string returns default(PlaybackInfo), and a JSON null is not
    /// replaced.
    /// </summary>
    public PlaybackInfo GetPlaybackInfo()
    {
        var json = ReadString(JALNERANative.JALNERA_Motion_Playback_GetInfo);
        return !string.IsNullOrEmpty(json)
            ? JsonSerializer.Deserialize<PlaybackInfo>(json, JsonOpts)
            : default;
    }

    public void SetInputMode(InputMode mode) => JALNERANative.JALNERA_Motion_SetInputMode((int)mode);
    public void Reguard() => JALNERANative.JALNERA_Motion_Reguard();
    public void SetRawForce(int index, double value) => JALNERANative.JALNERA_Motion_SetRawForce(index, value);
    public void SetDirectOutput(int slot, double value) => JALNERANative.JALNERA_Motion_SetDirectOutput(slot, value);
    public void SetDirectFilter(string dsl) => JALNERANative.JALNERA_Motion_SetDirectFilter(dsl);
    /// <summary>
    /// The ground flag is sent as 1 or 0.
    /// </summary>
    public void SetGroundSignal(bool onGround) => JALNERANative.JALNERA_Motion_SetGroundSignal(onGround ? 1 : 0);

    public string GetActiveGameName() => ReadString(JALNERANative.JALNERA_Motion_GetActiveGameName);
    public double GetSourceUpdateHz() => JALNERANative.JALNERA_Motion_GetSourceUpdateHz();

    public SourceStatus GetSourceStatus()
    {
        var ok = JALNERANative.JALNERA_Motion_GetSourceStatus(
            out int gameId, out int online, out int onGround,
            out int stale, out int lost) != 0;
        return new SourceStatus(ok, gameId, online != 0, onGround != 0,
            stale != 0, lost != 0);
    }

    /// <summary>
    /// These four getters fill the caller's array up to its length and return the count reported by
    /// the core.
    /// </summary>
    public int GetRawForces(double[] buffer) => JALNERANative.JALNERA_Motion_GetRawForces(buffer, buffer.Length);
    public int GetChannelValues(double[] buffer) => JALNERANative.JALNERA_Motion_GetChannelValues(buffer, buffer.Length);
    public int GetCombinedForces(double[] buffer) => JALNERANative.JALNERA_Motion_GetCombinedForces(buffer, buffer.Length);
    public int GetAxisValues(double[] buffer) => JALNERANative.JALNERA_Motion_GetAxisValues(buffer, buffer.Length);

    public TelemetryFrame GetTelemetry(double[] forces, double[] channels)
    {
        // The core's return value is ignored; forces and channels are filled in place, and only
        // the sequence number and time go into the frame.
        JALNERANative.JALNERA_Motion_GetTelemetry(out var seq, out var t, forces, forces.Length,
            channels, channels.Length);
        return new TelemetryFrame(seq, t);
    }

    public void SetTelemetryEnabled(bool on) => JALNERANative.JALNERA_Motion_SetTelemetryEnabled(on ? 1 : 0);

    /// <summary>Stats engine: enable and reset.</summary>
    public void SetStatsEnabled(bool on) => JALNERANative.JALNERA_Motion_Stats_SetEnabled(on ? 1 : 0);
    public void ResetStats() => JALNERANative.JALNERA_Motion_Stats_Reset();

    /// <summary>Pushes the calibrated percent thresholds to the engine.</summary>
    public void SetStatsTuning(StatsTuning t)
    {
        // Property names are given explicitly in snake_case so the core sees, for example,
        // clip_warn_pct = 3 with the default StatsTuning.
        JALNERANative.JALNERA_Motion_Stats_SetTuning(JsonSerializer.Serialize(new
        {
            clip_warn_pct = t.ClipWarnPct,
            under_pct = t.UnderPct,
            target_util_pct = t.TargetUtilPct,
            bias_warn_pct = t.BiasWarnPct,
            spike_crest = t.SpikeCrest,
            accel_tight_pct = t.AccelTightPct,
            accel_loose_pct = t.AccelLoosePct,
            jerk_crest = t.JerkCrest,
        }));
    }

    public bool TryPollLog(out string line)
    {
        // A zero return means no log line was available, and the buffer contents are not read.
        if (JALNERANative.JALNERA_Motion_PollLog(_logBuf, _logBuf.Length) == 0)
        {
            line = string.Empty;
            return false;
        }
        // The line ends at the first zero byte; if none is found, the full 512 bytes are decoded.
        var len = Array.IndexOf(_logBuf, (byte)0);
        if (len < 0) len = _logBuf.Length;
        line = System.Text.Encoding.UTF8.GetString(_logBuf, 0, len);
        return true;
    }

    /// <summary>
    /// The clip arrays are optional; null is passed through to the core when the caller omits them.
    /// </summary>
    public int GetTelemetrySince(ulong sinceSeq, out ulong newestSeq, int maxSamples,
        double[] time, double[] forces, int forcesStride, double[] channels, int channelsStride,
        byte[]? forceClip = null, byte[]? channelClip = null) =>
        JALNERANative.JALNERA_Motion_GetTelemetrySince(sinceSeq, out newestSeq, time, maxSamples,
            forces, forcesStride, channels, channelsStride, forceClip!, channelClip!);

    public string GetStatsReportJson() => ReadString(JALNERANative.JALNERA_Motion_Stats_GetReport);

    /// <summary>
    /// Empty report text gives a new StatsReport instead of calling the deserializer.
    /// </summary>
    public StatsReport GetStatsReport() =>
        GetStatsReportJson() is { Length: > 0 } json
            ? JsonSerializer.Deserialize<StatsReport>(json, JsonOpts) ?? new StatsReport()
            : new StatsReport();

    // IMU.
    public bool ImuConnect() => JALNERANative.JALNERA_Motion_Imu_Connect() != 0;
    public void ImuDisconnect() => JALNERANative.JALNERA_Motion_Imu_Disconnect();
    public string GetImuStatusJson() => ReadString(JALNERANative.JALNERA_Motion_Imu_GetStatus);
    public bool SetImuCalibration(string json) => JALNERANative.JALNERA_Motion_Imu_SetCalibration(json) != 0;
    /// <summary>
    /// Incremental read: samples newer than sinceSeq are written into time, imu (at imuStride) and
    /// valid, and newestSeq reports where the next call should start.
    /// </summary>
    public int GetImuTelemetrySince(ulong sinceSeq, out ulong newestSeq, int maxSamples,
        double[] time, double[] imu, int imuStride, byte[] valid) =>
        JALNERANative.JALNERA_Motion_GetImuTelemetrySince(sinceSeq, out newestSeq, time, maxSamples, imu, imuStride, valid);

    // IMU guided calibration.
    public void ImuCalibBegin(ImuCalibMode mode) => JALNERANative.JALNERA_Motion_Imu_Calib_Begin((int)mode);
    public void ImuCalibCancel() => JALNERANative.JALNERA_Motion_Imu_Calib_Cancel();
    public void ImuCalibUndo() => JALNERANative.JALNERA_Motion_Imu_Calib_Undo();
    /// <summary>
    /// Poll, Result and Apply all return raw JSON text, or an empty string when the core reports
    /// nothing.
    /// </summary>
    public string ImuCalibPollJson() => ReadString(JALNERANative.JALNERA_Motion_Imu_Calib_Poll);
    public string ImuCalibResultJson() => ReadString(JALNERANative.JALNERA_Motion_Imu_Calib_Result);
    public string ImuCalibApplyJson() => ReadString(JALNERANative.JALNERA_Motion_Imu_Calib_Apply);
    /// <summary>
    /// The mount values are passed as one array; its length is not sent to the core.
    /// </summary>
    public void SetImuMount(double[] m9) => JALNERANative.JALNERA_Motion_Imu_SetMount(m9);

    // Segment analyzer: runs a loaded run through the motion pipeline, then fetches the result.
    public int AnalyzeRun(int sampleCount, int forceCount, ulong forceMask,
        double[] times, byte[]? ground, byte[]? paused, double[] forces,
        int forcesStride, double outHz) =>
        JALNERANative.JALNERA_Motion_Analyze_Run(sampleCount, forceCount, forceMask,
            times, ground, paused, forces, forcesStride, outHz);

    /// <summary>
    /// The results of the last AnalyzeRun are copied into the caller's arrays, capped at
    /// maxSamples; the returned int comes from the core.
    /// </summary>
    public int AnalyzeFetch(int maxSamples, double[] time, double[] forces,
        int forcesStride, byte[] forceClip, double[] channels, int channelsStride,
        byte[] channelClip) =>
        JALNERANative.JALNERA_Motion_Analyze_Fetch(maxSamples, time, forces, forcesStride,
            forceClip, channels, channelsStride, channelClip);

    // ── Record ──────────────────────
    public void SetRecordEnabled(bool on, double intervalSec) =>
        JALNERANative.JALNERA_Motion_Record_SetEnabled(on ? 1 : 0, intervalSec);

    // Incremental poll of the recording, with ground/paused fetched alongside the forces.
    public int GetRecordSince(ulong sinceSeq, out ulong newestSeq, int maxSamples,
        double[] time, byte[] ground, byte[] paused,
        double[] forces, int forcesStride) =>
        JALNERANative.JALNERA_Motion_Record_GetSince(sinceSeq, out newestSeq, time,
            maxSamples, ground, paused, forces, forcesStride);

    /// <summary>Capture metadata of the current recording.</summary>
    public RecordInfo GetRecordInfo()
    {
        // As with GetPlaybackInfo, an empty string returns default(RecordInfo) without calling the
        // deserializer.
        var json = ReadString(JALNERANative.JALNERA_Motion_Record_GetInfo);
        return !string.IsNullOrEmpty(json)
            ? JsonSerializer.Deserialize<RecordInfo>(json, JsonOpts)
            : default;
    }
}

/// <summary>Mirrors JALNERA_Motion_Record_GetInfo.</summary>
public readonly record struct RecordInfo(
    int GameId,
    string SourceName,
    ulong ForceMask,
    int ForceCount);
