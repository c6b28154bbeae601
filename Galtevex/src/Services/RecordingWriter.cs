/*
 * Streams samples from the MotionCoreClient's record buffer into a .m4srec file, and cuts windows
 * of loaded recordings into new files. Start writes the header with a zero sample count and
 * switches core recording on. Each Poll drains the core buffer in batches and appends rows. Stop
 * drains the rest, switches recording off and patches the real count into the header. SaveSlice
 * works independently and writes a complete file from a Recording in one pass.
 */
using Galtevex.Interop;
using System.IO;
using System.Text;

namespace Galtevex.Services;

public sealed class RecordingWriter : IDisposable
{
    /// <summary>
    /// Eight-byte marker that opens every file; RecordingReader compares it byte for byte.
    /// </summary>
    public static readonly byte[] Magic = "M4SREC\0\0"u8.ToArray();
    public const ushort FormatVersion = 1;

    /// <summary>
    /// Largest number of samples requested per GetRecordSince call, and the row capacity of the
    /// pull buffers.
    /// </summary>
    private const int PullBatch = 512;

    private readonly MotionCoreClient _core;
    private readonly double _intervalSec;

    /// <summary>
    /// Indices of the force columns actually written; there may be fewer than _stride when a mask
    /// is set.
    /// </summary>
    private int[] _columns = Array.Empty<int>();
    private double[] _time = Array.Empty<double>();
    private byte[] _ground = Array.Empty<byte>();
    private byte[] _paused = Array.Empty<byte>();
    private double[] _forces = Array.Empty<double>();

    private FileStream? _fs;
    private BinaryWriter? _bw;
    private long _sampleCountPos;
    /// <summary>
    /// Row width of the core's force buffer, that is, the columns per pulled sample before
    /// selection.
    /// </summary>
    private int _stride;
    /// <summary>
    /// Sequence last returned by the core, so each Poll asks only for newer samples.
    /// </summary>
    private ulong _sinceSeq;
    private uint _sampleCount;
    /// <summary>
    /// Time of the first written sample; every stored time is made relative to it, so the file
    /// starts at zero.
    /// </summary>
    private double _t0;
    private bool _haveT0;

    public string FilePath { get; private set; } = string.Empty;
    public bool IsRecording => _bw != null;
    public uint SampleCount => _sampleCount;

    public RecordingWriter(MotionCoreClient core, double intervalSec)
    {
        _core = core;
        _intervalSec = intervalSec;
    }

    public void Start(string path)
    {
        // A second Start while recording is ignored and keeps the current file and path.
        if (IsRecording)
        {
            return;
        }

        FilePath = path;
        RecordInfo info = _core.GetRecordInfo();

        _stride = info.ForceCount > 0 ? info.ForceCount : 0;
        var cols = new List<int>();
        // Example: ForceCount 5 with mask 0b10110 selects columns 1, 2 and 4, so each row carries
        // 3 forces; with mask 0 all 5 columns are kept. The loop stops at 64 because only 64 bits
        // can be tested.
        if (info.ForceMask != 0)
        {
            for (int i = 0; i < _stride && i < 64; ++i)
            {
                if ((info.ForceMask & (1UL << i)) != 0)
                {
                    cols.Add(i);
                }
            }
        }
        else
        {
            for (int i = 0; i < _stride; ++i)
            {
                cols.Add(i);
            }
        }
        _columns = cols.ToArray();

        _time = new double[PullBatch];
        _ground = new byte[PullBatch];
        _paused = new byte[PullBatch];
        _forces = new double[PullBatch * Math.Max(1, _stride)];

        _sinceSeq = 0;
        _sampleCount = 0;
        _haveT0 = false;

        try
        {
            _fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            _bw = new BinaryWriter(_fs, Encoding.UTF8, leaveOpen: false);
            WriteHeader(info);

            _core.SetRecordEnabled(true, _intervalSec);
        }
        catch
        {
            // On failure, recording is switched off again and the writer is dropped, so
            // IsRecording stays false and the exception still reaches the caller.
            try { _core.SetRecordEnabled(false, _intervalSec); } catch { }
            _bw?.Dispose();
            _bw = null;
            _fs = null;
            throw;
        }
    }

    private void WriteHeader(RecordInfo info)
    {
        var bw = _bw!;
        bw.Write(Magic);
        bw.Write(FormatVersion);
        // Converts seconds to whole milliseconds, clamped to the ushort field; for example, 0.0166
        // s is stored as 17.
        bw.Write((ushort)Math.Clamp((int)Math.Round(_intervalSec * 1000.0), 0, 65535));
        bw.Write((ushort)_columns.Length);
        bw.Write((ushort)0);
        bw.Write(info.ForceMask);
        bw.Write(info.GameId);
        // Position of the sample-count placeholder, which Stop overwrites once the total is known.
        _sampleCountPos = _fs!.Position;
        bw.Write(0u);
        bw.Write((ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        byte[] nameBytes = Encoding.UTF8.GetBytes(info.SourceName ?? string.Empty);
        // Truncated so the length fits the ushort prefix the reader uses.
        if (nameBytes.Length > 65535)
        {
            Array.Resize(ref nameBytes, 65535);
        }

        bw.Write((ushort)nameBytes.Length);
        bw.Write(nameBytes);
    }

    public int Poll()
    {
        if (_bw == null) return 0;

        int total = 0;
        int pull;
        // Keeps pulling while a batch comes back full, since the core may hold more than PullBatch
        // new samples; a short or empty batch ends the loop.
        do
        {
            pull = _core.GetRecordSince(_sinceSeq, out ulong lastSeq, PullBatch, _time, _ground, _paused, _forces, _stride);
            for (int i = 0; i < pull; ++i)
            {
                if (!_haveT0)
                {
                    _t0 = _time[i];
                    _haveT0 = true;
                }

                _bw.Write((float)(_time[i] - _t0));
                _bw.Write(_ground[i]);
                _bw.Write(_paused[i]);
                // Rows in the pull buffer are _stride wide, but only the selected columns are
                // written, in ascending order.
                int rowBase = i * _stride;
                foreach (int col in _columns)
                {
                    _bw.Write((float)_forces[rowBase + col]);
                }
            }

            if (pull > 0)
            {
                _sinceSeq = lastSeq;
                _sampleCount += (uint)pull;
                total += pull;
            }
        }
        while (pull == PullBatch);

        return total;
    }

    public void Stop()
    {
        // Each step below swallows its errors, so the file is still closed and IsRecording becomes
        // false; calling Stop again does nothing.
        if (_bw == null) return;

        // Letzten Rest vom Core-Puffer ziehen.
        try { Poll(); }
        catch { }

        try { _core.SetRecordEnabled(false, _intervalSec); }
        catch { }

        try
        {
            _bw.Flush();
            // Remembers the end, jumps back to the placeholder written by WriteHeader, writes the
            // count, then returns to the end before disposal.
            long tail = _fs!.Position;
            _fs.Seek(_sampleCountPos, SeekOrigin.Begin);
            _bw.Write(_sampleCount);
            _bw.Flush();
            _fs.Seek(tail, SeekOrigin.Begin); // Ende wiederherstellen
        }
        catch
        {
            // Sample-Zahl im Header bleibt auf 0.
        }

        _bw.Dispose();
        _bw = null;
        _fs = null;
    }

    public void Dispose()
    {
        // Dispose simply calls Stop, so disposing an active writer finalises the file.
        Stop();
    }

    /// <summary>
    /// Schreibt die Samples im Fenster [startSec, endSec] einer Aufnahme als eigene .m4srec;
    /// die Zeiten beginnen beim ersten Sample des Fensters. Gibt die Zahl der Samples zurueck.
    /// </summary>
    public static int SaveSlice(string path, Recording rec, double startSec, double endSec)
    {
        // Reversed bounds are swapped, and both bounds are inclusive.
        if (endSec < startSec)
        {
            (startSec, endSec) = (endSec, startSec);
        }

        int first = -1;
        int last = -1;
        // Relies on ascending times, because the scan stops at the first sample past endSec.
        // Example: times 0, 0.1, 0.2, 0.3 with window [0.05, 0.25] give first 1, last 2 and count
        // 2, and the written times are 0 and 0.1.
        for (int i = 0; i < rec.SampleCount; ++i)
        {
            double t = rec.Times[i];
            if (t < startSec) continue;
            if (t > endSec) break;
            if (first < 0) first = i;
            last = i;
        }

        if (first < 0)
        {
            throw new InvalidOperationException("Kein Sample im gewaehlten Fenster.");
        }

        // Unlike Start, this copies every ForceCount column of the source, and the sample count is
        // known up front, so no header patch is needed.
        int fc = rec.ForceCount;
        int count = last - first + 1;
        double t0 = rec.Times[first];

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        using var bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: false);
        bw.Write(Magic);
        bw.Write(FormatVersion);
        bw.Write((ushort)Math.Clamp(rec.IntervalMs, 0, 65535));
        bw.Write((ushort)fc);
        bw.Write((ushort)0);
        bw.Write(rec.ForceMask);
        bw.Write(rec.GameId);
        bw.Write((uint)count);
        bw.Write((ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        byte[] nameBytes = Encoding.UTF8.GetBytes(rec.SourceName ?? string.Empty);
        if (nameBytes.Length > 65535)
        {
            Array.Resize(ref nameBytes, 65535);
        }

        bw.Write((ushort)nameBytes.Length);
        bw.Write(nameBytes);

        for (int i = first; i <= last; ++i)
        {
            bw.Write((float)(rec.Times[i] - t0));
            bw.Write(rec.Ground[i]);
            bw.Write(rec.Paused[i]);
            int rowBase = i * fc;
            for (int c = 0; c < fc; ++c)
            {
                bw.Write((float)rec.Forces[rowBase + c]);
            }
        }

        return count;
    }
}
