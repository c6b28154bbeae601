using System;
using System.Diagnostics;
using System.Threading;

namespace TaldaLor.RigLink;

/// <summary>
/// mmftoserial owner: startet den Transport, pollt die Nachrichtenqueue
/// (vollständige Frames), wertet Status- und Display-Frames selbst aus und
/// feuert für die übrigen Frames Rohdaten-Events; RequestRigData schreibt eine Anfrage.
/// </summary>
public sealed class RigLink : IRigLink, IDisposable
{
    /// <summary>
    /// Poll interval of the read thread; also the back-off after a loop error so a failing frame
    /// cannot spin the CPU.
    /// </summary>
    private const int PollMs = 10;
    private const int HousekeepingMs = 250;
    /// <summary>
    /// Alive is dropped when no rigstatus arrives for longer than this, checked every housekeeping
    /// tick, so loss is noticed after 3000 to about 3250 ms.
    /// </summary>
    private const int AliveTimeoutMs = 3000;
    /// <summary>
    /// Ping period, checked only on housekeeping ticks, so a ping goes out every 3500 to about 3750
    /// ms.
    /// </summary>
    private const int PingMs = 3500;
    /// <summary>
    /// Log lines show at most this many bytes of a frame; longer frames end in an ellipsis.
    /// </summary>
    private const int LoggedFrameBytes = 48;

    private readonly IRigTransport _transport;
    private Thread? _loop;
    private CancellationTokenSource? _cts;
    private bool _started;
    private long _lastRigStatusTicks;
    private long _lastPingTicks;
    private bool _authRequested;
    private bool _legacyPhases;
    private volatile bool _logMessages;
    private volatile bool _fwStm;
    private volatile bool _reconnectRequested;
    /// <summary>
    /// Single receive buffer reused for every frame; only the read thread touches it, and raw
    /// events get copies.
    /// </summary>
    private readonly byte[] _rx = new byte[JALNERAProtocol.BufferSize];
    /// <summary>
    /// Volatile because the read thread replaces the record while other threads read State;
    /// replacement is always a whole immutable record.
    /// </summary>
    private volatile RigState _state = RigState.Disconnected;
    private RigLinkStatus _linkStatus = RigLinkStatus.None;
    private readonly object _statusGate = new();

    public RigLink(IRigTransport transport) { _transport = transport; }

    public RigState State => _state;

    public RigLinkStatus LinkStatus
    {
        get { lock (_statusGate) return _linkStatus; }
    }

    public double OutputTimeFrameMs => _transport.OutputTimeFrameMs;

    public bool LogMessages
    {
        get => _logMessages;
        set => _logMessages = value;
    }

    /// <summary>
    /// Only sent once fwversion reported major 5 or higher; false before that and after a drop.
    /// </summary>
    public bool SetDebugLogSinks(ushort mask) => _fwStm && Send(JALNERAProtocol.DebugSinks(mask));

    public event Action<RigState>? StateChanged;
    public event Action<byte[]>? RigConfigReceived;
    public event Action<byte[]>? MotionDataReceived;
    public event Action<byte[]>? AuthReceived;
    public event Action<byte[]>? DebugReceived;
    public event Action<string>? Log;

    private void Emit(string s) => Log?.Invoke(s);

    // ---------- lifecycle ----------
    // Transport-Start lädt die native DLL; danach läuft der Lese-Thread.
    public void Start()
    {
        if (_started) return;
        _started = true;
        Emit("starting transport (loading mmftoserial.dll)");
        _transport.Start();
        Emit("transport started, read loop running");
        // Both clocks start now so the first ping waits a full PingMs and the watchdog cannot fire
        // on startup.
        _lastPingTicks = _lastRigStatusTicks = Environment.TickCount64;
        _cts = new CancellationTokenSource();
        _loop = new Thread(() => RunLoop(_cts.Token)) { IsBackground = true, Name = "RigLink-Read" };
        _loop.Start();
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        _cts?.Cancel();
        // Join is bounded; if the thread hangs the transport is still stopped under it.
        _loop?.Join(1000);
        _transport.Stop();
        _cts?.Dispose(); _cts = null; _loop = null;
    }

    public void Dispose() => Stop();

    // ---------- send ----------
    public bool Send(byte[] frame) => SendFrame(frame);

    public bool SendRigData(byte[] cbor) => SendFrame(cbor);

    public void RequestRigData() => SendFrame(JALNERAProtocol.req_RigData);

    public void Pause() => _transport.Pause();
    public void Resume() => _transport.Resume();

    public void SetFlashing(bool flashing) => _transport.SetFlashing(flashing);

    /// <summary>Re-attempt COM detection (e.g. after the rig was switched to LAN mode).</summary>
    public void Reconnect() => _reconnectRequested = true;

    private bool SendFrame(byte[] frame)
    {
        if (_logMessages) Emit($"TX [{frame.Length}] {Hex(frame, frame.Length)}");
        return _transport.Send(frame);
    }

    // ---------- read loop ----------
    private void RunLoop(CancellationToken ct)
    {
        // Zero makes the first iteration run housekeeping at once.
        long nextHousekeeping = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Reconnect auf Anforderung: Verbindungszustand zurücksetzen und
                // sofort eine Erstverbindungs-Sonde senden.
                if (_reconnectRequested)
                {
                    // Cleared before acting, so a Reconnect call during this block is kept for the
                    // next pass.
                    _reconnectRequested = false;
                    DropConnection("reconnect requested (LAN target changed)");
                    // Counts the probe as a ping so the scheduler does not send another one right
                    // behind it.
                    _lastPingTicks = Environment.TickCount64;
                    Send(JALNERAProtocol.req_FwVersion);   // Erstverbindungs-Sonde
                }
                int received;
                while ((received = _transport.Receive(_rx)) > 0) DispatchFrame(_rx, received);
                // dll-Logtext -> Log
                string? dllLine;
                while ((dllLine = _transport.ReadLog()) != null) Emit("dll: " + dllLine);
                // Housekeeping im 250-ms-Takt
                long now = Environment.TickCount64;
                if (now - nextHousekeeping >= HousekeepingMs)
                {
                    nextHousekeeping = now;
                    var ls = _transport.Status();
                    // Logs only on change, comparing record-struct values.
                    if (ls != _linkStatus) Emit($"link: connected={(ls.Connected ? 1 : 0)} running={(ls.InterfaceRunning ? 1 : 0)} com={ls.ComPort}");
                    lock (_statusGate) _linkStatus = ls;
                    // Watchdog: toten seriellen Worker neu starten
                    _transport.EnsureSerialRunning();
                    Watchdog(now);
                    Scheduler(now, ls);
                }
                try { Thread.Sleep(PollMs); }
                catch (ThreadInterruptedException) { break; }
            }
            catch (Exception ex)
            {
                // Exceptions raised by cancellation end the loop instead of being logged as
                // errors.
                if (ct.IsCancellationRequested) break;
                // defensive: ein Frame-Fehler darf den Reader nicht beenden
                try { Emit("read loop error: " + ex.GetType().Name + " — " + ex.Message); } catch { }
                try { Thread.Sleep(PollMs); } catch { break; }
            }
        }
    }

    private void DispatchFrame(byte[] buf, int len)
    {
        var kind = MessageParser.Classify(buf);
        // Debug triggers after every rig reply — keep it out of the message log
        // (pure noise); anything that actually wants it takes the DebugReceived event.
        if (_logMessages && kind != RigFrameKind.Debug254) Emit($"RX {kind} [{len}] {Hex(buf, len)}");
        switch (kind)
        {
            case RigFrameKind.Status249:
                // A status frame that fails to parse falls out of the switch and is dropped
                // without an event.
                if (MessageParser.TryParse249(buf, out var s)) { Apply249(s); return; }
                break;
            case RigFrameKind.Display248:
                // Displayzeilen werden unverändert übernommen.
                if (MessageParser.TryParse248(buf, out var lcd))
                {
                    UpdateState(x => x with { Lcd1 = lcd.Line0, Lcd2 = lcd.Line1 });
                    return;
                }
                break;
            // raw state payloads: handler gets the exact wire slice
            case RigFrameKind.RigData250: RaiseRaw(RigConfigReceived, buf, len); return;
            case RigFrameKind.MotionData247: RaiseRaw(MotionDataReceived, buf, len); return;
            case RigFrameKind.Auth251: RaiseRaw(AuthReceived, buf, len); return;
            case RigFrameKind.Debug254: RaiseRaw(DebugReceived, buf, len); return;
        }
    }

    private void Apply249(StatusUpdate s)
    {
        // Ids are matched as 16-bit; an Id outside that range wraps before the switch.
        ushort id = (ushort)s.Id;
        switch (id)
        {
            case 0:   // rigstatus
                _lastRigStatusTicks = Environment.TickCount64;   // Watchdog-Zeitstempel
                // The phase table depends on the firmware major seen last; before any fwversion
                // the legacy flag is false.
                var phase = RigPhaseMap.Map((ushort)s.Wert, _legacyPhases);
                bool wasAlive = _state.Connection == ConnectionState.Alive;
                var before = _state.Phase;
                UpdateState(x => x with { Connection = ConnectionState.Alive, Phase = phase,
                                          Emergency = phase == RigPhase.KillswitchActive });
                // The resync burst goes out only on the transition to Alive, not on every
                // rigstatus.
                if (!wasAlive)
                {
                    Emit("rig alive (rigstatus received)");
                    OnReconnect();
                }
                else if (phase != before)
                {
                    Emit($"phase: {before} -> {phase}");
                    // Rücksprung nach prestart: das Rig wartet erneut auf auth & start.
                    if (phase == RigPhase.PressForStart)
                    {
                        Emit("rig reboot detected (prestart) -> re-requesting auth");
                        Send(JALNERAProtocol.req_RigAuthData);
                    }
                }
                break;
            case 2:   // fwversion
                // 0xPPMM: major im High-Byte, minor im Low-Byte
                var fw = (ushort)s.Wert;
                // Example: 0x050A gives maj 5, min 10, shown as "5_10".
                int maj = (fw >> 8) & 0xFF, min = fw & 0xFF;
                // Ids 10 to 12 mean different things on either side of major 5, so this flag
                // decides how later frames are read.
                _legacyPhases = maj < 5;
                _fwStm = maj >= 5;
                UpdateState(x => x with { Firmware = $"{maj}_{min:D2}" });
                // Build und Branding nur bei neuer Firmware abfragen
                if (maj >= 5) { Send(JALNERAProtocol.req_FwBuild); Send(JALNERAProtocol.req_FwBranding); }
                break;
            case 6:   // online-Status: 0 online, 1 offline, 2 umschalten
                // Value 2 toggles the current flag; unknown values leave it as it is.
                UpdateState(x => x with { IsOnline = (ushort)s.Wert switch { 0 => true, 1 => false, 2 => !x.IsOnline, _ => x.IsOnline } });
                break;
            case 10:
                if (_legacyPhases)
                    UpdateState(x => x with { SpikeActive = s.Wert != 0 });
                else
                    UpdateState(x => x with { Build = (x.Build & ~0xFFFF) | (ushort)s.Wert });
                break;
            case 11:
                if (!_legacyPhases)
                    UpdateState(x => x with { Build = (x.Build & 0xFFFF) | ((ushort)s.Wert << 16) });
                break;
            case 12:
                if (!_legacyPhases)
                    UpdateState(x => x with { Branding = (ushort)s.Wert switch { 0 => "jalnera", 1 => "mxp", 2 => "vnm", _ => "" } });
                break;
            case 48:
                UpdateState(x => x with { Gain = RigRanges.Gain.Clamp(s.Wert) });
                break;
            case 64:
                UpdateState(x => x with { FilterValue = RigRanges.Filter.Clamp(s.Wert) });
                break;
            case 65:
                UpdateState(x => x with { FilterOn = s.Wert == 1 });
                break;
            case 66:
                UpdateState(x => x with { SpikeFilterOn = s.Wert == 1 });
                break;
            case 67:
                UpdateState(x => x with { SpikeLevel = RigRanges.SpikeLevel.Clamp(s.Wert) });
                break;
            case 68:
                UpdateState(x => x with { SpikeWindow = RigRanges.SpikeWindow.Clamp(s.Wert) });
                break;
            case 240:
                UpdateState(x => x with { DebugLogSinks = (ushort)s.Wert });
                break;
        }
    }

    /// <summary>
    /// Rig came alive (alive false→true): request the full state burst so the
    /// host re-syncs; auth is requested once per connection.
    /// </summary>
    private void OnReconnect()
    {
        Send(JALNERAProtocol.req_RigStatus);
        Send(JALNERAProtocol.req_FwVersion);
        Send(JALNERAProtocol.req_Softoverride);
        Send(JALNERAProtocol.req_ConnectionStatus);
        Send(JALNERAProtocol.req_Mastergain);
        Send(JALNERAProtocol.req_Filterenabled);
        Send(JALNERAProtocol.req_SpikeFilterEnabled);
        Send(JALNERAProtocol.req_Filterwert);
        Send(JALNERAProtocol.req_Display);
        Send(JALNERAProtocol.req_RigData);
        // auth handshake once per connection
        if (!_authRequested)
        {
            Send(JALNERAProtocol.req_RigAuthData);
            _authRequested = true;
            Emit("auth requested (req_RigAuthData) on connect");
        }
    }

    private void Watchdog(long now)
    {
        // Only Alive is dropped, so a rig that never answered does not log "rig lost" every tick.
        if (_state.Connection == ConnectionState.Alive && now - _lastRigStatusTicks > AliveTimeoutMs)
            DropConnection($"rig lost (no rigstatus for {AliveTimeoutMs} ms)");
    }

    /// <summary>Rig tot: Antwort-Zustände und Handshake zurück — Droppen und Neuverbinden sind ein Pfad.</summary>
    private void DropConnection(string why)
    {
        // Reset here so the next alive edge asks for auth again.
        _authRequested = false;
        _fwStm = false;   // gilt erst nach erneutem fwversion wieder
        Emit(why);
        // Zustand auf getrennt zurücksetzen; Gain/Filter/Spike-Werte bleiben erhalten.
        UpdateState(x => RigState.Disconnected with { Gain = x.Gain, FilterValue = x.FilterValue,
                                                      SpikeLevel = x.SpikeLevel, SpikeWindow = x.SpikeWindow });
    }

    private void Scheduler(long now, RigLinkStatus ls)
    {
        // Keine Requests solange kein Interface läuft
        if (!ls.InterfaceRunning) return;
        // Throttles the ping to one per PingMs even though this runs every housekeeping tick.
        if (now - _lastPingTicks < PingMs) return;
        _lastPingTicks = now;
        Send(JALNERAProtocol.req_Softoverride);                                              // ping
        // While not Alive each ping carries a fwversion probe; the rig answers and the following
        // rigstatus raises the alive edge.
        if (_state.Connection != ConnectionState.Alive) Send(JALNERAProtocol.req_FwVersion); // Verbindungsversuch
    }

    private void UpdateState(Func<RigState, RigState> mutate)
    {
        var next = mutate(_state);
        // Record equality suppresses events for no-op updates; handlers run on the read thread.
        if (next != _state) { _state = next; StateChanged?.Invoke(next); }
    }

    private static string Hex(byte[] b, int len)
    {
        int n = len < 0 ? 0 : len > LoggedFrameBytes ? LoggedFrameBytes : len;
        // Guards a len larger than the buffer so BitConverter cannot throw.
        if (n > b.Length) n = b.Length;
        string s = BitConverter.ToString(b, 0, n).Replace('-', ' ');
        return len <= n ? s : s + " …";
    }

    /// <summary>Copy exactly the wire-relevant length (drops queue buffer stale tail).</summary>
    private static void RaiseRaw(Action<byte[]>? handler, byte[] buf, int len)
    {
        if (handler == null) return;
        // A non-positive or oversized len falls back to the whole buffer, stale tail included.
        int n = len > 0 && len <= buf.Length ? len : buf.Length;
        var copy = new byte[n];
        // Each handler gets its own copy because _rx is overwritten by the next Receive.
        Array.Copy(buf, copy, n);
        handler(copy);
    }
}
