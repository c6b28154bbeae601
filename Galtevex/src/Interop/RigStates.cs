using TaldaLor.RigLink;

namespace Galtevex.Interop;

/// <summary>
/// Reads the raw Status 249 state value through the rig library's phase map.
/// </summary>
public static class RigStates
{
    public static RigStateCategory Categorize(int state, bool legacy)
        => state < 0 ? RigStateCategory.Unknown : RigPhaseMap.Map(state, legacy) switch
        {
            RigPhase.Online => RigStateCategory.Online,
            RigPhase.Preparing or RigPhase.MovingToPark => RigStateCategory.Transitioning,
            RigPhase.AtPark or RigPhase.Standby or RigPhase.PressForStart => RigStateCategory.Offline,
            RigPhase.ForceOffline => RigStateCategory.Service,
            RigPhase.KillswitchActive => RigStateCategory.Emergency,
            _ => RigStateCategory.Unknown,
        };

    /// <summary>Short indicator text; a negative state (no rig data) reads "Source…".</summary>
    public static string Label(int state, bool legacy)
        => state < 0 ? "Source…" : RigPhaseMap.Map(state, legacy) switch
        {
            RigPhase.Online => "online",
            RigPhase.Preparing => "starting",
            RigPhase.MovingToPark => "to park",
            RigPhase.AtPark => "park",
            RigPhase.Standby => "standby",
            RigPhase.PressForStart => "press start",
            RigPhase.ForceOffline => "forced offline",
            RigPhase.KillswitchActive => "killswitch",
            _ => $"state {state}",
        };
}
