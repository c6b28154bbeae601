/*
 * Settable hardware options kept in a profile: auto-connect and exit flags, gain and spike-filter
 * integers, six offsets behind a CorEnabled switch, a list of named custom commands, and a rig
 * type code with its name.
 */
using System.Collections.Generic;

namespace Galtevex.Models;

/// <summary>Hardware/system settings stored in profiles.</summary>
public sealed class HardwareConfig
{
    /// <summary>
    /// This is the only flag that starts true; every other switch here defaults to false.
    /// </summary>
    public bool AutoConnect { get; set; } = true;
    public bool AutoGoOnline { get; set; }
    public bool AutoSendSettings { get; set; }
    public bool AutoOfflineOnExit { get; set; }
    public bool AutoParkOnExit { get; set; }
    public int MasterGain { get; set; } = 1;
    public int Emalp { get; set; } = 50;
    public int SpikeStrength { get; set; } = 25;
    public int SpikeWindow { get; set; } = 18;
    public int SpikeSmooth { get; set; } = 10;
    public int BeltRetreat { get; set; } = 3000;
    public bool CorEnabled { get; set; }
    public int CorPitchFwd { get; set; }
    public int CorPitchUp { get; set; }
    public int CorRollSide { get; set; }
    public int CorRollUp { get; set; }
    public int CorYawSide { get; set; }
    public int CorYawFwd { get; set; }
    public List<CustomCommand> CustomCommands { get; set; } = new();
    /// <summary>Rig type code (see <see cref="RigTypeNames"/>; 99 = Custom) — -1
    /// = untyped.</summary>
    public int RigTypeCode { get; set; } = RigTypeNames.Unknown;
    /// <summary>Rig name of <see cref="RigTypeCode"/>.</summary>
    public string RigTypeName { get; set; } = "";
}

/// <summary>
/// Plain counterpart of CfCustomCommand with the same two strings and no change notification.
/// </summary>
public sealed class CustomCommand
{
    public string Name { get; set; } = "";
    public string Bytes { get; set; } = "";
}
