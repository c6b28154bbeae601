namespace TaldaLor.RigLink;

/// <summary>Snapshot der Link-Befragungen (Verbinden/Interface-starten-Status + COM-Port).</summary>
public readonly record struct RigLinkStatus(bool Connected, bool InterfaceRunning, int LinkType, int ComPort)
{
    /// <summary>
    /// Values of LinkType as read from the native bridge.
    /// </summary>
    public const int LinkNone = 0, LinkSerial = 1, LinkUdp = 2;
    // Kein Link bekannt.
    public static readonly RigLinkStatus None = new(false, false, LinkNone, 0);
}
