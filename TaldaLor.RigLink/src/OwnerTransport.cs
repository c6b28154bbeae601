using System.Collections.Concurrent;
using TaldaLor.RigLink.Interop;

namespace TaldaLor.RigLink;

/// <summary>
/// Startet den seriellen Link und den Shared-Link der nativen Bridge im Owner-Prozess
/// und reicht die vollständigen Nachrichten durch.
/// </summary>
public sealed class OwnerTransport : IRigTransport
{
    public const string DefaultBusName = "Local\\JALNERA_Bus";

    private readonly string _busName;
    private bool _started;

    public OwnerTransport(string? busName = null) => _busName = busName ?? DefaultBusName;

    public void Start()
    {
        if (_started) return;
        _started = true;
        // Serial worker starts before the shared link; Stop shuts them down in the reverse order.
        StartSerialThread();                 // eigener Thread für den seriellen Worker
        JALNERABridge.StartSharedLink(_busName);
    }

    /// <summary>Eigener Hintergrundthread für den seriellen Worker (läuft lange, daher nicht
    /// im ThreadPool). Eine native Exception darf den Prozess nicht beenden; sie wird geloggt.</summary>
    private Thread? _serialThread;
    /// <summary>
    /// Volatile because SetFlashing and the read thread's watchdog run on different threads.
    /// </summary>
    private volatile bool _flashing;   // Flash-Modus (SetFlashing): kein Respawn währenddessen
    // Worker-Fehler aus dem seriellen Thread; ReadLog gibt sie zuerst aus.
    private readonly ConcurrentQueue<string> _faultLog = new();

    private void StartSerialThread()
    {
        _serialThread = new Thread(RunSerialLinkSafe) { IsBackground = true, Name = "JALNERA-SerialLink" };
        _serialThread.Start();
    }

    private void RunSerialLinkSafe()
    {
        // Blocks for the worker's lifetime; returning or throwing leaves the thread dead, which
        // EnsureSerialRunning detects.
        try { JALNERABridge.StartSerialLink(); }
        catch (Exception ex) { _faultLog.Enqueue("serial worker faulted (native): " + ex.GetType().Name + " — " + ex.Message); }
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        JALNERABridge.StopSharedLink();
        JALNERABridge.StopSerialLink();
        _serialThread?.Join(1000);
        _serialThread = null;
    }

    /// <summary>Respawn the serial thread once it is dead (native throw).</summary>
    public void EnsureSerialRunning()
    {
        if (!_started || _flashing) return;   // während des Flashens kein Respawn
        var t = _serialThread;
        // A dead thread is replaced with a new one; a live one is left alone.
        if (t != null && t.IsAlive) return;
        StartSerialThread();
    }

    /// <summary>Flash-Modus ein/aus; beim Ausschalten wird der serielle Thread bei Bedarf
    /// neu gestartet und das Interface fortgesetzt.</summary>
    public void SetFlashing(bool flashing)
    {
        _flashing = flashing;
        if (flashing) return;
        EnsureSerialRunning();
        JALNERABridge.ResumeInterface();
    }

    public bool Send(byte[] frame) => JALNERABridge.SendMessage(frame, frame.Length) >= 1;

    public int Receive(byte[] buffer)
    {
        if (JALNERABridge.HasNewMessage() != 1) return 0;

        int n = JALNERABridge.ReadMessage(buffer);
        // With a message flagged but no length returned, callers treat the whole buffer as the
        // frame.
        return n > 0 ? n : buffer.Length;   // n<=0: ganze Pufferlänge melden
    }

    public RigLinkStatus Status()
    {
        bool connected = JALNERABridge.IsConnected() == 1;
        bool running = JALNERABridge.IsInterfaceRunning() == 1;
        int linkType = ReadLinkType();   // 0 none / 1 serial / 2 udp
        int port = ReadComPort();
        return new RigLinkStatus(connected, running, linkType, port);
    }
    private bool _linkTypeExportOk = true;   // alte mmftoserial.dll ohne den Export: fest "Serial" annehmen

    private int ReadLinkType()
    {
        // After the export is found missing once, it is never probed again.
        if (!_linkTypeExportOk) return RigLinkStatus.LinkSerial;
        try { return JALNERABridge.GetLinkType(); }
        catch (EntryPointNotFoundException) { _linkTypeExportOk = false; return RigLinkStatus.LinkSerial; }
    }

    /// <summary>ms-Takt des nativen Frame-Pumps.</summary>
    public double OutputTimeFrameMs => JALNERABridge.GetOutputTimeFrame();

    public string? ReadLog()
    {
        // Worker faults are queued on another thread and drained here before native log lines.
        if (_faultLog.TryDequeue(out var f)) return f;   // Worker-Fehler zuerst
        if (JALNERABridge.HasLogMessage() != 1) return null;
        var buffer = new byte[256];
        int n = JALNERABridge.ReadLogMessage(buffer, buffer.Length);
        return n <= 0 ? null : System.Text.Encoding.ASCII.GetString(buffer, 0, n);
    }

    /// <summary>Autoconnect ein/aus.</summary>
    public void SetAutoconnect(bool enabled)
    {
        if (enabled) JALNERABridge.EnableAutoconnect(); else JALNERABridge.DisableAutoconnect();
    }

    /// <summary>Pin the serial target port (e.g. "COM5").</summary>
    public void SetStandardPort(string port) => JALNERABridge.SetStandardPort(port);

    /// <summary>High-precision timing on/off.</summary>
    public void SetTimerPrecision(bool high) => JALNERABridge.SetTimerPrecision(high ? 1 : 0);
    public void StartUdp(string multicastIp, ushort multicastPort, ushort udpPort)
    {
        JALNERABridge.SetMulticastAddr(multicastIp, multicastPort);
        JALNERABridge.SetUdpPort(udpPort);
        JALNERABridge.StartUdpSender();
        JALNERABridge.StartUdpReceiver();
    }

    /// <summary>LAN-Zielselektor: false, sobald die mmftoserial.dll den Export JALNERA_SetUdpTarget nicht hat.</summary>
    private bool _udpTargetExportOk = true;
    public bool UdpTargetSupported => _udpTargetExportOk;

    public bool SetUdpTarget(UdpTargetMode mode, string? ip = null, ushort port = 0)
    {
        if (!_udpTargetExportOk) return false;
        try { return JALNERABridge.SetUdpTarget((int)mode, ip, port) == 1; }
        catch (EntryPointNotFoundException)
        { _udpTargetExportOk = false; _faultLog.Enqueue("mmftoserial.dll has no JALNERA_SetUdpTarget (too old) - LAN stays on multicast"); return false; }
    }

    /// <summary>Own interface IP behind the UDP target — null if unknown or the export is missing.</summary>
    public string? GetUdpLocalIp()
    {
        if (!_udpTargetExportOk) return null;
        try
        {
            var buffer = new byte[64];
            int n = JALNERABridge.GetUdpLocalIp(buffer, buffer.Length);
            return n > 0 ? System.Text.Encoding.ASCII.GetString(buffer, 0, n) : null;
        }
        catch (EntryPointNotFoundException) { _udpTargetExportOk = false; return null; }
    }

    public void Pause() => JALNERABridge.PauseInterface();
    public void Resume() => JALNERABridge.ResumeInterface();

    private static int ReadComPort()
    {
        var buffer = new byte[16];
        JALNERABridge.GetConnectedComPort(buffer, buffer.Length);
        // Keeps only digits, so "COM5" gives 5; no digits or a parse failure gives 0.
        var text = new string(System.Text.Encoding.ASCII.GetString(buffer).TrimEnd('\0', ' ').Where(char.IsDigit).ToArray());
        return int.TryParse(text, out var port) ? port : 0;
    }

    public void Dispose() => Stop();
}
