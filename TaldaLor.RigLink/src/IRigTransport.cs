namespace TaldaLor.RigLink;

/// <summary>
/// Trennt die native mmftoserial.dll vom Nachrichten-Parsing (testbarer Grenzschnitt).
/// </summary>
public interface IRigTransport : IDisposable
{
    void Start();
    void Stop();
    bool Send(byte[] frame);
    /// <summary>Liest den nächsten Rohframe (keine Länge geprefixed); 0 = Queue leer.</summary>
    int Receive(byte[] buffer);
    RigLinkStatus Status();
    void Pause();
    void Resume();
    /// <summary>Flash-Modus ein/aus. Standard: No-op.</summary>
    void SetFlashing(bool flashing) { }
    /// <summary>Next native log line (detect phases, COM port, outcome), or null.</summary>
    string? ReadLog() => null;
    /// <summary>Milliseconds per native frame pump (output time frame).</summary>
    double OutputTimeFrameMs { get; }

    /// <summary>Watchdog-Hook: Transports whose link needs explicit re-arming
    /// override this. Default: the link is self-supervising.</summary>
    void EnsureSerialRunning() { }
}
