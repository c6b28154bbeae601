namespace TaldaLor.RigLink;

/// <summary>LAN data target of the native link (JALNERA_SetUdpTarget mode): the multicast group, one board, or nothing.</summary>
public enum UdpTargetMode { Multicast = 0, Unicast = 1, Hold = 2 }
