using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Interop;
using Galtevex.Models;
using Galtevex.Services;
using Galtevex.Services.Import;
using Galtevex.Storage;

namespace Galtevex.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        private static readonly IBrush DotGray = new SolidColorBrush(Color.FromRgb(0x6B, 0x76, 0x80));
        private static readonly IBrush DotAmber = new SolidColorBrush(Color.FromRgb(0xF5, 0xA6, 0x23));
        private static readonly IBrush DotGreen = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
        private static readonly IBrush DotBlue = new SolidColorBrush(Color.FromRgb(0x3D, 0xA9, 0xFC));
        private static readonly IBrush DotRed = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));
        private static readonly IBrush OnlineOffBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0x21, 0x27)); // red  → press to start (active hold)
        private static readonly IBrush OnlineOnBrush = new SolidColorBrush(Color.FromRgb(0x2F, 0x9E, 0x44));  // green → press to pause (released)
        private static readonly IBrush OnlineReconnectBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0x88, 0x00)); // amber
        private static readonly JsonSerializerOptions ProfileJson = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public DebugLog Log => DebugLog.Instance;

        public SettingsViewModel Settings { get; private set; } = null!;
        public AppSettings AppSettings => _library.Workspace.App;

        /// <summary>Raised for license start/end notices the editors should explain.</summary>
        public event Action<string, string>? LicenseNotice;

        private static string L(string key) => Localization.Localizer.Instance[key];

        private readonly MotionCoreClient _core = new();
        private readonly ProfileLibrary _library = new(new FileProfileStore());
        private readonly DefaultProfileProvider _defaults = new();
        private readonly Dictionary<int, string> _gameNames = new(); // id -> name (for old-import matching)
        private readonly Dictionary<int, string?> _gameCategories = new(); // id -> category (for import)
        private readonly Dictionary<int, bool> _gameUntested = new(); // id -> generated, not yet verified
        private readonly HashSet<int> _untestedWarned = new(); // warn once per game (session)
        private readonly Dictionary<int, string?>
            _lastProfileByGame = new(); // UI: per-game last-selected profile id (memory)

        public ObservableCollection<NamedId> Games { get; } = new();
        public ObservableCollection<GameItemVm> GameItems { get; } = new();
        public ObservableCollection<ProfileItemVm> Profiles { get; } = new();
        public ObservableCollection<AddOption> AddOptions { get; } = new();
        public ObservableCollection<AddOption> CopyTargetGames { get; } = new();

        [ObservableProperty] private NamedId? _selectedGame;
        [ObservableProperty] private GameItemVm? _selectedGameItem;
        private bool _syncingGameItem;
        [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CopyCommand))] [NotifyCanExecuteChangedFor(nameof(SetActiveCommand))] [NotifyPropertyChangedFor(nameof(CanCopySelected))] private ProfileItemVm? _selectedProfileItem;
        [ObservableProperty] private string _onlineText = "GO ONLINE";
        [ObservableProperty] private IBrush _onlineBrush = OnlineOffBrush;
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(PauseGlyph))] [NotifyPropertyChangedFor(nameof(PauseButtonBrush))] private bool _holdActive;

        /// <summary>Hold button glyph: ▶ while held, ⏸ while motion runs.</summary>
        public string PauseGlyph => HoldActive ? "▶" : "⏸";

        public IBrush PauseButtonBrush => HoldActive ? OnlineReconnectBrush : Brushes.Transparent;

        // ---- Indikator-Dock (lokal, aus nativer Statuslage gespeist) ----
        [ObservableProperty] private string _statusText = "";
        [ObservableProperty] private string _activeSourceName = "—";
        [ObservableProperty] private IBrush _sourceDot = DotGray;
        public RigReadback Readback { get; } = new RigReadback();

        public RigGeometryReadback Rig { get; } = new RigGeometryReadback();
        private readonly byte[] _rigInBuf = new byte[TaldaLor.RigLink.JALNERAProtocol.BufferSize];
        private int _lastRigStateLogged = int.MinValue;
        [ObservableProperty] private string _controllerText = "—";
        [ObservableProperty] private IBrush _controllerDot = DotGray;
        [ObservableProperty] private string _motionText = "stopped";
        [ObservableProperty] private IBrush _motionDot = DotGray;
        [ObservableProperty] private string _licenseTitle = "";
        [ObservableProperty] private bool _canUsePremium = true;
        private readonly HashSet<string> _communityUpdates = new(); // profile ids with a newer community rev (cached check)
        private bool _initDone;
        private DispatcherTimer? _statusTimer;
        private bool _connected;

        private int? _autoLoadedGameId;        // edge detection for the auto-load on online
        private string? _runtimeProfileId;     // profile currently in the runtime (null = none)
        private MotionProfile? _activeProfile; // profile last applied to the runtime (shutdown actions)
        private int? _liveGameId;              // game the source currently streams (null = none)

        /// <summary>Guards: programmatic selection changes must not count as user picks.</summary>
        private bool _settingGameProgrammatically;
        private bool _settingProfileProgrammatically;

        private bool _userOverride;            // writes stay with the user until the next online edge
        private int? _armedGameId;             // game whose profile motion is armed for (null = disarmed)
        private bool _reconnectPending;

        // ---- Rig-View: per-IP firmware version (legacy detection) ----
        private long _lastFwReqTicks;

        // Readback display lives in RigReadback (pure, tested).

        // ---- motion / profile-editor sub-ViewModels (master = editor) ----
        [ObservableProperty] private ManualViewModel? _manual;
        [ObservableProperty] private GeneratorViewModel? _generator;
        [ObservableProperty] private PlaybackViewModel? _playback;
        [ObservableProperty] private SpikeLabViewModel? _spikeLab;
        [ObservableProperty] private LatencyViewModel? _latency;
        [ObservableProperty] private ForceEditorViewModel? _forceEditor;
        [ObservableProperty] private ProfileEditorViewModel? _editor;
        [ObservableProperty] private FlowPlusViewModel? _flowPlus;
        [ObservableProperty] private HistoryViewModel? _history;
        private ProfileHistoryStore? _historyStore;
        private MotionProfile? _historyCurrent; // currently selected profile (for history flush on switch/close)

        // Right work-tab indices (Header Control+Source, Profile Config) — kept for reference.
        private const int TabSource = 0;
        private const int TabInject = 1;
        private const int TabFlow = 2;
        private const int TabFilters = 3;
        private const int TabTuning = 4;
        private const int TabSystem = 5;
        private const int TabSettings = 6;
        private const int TabOpenXr = 7;
        // Nested injection mode indices (InjectTab).
        private const int InjectSubSpikeLab = 3;
        private const int InjectSubLatency = 4;

        [ObservableProperty] private int _workTabIndex;
        [ObservableProperty] private int _injectTabIndex;

        // The previous layout had four versions; Injection / SpikeLab / Latency / Flow are now top-level tabs.
        public bool IsProfileTab => WorkTabIndex >= TabInject; // any editor tab; Control + Source are not yet active

        /// <summary>
        /// The tab index drives which views are active. FlowPlus, SpikeLab and Latency run only
        /// while their tab is visible.
        /// </summary>
        partial void OnWorkTabIndexChanged(int value)
        {
            OnPropertyChanged(nameof(IsProfileTab));
            Editor?.RebuildTuning();
            FlowPlus?.SetActive(value == TabFlow);
            UpdateSpikeLabActive();
            if (value == TabOpenXr) Editor?.Oxrmc.EnsureLoaded();
        }

        partial void OnInjectTabIndexChanged(int value) => UpdateSpikeLabActive();

        partial void OnCanUsePremiumChanged(bool value) => OnPropertyChanged(nameof(CanUseLatency));

        private void UpdateSpikeLabActive() // SpikeLab + Latency both depend on their view being visible
        {
            SpikeLab?.SetActive(WorkTabIndex == TabInject && InjectTabIndex == InjectSubSpikeLab);
            Latency?.SetActive(WorkTabIndex == TabInject && InjectTabIndex == InjectSubLatency);
        }

        /// <summary>Exclusivity: exactly one injection mode ever runs. Each mode calls this when it activates.</summary>
        private void DeactivateOtherInjectModes() => DeactivateOtherInjectModes(null);

        private void DeactivateOtherInjectModes(object? keep)
        {
            if (Manual is { IsActive: true } m && m != keep) m.IsActive = false;
            if (Generator is { IsActive: true } g && g != keep) g.IsActive = false;
            if (Playback is { IsActive: true } p && p != keep) p.IsActive = false;
        }

        public MainWindowViewModel()
        {
            Initialize();
        }

        private void Initialize()
        {
            DebugLog.Instance.Info("GUI starting — loading library + ABI…");
            _library.Load();
            _historyStore = new ProfileHistoryStore(_library.LibraryPath);
            Localization.Localizer.Instance.SetLanguage(_library.Workspace.App.Language);
            AppTheme.Apply(_library.Workspace.App.Theme);
            _license = new LicenseClient(_core, _library.Workspace.App.LicenseServerUrl);
            _licenseVm = new LicenseViewModel(_license);
            Settings = new SettingsViewModel(_library, _licenseVm);
            // Language / rig-expert changes after construction must still refresh the dynamic lists.
            Localization.Localizer.Instance.PropertyChanged += (_, _) => RebuildAddOptions();
            Settings.PropertyChanged += (_, e) =>
            {
                // Only ExpertMode changes are handled. Leaving expert mode stops Latency, and
                // moves off any tab that has just been hidden.
                if (e.PropertyName != nameof(SettingsViewModel.ExpertMode)) return;
                OnPropertyChanged(nameof(ExpertMode));
                OnPropertyChanged(nameof(CanEditSelected));
                OnPropertyChanged(nameof(CanUseLatency));
                if (!ExpertMode && WorkTabIndex == TabInject && InjectTabIndex == InjectSubLatency)
                {
                    Latency?.ForceStop();
                    InjectTabIndex = 0;
                }
                if (!ExpertMode && WorkTabIndex == TabFilters) WorkTabIndex = 0; // rig-expert feature: leave the hidden tab
            };

            Metadata meta = new();
            try
            {
                meta = _core.GetMetadata();
                foreach (var g in meta.Games.OrderBy(g => GameCategoryRank(g.Category)).ThenBy(g => g.Name,
                             StringComparer.OrdinalIgnoreCase))
                {
                    _gameNames[g.Id] = g.Name;
                    _gameCategories[g.Id] = g.Category;
                    _gameUntested[g.Id] = g.Untested;
                    Games.Add(g);
                }

                _library.GameKey = id => _gameNames.TryGetValue(id, out var n) ? n : id.ToString();
                _library.GameCategory = id => _gameCategories.TryGetValue(id, out var c) ? c : ""; // for import
                _library.KnownCategories = _gameCategories.Values
                    .Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                int tagged = _library.BackfillCategoryTags(); // group library by category
                if (tagged > 0) DebugLog.Instance.Info($"Category backfill: tagged {tagged} existing profile(s).");
                _core.EnableGameSources(); // activate from the library — no STEAMVR/... in the environment
                _license.Attach();
                // Everything after GetMetadata runs only if it succeeds. On failure _connected
                // stays false and the sub-ViewModels are built with empty metadata.
                _core.Start(); // background, output gated (GUI only issues profile-free requests)
                _connected = true;
                StatusText = string.Format(L("Status_Connected"), Games.Count);
                DebugLog.Instance.Info($"ABI connected — {Games.Count} games, runtime started (background, output gated).");
            }
            catch (DllNotFoundException)
            {
                StatusText = L("Status_DllNotFound");
                DebugLog.Instance.Error("jalnera_motion.dll not found — build MotionCore (x64).");
            }
            catch (Exception ex)
            {
                StatusText = string.Format(L("Status_Error"), ex.Message);
                DebugLog.Instance.Error("Init error: " + ex.Message);
            }

            FilterService.Instance.Init(_core.ValidateFilter, meta.FilterTypes); // display names from core metadata
            Manual = new ManualViewModel(_core, meta, SaveAndSnapshot);
            Generator = new GeneratorViewModel(_core, meta, _library.Workspace.App.Generator,
                () => _library.SaveSettings());
            Playback = new PlaybackViewModel(_core, _library.Workspace.App.RecordPlayback,
                () => _library.SaveSettings());
            // Manual, Generator and Playback switch the others off before they take the core.
            foreach (ViewModelBase v in new ViewModelBase[] { Manual, Generator, Playback })
                v.PropertyChanging += (s, e) =>
                {
                    if (e.PropertyName == "IsActive" && s is ManualViewModel { IsActive: false }
                        or GeneratorViewModel { IsActive: false } or PlaybackViewModel { IsActive: false })
                        DeactivateOtherInjectModes(s);
                };
            Editor = new ProfileEditorViewModel(_core, meta, _library.Workspace.App, SaveAndSnapshot,
                () => CopyCommand.Execute(null),
                Readback, () => _library.SaveSettings());
            Editor.ConfigApplied += p =>
            {
                // SpikeLab and the editor apply configs without going through ApplyActiveProfile,
                // so the runtime markers and the shutdown profile are updated here.
                _activeProfile = p; // source of truth for shutdown actions (SpikeLab writes too)
                _runtimeProfileId = p.Id; // SpikeLab writes activate without an online edge — markers must follow
                RefreshLiveMarkers();
            };
            // Live apply from the editor only while motion is disarmed or the edited profile is the one in the runtime.
            Editor.CanApplyLive = p =>
                _armedGameId is null || p.Id == _runtimeProfileId;
            SpikeLab = new SpikeLabViewModel(_core, Editor, meta, _library.Workspace.App.SpikeLab,
                _library.Workspace.App.RecordPlayback,
                () => _library.SaveSettings(), DeactivateOtherInjectModes);
            Latency = new LatencyViewModel(_core, meta, DeactivateOtherInjectModes);
            FlowPlus = new FlowPlusViewModel(_core, Editor, meta, () => ExpertMode, _library.Workspace.App,
                () => _library.SaveSettings(), () => (SelectedGame as GameInfo)?.ProvidedForces);
            History = new HistoryViewModel(_library, _historyStore, Games, ReloadProfile);
            ForceEditor = new ForceEditorViewModel(_core, meta, _library.Workspace.App,
                () => _library.SaveSettings(),
                gid => _library.IsGameFavorite(gid),
                (gid, fav) => { _library.SetGameFavorite(gid, fav); RebuildGameItems(); },
                gid => SelectedGame =
                    Games.FirstOrDefault(g => g.Id == gid) ?? SelectedGame,
                // debug analysis: the selected profile's matching force saturated (no-op while idle)
                () => new AnalysisViewModel(_core, meta, Editor!, null, _library.Workspace.App));
            ForceEditor.Start();
            RebuildGameItems();
            SelectedGame = Games.FirstOrDefault();
            StartStatusTimer();
            StartLicenseRefresh();
            _initDone = true;
        }

        /// <summary>Refresh the license from the server (start + every 12 h), poll periodically.</summary>
        private void StartLicenseRefresh()
        {
            _license.RefreshAsync();
            _licenseTimer = new DispatcherTimer { Interval = System.TimeSpan.FromHours(12) };
            _licenseTimer.Tick += (_, _) => _license.RefreshAsync();
            _licenseTimer.Start();
            CheckCommunityUpdatesAsync();
        }

        private LicenseClient _license = null!;
        private LicenseViewModel _licenseVm = null!;
        private DispatcherTimer? _licenseTimer;
        private bool _rigWasConnected;
        private bool _controllerAuthFetched; // one controller-auth request per connection (with retry)
        private bool _auth251Seen;           // this session a 251 auth frame actually arrived
        private bool _lanEntitlementTried;   // serial-based entitlement requested (once per connection)
        private bool _lanFallbackDue;        // grace window elapsed — fire as soon as serial arrives
        private DispatcherTimer? _lanFallbackTimer;

        private Models.LicenseStatus? _prevLic; // for the license-transition popups
        private int _licTick; // poll the (disk-reading) license throttled — local tier change detection

        private void PollLicenseThrottled()
        {
            // Runs every 10th status tick, about once per second, because reading the license
            // status hits the disk.
            if (++_licTick < 10) return; // ~1 s at the 100 ms status tick
            _licTick = 0;
            PollLicense();
        }

        private void PollLicense()
        {
            Models.LicenseStatus? s;
            // A failing status read skips this whole poll, including the transition check, and
            // _prevLic keeps its last value.
            try { s = _license.Status(); } catch { return; }
            _licenseVm.Poll(); // clock display
            LicenseTitle = BuildLicenseTitle(s);
            CanUsePremium = s.IsPro;
            if (Editor is not null) Editor.CanUsePremium = s.IsPro;
            if (ForceEditor is not null) ForceEditor.CanUsePremium = s.IsPro; // free sessions: 60 s cap
            // Losing PRO stops every premium feature that is running at once, not just at its next
            // start.
            if (!s.IsPro)
            {
                if (SpikeLab is { IsActive: true } sl) sl.IsActive = false;
                if (Latency is { Running: true } lt) lt.ForceStop();
                if (Playback is { IsActive: true } rp) rp.IsActive = false;
                if (ForceEditor is { IsRecording: true } fr) fr.StopRecord();
            }

            var prev = _prevLic;
            // Transitions are compared with the previous poll. The first poll after start only
            // records the baseline, so no notice appears at startup.
            if (prev is not null)
            {
                // Customer (key or controller entitlement) withdrawn at runtime — BASIC or PRO.
                if (!prev.IsLicensed && s.IsLicensed && s.Source is "key" or "controller")
                    LicenseNotice?.Invoke(L("License_Notice_OnTitle"),
                                          string.Format(L("License_Notice_OnBody"), s.Tier));
                if (prev.IsLicensed && !s.IsLicensed && prev.Source is "key" or "controller")
                    LicenseNotice?.Invoke(L("License_Notice_OffTitle"), L("License_Notice_OffBody"));
                // Time ran out (crossed zero) — exactly once.
                if (!s.IsLicensed && prev.DemoSecondsLeft > 0 && s.DemoSecondsLeft == 0)
                    LicenseNotice?.Invoke(L("License_Notice_TimeUpTitle"), L("License_Notice_TimeUpBody"));
                // Testing-build PRO window ran out — exactly once (escalation framing).
                if (!prev.BuildExpired && s.BuildExpired)
                    LicenseNotice?.Invoke(L("License_Notice_TestExpiredTitle"), L("License_Notice_TestExpiredBody"));
            }

            _prevLic = s;
        }

        private static string BuildLicenseTitle(Models.LicenseStatus s) // concise; timer lives in Control
        {
            if (s.BuildKind == "TESTING" && !s.BuildExpired)
            {
                // Days left are rounded up and never go below 0. 90000 s left gives ceil(1.04) = 2
                // d.
                int days = (int)System.Math.Ceiling((s.BuildExpiresAt - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 86400.0);
                return $" — TESTING · {System.Math.Max(0, days)} d";
            }
            if (s.IsPro) return " — PRO";
            if (s.IsLicensed) return " — BASIC";
            // Demo time shown as m:ss. 125 s gives "2:05".
            int min = s.DemoSecondsLeft / 60, sec = s.DemoSecondsLeft % 60;
            return $" — {L("License_Title_Free")} {min}:{sec:00}";
        }

        /// <summary>Guard feedback: set with the matched key's friendly name — the shell shows the
        /// localized popup. One-shot per session.</summary>
        public event Action<string>? UntestedSourceSelected;

        /// <summary>"Don't show this hint again" — the per-game one-shot stays for the session too.</summary>
        public void DismissUntestedSourceHint()
        {
            _library.Workspace.App.UntestedSourceHintDismissed = true;
            _library.SaveSettings();
            DebugLog.Instance.Info("Untested-source hint dismissed permanently.");
        }

        private void WarnIfUntested(NamedId? game)
        {
            // The _initDone check prevents a popup for the first game selected during
            // construction.
            if (!_initDone || game is null) return;
            if (!_gameUntested.TryGetValue(game.Id, out var untested) || !untested) return;
            if (_library.Workspace.App.UntestedSourceHintDismissed) return; // permanent opt-out
            // HashSet.Add returns false on repeats, so each game warns at most once per session.
            if (!_untestedWarned.Add(game.Id)) return; // once per game per session
            UntestedSourceSelected?.Invoke(game.Name);
        }

        private void SetGameProgrammatic(NamedId game)
        {
            _settingGameProgrammatically = true;
            try { SelectedGame = game; }
            finally { _settingGameProgrammatically = false; }
        }

        private void SetProfileProgrammatic(ProfileItemVm? item)
        {
            _settingProfileProgrammatically = true;
            try { SelectedProfileItem = item; }
            finally { _settingProfileProgrammatically = false; }
        }

        /// <summary>
        /// Derived lists and the ForceEditor are refreshed first, for every change including
        /// programmatic ones. Only real user picks reach the arm/disarm logic below.
        /// </summary>
        partial void OnSelectedGameChanged(NamedId? value)
        {
            SyncSelectedGameItem();
            RefreshProfiles();
            RebuildAddOptions();
            RebuildCopyTargets();
            ForceEditor?.SetGame(value?.Id ?? -1, value?.Name, (value as GameInfo)?.ProvidedForces);
            WarnIfUntested(value);
            if (_settingGameProgrammatically || value is null) return;

            // A user pick away from the live game keeps the view with the user.
            _userOverride = _liveGameId is int live && value.Id != live;
            if (_armedGameId is not int armed) return;
            // Leaving the armed game closes output at once and enters RECONNECT. The
            // _reconnectPending check keeps further picks from disarming twice.
            if (value.Id != armed && !_reconnectPending)
            {
                try { _core.SetReady(false); } catch { }
                _reconnectPending = true;
                DebugLog.Instance.Info("Motion disarmed — switched away from the active game (RECONNECT to re-arm).");
                return;
            }

            // Coming back to the armed game while RECONNECT is pending re-arms through the user
            // path, so AutoConnect does not block it.
            if (value.Id == armed && _reconnectPending)
            {
                _reconnectPending = false;
                ApplyActiveProfile(armed, userIntent: true);
                DebugLog.Instance.Info("Motion re-armed — back on the active game.");
            }
        }

        partial void OnSelectedGameItemChanged(GameItemVm? value)
        {
            if (_syncingGameItem) return;
            if (value is { IsHeader: false, Game: { } game } && game.Id != SelectedGame?.Id)
                SelectedGame = game;
        }

        /// <summary>
        /// History is flushed for the profile being left before _historyCurrent moves on. Otherwise
        /// edits to the old profile would be snapshotted under the new one.
        /// </summary>
        partial void OnSelectedProfileItemChanged(ProfileItemVm? value)
        {
            // Keep the last state of the profile being left.
            if (_historyCurrent is { } left)
            { try { _historyStore!.Flush(left, _library.GameKey(left.GameId)); } catch { } }
            _historyCurrent = value?.Profile;
            // Remembers the pick per game, so DesiredProfile and RefreshProfiles can restore it
            // after the view has been on another game.
            if (value?.Profile is { } picked) _lastProfileByGame[picked.GameId] = picked.Id;

            Manual?.SetProfile(value?.Profile, value?.Profile is { IsReadOnly: false });
            Editor?.SetProfile(value?.Profile, value?.Profile is { IsReadOnly: false }, EffectiveCategory(value?.Profile));
            FlowPlus?.ReloadKeepingSelection();
            OnPropertyChanged(nameof(CanEditSelected));
            OnPropertyChanged(nameof(IsSelectedActive));
            OnPropertyChanged(nameof(CanDeleteSelected));
            OnPropertyChanged(nameof(CanExportProfile));
            OnPropertyChanged(nameof(ExportSuggestedFileName));
            OnPropertyChanged(nameof(SelectedHasUpdate));

            // A user pick on the armed or live game goes to the runtime right away.
            if (!_settingProfileProgrammatically && value?.Profile is { } p
                && (_armedGameId == p.GameId || _liveGameId == p.GameId))
                ApplyActiveProfile(p.GameId, userIntent: true);
            RefreshLiveMarkers();
        }

        private void SyncSelectedGameItem()
        {
            _syncingGameItem = true;
            try
            {
                SelectedGameItem = GameItems.FirstOrDefault(i =>
                    !i.IsHeader && i.Game!.Id == SelectedGame?.Id);
            }
            finally { _syncingGameItem = false; }
        }

        private void RebuildGameItems()
        {
            GameItems.Clear();
            var favs = Games.Where(g => _library.IsGameFavorite(g.Id))
                .OrderBy(g => GameCategoryRank(Cat(g)))
                .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (favs.Count > 0)
            {
                GameItems.Add(GameItemVm.Header(L("Group_Favorites")));
                foreach (var g in favs) GameItems.Add(GameItemVm.For(g, true));
            }

            var rest = Games.Where(g => !_library.IsGameFavorite(g.Id)).ToList();
            string Cat(NamedId g) => _gameCategories.TryGetValue(g.Id, out var c) ? c ?? "" : "";
            void Group(int rank, string header)
            {
                var items = rest.Where(g => GameCategoryRank(Cat(g)) == rank)
                    .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
                if (items.Count == 0) return;
                GameItems.Add(GameItemVm.Header(header));
                foreach (var g in items) GameItems.Add(GameItemVm.For(g, false));
            }

            Group(0, L("Group_Flight"));
            Group(1, L("Group_Racing"));
            Group(2, L("Group_Others"));
            SyncSelectedGameItem();
        }

        private void SendProfileSettings(MotionProfile? profile)
        {
            if (!_connected) return;
            var hw = profile?.Hardware;
            if (hw is null) return;
            // When AutoSendSettings is on, COR is included in the full send. COR alone is sent
            // only when AutoSendSettings is off and COR is enabled.
            if (hw.AutoSendSettings) SendHwSettings(hw); // controller settings incl. COR (legacy: skipped inside)
            else if (hw.CorEnabled) SendCorSettings(hw); // COR defaults separately gated (sober evaluation)
        }

        private void SaveAndSnapshot(MotionProfile p)
        {
            if (!_library.SaveProfile(p)) return;
            try { _historyStore!.Note(p, _library.GameKey(p.GameId)); } catch { }
        }

        /// <summary>Rollback → reload the profile into the editor at the older state.</summary>
        private void ReloadProfile(MotionProfile p)
        {
            // Rolled-back profile of the shown game missing from the list → rebuild it and select the profile.
            if (!Profiles.Any(i => !i.IsHeader && i.Profile.Id == p.Id) && SelectedGame?.Id == p.GameId)
            {
                RefreshProfiles();
                SelectProfileById(p.Id);
                return;
            }

            if (SelectedProfile?.Id != p.Id) return; // other game / nothing selected → not in the view
            Editor?.SetProfile(p, !p.IsReadOnly, EffectiveCategory(p));
            Manual?.SetProfile(p, !p.IsReadOnly);
            FlowPlus?.ReloadKeepingSelection();
        }

        private MotionProfile? SelectedProfile => SelectedProfileItem?.Profile;

        public CommunityViewModel CreateCommunityViewModel()
        {
            LogCommunityAccessState();
            return new CommunityViewModel(
                new Services.Community.CommunityClient(() => _license.CurrentToken),
                new Services.Community.CommunityCache(),
                () => SelectedGame?.Id,
                () => SelectedGame?.Name,
                () => Rig.RigTypeCode,
                () => SelectedProfile,
                () => _library.Workspace.App.CommunityAuthorHandle,
                v => { _library.Workspace.App.CommunityAuthorHandle = v; _library.SaveSettings(); },
                AddImportedProfile,
                BuildBackupBundleJson,
                RestoreBackupBundle,
                onlyMyRig: _library.Workspace.App.CommunityOnlyMyRig,
                setOnlyMyRig: v => { _library.Workspace.App.CommunityOnlyMyRig = v; _library.SaveSettings(); });
        }

        /// <summary>Diagnose WHY Community has no token (the #1 reason it stays locked: the
        /// controller sends no auth frame [251] in LAN mode). Logs whether the silence is "no
        /// controller" vs "a 251 frame is being dropped".</summary>
        private void LogCommunityAccessState()
        {
            bool token = !string.IsNullOrEmpty(_license.CurrentToken);
            Models.LicenseStatus s;
            try { s = _license.Status(); } catch { s = new Models.LicenseStatus(); }
            var log = DebugLog.Instance;
            log.Info($"Community: online token {(token ? "present" : "MISSING")} — tier={s.Tier}, source={s.Source}, build={s.BuildKind}.");
            if (token) return;

            string serial = Rig.SerialB64;
            // If serial-based entitlement failed or hasn't been tried yet, attempt it now.
            if (!_auth251Seen && !string.IsNullOrEmpty(serial)) TryLanEntitlement("community window opened");

            bool ctl;
            try { var rl = _core.GetRigLinkStatus(); ctl = rl.Valid && rl.Connected; } catch { ctl = false; }
            string why = !ctl ? "no controller connected — connect a BASIC/PRO controller, or activate a software key"
                       : (!_auth251Seen && serial is null) ? "controller connected but sent NO auth frame (251) and no serial in msg250 — cannot entitle from hardware; use a software key"
                       : (!_auth251Seen) ? "no 251 auth frame (LAN mode: controller authenticates directly) — trying serial-based entitlement (entitlement_lan.php); if it fails the controller must be online BASIC/PRO on the same network"
                       : "auth frame (251) received but entitlement failed — controller serial is not BASIC/PRO in the server device list, or the device license expired (see the 'controller entitlement failed' line above)";
            DebugLog.Instance.Warn("Community: no license token -> online (browse/download/upload/backup) is locked. "
                + "Online needs a real BASIC/PRO token; a TESTING build alone unlocks PRO locally but issues NO server token. "
                + "Cause: " + why + ".");
        }

        public void AddImportedProfile(MotionProfile p)
        {
            var added = _library.AddImported(p);
            RefreshProfiles();
            SelectProfileById(added.Id);
        }

        public string BuildBackupBundleJson()
        {
            var bundle = new Services.Community.BackupBundle
            {
                CreatedUtc = System.DateTime.UtcNow.ToString("o"),
                Profiles = _library.AllProfiles().ToList(),
                Games = _library.Workspace.Games.ToList(),
            };
            return JsonSerializer.Serialize(bundle, ProfileJson);
        }

        /// <summary>Restore profiles that don't already exist locally (by id). Returns the added count.</summary>
        public int RestoreBackupBundle(string json)
        {
            var bundle = JsonSerializer.Deserialize<Services.Community.BackupBundle>(json, ProfileJson);
            if (bundle?.Profiles is null) return 0;
            int added = 0;
            foreach (var p in bundle.Profiles)
            {
                // Restoring matches by id and never overwrites a profile that already exists
                // locally.
                if (_library.Get(p.Id) is not null) continue; // never overwrite local deliberately — skip existing
                _library.AddImported(p);
                added++;
            }

            RefreshProfiles();
            return added;
        }

        /// <summary>Background community-update check: per local profile with a source server id, compare
        /// its source_rev against the server latest; mark + refresh the 'update' badge and the can-update hint.</summary>
        private Services.Community.CommunityClient CheckClient =>
            _checkClient ??= new Services.Community.CommunityClient(() => _license.CurrentToken);
        private Services.Community.CommunityClient? _checkClient;

        public bool SelectedHasUpdate => SelectedProfile is { } p && _communityUpdates.Contains(p.Id);

        public async Task CheckCommunityUpdatesAsync()
        {
            if (!CheckClient.HasToken) return;
            // Local profiles that came from the community (source server id).
            var tracked = _library.AllProfiles()
                .Select(p => (p, src: Services.Community.SharedProfilePayload.SourceServerId(p)))
                .Where(t => t.src is not null).ToList();
            if (tracked.Count == 0) return;
            try
            {
                var found = new HashSet<string>();
                foreach (var (p, src) in tracked)
                {
                    var g = await CheckClient.GetAsync(src!.Value);
                    if (!g.Ok || g.Latest is null) continue;
                    int localRev = Services.Community.SharedProfilePayload.SourceRev(p);
                    // Only a newer server rev than the stored one is an update.
                    if (g.Latest.RevNo > localRev) found.Add(p.Id);
                }

                // The set is replaced only after every check has finished. An exception keeps the
                // previous set.
                _communityUpdates.Clear();
                foreach (var id in found) _communityUpdates.Add(id);
                RefreshProfiles();
                OnPropertyChanged(nameof(SelectedHasUpdate));
            }
            catch { /* best effort */ }
        }

        public void RecheckCommunityUpdates() => _ = CheckCommunityUpdatesAsync();

        [RelayCommand]
        private async Task UpdateFromCommunity()
        {
            var p = SelectedProfile;
            if (p is null) return;
            var src = Services.Community.SharedProfilePayload.SourceServerId(p);
            if (src is null) return;
            var resp = await CheckClient.DownloadAsync(src.Value);
            if (!resp.Ok || resp.Payload is null)
            {
                StatusText = L("Community_Error") + ": " + (resp.Error ?? "?");
                return;
            }

            // Attribution and rev link live in the metadata, never the payload.
            Services.Community.SharedProfilePayload.ApplyUpdate(p, resp.Payload, resp.Rev);
            _library.SaveProfile(p);
            _communityUpdates.Remove(p.Id);
            RefreshProfiles();
            SelectProfileById(p.Id);
            OnPropertyChanged(nameof(SelectedHasUpdate));
            StatusText = string.Format(L("Community_Updated"), p.Name);
        }

        // Control header state (written by the adapter).
        private bool HasProfile() => SelectedProfile is not null;
        public bool CanCopySelected => SelectedProfile is not null;
        public bool IsSelectedActive => SelectedProfileItem?.IsActive == true;

        public bool CanEditSelected => SelectedProfile is { } p && (!p.IsReadOnly || _library.ExpertMode);
        public string? SelectedProfileName => SelectedProfile?.Name;
        public bool SelectedIsPreset => SelectedProfile?.IsPreset == true;
        public bool SelectedIsReadOnly => SelectedProfile?.IsReadOnly == true;
        public bool ExpertMode => _library.ExpertMode;
        public bool CanUseLatency => CanUsePremium && ExpertMode;

        /// <summary>Latency only exists if the source test passes — tab hides otherwise.</summary>
        public bool ShowLatencyTab => _library.Workspace.App.EnableImuLatency;

        /// <summary>Restore zoom factor at startup; 1.0 = default layout.</summary>
        public double InitialZoom => _library.Workspace.App.Zoom > 0 ? _library.Workspace.App.Zoom : 1.0;

        public bool ZoomEnabled => _library.Workspace.App.ZoomEnabled;

        /// <summary>Persist the zoom across restarts.</summary>
        public void SaveZoom(double z)
        {
            _library.Workspace.App.Zoom = z;
            _library.SaveSettings();
        }

        /// <summary>Persisted debug-console height (drag grip); 120 = the documented default.</summary>
        public double InitialDebugHeight
        {
            // Stored heights below 60 are treated as unset and fall back to 120. SaveDebugHeight
            // ignores the same range.
            get { var h = _library.Workspace.App.DebugConsoleHeight; return h >= 60 ? h : 120; }
        }

        public void SaveDebugHeight(double h)
        {
            if (h < 60) return;
            _library.Workspace.App.DebugConsoleHeight = h;
            _library.SaveSettings();
        }

        /// <summary>Game dropdown sort: flight before racing before others (unknown last).</summary>
        private static int GameCategoryRank(string? category) => (category ?? "").ToLowerInvariant() switch
        {
            "flight" => 0,
            "racing" => 1,
            _ => 2
        };

        /// <summary>Sort key within a profile group: bound rig code ascending, profiles without a bound rig last.</summary>
        private int RigRank(MotionProfile p)
        {
            // Profiles bound to a rig sort by rig code ascending. Unbound ones get int.MaxValue so
            // they sort last.
            int bound = p.Hardware?.RigTypeCode ?? RigTypeNames.Unknown;
            if (bound >= 0) return bound;
            return int.MaxValue;
        }

        private void RefreshProfiles()
        {
            Profiles.Clear();
            if (SelectedGame is null) { SetProfileProgrammatic(null); return; }
            EnsureGameHasProfile();

            var all = _library.ProfilesForGame(SelectedGame.Id);
            string? activeId = _library.AutoLoadProfile(SelectedGame.Id)?.Id;

            // Category filter (default): only the bound rig's presets + own categories; the active
            // profile always stays visible. "all profiles" toggle is persisted (ShowAllProfiles).
            if (!_library.Workspace.App.ShowAllProfiles && Rig.HasData)
            {
                int rig = Rig.RigTypeCode;
                all = all.Where(p => p.Id == activeId
                                     || (p.Hardware?.RigTypeCode ?? RigTypeNames.Unknown) == rig
                                     || (p.Hardware?.RigTypeCode ?? RigTypeNames.Unknown) == RigTypeNames.Unknown).ToList();
            }

            var presets = all.Where(p => p.IsPreset)
                .OrderBy(RigRank).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var own = all.Where(p => !p.IsPreset)
                .OrderBy(RigRank).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

            // The active profile is highlighted in place (in its group), NOT duplicated — duplicating it
            // gave two list items with the same id → both selected, two "this is active" markers.
            if (presets.Count > 0)
            {
                Profiles.Add(ProfileItemVm.Header(L("Group_Presets")));
                foreach (var p in presets)
                    Profiles.Add(ProfileItemVm.For(p, p.Id == activeId, _communityUpdates.Contains(p.Id)));
            }

            if (own.Count > 0)
            {
                Profiles.Add(ProfileItemVm.Header(L("Group_MyProfiles")));
                foreach (var p in own)
                    Profiles.Add(ProfileItemVm.For(p, p.Id == activeId, _communityUpdates.Contains(p.Id)));
            }

            // Selection order: the last pick for this game, then the active profile, then the
            // first profile. Headers are never selected.
            string? lastId = _lastProfileByGame.GetValueOrDefault(SelectedGame.Id);
            var firstItem = Profiles.FirstOrDefault(i => !i.IsHeader && i.Profile.Id == lastId)
                            ?? Profiles.FirstOrDefault(i => !i.IsHeader && i.Profile.Id == activeId)
                            ?? Profiles.FirstOrDefault(i => !i.IsHeader);
            SetProfileProgrammatic(firstItem);
            RefreshLiveMarkers();
        }

        private void SelectProfileById(string id) =>
            SetProfileProgrammatic(
                Profiles.FirstOrDefault(i => !i.IsHeader && i.Profile.Id == id));

        /// <summary>A game never shows empty: with no profile at all, seed a preset (when a default
        /// exists) or the MotionCore default as a real "Default" profile.</summary>
        private void EnsureGameHasProfile()
        {
            if (SelectedGame is null) return;
            // Seeds a profile only for a game with no profiles at all. A preset is used before the
            // core default, which needs a connection.
            if (_library.ProfilesForGame(SelectedGame.Id).Count > 0) return;
            var presets = _defaults.ForGame(SelectedGame.Name);
            if (presets.Count > 0)
            {
                _library.SeedPresetsIfMissing(SelectedGame.Id, presets[0]);
                DebugLog.Instance.Info($"Seeded preset '{presets[0].Name}' for {SelectedGame.Name}.");
                return;
            }

            if (!_connected) return;
            try
            {
                var cfg = JsonNode.Parse(_core.GetDefaultConfigJson()) as JsonObject ?? new JsonObject();
                _library.AddProfile(SelectedGame.Id, cfg, SelectedGame.Name + " Default");
                DebugLog.Instance.Info($"No preset for {SelectedGame.Name} — saved MotionCore default profile.");
            }
            catch (System.Exception ex) { DebugLog.Instance.Warn("Default profile fetch failed: " + ex.Message); }
        }

        private void RebuildAddOptions()
        {
            AddOptions.Clear();
            if (SelectedGame is null) return;
            foreach (var def in _defaults.ForGame(SelectedGame.Name))
                AddOptions.Add(new AddOption(string.Format(L("Add_FromTemplate"), def.Name),
                    new RelayCommand(() => AddFromTemplate(def))));
            AddOptions.Add(new AddOption(L("Add_DllDefault"), new RelayCommand(AddFromDllDefault)));
        }

        private void RebuildCopyTargets()
        {
            CopyTargetGames.Clear();
            foreach (var g in Games)
            {
                if (g.Id == SelectedGame?.Id) continue;
                CopyTargetGames.Add(new AddOption(g.Name, new RelayCommand(() => CopyToGame(g))));
            }

            OnPropertyChanged(nameof(HasCopyTargets));
        }

        public bool HasCopyTargets => CopyTargetGames.Count > 0;

        private void CopyToGame(NamedId targetGame)
        {
            if (SelectedProfile is not { } src) return;
            var copy = _library.CopyProfile(src.Id, targetGameId: targetGame.Id);
            // Target game = master: its row drives profile/Editor/Config/FlowPlus.
            SelectedGame = Games.FirstOrDefault(g => g.Id == targetGame.Id) ?? SelectedGame;
            RefreshProfiles();
            SelectProfileById(copy.Id);
            StatusText = string.Format(L("Copy_DoneToGame"), copy.Name, targetGame.Name);
        }

        private void AddFromTemplate(DefaultProfile def)
        {
            if (SelectedGame is null) return;
            var p = _library.AddProfileFromDefault(SelectedGame.Id, def);
            StampRig(p);
            RefreshProfiles();
            SelectProfileById(p.Id);
        }

        private void AddFromDllDefault()
        {
            if (SelectedGame is null || !_connected) return;
            try
            {
                var cfg = JsonNode.Parse(_core.GetDefaultConfigJson()) as JsonObject ?? new JsonObject();
                var p = _library.AddProfile(SelectedGame.Id, cfg, SelectedGame.Name + " Default");
                StampRig(p);
                RefreshProfiles();
                SelectProfileById(p.Id);
            }
            catch (Exception ex)
            {
                StatusText = string.Format(L("Status_DllDefaultFailed"), ex.Message);
            }
        }

        /// <summary>Bind the freshly added profile to the connected rig; it then only shows on that rig.</summary>
        private void StampRig(MotionProfile p)
        {
            if (!Rig.HasData) return;
            ApplyRigCode(p, Rig.RigTypeCode);
            _library.SaveProfile(p);
            DebugLog.Instance.Info($"Profile '{p.Name}': stamped rig {p.Hardware!.RigTypeCode} ('{p.Hardware.RigTypeName}').");
        }

        [RelayCommand(CanExecute = nameof(HasProfile))]
        private void Copy()
        {
            if (SelectedProfile is not { } src) return;
            var copy = _library.CopyProfile(src.Id);
            RefreshProfiles();
            SelectProfileById(copy.Id);
        }

        public bool CanDeleteSelected => SelectedProfile is not null;

        public void DeleteSelected()
        {
            if (SelectedProfile is not { } p) return;
            if (!_library.DeleteProfile(p.Id))
            {
                StatusText = L("Status_Protected");
                return;
            }

            // Preserve the last known state before the id vanishes.
            try { _historyStore!.Flush(p, _library.GameKey(p.GameId)); } catch { }
            if (_runtimeProfileId == p.Id) { _runtimeProfileId = null; _activeProfile = null; }
            DebugLog.Instance.Info($"Deleted profile '{p.Name}' (game {p.GameId}) — last state kept in history.");
            StatusText = string.Format(L("Delete_Done"), p.Name);
            RefreshProfiles();
        }

        public void ImportOldProfiles(string path)
        {
            try
            {
                var olds = OldProfileImporter.ReadXml(path);
                if (olds.Count == 0) { StatusText = L("Import_Empty"); return; }

                var imp = new OldProfileImporter();
                int n = 0;
                int? firstGame = null;
                string? firstId = null;
                foreach (var o in olds)
                {
                    int gameId = ResolveGameId(o.game);
                    var p = imp.Convert(o, gameId, asPreset: false);
                    _library.AddImported(p);
                    n++;
                    firstGame ??= gameId;
                    firstId ??= p.Id;
                }

                StatusText = string.Format(L("Import_Done"), n);
                DebugLog.Instance.Info($"Imported {n} profile(s) from {path}");
                if (firstGame is int gid)
                {
                    SelectedGame = Games.FirstOrDefault(x => x.Id == gid) ?? SelectedGame;
                    RefreshProfiles();
                    if (firstId is not null) SelectProfileById(firstId);
                }
            }
            catch (Exception ex)
            {
                StatusText = string.Format(L("Import_Error"), ex.Message);
                DebugLog.Instance.Error("Import error: " + ex.Message);
            }
        }

        /// <summary>
        /// Import a FlyPT Mover / REVEAL data-set JSON into the library. Target profile-v1 with
        /// game_49 allocator keys; anything FlyPT-specific is reported in the debug log so nothing is
        /// dropped silently. The imported profile is generated, not runtime-verified.
        /// </summary>
        public void ImportFlyptMover(string path)
        {
            try
            {
                var mover = FlyptMover.Load(path);
                int gameId = ResolveGameIdByName(
                    FlyptMoverImporter.GuessGameName(mover)); // content → game by name
                string name = System.IO.Path.GetFileNameWithoutExtension(path);
                var result = new FlyptMoverImporter().Convert(mover, gameId, name, asPreset: false);
                _library.AddImported(result.Profile);
                StatusText = string.Format(L("Import_Done"), 1);
                DebugLog.Instance.Info($"Imported FlyPT Mover '{name}' -> game {gameId} from {path}");
                foreach (var w in result.Warnings) DebugLog.Instance.Info("  flypt-import: " + w);
                SelectedGame = Games.FirstOrDefault(x => x.Id == gameId) ?? SelectedGame;
                RefreshProfiles();
                SelectProfileById(result.Profile.Id);
            }
            catch (Exception ex)
            {
                StatusText = string.Format(L("Import_Error"), ex.Message);
                DebugLog.Instance.Error("FlyPT import error: " + ex.Message);
            }
        }

        public bool CanExportProfile => SelectedProfile is not null;

        /// <summary>Human default for the file dialog (id pins it — names may repeat).</summary>
        public string ExportSuggestedFileName
        {
            get
            {
                if (SelectedProfile is not { } p) return "profile.json";
                string game = _gameNames.TryGetValue(p.GameId, out var n) ? n : p.GameId.ToString();
                return SanitizeFileName($"{p.Name}_{game}_{p.GameId}") + ".json";
            }
        }

        /// <summary>Import a profile-v1 document: either ours (a non-empty motionConfig) or a bare MotionCore
        /// config (axes/combinedForces at the root, e.g. a shared game-template). Always lands as a fresh user profile.</summary>
        public void ImportJsonProfile(string path)
        {
            try
            {
                string json = System.IO.File.ReadAllText(path);
                MotionProfile? prof = null;
                try { prof = JsonSerializer.Deserialize<MotionProfile>(json, ProfileJson); } catch { }

                // Tolerant: {..."motionConfig":{...}} OR a bare config with the contract keys at root.
                if (prof?.MotionConfig is not { Count: > 0 })
                {
                    var config = JsonNode.Parse(json) as JsonObject;
                    if (config == null || (!config.ContainsKey("axes") && !config.ContainsKey("combinedForces")))
                    { StatusText = L("Import_Empty"); return; }

                    prof = new MotionProfile { GameId = SelectedGame?.Id ?? prof?.GameId ?? 0,
                        Name = System.IO.Path.GetFileNameWithoutExtension(path), MotionConfig = config };
                }

                // A new id and flags are always set, so an import never overwrites or duplicates
                // an existing profile and never arrives protected.
                prof.Id = Guid.NewGuid().ToString("D");
                prof.IsPreset = false;
                prof.IsReadOnly = false;
                prof.CreatedUtc = prof.ModifiedUtc = System.DateTime.UtcNow;
                _library.AddImported(prof);
                StatusText = string.Format(L("Import_Done"), 1);
                DebugLog.Instance.Info($"Imported JSON profile '{prof.Name}' -> game {prof.GameId} from {path}");
                SelectedGame = Games.FirstOrDefault(x => x.Id == prof.GameId) ?? SelectedGame;
                RefreshProfiles();
                SelectProfileById(prof.Id);
            }
            catch (Exception ex)
            {
                StatusText = string.Format(L("Import_Error"), ex.Message);
                DebugLog.Instance.Error("JSON import error: " + ex.Message);
            }
        }

        public void ExportCurrentProfile(string path)
        {
            if (SelectedProfile is not { } p) { StatusText = L("Export_None"); return; }
            try
            {
                System.IO.File.WriteAllText(path, JsonSerializer.Serialize(p, ProfileJson), new System.Text.UTF8Encoding(false));
                StatusText = string.Format(L("Export_Done"), p.Name);
                DebugLog.Instance.Info($"Exported profile '{p.Name}' (game {p.GameId}) -> {path}");
            }
            catch (Exception ex)
            {
                StatusText = string.Format(L("Export_Error"), ex.Message);
                DebugLog.Instance.Error("Export error: " + ex.Message);
            }
        }

        private static string SanitizeFileName(string name)
        {
            char[] bad = System.IO.Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char c in name) sb.Append(System.Array.IndexOf(bad, c) >= 0 ? '_' : c);
            string s = sb.ToString().Trim();
            // A name that is empty after replacing invalid characters and trimming becomes
            // "profile".
            return string.IsNullOrEmpty(s) ? "profile" : s;
        }

        private int ResolveGameId(int oldGameIndex) => // by display name, else selected/0
            ResolveGameIdByName(OldProfileImporter.OldGameName(oldGameIndex));

        private int ResolveGameIdByName(string gameName)
        {
            string key = Normalize(gameName);
            // Names are compared using only letters and digits, lower-cased. "F1 2023" matches
            // "f1-2023". An empty key, or no match, falls back to the selected game, else 0.
            if (key.Length > 0)
                foreach (var kv in _gameNames)
                    if (Normalize(kv.Value) == key) return kv.Key;
            return SelectedGame?.Id ?? 0;
        }

        private static string Normalize(string s) =>
            new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        private bool CanSetActive() => SelectedProfile is not null && !IsSelectedActive;

        [RelayCommand(CanExecute = nameof(CanSetActive))]
        private void SetActive()
        {
            if (SelectedProfile is not { } p || SelectedGame is null) return;
            _library.SetAutoLoadProfile(SelectedGame.Id, p.Id);
            RefreshProfiles();
            SelectProfileById(p.Id);
        }

        /// <summary>Free text, but the datalist is the shared known-category set (dropdown suggestions).</summary>
        public IReadOnlyList<string> EditableCategories => _library.KnownCategories.ToList();

        /// <summary>Current category of the selected profile: first tag that matches a known category.</summary>
        public string SelectedProfileCategory
        {
            get
            {
                var p = SelectedProfile;
                if (p is null) return "";
                var t = p.Gui.Tags.FirstOrDefault(t => _library.KnownCategories
                    .Any(k => string.Equals(k, t, StringComparison.OrdinalIgnoreCase)));
                return t ?? "";
            }
        }

        /// <summary>Category for the editor: the profile's own known-category tag, else the game's category.</summary>
        private string EffectiveCategory(MotionProfile? p)
        {
            if (p is null) return "";
            var own = p.Gui.Tags.FirstOrDefault(t => _library.KnownCategories
                .Any(k => string.Equals(k, t, StringComparison.OrdinalIgnoreCase)));
            return string.IsNullOrWhiteSpace(own) ? (_gameCategories.TryGetValue(p.GameId, out var gc) ? gc ?? "" : "") : own;
        }

        public int SelectedProfileRigCode => SelectedProfile?.Hardware?.RigTypeCode ?? RigTypeNames.Unknown;

        /// <summary>All-profiles override for the rig category filter (persisted).</summary>
        public bool ShowAllProfiles => _library.Workspace.App.ShowAllProfiles;

        public void EditSelected(string newName, bool isPreset, bool isReadOnly, string category, int rigCode,
            bool showAllProfiles)
        {
            // Toggling the filter rebuilds the list. The selection is then re-pinned by id,
            // because the old list item may no longer exist.
            var original = SelectedProfile;
            if (showAllProfiles != _library.Workspace.App.ShowAllProfiles)
            {
                _library.Workspace.App.ShowAllProfiles = showAllProfiles;
                _library.SaveSettings();
                RefreshProfiles();
                // Editing below runs on the original item; re-pin (possibly rebuilt) list item.
                if (original is { } keep) SelectProfileById(keep.Id);
            }

            if (original is not { } p) return;
            if (p.IsReadOnly && !_library.ExpertMode) { StatusText = L("Status_Protected"); return; }
            if (!string.IsNullOrWhiteSpace(newName)) p.Name = newName.Trim();
            // In expert mode, marking a profile as preset always makes it read-only as well.
            if (_library.ExpertMode) { p.IsPreset = isPreset; p.IsReadOnly = isPreset || isReadOnly; }
            // Category replaces only custom tags; the game category stays (group memory).
            _library.SetCategoryTag(p, category);
            ApplyRigCode(p, rigCode);
            p.ModifiedUtc = System.DateTime.UtcNow;
            if (_library.SaveProfile(p))
            {
                RefreshProfiles();
                SelectProfileById(p.Id);
            }
        }

        /// <summary>Bind/unbind rig: sets Hardware.RigTypeCode + its name so it's exported with the profile.</summary>
        private static void ApplyRigCode(MotionProfile p, int code)
        {
            // Unbinding a profile that has no Hardware block does nothing, so no empty
            // HardwareConfig is created just to store -1.
            if (code == RigTypeNames.Unknown && p.Hardware is null) return;
            var hw = p.Hardware ?? (p.Hardware = new HardwareConfig());
            hw.RigTypeCode = code;
            hw.RigTypeName = RigTypeNames.Name(code);
        }

        private void StartStatusTimer()
        {
            _statusTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(100) };
            _statusTimer.Tick += (_, _) =>
            {
                try { UpdateAutoLoad(); }
                catch (Exception ex) { DebugLog.Instance.Warn("UpdateAutoLoad: " + ex.Message); }

                try { UpdateIndicators(); } catch { /* status is best-effort */ }
                try { DrainRigInbound(); } catch { /* drain is best-effort */ }
                try { DrainCoreLog(); } catch { }
                try { PollLicenseThrottled(); } catch { }
            };
            _statusTimer.Start();
        }

        /// <summary>Native debug log → debug console (the GUI's own "ABI connected" lines no
        /// longer depend on Pro status — testers saw an empty console on a Free system).</summary>
        private void DrainCoreLog()
        {
            if (!_connected) return;
            try
            {
                while (_core.TryPollLog(out string line))
                {
                    DebugLog.Instance.Write("CORE", line);
                    MaybeShowSetupHint(line);
                }
            }
            catch { }
        }

        private string? _hintBannerKey;
        [ObservableProperty] private bool _hintBannerVisible;
        [ObservableProperty] private string _hintBannerText = "";

        /// <summary>Actionable core hints (COR/hex off) as a dismissible banner — each shown once.</summary>
        private void MaybeShowSetupHint(string line)
        {
            // Only one banner at a time. Hints that arrive while one is shown are dropped, not
            // queued.
            if (_hintBannerVisible || !line.StartsWith("Hint [", StringComparison.Ordinal)) return;
            int close = line.IndexOf("]:", StringComparison.Ordinal);
            // Lines look like "Hint [KEY]: body". The key starts at index 6, so a "]:" at or
            // before index 6 means an empty key and the line is ignored.
            if (close <= 6) return;
            string key = line.Substring(6, close - 6);
            string body = line.Substring(close + 2).Trim();
            if (_library.Workspace.App.DismissedHints.Contains(key)) return;
            _hintBannerKey = key;
            HintBannerText = key + ": " + body;
            HintBannerVisible = true;
        }

        [RelayCommand]
        private void DismissHint()
        {
            // The key is stored only once, so the dismissed list does not grow with duplicates.
            if (_hintBannerKey is not null && !_library.Workspace.App.DismissedHints.Contains(_hintBannerKey))
            {
                _library.Workspace.App.DismissedHints.Add(_hintBannerKey);
                _library.SaveSettings();
            }
            _hintBannerKey = null;
            HintBannerVisible = false;
        }

        // Non-destructive close (no "Don't show again") — hint stays eligible for the next startup.
        [RelayCommand]
        private void CloseHint()
        {
            _hintBannerKey = null;
            HintBannerVisible = false;
        }

        /// <summary>Feed controller frames into the readback + geometry (IMU ODR 249, config 250).</summary>
        private void DrainRigInbound()
        {
            if (!_connected) return;
            try
            {
                int n;
                int guard = 0;
                // Drains at most 63 frames per tick, so a flood of frames cannot stall the UI
                // thread. The rest wait for the next 100 ms tick.
                while ((n = _core.PollRigInbound(_rigInBuf)) > 0 && ++guard < 64)
                {
                    // Only the first n bytes are sliced. The 8192-byte buffer is reused and can
                    // hold leftover bytes beyond n from earlier frames.
                    var frame = _rigInBuf[..n];
                    switch (TaldaLor.RigLink.MessageParser.Classify(frame))
                    {
                        case TaldaLor.RigLink.RigFrameKind.Status249:
                            if (TaldaLor.RigLink.MessageParser.TryParse249(frame, out var st))
                                Readback.Apply(st.Id, st.Wert);
                            break;
                        case TaldaLor.RigLink.RigFrameKind.Geometry250:
                            if (Rig.Apply(frame))
                            {
                                DebugLog.Instance.Info($"Rig: geometry received (type {Rig.RigTypeCode}, serial {Rig.SerialB64 ?? "—"}).");
                                // The serial has arrived after the grace window ran out, so the
                                // pending LAN fallback can now run.
                                if (_lanFallbackDue) TryLanEntitlement("serial arrived after grace window (LAN)");
                            }
                            break;
                        case TaldaLor.RigLink.RigFrameKind.Auth251:
                            // Marked before entitlement is tried. Any 251 frame, even a short one,
                            // switches off the LAN serial path for this connection.
                            _auth251Seen = true;
                            TryControllerEntitlement(frame);
                            break;
                    }
                }
            }
            catch { /* drain is best-effort */ }
        }

        /// <summary>
        /// Controller-derived BASIC/PRO entitlement: the 251 frame carries a 24-byte ASCII auth blob
        /// at offset 52. The blob is the license CARRIER; the verdict comes from the native core's
        /// entitlement call (token cached there, good for every later online action).
        /// Silent if the controller is unknown — Testing builds and software keys are unaffected.
        /// </summary>
        private void TryControllerEntitlement(byte[] frame)
        {
            DebugLog.Instance.Info($"License: 251 auth frame received: {frame.Length} byte (need >= 76).");
            // The blob is read at offset 52 with length 24, so the frame needs at least 52 + 24 =
            // 76 bytes.
            if (frame.Length < 76)
            { DebugLog.Instance.Warn($"License: 251 dropped — too short ({frame.Length} byte), legacy frame layout differs?"); return; }
            // One entitlement request per connection. The flag is reset on each link edge in
            // UpdateIndicators.
            if (_controllerAuthFetched) return;
            // An existing token is kept and the controller path is skipped. A weaker controller
            // verdict could otherwise replace it.
            if (!string.IsNullOrEmpty(_license.CurrentToken))
            {
                _controllerAuthFetched = true;
                DebugLog.Instance.Info("License: 251 received — real token already cached, skipping entitlement.");
                return; // real entitlement already cached — don't re-query nor downgrade
            }

            string blob = System.Text.Encoding.ASCII.GetString(frame, 52, 24).Trim();
            _controllerAuthFetched = true;
            DebugLog.Instance.Info($"License: 251 frame {frame.Length}B accepted.");
            var log = DebugLog.Instance;
            log.Info($"License: auth blob received ({blob.Length} chars) — requesting entitlement (no token cached{(Services.AppChannel.IsTesting ? ", TESTING build" : "")}).");
            // Fire-and-forget. The result is only logged and shown through the license display
            // refresh.
            _ = ActivateControllerAsync(blob);
        }

        private async Task ActivateControllerAsync(string blob)
        {
            // Carrier model: the core builds the PRO request with the blob and caches the
            // server-signed verdict (genuine carrier → BASIC/PRO, garbage → FREE — proven).
            var r = await _license.ActivateWithControllerAsync(blob);
            DebugLog.Instance.Info(r.Ok
                ? "License: " + (r.Tier ?? "?") + " entitlement granted from controller."
                : "License: controller entitlement failed — " + (r.Error ?? r.Message ?? "?"));
            _licenseVm.Poll(); // refresh license display now (don't wait for the status timer)
        }

        /// <summary>Start/extend the LAN grace: if serial isn't here by then, try the fallback.</summary>
        private void ArmLanFallback()
        {
            // The timer is created once and reused. Stop then Start restarts the full 5 s on each
            // connection.
            if (_lanFallbackTimer is null)
            {
                _lanFallbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                // When the grace window runs out, the fallback is marked as due. If no serial
                // exists yet, the Geometry250 handler retries when the serial arrives.
                _lanFallbackTimer.Tick += (_, _) => { _lanFallbackTimer.Stop(); _lanFallbackDue = true; TryLanEntitlement("grace window elapsed, no 251 (LAN?)"); };
            }
            _lanFallbackTimer.Stop();
            _lanFallbackTimer.Start();
        }

        /// <summary>LAN transport: the controller authenticates directly (no 251), so request
        /// entitlement from the server using the controller serial (msg250 b64 looked up in
        /// the device list). Idempotent. Runs once even if serial arrives before timer fires.</summary>
        private void TryLanEntitlement(string why)
        {
            // Runs at most once per connection. It never runs once a 251 frame or a token is
            // present.
            if (_lanEntitlementTried) return;
            if (_auth251Seen) return;
            if (!string.IsNullOrEmpty(_license.CurrentToken)) return;
            var serial = Rig.SerialB64;
            if (string.IsNullOrEmpty(serial))
            { DebugLog.Instance.Info("License(LAN): no controller serial from msg250 yet — cannot request LAN entitlement (" + why + ")."); return; }
            // Marked as tried only when a serial exists. A call without a serial can still be
            // retried later.
            _lanEntitlementTried = true;
            DebugLog.Instance.Info($"License(LAN): requesting serial-based entitlement ({why}); serial={serial}.");
            _ = ActivateSerialAsync(serial);
        }

        private async Task ActivateSerialAsync(string serial)
        {
            var r = await _license.ActivateWithSerialAsync(serial);
            DebugLog.Instance.Info(r.Ok
                ? "License(LAN): " + (r.Tier ?? "?") + " entitlement granted (serial path)."
                : "License(LAN): serial entitlement failed — " + (r.Error ?? r.Message ?? "?"));
            _licenseVm.Poll();
        }

        /// <summary>Auto-load: when the source reports a game ONLINE, that game's saved profile is
        /// applied automatically (skipped while a manual or generator injection mode runs).
        /// Edge-triggered per game. The coordinator: profile → arm → go online.</summary>
        private void UpdateAutoLoad()
        {
            // Edge-triggered auto-load for a game that starts streaming. Returns early while
            // Manual or Generator injection runs, so an injected signal is never replaced by a
            // profile load. Order of steps: select the game row, then ApplyActiveProfile, which
            // loads the profile, arms motion and may go online.
            if (!_connected || Manual is { IsActive: true } || Generator is { IsActive: true }) return;
            SourceStatus status;
            try { status = _core.GetSourceStatus(); } catch { return; }

            // Game absent → disarm; any ADMITTED live binding (fresh OR stale-but-class-unknown —
            // docking is the admission gate; only token-expiry Lost, a real OFFLINE) keeps it armed.
            if (!status.Bound || !status.Online || status.Lost)
            {
                _autoLoadedGameId = null;
                _armedGameId = null;      // source offline / read error / none → disarm
                _reconnectPending = false;
                return;
            }

            // Fires once per game id. Repeated 100 ms ticks with the same game do nothing until
            // the game changes or the source drops.
            if (status.GameId == _autoLoadedGameId) return; // edge already handled
            // The edge is marked handled before the AutoLoadOnConnect and game-list checks. A game
            // that was skipped is therefore not retried on later ticks.
            _autoLoadedGameId = status.GameId;

            string gameName = _gameNames.TryGetValue(status.GameId, out var gn) ? gn : status.GameId.ToString();
            if (!Settings.AutoLoadOnConnect)
            {
                DebugLog.Instance.Info($"Auto-load: {gameName} (game {status.GameId}) online — but AutoLoadOnConnect is OFF → not loaded.");
                return;
            }

            var game = Games.FirstOrDefault(g => g.Id == status.GameId);
            if (game is null)
            {
                DebugLog.Instance.Warn($"Auto-load: game {status.GameId} online, but not found in the game list → not loaded.");
                return;
            }

            // Uses the programmatic setter so OnSelectedGameChanged does not treat this as a user
            // pick. Otherwise it would set _userOverride or disarm motion.
            if (SelectedGame?.Id != game.Id) SetGameProgrammatic(game);
            // Edge arms by profile gate (Hardware.AutoConnect ON = boot profile).
            ApplyActiveProfile(status.GameId, userIntent: false);
        }

        /// <summary>What this game's motion should be: its selected profile when one IS selected
        /// (authoritative API 7.8/7.9 — no client echo state, works from every client), else the last
        /// profile the user picked for this game (memory while selection is elsewhere), else the
        /// auto-load pick. The game row is the master: its own profiles are the truth.</summary>
        private MotionProfile? DesiredProfile(int gameId)
        {
            // Profiles panel owns the game (master mode — list membership is irrelevant).
            if (SelectedGame?.Id == gameId && SelectedProfile is { } sp && sp.GameId == gameId) return sp;
            if (_lastProfileByGame.TryGetValue(gameId, out string? lid))
            {
                var last = _library.Get(lid);
                // The remembered id may point to a profile that was deleted or moved to another
                // game, so it is checked again before use.
                if (last is not null && last.GameId == gameId) return last;
            }

            return _library.AutoLoadProfile(gameId);
        }

        /// <summary>
        /// The single apply path. userIntent (SS/Reconnect) is unblockable by design;
        /// automatic loads (game switch/edge) honor the profile's Hardware.AutoConnect gate.
        /// No profile / load rejected → nothing activated, no arming.
        /// </summary>
        private void ApplyActiveProfile(int gameId, bool userIntent)
        {
            // Every load and arm goes through this method. The order is: resolve profile, check
            // the AutoConnect gate, reuse if already loaded, SetConfig, and only on success
            // SetReady(true), set the armed game, send controller settings and maybe auto-online.
            // When there is no profile or SetConfig rejects, _armedGameId and ready stay
            // unchanged.
            string gameName = _gameNames.TryGetValue(gameId, out var gn2) ? gn2 : gameId.ToString();
            var prof = DesiredProfile(gameId);
            if (prof is null)
            {
                DebugLog.Instance.Warn($"Load: no profile for {gameName} in the library → nothing activated.");
                return;
            }

            // Only automatic loads are gated. A profile with no Hardware block counts as
            // AutoConnect on.
            if (!userIntent && prof.Hardware is { AutoConnect: false })
            {
                DebugLog.Instance.Info($"Auto-load: UI switched to {gameName} — profile Hardware.AutoConnect=OFF → not activated.");
                return;
            }

            // Already in the runtime (e.g. SpikeLab writes the same profile) → no reload.
            if (_runtimeProfileId == prof.Id)
            {
                try { _core.SetReady(true); } catch { }
                _armedGameId = gameId;
                _reconnectPending = false;
                DebugLog.Instance.Info($"Load: '{prof.Name}' for {gameName} already in the runtime → not reloaded, output ready.");
                return;
            }

            try
            {
                var result = _core.SetConfig(prof.MotionConfig.ToJsonString());
                if (result.Ok)
                {
                    // Stored before anything else can fail, so Shutdown sees this profile's
                    // park/offline settings and not an older profile's.
                    _activeProfile = prof; // captured BEFORE the hint → shutdown action can't fall back to auto
                    _runtimeProfileId = prof.Id;
                    RefreshLiveMarkers();

                    // Ready is opened only after SetConfig succeeds. A rejected config therefore
                    // never leaves output enabled.
                    _core.SetReady(true);  // motion is only allowed after activation + explicit opening
                    _armedGameId = gameId;
                    _reconnectPending = false;
                    DebugLog.Instance.Info($"Loaded '{prof.Name}' for {gameName} ({(userIntent ? "user" : "auto")}) → output ready.");
                    // OpenXR head tracking: on/off plus gain and smoothing from the profile.
                    _core.SetOpenXr(prof.OpenXrEnabled, (prof.Hardware?.MasterGain ?? 1) * 10, prof.Hardware?.Emalp ?? 50);
                    SendProfileSettings(prof); // send to the controller ON PROFILE ACTIVATION
                    // go online ONLY when the profile gates it; a Pause toggle is NOT a gate.
                    if (prof.Hardware?.AutoGoOnline == true) TryAutoOnline();
                }
                else
                {
                    // Only the first core error is logged. An empty error list is logged as
                    // "unknown".
                    string reason = result.Errors.Count > 0 ? result.Errors[0].Msg : "unknown";
                    DebugLog.Instance.Warn($"Load: SetConfig rejected for '{prof.Name}': {reason}");
                }
            }
            catch (Exception ex)
            {
                DebugLog.Instance.Warn("Load failed: " + ex.Message);
            }
        }

        /// <summary>Right-aligned ▶ toggles only on the profile that is LIVE in the runtime.</summary>
        private void RefreshLiveMarkers()
        {
            foreach (var item in Profiles)
                item.IsLive = !item.IsHeader && item.Profile.Id == _runtimeProfileId;
        }

        /// <summary>
        /// Three indicators from live data only (DEBUG_UX canon): source = BOUND device; controller =
        /// the MOVING device (offline blue, online green, transition amber, service amber,
        /// emergency red) + license modality; motion = API 7.4 + transition progress.
        /// </summary>
        private void UpdateIndicators()
        {
            if (!_connected) return;
            try
            {
                var src = _core.GetSourceStatus();
                var rs = _core.GetRigState();
                var tr = _core.GetTransitionStatus();
                var rl = _core.GetRigLinkStatus();
                bool direct = rl.Valid && rl.Mode == RigLinkMode.Direct && rl.Connected;
                bool rlConnected = rl.Valid && rl.Connected;
                // Connected edge → fetch once per connection; retried above until 251 arrives.
                if (rlConnected && !_rigWasConnected)
                {
                    _controllerAuthFetched = false;
                    _auth251Seen = false;
                    _lanEntitlementTried = false;
                    _lanFallbackDue = false;
                    // The auth request and the config request (msg250) are both sent. Whichever
                    // answer arrives decides between the 251 path and the serial-based LAN path.
                    try { _core.SendRig(TaldaLor.RigLink.JALNERAProtocol.req_RigAuthData); } catch { }
                    DebugLog.Instance.Info("License: rig connected — requesting controller auth (251).");
                    // The controller reports its serial in MSG250 — the LAN entitlement key
                    // (it never sends a 251 auth frame in direct mode). Pull config now so the
                    // serial lands regardless of version check / Rig View state.
                    RequestRigConfig();
                    ArmLanFallback();
                }
                else if (!rlConnected && _rigWasConnected)
                {
                    _controllerAuthFetched = false;
                    _auth251Seen = false;
                    _lanEntitlementTried = false;
                    _lanFallbackDue = false;
                    _lanFallbackTimer?.Stop();
                }
                _rigWasConnected = rlConnected;

                // Source: BOUND device only. "detected" = docked (e.g. edition missing) — NOT assumed to be the game.
                if (!src.Bound)
                {
                    ActiveSourceName = "—";
                    SourceDot = DotGray;
                }
                else
                {
                    ActiveSourceName = _gameNames.TryGetValue(src.GameId, out var bn) ? bn : src.GameId.ToString();
                    SourceDot = src.Online && !src.Stale && !src.Lost ? DotGreen : DotAmber;
                }

                // A game counts as live only when the source is online and the game id is in the
                // game list. An unknown id gives no live game.
                var liveGame = src.Online && src.GameId >= 0
                    ? Games.FirstOrDefault(g => g.Id == src.GameId) : null;
                _liveGameId = liveGame?.Id;
                // RECONNECT ends on its own when the active game disappears.
                if (_reconnectPending && _liveGameId != _armedGameId)
                {
                    _reconnectPending = false;
                    _armedGameId = null;
                    DebugLog.Instance.Info("RECONNECT ended — active game disappeared.");
                }

                // When the live game disappears the override is cleared. Otherwise the view
                // follows the live game unless the user has chosen a different one.
                if (liveGame is null) _userOverride = false;            // game gone → user gets full control again
                else if (!_userOverride && SelectedGame?.Id != liveGame.Id)
                    SetGameProgrammatic(liveGame);

                bool valid = rs.Valid && rs.Alive;
                var fw = _core.GetRigFwVersion();
                bool legacy = fw.Legacy;
                // Without a valid, alive state the category is Unknown, so an old state value
                // never drives the indicators.
                var cat = valid ? RigStates.Categorize(rs.State, legacy) : RigStateCategory.Unknown; // stale int never renders
                // Pool-Offline firmware (NC-14) suppresses periodic telemetry — request the
                // version once per second while a controller is alive and the pool says unknown.
                long now = Environment.TickCount64;
                // At most one firmware-version request per 1000 ms while the version is unknown
                // and the controller is alive.
                if (valid && !fw.Known && now - _lastFwReqTicks > 1000)
                {
                    _lastFwReqTicks = now;
                    try { _core.SendRig(TaldaLor.RigLink.JALNERAProtocol.req_FwVersion); } catch { }
                }
                // Passive state-transition recorder (value-analysis groundwork, no device I/O).
                if (valid && rs.State != _lastRigStateLogged)
                {
                    DebugLog.Instance.Info($"RigState 0x{rs.State:X2} ({rs.State}) {(legacy ? "legacy<5.xx" : "current>=5.xx")} " +
                                           $"→ {RigStates.Label(rs.State, legacy)} [{cat}]");
                    _lastRigStateLogged = rs.State;
                }
                else if (!valid) _lastRigStateLogged = int.MinValue; // re-log from scratch after any gap

                // Controller indicator: the device that is actually MOVING. No control data →
                // direct-no-state (modest, no word device) or unbound (gray).
                if (valid)
                {
                    ControllerText = RigStates.Label(rs.State, legacy);
                    ControllerDot = cat switch
                    {
                        RigStateCategory.Online => DotGreen,
                        RigStateCategory.Offline => DotBlue,
                        RigStateCategory.Transitioning => DotAmber,
                        RigStateCategory.Service => DotAmber,
                        RigStateCategory.Emergency => DotRed,
                        _ => DotGray
                    };
                }
                else if (direct)
                {
                    ControllerText = L("Header_DirectNoState");
                    ControllerDot = DotBlue;
                }
                else
                {
                    ControllerText = RigStates.Label(-1, false); // "Source…"
                    ControllerDot = DotGray;
                }

                // Motion: the rig is the truth only while it reports online; no control data →
                // direct-active if TCP is up (13.12), otherwise the source state (13.9).
                bool rigActive = cat is RigStateCategory.Online or RigStateCategory.Transitioning or RigStateCategory.Service
                                 || direct;
                // Motion counts as active only when the rig reports Online and the core's output
                // is active. Without rig state the source's online flag is used in place of the
                // rig check.
                bool active = (valid ? cat == RigStateCategory.Online : src.Online) && _core.IsOutputActive();
                // Progress comes from the guard phase. Pass gives 1.0, Arm and Resume give their
                // progress clamped to 0..1, and anything else gives 0. A progress of 0.42 shows as
                // "transition 42%".
                double progress = active ? tr.Phase switch
                {
                    GuardPhase.Pass => 1.0,
                    GuardPhase.Arm or GuardPhase.Resume => Math.Clamp(tr.Progress, 0, 1),
                    _ => 0.0
                } : 0.0;

                // Emergency takes precedence over every other motion text, whatever the output
                // state.
                if (cat == RigStateCategory.Emergency) { MotionText = "emergency"; MotionDot = DotRed; }
                else if (!active) { MotionText = rigActive ? "standby" : "stopped"; MotionDot = rigActive ? DotBlue : DotGray; }
                else if (progress >= 0.999) { MotionText = "active"; MotionDot = DotGreen; }
                else { MotionText = $"transition {progress * 100.0:0}%"; MotionDot = DotAmber; }

                // While RECONNECT is pending the online button shows RECONNECT. ToggleRigOnline
                // then calls Reconnect and does not send a rig toggle.
                if (_reconnectPending) { OnlineText = L("Header_Reconnect"); OnlineBrush = OnlineReconnectBrush; }
                else { OnlineText = active ? L("Header_GoOffline") : L("Header_GoOnline"); OnlineBrush = active ? OnlineOnBrush : OnlineOffBrush; }
            }
            catch { /* indicators are best-effort */ }
        }

        /// <summary>
        /// GO ONLINE / GO OFFLINE → rig online/park toggle (verified reversible; core guard waits for
        /// the true online state, so the response is not delayed).
        /// </summary>
        [RelayCommand]
        private void ToggleRigOnline()
        {
            if (!_connected) return;
            if (_reconnectPending) { Reconnect(); return; } // disarmed → this button acts as RECONNECT
            try
            {
                _core.SendRig(RigCommands.OnlineToggle());
                DebugLog.Instance.Info("Rig: sent online/park toggle");
            }
            catch { /* best effort */ }
        }

        [RelayCommand]
        private void TogglePause()
        {
            // Manual hold: toggle the core's output hold; revert the button if the core rejects it.
            HoldActive = !HoldActive;
            try
            {
                _core.SetHold(HoldActive);
                DebugLog.Instance.Info("Motion: manual hold " + (HoldActive ? "on" : "off"));
            }
            catch { HoldActive = !HoldActive; }
        }

        // Source status (liveness/stale), game state and rig visualization render in the window's
        // own StatusBar; the Control device summary is out of the UI canon (DEBUG_UX).
        private void Reconnect()
        {
            if (_armedGameId is not int armed) return;
            var game = Games.FirstOrDefault(g => g.Id == armed);
            if (game is null) return;

            _reconnectPending = false;
            // Selecting the game runs OnSelectedGameChanged while _reconnectPending is already
            // false, so it does not re-arm a second time. ApplyActiveProfile then loads and arms.
            if (SelectedGame?.Id != game.Id) SelectedGame = game; // triggers -> switches the view
            ApplyActiveProfile(armed, userIntent: true);   // reconnect = user action → loads + arms
            _userOverride = false; // back on the active game → auto-load regains authority
            DebugLog.Instance.Info($"Reconnect: back on active game '{game.Name}'.");
        }

        /// <summary>Request current controller config (msg250) — the source for the Rig View geometry.</summary>
        [RelayCommand]
        private void RequestRigConfig()
        {
            if (!_connected) return;
            try { _core.SendRig(RigCommands.RequestData()); DebugLog.Instance.Info("Rig: requested config (msg250)."); }
            catch { /* best effort */ }
        }

        /// <summary>Open the Rig View popup (Hardware tab) — request fresh geometry, toggle if already open.</summary>
        [RelayCommand]
        private void OpenRigView()
        {
            Services.RigView.RigViewLauncher.Open(_core, Rig);
            RequestRigConfig();
        }

        /// <summary>Send the active profile's controller settings to the rig (explicit only).</summary>
        private void SendHwSettings(HardwareConfig hw)
        {
            try
            {
                bool supported = !_core.GetRigFwVersion().Legacy; // HWSettingLabel vs VIBE_MAXGAIN
                if (hw.CorEnabled && !supported)
                    DebugLog.Instance.Warn("Auto-send settings: profile COR skipped (legacy firmware).");
                int sent = 0;
                foreach (var f in RigCommands.FromSettings(hw, supported)) { _core.SendRig(f); sent++; }
                DebugLog.Instance.Info($"Auto-send settings: sent {sent} controller setting(s).");
            }
            catch (Exception ex) { DebugLog.Instance.Warn("Auto-send settings failed: " + ex.Message); }
        }

        /// <summary>Send only the profile's COR block (used when "apply settings to rig" is off).</summary>
        private void SendCorSettings(HardwareConfig hw)
        {
            try
            {
                if (_core.GetRigFwVersion().Legacy)
                { DebugLog.Instance.Warn("Auto-send COR: skipped (legacy firmware)."); return; }
                int sent = 0;
                foreach (var f in RigCommands.CorFrames(hw)) { _core.SendRig(f); sent++; }
                DebugLog.Instance.Info($"Auto-send COR: sent {sent} frame(s) (pitch {hw.CorPitchFwd}/{hw.CorPitchUp}, " +
                                       $"roll {hw.CorRollSide}/{hw.CorRollUp}, yaw {hw.CorYawSide}/{hw.CorYawFwd} mm).");
            }
            catch (Exception ex) { DebugLog.Instance.Warn("Auto-send COR failed: " + ex.Message); }
        }

        /// <summary>Send the controller online toggle only when the rig is NOT already online.</summary>
        private void TryAutoOnline()
        {
            try
            {
                var s = _core.GetRigState();
                // The online command is sent only when the rig is not already in the Online
                // category, because a toggle would park it.
                if (RigStates.Categorize(s.State, _core.GetRigFwVersion().Legacy) != RigStateCategory.Online)
                {
                    _core.SendRig(RigCommands.Online());
                    DebugLog.Instance.Info("Auto go online: sent online (0x0006=0).");
                }
            }
            catch (Exception ex) { DebugLog.Instance.Warn("Auto-online failed: " + ex.Message); }
        }

        /// <summary>Optional per-session controller actions on GUI quit (main-close hook → core API 7.7).</summary>
        public void Shutdown()
        {
            // Last profile state survives quit (disk-only, no runtime effect).
            if (_historyCurrent is { } cur)
            { try { _historyStore!.Flush(cur, _library.GameKey(cur.GameId)); } catch { } }

            try
            {
                // Uses the profile last applied to the runtime, not the selected one. Park wins
                // over offline when both are set.
                var hw = _activeProfile?.Hardware; // single source of truth (same gates as UpdateAutoLoad)
                if (_connected && hw is { } h)
                {
                    if (h.AutoParkOnExit)
                    {
                        _core.SendRig(RigCommands.Park());
                        DebugLog.Instance.Info("Auto park on exit: sent shutdown (0x0007).");
                    }
                    else if (h.AutoOfflineOnExit)
                    {
                        _core.SendRig(RigCommands.Offline());
                        DebugLog.Instance.Info("Auto offline on exit: sent offline (0x0006=1).");
                    }
                }
            }
            catch { }

            _statusTimer?.Stop();
            ForceEditor?.Stop(); // stop background tune/recorder
            // The core is stopped last, after the park/offline commands have been sent through it.
            try { if (_connected) _core.Stop(); } catch { }
        }
    }
}
