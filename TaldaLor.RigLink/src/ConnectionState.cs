namespace TaldaLor.RigLink;

/// <summary>
/// Link state of the rig session. Alive = a rigstatus arrived within the watchdog time;
/// Connected and Active are the names the dashboard reads for the same state.
/// </summary>
public enum ConnectionState { Disconnected, Alive, Connected = Alive, Active = Alive }
