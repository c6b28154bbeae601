using System.Collections.Generic;

namespace Dashboard.Services;

/// <summary>
/// Persisted record of a remembered board. It carries the name and last address shown while the
/// board is not currently seen.
/// </summary>
public sealed class KnownBoard
{
    public string DeviceId { get; set; } = "";
    /// <summary>Host-assigned name only — a board that was never named has an empty one.</summary>
    public string Name { get; set; } = "";
    public string? LastIp { get; set; }
    public ushort LastPort { get; set; }
}

public sealed class DashboardSettings
{
    /// <summary>
    /// Schema number of the stored settings. It defaults to 0 when the stored data has no value.
    /// </summary>
    public int SettingsVersion { get; set; }

    /// <summary>Serial port of the direct USB link; empty until a port has been selected once.</summary>
    public string ComPort { get; set; } = "";

    /// <summary>
    /// Device id of the selected board, matching KnownBoard.DeviceId. It is null when nothing is
    /// selected.
    /// </summary>
    public string? SelectedBoard { get; set; }
    public bool StartToTray { get; set; }
    public string? JalneraToken { get; set; }

    public bool Autoconnect { get; set; } = true;

    /// <summary>
    /// Default multicast group. BoardEntry shows the same address literally for its multicast row,
    /// so changing one does not change the other.
    /// </summary>
    public string MulticastIp { get; set; } = "232.11.12.14";
    public ushort MulticastPort { get; set; } = 51324;
    public ushort UdpPort { get; set; } = 53241;

    /// <summary>Remembered controllers.</summary>
    public List<KnownBoard> Boards { get; set; } = new();

    public bool UseGaltevex { get; set; } = true;

    public bool UseHighPrecTimer { get; set; } = true;

    /// <summary>Firmware channel of the controller update dialog.</summary>
    public string FirmwareChannel { get; set; } = "stable";

    public string Theme { get; set; } = "Default";

    /// <summary>Visual skin, independent of Theme; "Classic" is the default.</summary>
    public string Skin { get; set; } = "Classic";

    public string? Language { get; set; }

    public bool DebugEnabled { get; set; }

    public bool LogMessages { get; set; }

    /// <summary>Shows the Rig Designer.</summary>
    public bool RigDesignerEnabled { get; set; }

    /// <summary>
    /// Default window sizes are in Avalonia device-independent units. Positions stay null until the
    /// window has been placed once.
    /// </summary>
    public double WindowWidth { get; set; } = 431;

    /// <summary>Top-left desktop coordinate of the dashboard window.</summary>
    public double? WindowX { get; set; }
    public double? WindowY { get; set; }

    /// <summary>Top-left of the configuration window.</summary>
    public double? ConfigWindowX { get; set; }
    public double? ConfigWindowY { get; set; }

    public double WindowHeight { get; set; } = 615;

    public double ConfigWindowWidth { get; set; } = 936;
    public double ConfigWindowHeight { get; set; } = 612;

    /// <summary>Channel the app self-updater follows; the firmware channel is separate above.</summary>
    public string AppUpdateChannel { get; set; } = "";

    /// <summary>Base URL of the app update manifests (&lt;url&gt;/&lt;channel&gt;.json).</summary>
    public string AppUpdateUrl { get; set; } = "https://updates.example/appchannel";

    /// <summary>Base URL of the firmware update server (manifest, binary, legacy pcb2 image).</summary>
    public string FirmwareUpdateUrl { get; set; } = "https://updates.vendor.example/firmware";

    /// <summary>Update version the user dismissed.</summary>
    public string? DismissedUpdateVersion { get; set; }

    /// <summary>Digest of the plugin fix prompt the user dismissed.</summary>
    public string? AeroflyPluginDismissedSha { get; set; }
}
