namespace TaldaLor.RigLink;

/// <summary>The rig session as the dashboard uses it; <see cref="RigLink"/> implements it.</summary>
public interface IRigLink
{
    RigState State { get; }
    RigLinkStatus LinkStatus { get; }
    bool LogMessages { get; set; }
    bool Send(byte[] frame);
    void Pause();
    void Resume();
    void Reconnect();
    bool SetDebugLogSinks(ushort mask);
    event Action<RigState>? StateChanged;
    event Action<byte[]>? RigConfigReceived;
    event Action<byte[]>? DebugReceived;
}
