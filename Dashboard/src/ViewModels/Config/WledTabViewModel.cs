/*
 * View model for a WLED settings tab: form fields, eight LED ranges, controller discovery and a
 * check of one controller. The constructor builds the ranges, hooks their change events and then
 * loads defaults. Search streams discovered nodes into AddFound, which keeps one entry per IP;
 * StopSearch cancels through the shared _searchCts. Choosing a found node copies its name and IP
 * into the form and starts CheckWled, which compares the controller's reported LED count with
 * NeededLeds.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dashboard.Localization;
using Dashboard.Services;

namespace Dashboard.ViewModels.Config;

public partial class WledTabViewModel : ObservableObject
{
    /// <summary>
    /// ApplyDefaults indexes its three eight-entry arrays with this bound, so the arrays must grow
    /// with it.
    /// </summary>
    public const int MaxRanges = 8;
    public const int MaxPixels = 1200;
    /// <summary>
    /// Compared against the UTF-8 byte count in NameTooLong, not the character count.
    /// </summary>
    public const int NameMaxBytes = 32;

    // ---- discovery / common ----
    [ObservableProperty] private bool _enable;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameTooLong))] private string _wledName = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IpInvalid))] private string _wledIp = "";
    [ObservableProperty] private int _brightness = 50;

    // ---- WLED v0.9 compatibility ----
    [ObservableProperty] private bool _isLegacy;

    /// <summary>
    /// Filled once in the constructor with exactly MaxRanges entries; ApplyDefaults indexes it
    /// directly and relies on that count.
    /// </summary>
    public ObservableCollection<WledRangeVm> Ranges { get; } = [];

    // ---- auto-discovery ----
    public ObservableCollection<WledNode> Found { get; } = [];
    [ObservableProperty] private WledNode? _selectedFound;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSearch))] private bool _isSearching;
    /// <summary>
    /// Non-null only while Search is running, so StopSearch does nothing between searches.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    // ---- controller check ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck))]
    private bool _isChecking;
    [ObservableProperty] private string _searchStatus = "";
    [ObservableProperty] private string _checkStatus = "";

    public WledTabViewModel()
    {
        for (int i = 0; i < MaxRanges; i++)
        {
            var r = new WledRangeVm(i + 1);
            // Any property change on any range raises PixelSummary, because NeededLeds is derived
            // from all ranges.
            r.PropertyChanged += (_, _) => OnPropertyChanged(nameof(PixelSummary));
            Ranges.Add(r);
        }
        // HasFound is computed, so it is raised whenever Found changes.
        Found.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasFound));
        ApplyDefaults();
    }

    public void ApplyDefaults()
    {
        Enable = false;
        WledName = "";
        WledIp = "";
        Brightness = 50;
        CheckStatus = "";
        // Six 72-LED ranges laid end to end from 0 up to 432; ranges 7 and 8 are empty.
        int[] starts =    [0, 72, 144, 216, 288, 360, 0, 0];
        int[] counts =    [72, 72, 72, 72, 72, 72, 0, 0];
        int[] gaps =      [0, 20, 0, 20, 0, 164, 0, 0];
        for (int i = 0; i < MaxRanges; i++)
        {
            // -1 marks the two unused ranges as having no actuator.
            Ranges[i].Actuator = i < 6 ? i : -1;
            Ranges[i].Start = starts[i];
            Ranges[i].Leds = counts[i];
            // True for ranges 1, 3 and 5 (indices 0, 2 and 4) only.
            Ranges[i].ZeroAtEnd = i < 6 && (i % 2) == 0;
            Ranges[i].Gap = gaps[i];
        }
    }

    /// <summary>
    /// Only spaces and tabs are trimmed. A 32-character ASCII name passes, but eleven 3-byte
    /// characters make 33 bytes and fail.
    /// </summary>
    public bool NameTooLong => Encoding.UTF8.GetByteCount((WledName ?? "").Trim(' ', '\t')) > NameMaxBytes;

    /// <summary>True when the IP field holds something that won't parse. Empty is OK
    /// (means "as adopted"). Drives the input's error border + warning.</summary>
    public bool IpInvalid => !string.IsNullOrWhiteSpace(WledIp) && ParseIp(WledIp) == 0 && WledIp.Trim() != "0.0.0.0";

    /// <summary>
    /// The highest Start + Leds among non-empty ranges; gaps are not added. Defaults give 360 + 72
    /// = 432. With every range empty, DefaultIfEmpty makes it 0.
    /// </summary>
    public int NeededLeds => Ranges.Where(r => r.Leds > 0).Select(r => r.Start + r.Leds).DefaultIfEmpty(0).Max();
    public string PixelSummary => string.Format(Localizer.Instance["Wled_PixelSummary"], NeededLeds);

    /// <summary>"192.168.1.42" -> 0x2A01A8C0 (first octet in the low byte);
    /// 0 if blank, malformed or not IPv4.</summary>
    public static uint ParseIp(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // IPv6 and unparsable text both yield 0, the same value as a blank field.
        if (!IPAddress.TryParse(s.Trim(), out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return 0;
        var b = ip.GetAddressBytes();
        return (uint)b[0] | ((uint)b[1] << 8) | ((uint)b[2] << 16) | ((uint)b[3] << 24);
    }

    public static string FormatIp(uint v) => v == 0 ? "" : $"{v & 0xFF}.{(v >> 8) & 0xFF}.{(v >> 16) & 0xFF}.{(v >> 24) & 0xFF}";

    public bool HasFound => Found.Count > 0;
    public bool CanSearch => !IsSearching;

    [RelayCommand]
    private async Task Search()
    {
        // Guards against a second run overwriting _searchCts while one is active.
        if (IsSearching) return;
        // Cleared up front so results from an earlier search do not mix with this one.
        Found.Clear();
        IsSearching = true;
        SearchStatus = Localizer.Instance["Wled_Searching"];
        _searchCts = new CancellationTokenSource();
        try
        {
            await WledDiscovery.RunAsync(
                WledDiscovery.DefaultDuration,
                AddFound,
                _searchCts.Token);
            SearchStatus = Found.Count == 0
                ? Localizer.Instance["Wled_SearchNone"]
                : string.Format(Localizer.Instance["Wled_SearchDone"], Found.Count);
        }
        catch (Exception ex)
        {
            // Any failure of the discovery run lands here, and the message includes the discovery
            // port.
            SearchStatus = string.Format(Localizer.Instance["Wled_SearchError"], WledDiscovery.Port, ex.Message);
            DebugLog.Instance.Write("[wled] search error: " + ex.Message);
        }
        finally
        {
            _searchCts?.Dispose();
            _searchCts = null;
            IsSearching = false;
        }
    }

    [RelayCommand]
    public void StopSearch() => _searchCts?.Cancel();

    private void AddFound(WledNode n)
    {
        var existing = Found.FirstOrDefault(f => f.Ip == n.Ip);
        if (existing == n) return; // identical re-broadcast — nothing to update
        if (existing is not null)
        {
            // Replace with the fresher snapshot.
            Found[Found.IndexOf(existing)] = n;
        }
        else
        {
            // Only a newly seen IP is logged; replacements of a known node are not.
            Found.Add(n);
            DebugLog.Instance.Write($"[wled] found \"{n.Name}\" {n.Ip} ({n.Summary})");
        }
        // Runs after both adding and replacing, so the count shown always matches Found.
        SearchStatus = string.Format(Localizer.Instance["Wled_SearchRunning"], Found.Count);
    }

    public bool CanCheck => !IsChecking && ParseIp(WledIp) != 0;

    /// <summary>Query the controller at the entered IP and render an outcome
    /// line: <c>Wled_CheckOk</c> or <c>Wled_CheckShort</c> (too few LEDs),
    /// <c>Wled_CheckNoJson</c> (no answer at that IP), or an exception message.</summary>
    [RelayCommand]
    private async Task CheckWled()
    {
        // Same conditions as CanCheck, repeated because the command can be executed directly from
        // OnSelectedFoundChanged.
        if (ParseIp(WledIp) == 0 || IsChecking) return;
        var addr = WledIp.Trim();
        IsChecking = true;
        CheckStatus = string.Format(Localizer.Instance["Wled_Checking"], addr);
        try
        {
            // Run with no cancellation token, so IsChecking stays true until the query completes
            // or throws.
            var info = await WledDiscovery.QueryInfoAsync(addr, CancellationToken.None);
            if (info is null)
            {
                CheckStatus = string.Format(Localizer.Instance["Wled_CheckNoJson"], addr);
                return;
            }
            // Read once, so the status line and the log line show the same figure.
            var needed = NeededLeds;
            // Example: a controller reporting 300 LEDs against 432 needed yields the short message
            // with a shortfall of 132.
            var line = info.LedCount < needed
                ? string.Format(Localizer.Instance["Wled_CheckShort"], info.Name, info.Version, info.LedCount, needed, needed - info.LedCount)
                : string.Format(Localizer.Instance["Wled_CheckOk"], info.Name, info.Version, info.LedCount, needed);
            // Surface a name mismatch between the controller and the form.
            if (!string.IsNullOrWhiteSpace(WledName) && info.Name != WledName.Trim(' ', '\t'))
                line += " " + string.Format(Localizer.Instance["Wled_CheckNameDiff"], info.Name);
            CheckStatus = line;
            DebugLog.Instance.Write($"[wled] {addr}: \"{info.Name}\" v{info.Version}, {info.LedCount} LEDs (needed {needed})");
        }
        catch (Exception ex)
        {
            CheckStatus = string.Format(Localizer.Instance["Wled_CheckError"], addr, ex.Message);
            DebugLog.Instance.Write("[wled] check " + addr + " failed: " + ex.Message);
        }
        finally
        {
            IsChecking = false;
        }
    }

    /// <summary>
    /// CanCheck is computed from WledIp, so every edit of the field raises it.
    /// </summary>
    partial void OnWledIpChanged(string value) => OnPropertyChanged(nameof(CanCheck));

    partial void OnSelectedFoundChanged(WledNode? value)
    {
        if (value is null) return;
        // Take the chosen controller's name and IP into the form and check it right
        // away. The LED ranges are left as they are.
        WledName = value.Name;
        WledIp = value.Ip;
        // Fires the async check without awaiting it; CheckWled ignores the call if a check is
        // already running.
        CheckWledCommand.Execute(null);
    }
}
