namespace TaldaLor.RigLink;

/// <summary>
/// Maps every general-machine-state <c>wert</c> the firmware can report on Status
/// 249, covering both wire-state vocabularies. The firmware reports one of the
/// two depending on its build, so a reader must accept either. Wert value 0 is
/// ambiguous (STATE_RESTARTING in the new vocabulary, STATE_OFFLINE in the old) and
/// is resolved by the legacy flag.
/// </summary>
public static class RigPhaseMap
{
    /// <summary>
    /// Map a raw Status 249 <c>wert</c> to the rig's phase.
    /// </summary>
    /// <param name="legacy">True to read the value in the legacy state vocabulary.</param>
    public static RigPhase Map(int wert, bool legacy = false)
        => legacy ? MapLegacy(wert) : MapCurrent(wert);

    /// <summary>
    /// Current state vocabulary: restart/start/park states and online-transition
    /// sub-states are distinct.
    /// </summary>
    private static RigPhase MapCurrent(int wert)
        => wert switch
        {
            0 or 1 or 2 => RigPhase.Preparing,      // RESTARTING / STARTING / STARTING_COOLED_DOWN
            3 or 4 or 5 or 6 => RigPhase.MovingToPark, // MOVE_TO_PARK / COOL_DOWN / TEMP_FIX / RESET_CHECK_TIME
            7 or 8 or 9 or 10 => RigPhase.AtPark,      // AT_PARK / COOL_DOWN_AT_PARK / TEMP_FIX_AT_PARK / ENTRY
            11 or 12 or 13 or 14 => RigPhase.Standby,   // AT_PARK_WAIT × 3 / STANDBY
            15 or 16 or 17 or 18 or 19 or 20 => RigPhase.Online, // data_output, both warmups, both starts, options
            21 or 22 or 23 or 24 => RigPhase.MovingToPark, // DATA_OUTPUT_TO_PARK_TRANSITION, PRESSURE_RELEASE×2,
                                                         // DATA_OUTPUT_COOLDOWN
            25 or 26 => RigPhase.Standby,               // STANDBY_COOLDOWN, STANDBY_START_COOLDOWN
            27 or 28 or 29 or 30 => RigPhase.ForceOffline, // FORCE_OFFLINE, FORCED_TO_PARK, … RECOVERY, EMERGENCY
            31 or 32 => RigPhase.KillswitchActive,      // KILLSWITCH_PRESSED, KILLSWITCH_PRESSED_FREEZE
            33 or 34 => RigPhase.ForceOffline,          // PARK_ERROR_TRIES, PARK_ERROR_NO_AT
            255 => RigPhase.PressForStart,
            _ => RigPhase.Unknown,
        };

    /// <summary>
    /// Legacy state vocabulary: internal transition states were reported as their
    /// destination rather than owning their own band.
    /// </summary>
    private static RigPhase MapLegacy(int wert)
        => wert switch
        {
            0 => RigPhase.Preparing,                    // STATE_OFFLINE
            2 => RigPhase.MovingToPark,                 // STATE_MOVE_TO_PARK_POSITION
            4 => RigPhase.MovingToPark,                 // STATE_COOL_DOWN
            6 => RigPhase.AtPark,                       // STATE_AT_PARK_POSITION
            8 => RigPhase.Standby,                      // STATE_STANDBY
            10 => RigPhase.AtPark,                      // STATE_COOL_DOWN_PARK
            12 => RigPhase.Standby,                     // STATE_ACTUATOR_READY
            14 => RigPhase.Online,                      // STATE_SENDING_DATA
            16 => RigPhase.Online,                      // STATE_TEMP_WARMUP_II
            18 => RigPhase.Online,                      // STATE_PRESSURE_WARMUP
            20 => RigPhase.MovingToPark,                // STATE_TO_SAFTEYSTATE_TIMEOUT
            22 => RigPhase.MovingToPark,                // STATE_PRESSURE_RELEASE_II
            24 => RigPhase.Standby,                     // STATE_COOL_DOWN_STANDBY
            26 => RigPhase.ForceOffline,                // STATE_FORCE_OFFLINE
            28 => RigPhase.ForceOffline,                // STATE_RECOVERY
            32 => RigPhase.KillswitchActive,            // STATE_KILLSWITCH_PRESSED
            34 => RigPhase.KillswitchActive,            // STATE_KILLSWITCH_PRESSED_FREEZE
            48 => RigPhase.ForceOffline,                // STATE_PARK_ERROR_TRIES
            64 => RigPhase.ForceOffline,                // STATE_PARK_ERROR_NO_ATPOSITION
            255 => RigPhase.PressForStart,
            _ => RigPhase.Unknown,
        };

    /// <summary>
    /// Whether a phase puts the rig online (the link lamps ON).
    /// </summary>
    public static bool RendersOnline(this RigPhase phase)
        => phase switch
        {
            RigPhase.Standby or RigPhase.Online => true,
            _ => false,
        };
}
