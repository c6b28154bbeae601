using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dashboard.Services;
using TaldaLor.RigLink;

namespace Dashboard.ViewModels.Config;

/// <summary>
/// Config-maske, Reiter "Netzwerk": IP-Zuordnung, Board-Konfiguration (Expert-Mode),
/// Auth-Level-Anzeige samt Token-Eingabe und Geraeteliste der Controller-Boards.
/// </summary>
public partial class NetworkTabViewModel : ObservableObject
{
    // IP-Zuordnung.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IpFieldsEnabled))] private bool _dhcpEnabled;
    [ObservableProperty] private string _ipAddress = "";
    [ObservableProperty] private string _gateway = "";
    [ObservableProperty] private string _netmask = "";
    [ObservableProperty] private string _dns = "";

    // Board-Konfiguration — Service-Felder nur im Expert-Mode, die Dashboard-URL
    // nur im Expert-Mode und nicht bei Legacy-Boards.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ServiceFieldsEnabled), nameof(DashboardUrlEnabled))]
    private bool _expertMode;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DashboardUrlEnabled))] private bool _isLegacy;
    [ObservableProperty] private int _udpPort;
    [ObservableProperty] private string _multicastIp = "";
    [ObservableProperty] private int _multicastPort;
    [ObservableProperty] private string _dashboardUrl = "";

    [ObservableProperty] private string _serialNumber = "";

    // Auth-Level — der Wert kommt als Zahl; der Anzeigetext wird ueber AuthLevelText zugeordnet.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AuthLevelText))]
    private long _authLevel;
    /// <summary>
    /// Any value outside 0 to 7, including negatives, shows UNKNOWN instead of failing.
    /// </summary>
    public string AuthLevelText => AuthLevel switch
    {
        0                => "DISABLED",
        1                => "BASIC",
        2                => "PRO",
        3                => "PRO-PLUS",
        4                => "FULL-TIMELIMIT",
        5                => "MXP-PRO",
        6                => "MXP-PRO-PLUS-TIMELIMIT",
        7                => "MXP-PRO-TIMELIMIT",
        _                => "UNKNOWN",
    };

    /// <summary>
    /// The stored token is read once when the view model is created; a null token shows as an empty
    /// field.
    /// </summary>
    [ObservableProperty] private string _token = SettingsStore.Load().JalneraToken ?? "";

    // Geraeteliste (DataGrid) — Controllers ist die Quelle.
    public ControllerBoards Controllers => ControllerBoards.Instance;
    public IRigLink? Link { get; set; }    // vom Config-Window gesetzt; null = nicht bereit

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedRow), nameof(CanEditRow))]
    private BoardEntry? _selectedRow;

    [ObservableProperty] private string _rowName = "";

    /// <summary>
    /// Switching the row overwrites any unsaved edit in RowName; with no row selected it becomes
    /// empty.
    /// </summary>
    partial void OnSelectedRowChanged(BoardEntry? value) => RowName = value?.Name ?? "";

    public bool HasSelectedRow => SelectedRow is not null;
    public bool CanEditRow => SelectedRow is { IsMulticast: false };

    [RelayCommand]
    private void SearchBoards() => Controllers.SearchNow();

    [RelayCommand]
    private void RenameBoard()
    {
        var row = SelectedRow;
        // Multicast rows can be neither renamed nor forgotten; this repeats the CanEditRow rule in
        // case the command runs anyway.
        if (row is null || row.IsMulticast) return;
        Controllers.Rename(row, RowName);
    }

    [RelayCommand]
    private void ForgetBoard()
    {
        var row = SelectedRow;
        if (row is null || row.IsMulticast) return;
        Controllers.Forget(row);
    }

    // IP-Felder sind nur ohne DHCP editierbar.
    public bool IpFieldsEnabled => !DhcpEnabled;
    // Service + Dashboard-URL sind weiterhin Expert-only.
    public bool ServiceFieldsEnabled => ExpertMode;
    /// <summary>
    /// Both flags notify this property, so a change to either one refreshes the binding.
    /// </summary>
    public bool DashboardUrlEnabled => ExpertMode && !IsLegacy;

    [RelayCommand]
    private void Activate()
    {
        // Leere/whitespace Eingabe = Token loeschen.
        var trimmed = Token?.Trim() ?? "";
        // An input that is empty after trimming clears the token: null removes it from settings,
        // and the field is reset to an empty string.
        if (string.Equals(trimmed, "", System.StringComparison.Ordinal))
        {
            SaveToken(null);
            Token = "";
            DebugLog.Instance.Write("[config] auth token geloescht (leere Eingabe).");
            return;
        }
        // Only a token that passes validation is saved or sent; the out value is not used here.
        if (RigAuthService.ValidateToken(trimmed, out _))
        {
            // The token is saved before being sent, so it stays stored even when no link is set or
            // sending fails.
            SaveToken(trimmed);
            Token = trimmed;
            DebugLog.Instance.Write("[config] auth token gespeichert (gueltig, 32-Byte-Base64).");
            // Token sofort auch ans Rig senden, sofern ein Link gesetzt ist.
            if (Link is not null)
                RigAuthService.SendTokenToRig(Link, trimmed, s => DebugLog.Instance.Write("[auth] " + s));
            else
                DebugLog.Instance.Write("[auth] token nicht gesendet — kein Link.");
        }
        else
        {
            // Ungueltige Eingabe: der gespeicherte Token wird wieder angezeigt.
            Token = SettingsStore.Load().JalneraToken ?? "";
            // A rejected input never overwrites the stored token; the field is reloaded from
            // settings and shows the previous value.
            DebugLog.Instance.Write("[config] auth token abgelehnt — 32-Byte-Base64 erwartet (alter Token bleibt).");
        }
    }

    // Speichert das vom Nutzer eingegebene Token oder entfernt es ganz (null).
    static void SaveToken(string? token)
    {
        // Loads the full settings and saves them back, so only the token changes and the other
        // settings keep their stored values.
        var s = SettingsStore.Load();
        s.JalneraToken = token;
        SettingsStore.Save(s);
    }

}
