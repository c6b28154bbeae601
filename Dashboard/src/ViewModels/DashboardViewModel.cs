/*
 * Backs the dashboard window. Each RigState pushed by the IRigLink becomes brushes, texts, slider
 * values and command availability, and button presses and slider moves become protocol packets
 * sent over the same link. Link and board events are posted to the Avalonia UI thread before they
 * touch bound properties. While ApplyState copies rig values into the sliders it sets the
 * _applyingFromRig guard, so the generated change hooks do not send those values back. The
 * constructor that takes a link also starts one app update check, a dismissed update version is
 * stored through SettingsStore, and Dispose detaches the handlers that constructor attached.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dashboard.Config;
using Dashboard.Localization;
using Dashboard.Services;
using Dashboard.Services.Update;
using TaldaLor.RigLink;
using PeterO.Cbor;

namespace Dashboard.ViewModels
{
    public partial class DashboardViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Null only when the parameterless constructor is used; LogMessages, CanSend, Shutdown,
        /// ToggleConnection and Dispose check for that.
        /// </summary>
        private readonly IRigLink _link;
        /// <summary>
        /// True only inside the slider sync block of ApplyState; SendValue reads it so that values
        /// copied from the rig are not sent back.
        /// </summary>
        private bool _applyingFromRig;
        /// <summary>
        /// Becomes true on the first Connected state and is never reset, so a later disconnect
        /// shows yellow instead of the neutral Control color.
        /// </summary>
        private bool _everAlive;

        // Build-Stempel: Major.Minor.Build der Dashboard-Assembly.
        private static readonly string BuildNumber = BuildStamp();

        [ObservableProperty] private bool _isDebugVisible;
        [ObservableProperty] private bool _boardHintVisible;
        [ObservableProperty] private bool _updateAvailable;
        [ObservableProperty] private bool _updateHintVisible;

        // Pending update version — needed for dismiss persistence
        private string? _pendingUpdateVersion;

        /// <summary>
        /// Read from settings when the instance is created; a change also notifies the opacity and
        /// tooltip properties derived from it.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(MotionButtonOpacity), nameof(MotionButtonTip))]
        private bool _motionEnabled = SettingsStore.Load().UseGaltevex;

        // Motion-Button-Styling: Disabled = 40% transparent.
        public double MotionButtonOpacity => MotionEnabled ? 1.0 : 0.4;

        public string MotionButtonTip => MotionEnabled
            ? "Show Galtevex"
            : "Galtevex disabled — click to enable";

        /// <summary>Re-Lese den persistierten Toggle (z.B. nach NetState-Dialog-
        /// Save). Sonst zeigt der Button den alten State bis der User neu
        /// startet.</summary>
        public void RefreshMotionEnabled() => MotionEnabled = SettingsStore.Load().UseGaltevex;

        private static bool IsTesting => AppChannel.IsTesting;

        /// <summary>
        /// Holds the last applied state. ApplyState compares the slider fields against it, so a
        /// slider is only assigned when the rig value differs from this previous state.
        /// </summary>
        private RigState _state = RigState.Disconnected;
        [ObservableProperty] private string _title = "Dashboard @ TaldaLor";
        [ObservableProperty] private IBrush _emergencyBrush = Palette.EmergencyIdle;
        [ObservableProperty] private IBrush _onlineBrush = Palette.LightSteelBlue;
        [ObservableProperty] private IBrush _connectedBrush = Palette.Control;
        [ObservableProperty] private IBrush _gainBrush = Palette.Tan;
        [ObservableProperty] private IBrush _filterBrush = Palette.Tan;
        [ObservableProperty] private IBrush _spikeFilterBrush = Palette.Tan;
        [ObservableProperty] private string _lcd1 = "preparing";
        [ObservableProperty] private string _lcd2 = "preparing";
        [ObservableProperty] private string _onlineText = "Press for Start";
        [ObservableProperty] private double _gainValue = 10;
        [ObservableProperty] private double _filterValue = 75;
        [ObservableProperty] private double _spikeLevel = 24;
        [ObservableProperty] private double _spikeWindow = 24;
        [ObservableProperty] private double _gainMax = 40;
        /// <summary>
        /// Fixed slider maxima, unlike GainMax, which the rig config can change.
        /// </summary>
        public double FilterMaxConst => 200;
        public double SpikeMaxConst => 60;
        // Prozent-Anzeige für den Gain-Slider: Level 0–40 → 0–400% in 10%-Schritten.
        public int GainPercent => (int)GainValue * 10;

        /// <summary>
        /// Compared case-insensitively; any value other than Hud or Cockpit, including an empty
        /// one, counts as Classic.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsClassicSkin), nameof(IsHudSkin), nameof(IsCockpitSkin))]
        private string _skin = "Classic";
        public bool IsHudSkin => string.Equals(Skin, "Hud", StringComparison.OrdinalIgnoreCase);
        public bool IsCockpitSkin => string.Equals(Skin, "Cockpit", StringComparison.OrdinalIgnoreCase);
        public bool IsClassicSkin => !IsHudSkin && !IsCockpitSkin;

        // hint text for board settings link
        [ObservableProperty] private string _boardHintText = "";

        [ObservableProperty] private string _updateHintText = "";
        [ObservableProperty] private IBrush _settingsBrush = Palette.SettingsIdle;

        /// <summary>
        /// Leaves the link null and subscribes to nothing, so every CanSend-gated command stays
        /// disabled.
        /// </summary>
        public DashboardViewModel()
        {
        }

        /// <summary>
        /// Applies the link's current state at once rather than waiting for the first StateChanged
        /// event, then loads the skin and starts the update check without awaiting it.
        /// </summary>
        public DashboardViewModel(IRigLink link)
        {
            _link = link;
            _link.StateChanged += OnLinkStateChanged;
            _link.RigConfigReceived += OnRigConfig250;

            // re-apply text on language switch
            Localizer.Instance.PropertyChanged += OnLanguageChanged;
            ControllerBoards.Instance.PropertyChanged += OnBoardsChanged;

            ApplyState(_link.State);
            Skin = SettingsStore.Load().Skin;

            CheckForAppUpdateAsync();
        }

        // debug log
        public System.Collections.ObjectModel.ObservableCollection<string> LogLines
            => DebugLog.Instance.Lines;

        /// <summary>Enables the link's message log for this session.</summary>
        public bool LogMessages
        {
            // Reads false and ignores writes when there is no link.
            get => _link?.LogMessages ?? false;
            set { if (_link != null) _link.LogMessages = value; }
        }

        public IRigLink Link => _link;

        public event Action? OpenSettingsRequested;
        public event Action? OpenNetworkSettingsRequested;

        /// <summary>
        /// Only the two hint properties matter. Both are read from the singleton inside the posted
        /// action, so the UI gets whatever is current when that action runs.
        /// </summary>
        private void OnBoardsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ControllerBoards.HintVisible) || e.PropertyName == nameof(ControllerBoards.HintText))
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    BoardHintText = ControllerBoards.Instance.HintText;
                    BoardHintVisible = ControllerBoards.Instance.HintVisible;
                });
            }
        }

        [RelayCommand]
        private void OpenBoardSettings()
        {
            // The hint reappears only if ControllerBoards raises another hint change.
            BoardHintVisible = false;
            OpenNetworkSettingsRequested?.Invoke();
        }

        /// <summary>
        /// Returns silently unless the service reports UpdateAvailable together with a version.
        /// When the stored dismissed version equals this version (ordinal comparison), the hint
        /// stays hidden, but UpdateAvailable and the amber settings brush are still set.
        /// </summary>
        private async Task CheckForAppUpdateAsync()
        {
            var channel = SettingsStore.Load().AppUpdateChannel;
            var svc = new AppUpdateService(channel);
            var result = await svc.CheckAsync();
            if (result.Kind != AppUpdateKind.UpdateAvailable || result.Version == null) return;

            Dispatcher.UIThread.Post(() =>
            {
                _pendingUpdateVersion = result.Version;
                UpdateAvailable = true;
                SettingsBrush = Palette.UpdateAmber;

                // German notes are preferred and English notes are the fallback; empty notes add
                // no trailing text.
                var notes = result.NotesDe ?? result.NotesEn ?? "";
                UpdateHintText = $"Update {result.Version} verfuegbar." + (string.IsNullOrEmpty(notes) ? "" : "  " + notes);

                var settings = SettingsStore.Load();
                UpdateHintVisible = !string.Equals(settings.DismissedUpdateVersion, result.Version, StringComparison.Ordinal);

                DebugLog.Instance.Write($"[update] hint {(UpdateHintVisible ? "shown" : "suppressed (dismissed)")} for {result.Version}");
            });
        }

        [RelayCommand]
        private void OpenUpdate()
        {
            UpdateHintVisible = false;
            OpenSettingsRequested?.Invoke();
        }

        [RelayCommand]
        private void DismissUpdate()
        {
            // Stores the found version so later checks for that exact version keep the hint
            // hidden; any other version shows it again because the comparison is exact.
            UpdateHintVisible = false;
            if (_pendingUpdateVersion == null) return;

            var settings = SettingsStore.Load();
            settings.DismissedUpdateVersion = _pendingUpdateVersion;
            SettingsStore.Save(settings);
        }

        // Subtext für den Notaus-Button (zeigt nächsten Schritt)
        public string EmergencySubText =>
            _state.Phase == RigPhase.Emergency || _state.Emergency
                ? "system halted — press to reset"
                : "system running — press to stop";

        /// <summary>
        /// StateChanged may be raised off the UI thread, so applying the state is posted to the
        /// dispatcher.
        /// </summary>
        private void OnLinkStateChanged(RigState s)
        {
            Dispatcher.UIThread.Post(() => ApplyState(s));
        }

        private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Re-applying the same state leaves the sliders untouched because every slider
            // comparison sees no change; only the texts and brushes are refreshed.
            ApplyState(_state); // re-translate the Online button
        }

        /// <summary>Window-Title aus Grundtitel, Build-Nummer und Testing-Kennung.</summary>
        private void UpdateTitle()
        {
            // Example: build 1.4.7 in testing gives the base title, three spaces, 1.4.7, three
            // spaces, [TESTING]. An empty BuildNumber is left out.
            var t = "Dashboard @ TaldaLor";
            if (!string.IsNullOrEmpty(BuildNumber)) t += "   " + BuildNumber;
            if (IsTesting) t += "   [TESTING]";
            Title = t;
        }

        /// <summary>Rig-Config-Antwort: masterGainMax aus der Config-CBOR wird
        /// zum Maximum des Gain-Sliders, begrenzt auf 40.</summary>
        private void OnRigConfig250(byte[] raw) => Dispatcher.UIThread.Post(() =>
        {
            // Decoding happens inside the posted action; a null map ends it without changing
            // GainMax.
            var map = ConfigCbor.Decode(raw);
            if (map is null) return; // korrupt → schweigen statt crashen
            // A missing key yields zero, which fails the greater-than-one test and leaves GainMax
            // as it is. Example: 55 becomes 40, 25 stays 25, 1 is ignored.
            decimal v = ConfigCbor.GetDec(map, K_MasterGainMax, decimal.Zero);
            if (v > decimal.One) GainMax = (double)Math.Min(v, 40m);
        });

        /// <summary>
        /// Writes bound properties, so it must run on the UI thread. Link events reach it through
        /// the dispatcher, and the constructor calls it directly.
        /// </summary>
        private void ApplyState(RigState s)
        {
            var prev = _state;
            _state = s;

            // Emergency-Phase (oder Flag) → EmergencyActive, sonst EmergencyIdle.
            EmergencyBrush = (_state.Phase == RigPhase.Emergency || _state.Emergency)
                ? Palette.EmergencyActive : Palette.EmergencyIdle;
            // Online-Knopf: StandyBy → Hellblau; renderPhase online → Grün;
            // sonst → Tan. Zweig-Reihenfolge kritisch.
            OnlineBrush = _state.Phase == RigPhase.StandyBy ? Palette.LightBlue
                : RigPhaseMap.RendersOnline(_state.Phase) ? Palette.LimeGreen
                : Palette.Tan;
            // Power-Knopf: verbunden → grün, früher schon verbunden → gelb,
            // sonst neutral.
            var alive = _state.Connection == ConnectionState.Connected;
            if (alive) _everAlive = true;
            // Example: Connected gives lime green; any later state that is not Connected gives
            // yellow; a link that was never connected gives Control.
            ConnectedBrush = alive ? Palette.LimeGreen
                           : _everAlive ? Palette.Yellow
                           : Palette.Control;
            FilterBrush = _state.FilterOn ? Palette.LimeGreen : Palette.Tan;
            // An active spike is red even when the spike filter flag is off.
            SpikeFilterBrush = _state.SpikeActive ? Palette.Red
                              : _state.SpikeFilterOn ? Palette.LimeGreen
                              : Palette.Tan;
            // The localized text is looked up on every apply, which is what lets the language
            // handler refresh it.
            OnlineText = Localizer.Instance[_state.Phase == RigPhase.StandyBy ? "Online_Press" : "Online_On"];
            Lcd1 = _state.Lcd1;
            Lcd2 = _state.Lcd2;
            UpdateTitle();
            // EmergencySubText is computed from _state and has no backing field, so it needs an
            // explicit notification.
            OnPropertyChanged(nameof(EmergencySubText));

            // Sync slider values without firing commands
            _applyingFromRig = true;
            // Compared against the previous rig state, not the slider. A slider position the user
            // set while disconnected is only overwritten when the rig value itself changes.
            if (_state.Gain != prev.Gain) GainValue = _state.Gain;
            if (_state.FilterValue != prev.FilterValue) FilterValue = _state.FilterValue;
            if (_state.SpikeLevel != prev.SpikeLevel) SpikeLevel = _state.SpikeLevel;
            if (_state.SpikeWindow != prev.SpikeWindow) SpikeWindow = _state.SpikeWindow;
            _applyingFromRig = false;

            // The connection may have changed. CanSend reads the _state that was updated above, so
            // command availability is re-evaluated last.
            NotifyCommands();
        }

        // Tourensteuerungen senden nur, wenn der Link verbunden ist.
        private bool CanSend() => _link is not null && _state.Connection == ConnectionState.Connected;

        /// <summary>
        /// Each button sends one fixed packet. Emergency is gated by CanSend like the others, so it
        /// is disabled while disconnected.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSend))] private void Emergency() => _link.Send(JALNERAProtocol.set_Emergency_Switch);
        [RelayCommand(CanExecute = nameof(CanSend))] private void EncLeft() => _link.Send(JALNERAProtocol.set_EncLeft);
        [RelayCommand(CanExecute = nameof(CanSend))] private void EncButton() => _link.Send(JALNERAProtocol.set_EncButton);
        [RelayCommand(CanExecute = nameof(CanSend))] private void EncRight() => _link.Send(JALNERAProtocol.set_EncRight);
        [RelayCommand(CanExecute = nameof(CanSend))] private void Filter() => _link.Send(JALNERAProtocol.set_FilterSwitch);
        [RelayCommand(CanExecute = nameof(CanSend))] private void SpikeFilter() => _link.Send(JALNERAProtocol.set_SpikeFilterSwitch);

        // Online-Knopf: im StandyBy der Encoder-Knopf, sonst der Online-Schalter.
        [RelayCommand(CanExecute = nameof(CanSend))]
        private void Online()
        {
            // In StandyBy the Online button acts as the encoder button, which matches the
            // Online_Press text; in any other phase it sends the online switch.
            _link.Send(_state.Phase == RigPhase.StandyBy
                ? JALNERAProtocol.set_EncButton
                : JALNERAProtocol.set_OnlineSwitch_SWITCH);
        }

        /// <summary>Sendet das Shutdown-Kommando an das Rig.</summary>
        [RelayCommand]
        private void Shutdown()
        {
            // Not gated by CanSend, so it stays enabled without a connection; with no link it does
            // nothing.
            _link?.Send(TaldaLor.RigLink.JALNERAProtocol.set_ShutDown);
        }

        /// <summary>Neue App-UI-Aktionen, die der Hub früher per WPF-Form gemacht hat.</summary>
        public event Action? OpenConfigRequested;
        public event Action? LaunchMotionRequested;

        [RelayCommand]
        private void OpenConfig() => OpenConfigRequested?.Invoke();

        [RelayCommand]
        private void LaunchMotion() => LaunchMotionRequested?.Invoke();

        [RelayCommand]
        private void ToggleConnection()
        {
            if (_link is null) return;
            // _paused starts false and is tracked only here, not read from the link, so the first
            // press pauses the link.
            if (_paused) { _link.Resume(); _paused = false; }
            else { _link.Pause(); _paused = true; }
        }

        private bool _paused;
        /// <summary>
        /// Map key that OnRigConfig250 uses to read the gain maximum.
        /// </summary>
        private const int K_MasterGainMax = 28816;


        /// <summary>
        /// Covers the CanSend-gated commands; the ungated ones, such as Shutdown and
        /// ToggleConnection, need no refresh.
        /// </summary>
        private void NotifyCommands()
        {
            EmergencyCommand.NotifyCanExecuteChanged();
            OnlineCommand.NotifyCanExecuteChanged();
            EncLeftCommand.NotifyCanExecuteChanged();
            EncButtonCommand.NotifyCanExecuteChanged();
            EncRightCommand.NotifyCanExecuteChanged();
            FilterCommand.NotifyCanExecuteChanged();
            SpikeFilterCommand.NotifyCanExecuteChanged();
        }

        partial void OnGainValueChanged(double value)
        {
            SendValue(JALNERAProtocol.set_MasterGain, value);
            // GainPercent truncates before scaling, for example 12.7 shows 120. It is notified
            // even when SendValue skips sending.
            OnPropertyChanged(nameof(GainPercent));
        }

        partial void OnFilterValueChanged(double value) => SendValue(JALNERAProtocol.set_FilterValue, value);

        partial void OnSpikeLevelChanged(double value) => SendValue(JALNERAProtocol.set_SpikeFilterValue, value);

        partial void OnSpikeWindowChanged(double value) => SendValue(JALNERAProtocol.set_SpikeWindowValue, value);

        // Ein Parameter-Slider: Wert aufs Req-Paket setzen und senden. Werte, die
        // gerade vom Rig uebernommen werden, und Aenderungen ohne Verbindung
        // werden nicht gesendet.
        private void SendValue(byte[] template, double value)
        {
            // Skips values copied in by ApplyState and any change made while disconnected or
            // without a link.
            if (_applyingFromRig || !CanSend()) return;
            // The cast to ushort drops any fraction, so 74.9 is sent as 74.
            _link.Send(JALNERAProtocol.SetValue(template, (ushort)value));
        }

        // Build-Nummer "Major.Minor.Build" aus der Assembly-Version.
        private static string BuildStamp()
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // An assembly without version info yields an empty stamp, which UpdateTitle leaves
            // out.
            return v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        }

        public void Dispose()
        {
            // The link handlers exist only when a link was given. The two singleton handlers are
            // removed in either case; removing a handler that was never added has no effect.
            if (_link != null)
            {
                _link.StateChanged -= OnLinkStateChanged;
                _link.RigConfigReceived -= OnRigConfig250;
            }
            Localizer.Instance.PropertyChanged -= OnLanguageChanged;
            ControllerBoards.Instance.PropertyChanged -= OnBoardsChanged;
        }
    }
}
