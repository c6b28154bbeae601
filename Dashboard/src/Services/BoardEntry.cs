using CommunityToolkit.Mvvm.ComponentModel;
using Dashboard.Localization;
using TaldaLor.RigLink;

namespace Dashboard.Services;

/// <summary>One row in the board list.</summary>
public sealed partial class BoardEntry : ObservableObject
{
    public BoardEntry(string deviceId) => DeviceId = deviceId;

    public string DeviceId { get; }
    /// <summary>
    /// The multicast row is the entry whose id is exactly "multicast". It gets a localized name, the
    /// group address of the board search, an empty short id and is never dimmed.
    /// </summary>
    public bool IsMulticast => DeviceId == "multicast";

    /// <summary>
    /// Info feeds the four text columns, so each one is re-announced when the board info changes or
    /// is cleared.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IpText), nameof(FirmwareText), nameof(PathText), nameof(MacText), nameof(BoardHelpText))]
    private BoardInfo? _info;

    /// <summary>
    /// Only IsDim depends on Seen.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDim))]
    private bool _seen;

    [ObservableProperty] private bool _isSelected;

    /// <summary>Host-assigned name; the id stays in the tooltip.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))]
    private string _name = "";

    [ObservableProperty] private string _stateText = "";

    [ObservableProperty] private string _warnText = "";

    /// <summary>Address the board was last known at; shown while no board info is available.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IpText))]
    private string? _lastIp;

    public ushort LastPort { get; set; }
    public DateTime LastSeenUtc { get; set; }

    /// <summary>The host-assigned name, or a dash when the board was never named.</summary>
    public string DisplayName => IsMulticast
        ? Localizer.Instance["Boards_AllMulticast"]
        : (!string.IsNullOrWhiteSpace(Name) ? Name : "—");

    /// <summary>
    /// The multicast row always shows the group address, since it is not a real board. The others
    /// show the live info address first and fall back to the remembered LastIp, then to an empty
    /// string.
    /// </summary>
    public string IpText => IsMulticast ? BoardFinder.Group.ToString() : Info?.Ip.ToString() ?? LastIp ?? "";
    public string FirmwareText => Info?.FirmwareText ?? "";
    public string PathText => Info?.PathText ?? "";
    public string MacText => Info?.Mac ?? "";
    /// <summary>Row tooltip: the full id, and the MAC once the board has answered.</summary>
    public string BoardHelpText => Info == null ? DeviceId : $"{DeviceId}  MAC {MacText}";

    /// <summary>Short form for the list; the full id is in the tooltip.</summary>
    public string ShortId => IsMulticast ? "" : DeviceId.Length > 8 ? DeviceId[..8] + "…" : DeviceId;

    /// <summary>An unreachable board stays listed so it can be given a name, but is shown greyed out.</summary>
    public bool IsDim => !IsMulticast && !Seen;
}
