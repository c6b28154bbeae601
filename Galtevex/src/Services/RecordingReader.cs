/*
 * Parses a binary .m4srec recording into a Recording and can hand it to a MotionCoreClient's
 * playback store. Read checks the marker and version against RecordingWriter's constants and reads
 * a fixed little-endian header. It then reads one row per sample: a float time, a ground byte, a
 * paused byte and ForceCount float forces. LoadFile chains Read and LoadInto.
 */
using System.IO;
using System.Text;
using Galtevex.Interop;

namespace Galtevex.Services;

public sealed class Recording
{
    public ushort Version;
    public int IntervalMs;
    public int ForceCount;
    public ulong ForceMask;
    public int GameId;
    public string SourceName = string.Empty;
    public long EpochUnixMs;
    public int SampleCount;
    public double[] Times = Array.Empty<double>();
    public byte[] Ground = Array.Empty<byte>();
    public byte[] Paused = Array.Empty<byte>();
    /// <summary>
    /// Row-major: force c of sample i sits at i * ForceCount + c, so 3 samples with 4 forces give
    /// 12 entries, and sample 2, force 1 is at index 9.
    /// </summary>
    public double[] Forces = Array.Empty<double>();

    /// <summary>
    /// Time of the last sample; files from RecordingWriter start their times at zero, so for them
    /// this is the duration.
    /// </summary>
    public double TotalSec => SampleCount > 0 ? Times[SampleCount - 1] : 0.0;
}

public static class RecordingReader
{
    public static Recording Read(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var br = new BinaryReader(fs, Encoding.UTF8, leaveOpen: false);

        var magic = br.ReadBytes(8);
        // ReadBytes returns fewer than 8 bytes on a short file, so the length check rejects it
        // before comparing.
        if (magic.Length < 8 || !magic.AsSpan(0, 8).SequenceEqual(RecordingWriter.Magic))
        {
            throw new InvalidDataException("Keine .m4srec-Datei (Magic falsch).");
        }

        var rec = new Recording { Version = br.ReadUInt16() };
        if (rec.Version > RecordingWriter.FormatVersion)
        {
            throw new InvalidDataException(
                $".m4srec-Version {rec.Version} zu neu (unterstuetzt bis {RecordingWriter.FormatVersion}).");
        }

        rec.IntervalMs = br.ReadUInt16();
        rec.ForceCount = br.ReadUInt16();
        br.ReadUInt16(); // reserved
        rec.ForceMask = br.ReadUInt64();
        rec.GameId = br.ReadInt32();
        uint sampleCount = br.ReadUInt32();
        rec.EpochUnixMs = (long)br.ReadUInt64();
        int nameLen = br.ReadUInt16();
        rec.SourceName = Encoding.UTF8.GetString(br.ReadBytes(nameLen));

        // ForceCount is capped at 64, matching the 64-bit mask, and sampleCount * ForceCount must
        // fit in an int so the Forces allocation below cannot overflow.
        if (rec.ForceCount < 0 || rec.ForceCount > 64)
            throw new InvalidDataException($".m4srec: unplausible forceCount ({rec.ForceCount}).");
        if (sampleCount > int.MaxValue ||
            (ulong)sampleCount * (ulong)rec.ForceCount > int.MaxValue)
            throw new InvalidDataException($".m4srec: unplausible sampleCount ({sampleCount}).");

        rec.SampleCount = (int)sampleCount;
        int n = rec.SampleCount;
        int fc = rec.ForceCount;
        rec.Times = new double[n];
        rec.Ground = new byte[n];
        rec.Paused = new byte[n];
        rec.Forces = new double[n * fc];

        // If the file is shorter than its header's sample count, BinaryReader throws
        // EndOfStreamException here, so no partial recording is returned.
        for (int i = 0; i < n; i++)
        {
            rec.Times[i] = br.ReadSingle();
            rec.Ground[i] = br.ReadByte();
            rec.Paused[i] = br.ReadByte();
            int rowBase = i * fc;
            for (int c = 0; c < fc; ++c)
            {
                rec.Forces[rowBase + c] = br.ReadSingle();
            }
        }

        return rec;
    }

    public static void LoadInto(MotionCoreClient core, Recording rec)
    {
        core.PlaybackLoad(
            rec.SampleCount,
            rec.ForceCount,
            rec.ForceMask,
            rec.Times,
            rec.Ground,
            rec.Paused,
            rec.Forces,
            rec.ForceCount);
    }

    /// <summary>Read + load a .m4srec into the playback store.</summary>
    public static Recording LoadFile(MotionCoreClient core, string path)
    {
        var rec = Read(path);
        LoadInto(core, rec);
        return rec;
    }
}
