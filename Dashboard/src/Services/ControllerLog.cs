using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Avalonia.Threading;
using TaldaLor.RigLink;

namespace Dashboard.Services;

/// <summary>One displayed row of the controller's debug output.</summary>
public sealed class ControllerLogEntry
{
    public ControllerLogEntry(long id, DateTime time, char level, string module, string line)
    {
        Id = id;
        Level = level;
        Module = module;
        Line = line;
        Display = $"{time:HH:mm:ss.fff}  {line}";
    }

    /// <summary>Monotonic row number.</summary>
    public long Id { get; }
    /// <summary>Level character of the line, or '#' for a locally generated marker line.</summary>
    public char Level { get; }
    /// <summary>Subsystem tag ("DBG", "MOTION", ...), or "" for markers.</summary>
    public string Module { get; }
    /// <summary>The line as the controller sent it.</summary>
    public string Line { get; }
    /// <summary>Time prefix plus Line.</summary>
    public string Display { get; }

    public bool IsError => Level == 'E';
    public bool IsWarning => Level == 'W';
    public bool IsDebug => Level == 'D';
    public bool IsMarker => Level == '#';

    public override string ToString() => Display;
}

/// <summary>
/// Collects the controller's own debug log: arms the dashboard sink through <see cref="IRigLink.SetDebugLogSinks"/>,
/// decodes the incoming debug frames, keeps the newest lines in memory and writes every line to a log file
/// per activation.
/// </summary>
public sealed class ControllerLog
{
    /// <summary>Rows kept in memory; the file keeps everything.</summary>
    public const int MaxLines = 20000;
    public static readonly string[] KnownModules =
    {
        "AUTH", "BOOT", "BRAKE", "CFG", "COL", "COMMS", "CST", "DBG", "DBGD", "DBGU",
        "ECAT", "EEP", "FIFO", "GPIO", "IK", "LCD", "LWIP", "MDMA", "MOTION", "PHY",
        "PWM", "RIGST", "RS485", "SCHED", "SHTDN", "STAT", "SYS", "TWI", "UPDI", "USB",
        "W5500", "WDT", "WEB",
    };
    const int KeepFiles = 30;
    /// <summary>How long a sent enable command may stay unanswered before reporting trouble.</summary>
    const int NoAnswerMs = 8000;
    const ushort WantedSinks = 2; // the dashboard sink
    /// <summary>UI refresh period: decoded lines are handed over on the dispatcher in batches.</summary>
    const int UiTickMs = 100;

    public static ControllerLog Instance { get; } = new();

    /// <summary>Where the log files live — one .log per activation; the oldest beyond <see cref="KeepFiles"/> are pruned.</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TaldaLor", "Dashboard", "ControllerLogs");

    /// <summary>Lines received since activation (older ones may already be trimmed from RAM but are in the
    /// file). Grows on the UI dispatcher only.</summary>
    readonly List<ControllerLogEntry> _entries = new();
    /// <summary>Filter dropdown content — union of every tag seen (KnownModules pre-filled so the
    /// filter is offered even before those subsystems log anything).</summary>
    readonly HashSet<string> _modules = new(KnownModules);
    readonly ConcurrentQueue<ControllerLogEntry> _incoming = new();
    readonly object _decodeGate = new();

    IRigLink? _link;
    RigState? _lastState;
    ControllerLogDecoder _decoder = new();
    BlockingCollection<string>? _fileQueue;
    Thread? _writer;
    DispatcherTimer? _timer;
    volatile bool _active;
    long _nextId;
    /// <summary>Tick of the enable command that has not been answered yet (0 = none).</summary>
    long _requestedAt;
    /// <summary>The controller's sink mask as last reported; -1 until a state reports one.</summary>
    volatile int _confirmed = -1;
    /// <summary>Any real debug line seen since arming.</summary>
    volatile bool _linesSeen;
    /// <summary>A controller restart was detected since arming: the log covers this boot only.</summary>
    volatile bool _bootOnly;
    /// <summary>The enable command has been sent in this epoch.</summary>
    volatile bool _armSent;

    ControllerLog()
    {
    }

    /// <summary>Status line above the output area: what is happening with the controller's debug log right now.</summary>
    public string StatusText { get; private set; } = "Debug log disabled";
    /// <summary>"on" / "wait" / "err" / "off".</summary>
    public string StatusKind { get; private set; } = "off";

    public bool IsActive => _active;
    public string? FilePath { get; private set; }

    public IReadOnlyList<ControllerLogEntry> Entries => _entries;
    public IReadOnlyCollection<string> Modules => _modules;
    public int LineCount { get; private set; }
    public int ErrorCount { get; private set; }
    public int WarningCount { get; private set; }

    public event Action? Changed;
    /// <summary>Only the portion of <see cref="Entries"/> just added (batch order).</summary>
    public event Action<IReadOnlyList<ControllerLogEntry>>? Appended;
    /// <summary>The in-memory log was emptied.</summary>
    public event Action? Cleared;
    public event Action<string>? ModuleDiscovered;

    /// <summary>Starts collecting from the link and creates the log file.</summary>
    public bool Activate(IRigLink link)
    {
        if (_active) return false;
        _link = link;
        // Each activation starts with a fresh decoder and counters, so a previous session's
        // partial frame or totals never leak in.
        lock (_decodeGate) _decoder = new ControllerLogDecoder();
        _entries.Clear();
        LineCount = ErrorCount = WarningCount = 0;
        // The starting state is captured before subscribing, so OnState's first call compares
        // against the state at activation.
        _lastState = link.State;
        ResetEpoch(rearm: true);
        _bootOnly = false;
        OpenFile(link.State);
        _active = true;
        link.DebugReceived += OnFrame;
        link.StateChanged += OnState;
        Marker("debug log enabled (this dashboard session)");
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(UiTickMs) };
        _timer.Tick += (_, _) => Pump(false);
        _timer.Start();
        DebugLog.Instance.Write($"[ctrl-log] enabled -> {FilePath ?? "(no file)"}");
        Pump(force: true); // paint the status line even before the first async response
        return true;
    }

    /// <summary>Sends the enable command again right away and refreshes the status.</summary>
    public bool Request()
    {
        var sent = SendEnable(userInitiated: true);
        Pump(force: true);
        return sent;
    }

    /// <summary>Arms the dashboard sink through the link. Returns false when the command could not be sent.</summary>
    bool SendEnable(bool userInitiated)
    {
        if (!_active || _link is null) return false;
        if (!_link.SetDebugLogSinks(WantedSinks))
        {
            if (userInitiated) Marker("controller not reachable - nothing sent, try again once it is connected");
            return false;
        }
        _armSent = true;
        Interlocked.Exchange(ref _requestedAt, Environment.TickCount64);
        _confirmed = -1;
        Marker($"enable command sent (sinks 0x{WantedSinks:X2})");
        return true;
    }

    /// <summary>Controller connected with firmware major version 5 or later: the log-enable command is accepted.</summary>
    public bool CanRequest
    {
        get
        {
            var s = _link?.State;
            if (!_active || s is null || s.Connection != ConnectionState.Connected) return false;
            return FwMajor(s.Firmware) is { } m && m >= 5;
        }
    }

    /// <summary>New activation epoch: no pending request, no confirmation, no lines seen; optionally re-arm.</summary>
    void ResetEpoch(bool rearm)
    {
        Interlocked.Exchange(ref _requestedAt, 0);
        _confirmed = -1;
        _linesSeen = false;
        if (rearm) _armSent = false;
    }

    public void Deactivate()
    {
        if (!_active) return;
        var link = _link;
        if (link is not null)
        {
            link.DebugReceived -= OnFrame;
            link.StateChanged -= OnState;
        }
        // The sink is turned off after unsubscribing, so lines answering that command are not
        // collected.
        link?.SetDebugLogSinks(0);
        Marker("debug log disabled");
        _active = false;
        _timer?.Stop();
        _timer = null;
        // The final Pump runs while the file is still open, and _active is already false. No new
        // enable is sent, and the status shows disabled.
        Pump(force: true); // flush the last lines and show the disabled state immediately
        CloseFile();
        _link = null;
        DebugLog.Instance.Write($"[ctrl-log] disabled — file: {FilePath ?? "(none)"}");
    }

    public void Clear()
    {
        _entries.Clear();
        LineCount = ErrorCount = WarningCount = 0;
        Cleared?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>Called by the link for every debug frame; the decoded lines are queued for the dispatcher.</summary>
    void OnFrame(byte[] frame)
    {
        if (!_active) return;
        ControllerLogBatch batch;
        // Decoding runs on the link's thread, and Activate and the reconnect path swap or reset
        // the decoder. The gate keeps a frame from being decoded by a decoder that is half reset
        // or about to be replaced.
        lock (_decodeGate) batch = _decoder.Decode(frame, frame.Length);
        if (batch.Lines.Count > 0) _linesSeen = true;
        // A restart drops the confirmed mask to -1 so the status waits for the controller to
        // report the sink mask again. It also marks the log as covering this boot only.
        if (batch.ControllerRestarted)
        {
            _bootOnly = true;
            _confirmed = -1;
            Marker("controller restarted - boot log follows; the firmware keeps the log for this boot only");
        }
        var now = DateTime.Now;
        foreach (var line in batch.Lines)
            Add(new(Interlocked.Increment(ref _nextId), now, line.Level, line.Module, line.Raw));
    }

    void OnState(RigState s)
    {
        var prev = _lastState;
        _lastState = s;
        // The first state after activation only records a baseline. Transitions are judged only
        // when a previous state exists.
        if (!_active || prev is null) return;
        if (prev.Connection != s.Connection)
        {
            if (s.Connection == ConnectionState.Connected)
            {
                // After a reconnect the decoder's partial state from the old connection would
                // corrupt the new stream. Rearming clears _armSent, so the next Pump sends the
                // enable command again.
                lock (_decodeGate) _decoder.Reset();
                ResetEpoch(rearm: true);
                Marker("controller reconnected - enabling the log again");
            }
            else Marker("controller link lost - the controller keeps up to ~4 KB of lines and sends them after reconnect");
        }
        if (prev.Phase != s.Phase && s.Phase == RigPhase.PreStart)
        {
            // A fresh boot clears what is known about the sink, but not _armSent. The command is
            // not resent automatically, and the user can press "Enable logging".
            ResetEpoch(rearm: false);
            _bootOnly = false;
            Marker("controller is in pre-start (fresh boot) - logging state unknown until lines arrive");
        }
        // The sink mask reported by the controller.
        if (s.DebugLogSinks >= 0 && s.DebugLogSinks != _confirmed)
        {
            _confirmed = s.DebugLogSinks;
            Marker((s.DebugLogSinks & WantedSinks) != 0
                ? $"controller confirmed sinks 0x{s.DebugLogSinks:X2} ({SinkNames(s.DebugLogSinks)}) - firmware {FwText(s)}"
                : $"controller reports sinks 0x{s.DebugLogSinks:X2} ({SinkNames(s.DebugLogSinks)}) - dashboard output is off");
        }
    }

    /// <summary>Timestamped separator line mixed into the log.</summary>
    void Marker(string text) => Add(new(Interlocked.Increment(ref _nextId), DateTime.Now, '#', "", $"### {text}"));

    void Add(ControllerLogEntry e)
    {
        _incoming.Enqueue(e);
        // Lines always reach memory through _incoming. A line added after CompleteAdding throws
        // here and is kept only in memory.
        try { _fileQueue?.TryAdd(e.Display); } catch (InvalidOperationException) { } // closing concurrently — the line is still in RAM
    }

    /// <summary>Dispatcher only: moves the queued lines into the in-memory log, raises Changed once and
    /// refreshes the status line.</summary>
    void Pump(bool force)
    {
        // Automatic arming happens at most once per epoch. It waits until CanRequest holds
        // (connected, firmware major 5 or later) and runs on the next 100 ms tick.
        if (_active && !_armSent && CanRequest)
            SendEnable(userInitiated: false);
        List<ControllerLogEntry>? batch = null;
        while (_incoming.TryDequeue(out var e))
        {
            (batch ??= new List<ControllerLogEntry>()).Add(e);
            if (e.IsMarker) continue;
            LineCount++;
            if (e.IsError) ErrorCount++;
            else if (e.IsWarning) WarningCount++;
            // Markers have an empty module and have already been skipped, so this only filters
            // real lines that carry no tag.
            if (e.Module.Length == 0) continue;
            var newTag = _modules.Add(e.Module);
            if (newTag) ModuleDiscovered?.Invoke(e.Module);
        }
        if (batch is not null)
        {
            _entries.AddRange(batch);
            // The in-memory list is trimmed from the front to the newest 20000 rows. For example,
            // 20050 entries drop the oldest 50. Appended still receives the whole batch, including
            // rows that were just trimmed.
            if (_entries.Count > MaxLines) _entries.RemoveRange(0, _entries.Count - MaxLines);
            Appended?.Invoke(batch);
        }
        // Changed fires only when something visible changed or the caller forces it, so idle timer
        // ticks stay silent.
        if (UpdateStatus() || batch is not null || force) Changed?.Invoke();
    }

    bool UpdateStatus()
    {
        var (text, kind) = ComputeStatus();
        if (text == StatusText && kind == StatusKind) return false;
        StatusText = text;
        StatusKind = kind;
        return true;
    }

    /// <summary>Status line wording per controller state. NoAnswerMs bridges the gap between the command and the
    /// first state that reports the sink mask.</summary>
    (string Text, string Kind) ComputeStatus()
    {
        if (!_active) return ("Debug log disabled", "off");
        var s = _link?.State;
        if (s is null || s.Connection != ConnectionState.Connected)
            return ("Controller offline - the enable command goes out automatically when it reconnects", "off");
        if (FwMajor(s.Firmware) is not { } maj)
            return ("Connected - waiting for the firmware version...", "wait");
        if (maj < 5)
            return ($"Firmware {s.Firmware} (legacy) has no controller debug log", "err");
        var boot = _bootOnly ? " - for this boot only, enable it again after the next restart" : "";
        var c = _confirmed;
        // The order of checks matters. A confirmed dashboard bit wins, then any received line,
        // then a reported mask without that bit. Only when nothing has been reported does the 8 s
        // answer timeout apply.
        if (c >= 0 && (c & WantedSinks) != 0) // the controller has confirmed the dashboard sink
            return ($"Controller debug output ON - sinks: {SinkNames(c)}{boot}", "on");
        if (_linesSeen) return ("Receiving controller log" + boot, "on");
        if (c >= 0) // reported, but that sink does not reach the dashboard
            return ($"Controller reports sinks 0x{c:X2} - dashboard output is off, press \"Enable logging\"", "err");
        var since = Interlocked.Read(ref _requestedAt);
        if (since == 0) return ("Logging state unknown - press \"Enable logging\"", "off");
        // _requestedAt is a TickCount64 value. The status reads "waiting" for up to 8000 ms after
        // the command, then turns into an error.
        if (Environment.TickCount64 - since <= NoAnswerMs)
            return ("Enabling controller debug output...", "wait");
        return ("No answer to command 0x00F0 - does this firmware have the debug log?", "err");
    }

    // ---- file ----

    void OpenFile(RigState s)
    {
        FilePath = null;
        try
        {
            Directory.CreateDirectory(Folder);
            PruneOldFiles();
            var path = Path.Combine(Folder, $"controller_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
            // The queue is bounded at 200000 lines. TryAdd in Add drops lines once the writer
            // falls that far behind, instead of blocking the link's thread.
            var queue = new BlockingCollection<string>(new ConcurrentQueue<string>(), 200_000);
            queue.Add($"===== TaldaLor controller debug log  {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====");
            queue.Add($"Dashboard {AppLinks.Version} · firmware {FwText(s)} · link {LinkText()}");
            var writer = new Thread(() => WriteLoop(path, queue)) { IsBackground = true, Name = "ControllerLog-File" };
            writer.Start();
            _fileQueue = queue;
            _writer = writer;
            FilePath = path;
        }
        catch (Exception e)
        {
            DebugLog.Instance.Write("[ctrl-log] cannot create log file: " + e.Message);
        }
    }

    static void WriteLoop(string path, BlockingCollection<string> queue)
    {
        try
        {
            using var sw = new StreamWriter(path, false, new UTF8Encoding(false)); // explicit false = no BOM
            foreach (var line in queue.GetConsumingEnumerable())
            {
                sw.WriteLine(line);
                // The file is flushed only when the queue drains. A burst is written in one flush,
                // and the file is still readable while it is open.
                if (queue.Count == 0) sw.Flush(); // stays readable while open, without a flush per line under a burst
            }
        }
        catch (Exception e) { DebugLog.Instance.Write("[ctrl-log] writing the log file failed: " + e.Message); }
    }

    void CloseFile()
    {
        _fileQueue?.CompleteAdding();
        // The wait is capped at 2 s. If the writer is still busy, the unwritten tail may be lost,
        // but Deactivate does not hang.
        _writer?.Join(2000); // the tail is on disk when this returns (or the writer is busy — then just move on)
        _fileQueue = null;
        _writer = null;
    }

    static void PruneOldFiles()
    {
        try
        {
            foreach (var f in new DirectoryInfo(Folder).GetFiles("controller_*.log")
                         .OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepFiles - 1))
                f.Delete();
        }
        catch { }
    }

    string LinkText()
    {
        if (_link is null) return "none";
        var st = _link.LinkStatus;
        return st.LinkType switch
        {
            RigLinkStatus.LinkSerial => $"USB{(st.ComPort > 0 ? $" COM{st.ComPort}" : "")}",
            RigLinkStatus.LinkUdp => "LAN (UDP)",
            _ => "none",
        };
    }

    static string FwText(RigState s)
    {
        if (string.IsNullOrEmpty(s.Firmware)) return "unknown";
        var text = s.Firmware;
        if (s.Build > 0) text += $" build {s.Build}";
        if (s.Branding.Length > 0) text += $" ({s.Branding})";
        return text;
    }

    /// <summary>
    /// Only bits 0 and 1 are named. Bit 1 (value 2) is the dashboard sink requested by WantedSinks.
    /// </summary>
    static string SinkNames(int mask) => (mask & 3) switch
    {
        0 => "none",
        1 => "USART6",
        2 => "dashboard",
        _ => "dashboard + USART6",
    };

    /// <summary>
    /// The major version is the text before the first '_' or '.'. For example, "5.2_1" gives 5. An
    /// empty or non-numeric lead gives null, which counts as "version unknown".
    /// </summary>
    static int? FwMajor(string fw) =>
        !string.IsNullOrEmpty(fw) && int.TryParse(fw.Split('_', '.')[0], out var major) ? major : null;
}
