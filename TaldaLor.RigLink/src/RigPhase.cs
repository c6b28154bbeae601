namespace TaldaLor.RigLink;

/// <summary>
/// Rig phase from the rigstatus value (<see cref="RigPhaseMap"/>). PreStart and StandyBy are the
/// dashboard's names for PressForStart (255: the rig waits for the encoder press), Emergency its
/// name for KillswitchActive.
/// </summary>
public enum RigPhase
{
    Unknown, Preparing, MovingToPark, AtPark, Standby, Online, ForceOffline, KillswitchActive, PressForStart,
    PreStart = PressForStart, StandyBy = PressForStart, Emergency = KillswitchActive,
}
