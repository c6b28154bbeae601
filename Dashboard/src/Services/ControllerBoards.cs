/*
 * Keeps a live list of controller boards found by periodic search rounds, tracks which one the
 * user picked, and steers the transport's UDP output to multicast, to unicast at one board's
 * address, or to hold, where nothing is sent. Start posts a loop to the UI thread. The loop runs
 * search rounds while a view is attached, a search was requested, or the picked board's link is
 * down. Each reply goes through OnBoard, and AfterRound then settles the target. Select, Rename
 * and Forget write to the settings store at once through Persist. PrepareBeforeUdpStart sets the
 * first target before the UDP port opens; Start does nothing while a loop is running, and Stop
 * cancels it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Dashboard.Localization;
using TaldaLor.RigLink;

namespace Dashboard.Services;

/// <summary>
/// Boards diyaloğu: anlık pano listesi, patron seçimi ve UDP hedefi.
/// </summary>
public sealed partial class ControllerBoards : ObservableObject
{
    /// <summary>
    /// Single shared instance; the constructor is private.
    /// </summary>
    public static ControllerBoards Instance { get; } = new();

    /// <summary>
    /// LoadKnown adds the multicast entry last and OnBoard inserts new boards before it, so that
    /// entry stays at the end.
    /// </summary>
    public ObservableCollection<BoardEntry> Boards { get; } = new();

    [ObservableProperty] private string _statusText = "";

    [ObservableProperty] private bool _isSearching;

    /// <summary>Hintler adına: bkz. Boards_HintChoose / Boards_HintMissing.</summary>
    [ObservableProperty] private string _hintText = "";
    /// <summary>
    /// Set only by UpdateHint: true in hold mode once HintDelay has passed and at least one real
    /// board is seen.
    /// </summary>
    [ObservableProperty] private bool _hintVisible;

    /// <summary>
    /// Device id of the "all controllers" entry, also stored as SelectedBoard when multicast is
    /// chosen.
    /// </summary>
    public const string MulticastChoice = "multicast";

    private OwnerTransport? _transport;
    private IRigLink? _link;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Device id of the chosen board, MulticastChoice, or null when nothing is chosen.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// Count of attached views; while above zero, every loop pass runs a search round.
    /// </summary>
    private int _views;
    /// <summary>
    /// One-shot request flag, cleared when a round starts.
    /// </summary>
    private bool _searchNow;
    /// <summary>
    /// Consecutive rounds, with nothing selected, in which no unicast-capable board answered; reset
    /// by Select and when several boards answer.
    /// </summary>
    private int _silentRounds;
    /// <summary>
    /// Last target the transport accepted, or multicast when unicast is unsupported; ApplyTarget
    /// compares against it to skip repeats.
    /// </summary>
    private UdpTargetMode _mode = UdpTargetMode.Multicast;

    /// <summary>
    /// After this many silent rounds with nothing selected, AfterRound falls back to multicast.
    /// </summary>
    private const int LegacyFallbackRounds = 3;
    private IPAddress? _targetIp;
    private ushort _targetPort;
    private const ushort DefaultUdpPort = 53241;
    /// <summary>
    /// Set when hold begins and cleared by any other target; UpdateHint measures HintDelay from
    /// here.
    /// </summary>
    private DateTime? _holdSince;
    /// <summary>
    /// Device ids that answered the current round; cleared at each round start and read by
    /// AfterRound.
    /// </summary>
    private readonly HashSet<string> _roundFound = new();

    /// <summary>
    /// Length of one search round, also the pause after a failed round.
    /// </summary>
    private static readonly TimeSpan Round       = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Age marks a board unseen after this long without a reply, unless it is selected and the LAN
    /// link is up.
    /// </summary>
    private static readonly TimeSpan SeenTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan HintDelay   = TimeSpan.FromSeconds(5);

    private ControllerBoards() { }

    /// <summary>
    /// UDP portu açılmadan ÖNCE çağrılır.
    /// </summary>
    public void PrepareBeforeUdpStart(OwnerTransport transport, DashboardSettings settings)
    {
        _transport = transport;
        _selected = settings.SelectedBoard;
        // With nothing or a board selected, start in hold so nothing is sent until the board is
        // found; only an explicit multicast choice starts in multicast.
        ApplyTarget(_selected == MulticastChoice ? UdpTargetMode.Multicast : UdpTargetMode.Hold,
                    null, 0, reconnect: false);
    }

    public void Start(OwnerTransport transport, IRigLink link, DashboardSettings settings)
    {
        // Guard: a second Start while the loop runs returns early, so the StateChanged handler is
        // never added twice.
        if (_cts != null) return;
        _transport = transport;
        _link      = link;
        _selected  = settings.SelectedBoard;
        // The search rounds go to the multicast group and port of the settings.
        if (IPAddress.TryParse(settings.MulticastIp, out var group)) BoardFinder.Group = group;
        // An unparsable MulticastIp leaves BoardFinder.Group unchanged, while the port is always
        // taken from settings.
        BoardFinder.Port = settings.MulticastPort;
        LoadKnown(settings);
        _link.StateChanged += OnLinkStateChanged;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // The loop runs on the UI thread so OnBoard and the observable properties are touched
        // there. Cancellation ends it quietly, other errors are logged, and IsSearching is cleared
        // either way.
        Dispatcher.UIThread.Post(async () =>
        {
            try { await LoopAsync(ct); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log("search loop ended: " + ex.Message); }
            finally { IsSearching = false; }
        });
    }

    public void Stop()
    {
        // Clearing _cts lets Start run again; the loop sees the cancellation at its next await.
        _cts?.Cancel();
        _cts = null;
        if (_link != null) _link.StateChanged -= OnLinkStateChanged;
    }

    /// <summary>
    /// Opening a view forces an immediate round; ViewDetached clamps at zero so extra detaches
    /// never make the count negative.
    /// </summary>
    public void ViewAttached() { _views++; _searchNow = true; }
    public void ViewDetached() => _views = Math.Max(0, _views - 1);

    public void SearchNow() => _searchNow = true;

    // --- Eylemler -------------------------------------------------------------

    public void Select(BoardEntry e)
    {
        _selected    = e.DeviceId;
        _silentRounds = 0;
        if (e.Info != null) e.LastIp = e.Info.Ip.ToString();
        // For the multicast entry only SelectedBoard is stored. For a board, its record is created
        // if absent, and its address is saved when Info is set.
        Persist(s =>
        {
            s.SelectedBoard = e.DeviceId;
            if (e.IsMulticast) return;
            var k = Known(s, e.DeviceId);
            if (e.Info != null) { k.LastIp = e.Info.Ip.ToString(); k.LastPort = PortOf(e.Info); }
        });

        Log(e.IsMulticast ? "selected: all controllers (multicast)"
                          : $"selected: {e.DisplayName} ({e.DeviceId})");

        if (e.IsMulticast)
        {
            ApplyTarget(UdpTargetMode.Multicast, null, 0, reconnect: true);
        }
        else if (e.Info is { } info && e.Seen)
        {
            ApplyTarget(UdpTargetMode.Unicast, info.Ip, PortOf(info), reconnect: true);
        }
        else
        {
            // Bulunamadı — eski IP'yi ASLA hedefleme, çünkü o IP şu anda muhtemelen başkasında.
            ApplyTarget(UdpTargetMode.Hold, null, 0, reconnect: false);
            _searchNow = true;
        }
        RefreshMarks();
    }

    /// <summary>Boşlukları kırpıp kaydeder, boş gönderilirse ad silinir.</summary>
    public void Rename(BoardEntry e, string name)
    {
        // The multicast row cannot be renamed.
        if (e.IsMulticast) return;
        name = (name ?? "").Trim();
        e.Name = name;
        // Known creates a settings record when none exists, so renaming an unsaved board adds it
        // to settings.
        Persist(s => Known(s, e.DeviceId).Name = name);
        Log($"renamed {e.DeviceId} -> \"{name}\"");
        RefreshMarks();
    }

    /// <summary>Panoyu bellekten siler. Seçiliyse arama + hold.</summary>
    public void Forget(BoardEntry e)
    {
        if (e.IsMulticast) return;
        // Captured before Persist so the in-memory selection and the stored one are cleared
        // together.
        bool wasSelected = _selected == e.DeviceId;
        Persist(s =>
        {
            s.Boards.RemoveAll(b => b.DeviceId == e.DeviceId);
            if (wasSelected) s.SelectedBoard = null;
        });
        // Forgetting the selected board returns to hold with nothing chosen and an immediate
        // search.
        if (wasSelected)
        {
            _selected     = null;
            _silentRounds = 0;
            ApplyTarget(UdpTargetMode.Hold, null, 0, reconnect: false);
            _searchNow = true;
        }
        // A board with current Info keeps its row, just without name and last IP; a row with no
        // Info is removed.
        e.Name   = "";
        e.LastIp = null;
        if (e.Info == null) Boards.Remove(e);
        Log("forgot " + e.DeviceId);
        RefreshMarks();
    }

    // --- Arama döngüsü --------------------------------------------------------

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Idle passes still age entries and update the hint every 250 ms; Task.Delay throws on
            // cancellation and ends the loop.
            if (!NeedSearch())
            {
                IsSearching = false;
                Age();
                UpdateHint();
                await Task.Delay(250, ct);
                continue;
            }

            IsSearching = true;
            _searchNow  = false;
            // Cleared per round so AfterRound sees only this round's replies.
            _roundFound.Clear();
                       // Address of the transport's local UDP adapter, or null when it has none or
                       // it doesn't parse.
                       var local = LocalIp();
            try
            {
                // Known board addresses are passed along with the local address; each reply
                // arrives through OnBoard.
                await BoardFinder.RunRoundAsync(local, UnicastTargets(), Round, OnBoard, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (local != null)
            {
                Log($"search on {local} failed ({ex.Message}) - retrying on any adapter");
                try { await BoardFinder.RunRoundAsync(null, UnicastTargets(), Round, OnBoard, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex2)
                {
                    Log("search failed: " + ex2.Message);
                    // Waiting one round keeps repeated failures from spinning the loop.
                    await Task.Delay(Round, ct);
                }
            }
            catch (Exception ex)
            {
                Log("search failed: " + ex.Message);
                await Task.Delay(Round, ct);                       // dönemsel ağ hataları döngüyü öldürmesin
            }
            // AfterRound also runs after a failed round, so an empty round still counts toward the
            // silent-round fallback.
            AfterRound();
            Age();
            UpdateHint();
        }
    }

    private bool NeedSearch()
    {
        // Order matters: no transport means never search; an open view or a request always
        // searches; a multicast choice never does; otherwise search only while the link is down.
        if (_transport == null) return false;
        if (_views > 0                             // diyalog açık
            || _searchNow)
            return true;
        if (_selected == MulticastChoice) return false;
        return !IsLinkAlive();
    }

    private void OnBoard(BoardInfo info)
    {
        _roundFound.Add(info.DeviceId);

        var e = Boards.FirstOrDefault(b => b.DeviceId == info.DeviceId);
        if (e == null)
        {
            e = new BoardEntry(info.DeviceId);
            // Anlık satırlar multicast satırının üstüne.
            Boards.Insert(Math.Max(0, Boards.Count - 1), e);
            Log($"found {info.DeviceId} at {info.Ip}:{info.UdpPort} (FW {info.FirmwareText}, {info.PathText}, MAC {info.Mac})");
        }
        else if (e.Info != null && !e.Info.Ip.Equals(info.Ip))
        {
            Log($"{e.DisplayName} ({info.DeviceId}) now at {info.Ip} (was {e.Info.Ip})");
        }

        e.Info        = info;
        e.LastSeenUtc = DateTime.UtcNow;
        e.Seen        = true;

        var ip = info.Ip.ToString();
        // Address changes are stored only for the selected board or named boards, so unnamed
        // boards are not added to settings here.
        if (e.LastIp != ip && (e.DeviceId == _selected || !string.IsNullOrEmpty(e.Name)))
        {
            // Seçtiğimiz ya da elle adlandırdığımız pano IP değiştirdi — adresi hafızaya al.
            e.LastIp = ip;
            Persist(s => { var k = Known(s, e.DeviceId); k.LastIp = ip; k.LastPort = PortOf(info); });
        }
        // A different device answering at the unicast target address means that address now
        // belongs to another controller. Switch to hold and reconnect so sending there stops.
        if (_mode == UdpTargetMode.Unicast && info.Ip.Equals(_targetIp) && info.DeviceId != _selected)
        {
            Log($"another controller ({info.DeviceId}) answers at target {info.Ip} - holding");
            ApplyTarget(UdpTargetMode.Hold, null, 0, reconnect: true);
        }
        RefreshMarks();
    }

    /// <summary>Bir tarama turunun sonunda hedefi gerçeğe getirir.</summary>
    private void AfterRound()
    {
        // The multicast choice is re-applied every round without reconnecting.
        if (_selected == MulticastChoice) { ApplyTarget(UdpTargetMode.Multicast, null, 0, reconnect: false); return; }

        if (_selected != null)
        {
            var e = Boards.FirstOrDefault(b => b.DeviceId == _selected);
            // Unicast is used only if the selected board answered in this round, not on stale Info
            // from an earlier one.
            if (e?.Info is { } info && _roundFound.Contains(_selected))
            {
                // When ApplyTarget changes nothing (same target, unsupported, or rejected) and the
                // link is still down, a firmware-version request is sent through the link.
                if (!ApplyTarget(UdpTargetMode.Unicast, info.Ip, PortOf(info), reconnect: true) && !IsLinkAlive())
                    _link?.Send(JALNERAProtocol.req_FwVersion);
            }
            else if (!IsLinkAlive())
            {
                // The selected board was not found: hold only if the link is down, so a working
                // link keeps its target.
                ApplyTarget(UdpTargetMode.Hold, null, 0, reconnect: false);
            }
        }
        else
        {
            // With nothing selected, only boards that answered this round and report UnicastOk
            // count.
            var known = _roundFound.Select(id => Boards.FirstOrDefault(b => b.DeviceId == id))
                                   .Where(b => b?.Info != null && b.Info.UnicastOk)
                                   .ToList();
            // One board is selected automatically; several force hold so the user chooses. With
            // none, the third silent round switches to multicast, and the mode check stops that
            // from repeating.
            if (known.Count == 1)
            {
                Log("exactly one controller found - using it");
                Select(known[0]!);
            }
            else if (known.Count > 1)
            {
                _silentRounds = 0;
                ApplyTarget(UdpTargetMode.Hold, null, 0, reconnect: false);
            }
            else if (++_silentRounds >= LegacyFallbackRounds && _mode != UdpTargetMode.Multicast)
            {
                Log("no controller answered the search - multicast (old firmware)");
                ApplyTarget(UdpTargetMode.Multicast, null, 0, reconnect: true);
            }
        }
        RefreshMarks();
    }

    private void UpdateHint()
    {
        bool anySeen = Boards.Any(b => !b.IsMulticast && b.Seen);
        // Example: if hold began at time t and a board is seen, the hint shows from t + 5 s.
        bool show    = _mode == UdpTargetMode.Hold && anySeen
                       && _holdSince is { } since && DateTime.UtcNow - since >= HintDelay;
        if (show)
        {
            var sel = Boards.FirstOrDefault(b => b.DeviceId == _selected);
            if (_selected != null && _selected != MulticastChoice)
            {
                // Shown name falls back from the user's name to ShortId, then to the raw selected
                // id when no row exists.
                var name = sel == null || sel.IsMulticast || string.IsNullOrWhiteSpace(sel.Name)
                               ? sel?.ShortId ?? _selected
                               : sel.Name;
                HintText = string.Format(L("Boards_HintMissing"), name);
            }
            else
            {
                HintText = L("Boards_HintChoose");
            }
        }
        // Logs only when visibility changes.
        if (HintVisible != show)
            Log(show ? "hint: " + HintText : "hint cleared");
        HintVisible = show;
    }

    private void Age()
    {
        var now = DateTime.UtcNow;
        foreach (var e in Boards) if (!e.IsMulticast)
        {
            // The selected board also stays alive while the link is connected over UDP, even if it
            // stops answering searches.
            bool alive = e.Info != null && (now - e.LastSeenUtc < SeenTimeout || (e.IsSelected && IsLanAlive()));
            if (e.Seen != alive) { e.Seen = alive; UpdateEntryState(e); }
        }
    }

    // --- Hedef ---------------------------------------------------------------

    /// <summary>
    /// Döner: hedef gerçekten değişti mi.
    /// </summary>
    private bool ApplyTarget(UdpTargetMode mode, IPAddress? ip, ushort port, bool reconnect)
    {
        // Before PrepareBeforeUdpStart or Start there is no transport; nothing changes.
        if (_transport == null) return false;

        // Without target support the mode is recorded as multicast and the transport is not
        // called.
        if (!_transport.UdpTargetSupported)
        {
            _mode = UdpTargetMode.Multicast;
            return false;
        }

        // Returning here skips the transport call and reconnect, and leaves _holdSince unchanged
        // so the hint timer keeps running.
        if (mode == _mode && Equals(ip, _targetIp) && port == _targetPort)
            return false;                       // hedef zaten bu

        if (!_transport.SetUdpTarget(mode, ip?.ToString(), port))
        {
            // The transport refused; if it now reports no support, fall back to multicast,
            // otherwise keep the previous target.
            if (!_transport.UdpTargetSupported)
            {
                _mode = UdpTargetMode.Multicast;
                Log("mmftoserial.dll too old for unicast - LAN stays on multicast");
            }
            else Log($"target rejected: {mode} {ip}:{port}");
            return false;
        }
        _mode       = mode;
        _targetIp   = ip;
        _targetPort = port;
        _holdSince  = mode == UdpTargetMode.Hold ? DateTime.UtcNow : null;
        Log(mode switch
        {
            UdpTargetMode.Unicast => $"target: unicast {ip}:{port}",
            UdpTargetMode.Hold    => "target: hold (nothing is sent)",
            _                     => "target: multicast",
        });
        // Reconnect only on request; callers entering hold after a miss pass false.
        if (reconnect)
            _link?.Reconnect();
        return true;
    }

    /// <summary>
    /// Posted to the UI thread, where the list and entry states are updated.
    /// </summary>
    private void OnLinkStateChanged(RigState _) => Dispatcher.UIThread.Post(() => { Age(); RefreshMarks(); });

    private void RefreshMarks()
    {
        foreach (var e in Boards)
        {
            e.IsSelected = e.DeviceId == _selected;
            UpdateEntryState(e);
        }
        StatusText = BuildStatus();
    }

    private void UpdateEntryState(BoardEntry e)
    {
        if (e.IsMulticast) { e.StateText = ""; e.WarnText = ""; return; }
        var info = e.Info;
        var myIp = LocalIp();

        string state;
        // Precedence: connected over LAN, then not seen, then in use by another dashboard address,
        // with motion or idle wording, then blank. WarnText is set independently for boards
        // without a LAN license.
        if (e.IsSelected && _mode == UdpTargetMode.Unicast && IsLanAlive())
            state = L("Boards_StateConnected");
        else if (info == null || !e.Seen)
            state = L("Boards_StateNotSeen");
        else if (info.DashboardIp is { } di && !di.Equals(myIp))
            state = string.Format(L(info.MotionActive ? "Boards_StateMotionFrom" : "Boards_StateInUseBy"), di);
        else
            state = "";
        e.StateText = state;
        e.WarnText  = info != null && !info.LanLicensed ? L("Boards_WarnNeedsPro") : "";
    }

    private string BuildStatus()
    {
        // An old transport without target support overrides every other status.
        if (_transport is { UdpTargetSupported: false })
            return L("Boards_StatusDllOld");

        var sel  = Boards.FirstOrDefault(b => b.DeviceId == _selected);
        var name = sel is { IsMulticast: false } ? (string.IsNullOrWhiteSpace(sel.Name) ? sel.ShortId : sel.Name)
                                                 : (_selected ?? "?");

        switch (_mode)
        {
            case UdpTargetMode.Multicast:
                // Multicast is either the user's choice or the silent-round fallback.
                return L(_selected == MulticastChoice ? "Boards_StatusMulticast" : "Boards_StatusFallback");
            case UdpTargetMode.Unicast:
                return string.Format(L(IsLanAlive() ? "Boards_StatusConnected" : "Boards_StatusSending"), name, _targetIp);
            default:
                if (_selected != null && _selected != MulticastChoice)
                    return string.Format(L("Boards_StatusMissing"), name);
                var n = Boards.Count(b => !b.IsMulticast && b.Seen);
                // In hold with nothing chosen, zero or one seen board reads as searching; several
                // show the choose text with their count.
                return n <= 1 ? L("Boards_StatusSearching")
                              : string.Format(L("Boards_StatusChoose"), n);
        }
    }

    // --- İşleri ---------------------------------------------------------------

    private void LoadKnown(DashboardSettings settings)
    {
        Boards.Clear();
        // Stored records with an empty device id are skipped.
        foreach (var b in settings.Boards.Where(k => !string.IsNullOrEmpty(k.DeviceId)))
            Boards.Add(new BoardEntry(b.DeviceId) { Name = b.Name ?? "", LastIp = b.LastIp, LastPort = b.LastPort });
        Boards.Add(new BoardEntry(MulticastChoice));
        RefreshMarks();
    }

    private IReadOnlyCollection<IPEndPoint> UnicastTargets()
    {
        var list = new List<IPEndPoint>();
        foreach (var b in Boards)
        {
            var ip = b.Info?.Ip.ToString() ?? b.LastIp;
            if (b.IsMulticast || ip == null || !IPAddress.TryParse(ip, out var addr)) continue;
            ushort port = b.Info != null ? PortOf(b.Info) : b.LastPort != 0 ? b.LastPort : DefaultUdpPort;
            list.Add(new IPEndPoint(addr, port));
        }
        return list;
    }

    private IPAddress? LocalIp()
    {
        var s = _transport?.GetUdpLocalIp();
        return s != null && IPAddress.TryParse(s, out var ip) ? ip : null;
    }

    /// <summary>
    /// A zero port means the default.
    /// </summary>
    private static ushort PortOf(BoardInfo i) => i.UdpPort > 0 ? i.UdpPort : DefaultUdpPort;

    /// <summary>DLL bağlı mı.</summary>
    private bool IsLinkAlive() => _link?.State.Connection == ConnectionState.Connected;

    /// <summary>Bağlantı LAN üzerinden mi (liste "Bağlı" diye etiketler).</summary>
    private bool IsLanAlive() => IsLinkAlive() && _link!.LinkStatus.LinkType == RigLinkStatus.LinkUdp;

    /// <summary>
    /// Get-or-create: a missing record is added to the settings passed in.
    /// </summary>
    private static KnownBoard Known(DashboardSettings s, string deviceId)
    {
        var k = s.Boards.FirstOrDefault(b => b.DeviceId == deviceId);
        if (k == null) { k = new KnownBoard { DeviceId = deviceId }; s.Boards.Add(k); }
        return k;
    }

    /// <summary>
    /// Each call loads the settings fresh, applies one change and saves them, so no settings object
    /// is held between changes.
    /// </summary>
    private static void Persist(Action<DashboardSettings> change)
    {
        var s = SettingsStore.Load();
        change(s);
        SettingsStore.Save(s);
    }

    private static string L(string key) => Localizer.Instance[key];
    private static void Log(string s) => DebugLog.Instance.Write("[boards] " + s);
}
