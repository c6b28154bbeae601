using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Dashboard.Services;
using System;
using System.Collections.ObjectModel;
using TaldaLor.RigLink;

namespace Dashboard.ViewModels.Config
{
    /// <summary>
    /// Firmware tab view-model.
    /// Driven by the shared <see cref="IRigLink"/> session. State comes from
    /// <see cref="RigState"/> and arrives through <see cref="IRigLink.StateChanged"/>.
    /// </summary>
    public partial class FirmwareTabViewModel : ObservableObject
    {
        private readonly IRigLink? _link;
        public IRigLink? Link => _link;

        public FirmwareTabViewModel() : this(null) { }

        public FirmwareTabViewModel(IRigLink? link)
        {
            _link = link;
            if (_link is not null)
            {
                // Seeds from the current state so the tab is filled before the first StateChanged
                // arrives.
                FwVersion = _link.State.Firmware;
                Build = _link.State.Build;
                Branding = _link.State.Branding;
                // The handler holds this view-model alive through the session; Detach must be
                // called to release it.
                _link.StateChanged += OnState;
            }
        }

        private void OnState(RigState s)
        {
            // StateChanged may fire off the UI thread, so bound properties are only written inside
            // the posted callback.
            Dispatcher.UIThread.Post(() =>
            {
                FwVersion = s.Firmware;
                Build = s.Build;
                Branding = s.Branding;
                // Losing the connection drops both online-check results, so the banner falls back
                // to amber or red instead of keeping a stale green or blue.
                if (s.Connection != ConnectionState.Connected)
                {
                    FirmwareUpToDate = false;
                    UpdateAvailable = false;
                }
                RaiseStatus();
            });
        }

        /// <summary>
        /// Derived properties have no backing fields and read the live link state, so each must be
        /// raised here; a new derived banner property needs a line in this list too.
        /// </summary>
        private void RaiseStatus()
        {
            OnPropertyChanged(nameof(IsReady));
            OnPropertyChanged(nameof(IsNotReady));
            OnPropertyChanged(nameof(IsNotConnected));
            OnPropertyChanged(nameof(BannerFlash));
            OnPropertyChanged(nameof(BannerBlue));
            OnPropertyChanged(nameof(BannerGreen));
            OnPropertyChanged(nameof(BannerAmber));
            OnPropertyChanged(nameof(BannerRed));
            OnPropertyChanged(nameof(StatusTitle));
            OnPropertyChanged(nameof(StatusDetail));
            OnPropertyChanged(nameof(StatusGlyph));
            OnPropertyChanged(nameof(ControllerStepOk));
            OnPropertyChanged(nameof(CheckFwVisible));
            OnPropertyChanged(nameof(IsLegacy));
            OnPropertyChanged(nameof(IsConnectedViaLan));
        }

        // ---------------- bound state ----------------

        public string[] Channels { get; } = ["Stable", "Testing"];

        /// <summary>Asks the host window to re-apply the selected channel.</summary>
        public event Action? ChannelChangeRequested;

        // Default matches the persisted selection, not a constant.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsTesting))]
        private string _channel = ResolveChannel();

        // Reads the persisted channel from the settings store.
        private static string ResolveChannel() =>
            string.Equals(SettingsStore.Load().FirmwareChannel, "testing", StringComparison.OrdinalIgnoreCase)
                ? "Testing"
                : "Stable";

        /// <summary>
        /// Lower-case key for the selected channel, matching the form the settings store keeps.
        /// </summary>
        public string ChannelKey => IsTesting ? "testing" : "stable";
        [ObservableProperty] private string _flashOutput = "";
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ExpertSettingsVisible))]
        [NotifyPropertyChangedFor(nameof(CheckFwVisible))]
        private bool _expertMode;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(BuildSuffix))]
        private int _build;

        /// <summary>
        /// IsTesting is derived from Channel, so ChannelKey follows it without its own
        /// notification.
        /// </summary>
        public bool IsTesting =>
            string.Equals(Channel, "Testing", StringComparison.OrdinalIgnoreCase);

        /// <summary>Switching the channel notifies the host window.</summary>
        partial void OnChannelChanged(string value) =>
            ChannelChangeRequested?.Invoke();

        /// <summary>Build suffix shown next to the displayed firmware version,
        /// e.g. "4_7 · build 9".</summary>
        public string BuildSuffix => Build > 0 ? $" · build {Build}" : "";

        /// <summary>Raised when leaving Expert mode so the host window can run
        /// the online firmware check.</summary>
        public event Action? CheckFirmwareRequested;

        /// <summary>
        /// Toggling expert mode either way resets the file-flash form and the online-check results.
        /// Only leaving it asks the host to run the online check again.
        /// </summary>
        partial void OnExpertModeChanged(bool value) {
            FlashFileName = string.Empty;
            Encrypted = true;
            FlashEnabled = false;
            StatusVisible = false;
            FlashPort = "Auto";
            FirmwareUpToDate = false;
            UpdateAvailable = false;
            
            if (!value) {
                CheckFirmwareRequested?.Invoke();
            }
        }

        // --- Expert-mode file flash (legacy "Expert mode settings" row) -----
        public ObservableCollection<string> FlashPorts { get; } = new() { "Auto" };

        [ObservableProperty] private string _flashFileName = "";
        [ObservableProperty] private bool _encrypted = true;
        [ObservableProperty] private string _flashPort = "Auto";

        public bool ExpertSettingsVisible => ExpertMode;

        // "Check FW now" only while connected.
        public bool CheckFwVisible => IsAlive;

        // Picking a file clears the up-to-date state.
        partial void OnFlashFileNameChanged(string value) {
            OnPropertyChanged(nameof(HasFile));
            // Clearing the file name leaves FirmwareUpToDate as it is; only a non-blank name
            // resets it.
            if (!string.IsNullOrWhiteSpace(value))
                FirmwareUpToDate = false;
        }

        [ObservableProperty] private bool _isFlashing;
        /// <summary>
        /// Flashing changes the banner priority, so all status properties are raised.
        /// </summary>
        partial void OnIsFlashingChanged(bool value) => RaiseStatus();

        [ObservableProperty] private bool _flashEnabled;
        [ObservableProperty] private bool _statusVisible;
        [ObservableProperty] private int _progress;

        // Latest release for the current Channel (e.g. "5.1"), shown in the
        // update-available banner.
        [ObservableProperty] private string _latestVersion = "";

        public bool HasFile => !string.IsNullOrWhiteSpace(FlashFileName);

        // --- live connection state, mirrored from the rig session -----

        // Running firmware identity of the device (e.g. "4_7") and its branding.
        [ObservableProperty] private string _fwVersion = "";
        [ObservableProperty] private string _branding = "";
        [ObservableProperty] private bool _firmwareUpToDate;
        /// <summary>
        /// The online-check results feed every banner flag, so each change raises the full status
        /// set.
        /// </summary>
        partial void OnFirmwareUpToDateChanged(bool value) => RaiseStatus();
        // Online check found a newer firmware than the one running.
        [ObservableProperty] private bool _updateAvailable;
        partial void OnUpdateAvailableChanged(bool value) => RaiseStatus();

        /// <summary>Unsubscribes from the rig session.</summary>
        public void Detach()
        {
            // Safe to call more than once; removing a handler that is not attached has no effect.
            if (_link is not null)
                _link.StateChanged -= OnState;
        }

        [ObservableProperty] private bool _fileValid;
        [ObservableProperty] private bool _boardMatch;
        [ObservableProperty] private bool _usesEtherCat;

        // --- derived banner / status presentation ------
        // Connected session -> alive. Everything else: not connected.
        public bool IsAlive => _link is not null && _link.State.Connection == ConnectionState.Connected;
        // Pre-start phase the controller must be in to flash.
        public bool IsPreStart => _link is not null && _link.State.Phase == RigPhase.PreStart;
        // Link type 2 is a LAN connection.
        public bool IsConnectedViaLan => IsAlive && _link?.LinkStatus.LinkType == RigLinkStatus.LinkUdp;
        // True for firmware versions below 5 ("major_minor" format).
        public bool IsFirmwareMajorLessThan5() {
            // Only an exact "major_minor" string counts. "4_7" gives true, while "4.7", "4_7_1",
            // "" or a non-numeric major give false, so an unknown version is never treated as
            // legacy.
            var parts = (FwVersion ?? "").Split('_');
            return parts.Length == 2
                && int.TryParse(parts[0], out var major)
                && major < 5;
        }
        public bool IsLegacy => IsFirmwareMajorLessThan5();
        /// <summary>
        /// Ready needs both a live connection and the pre-start phase; alive outside pre-start is
        /// NotReady.
        /// </summary>
        public bool IsReady => IsAlive && IsPreStart;
        public bool IsNotReady => IsAlive && !IsPreStart;
        public bool IsNotConnected => !IsAlive;

        // Banner states:
        // Flash (updating) · blue (update available) · green (ready) ·
        // amber (controller online, wrong mode) · red (not connected).
        // Priority: Flash > UpdateAvailable > ready/amber/red.
        public bool BannerFlash => IsFlashing;
        /// <summary>
        /// Banner flags share one priority order: flashing, then update available, then up to date,
        /// then ready / not ready / not connected. Exactly one is true for any state, and it must
        /// match StatusTitle, StatusDetail and StatusGlyph.
        /// </summary>
        public bool BannerBlue => !IsFlashing && UpdateAvailable;
        /// <summary>
        /// FirmwareUpToDate alone gives green, even when the controller is not connected or not in
        /// pre-start.
        /// </summary>
        public bool BannerGreen => !IsFlashing && !UpdateAvailable
            && (FirmwareUpToDate || IsReady);
        /// <summary>
        /// Amber and red are only reached when no up-to-date result is set, so they never overlap
        /// green.
        /// </summary>
        public bool BannerAmber => !IsFlashing && !UpdateAvailable && !FirmwareUpToDate && IsNotReady;
        public bool BannerRed => !IsFlashing && !UpdateAvailable && !FirmwareUpToDate && IsNotConnected;
        public string StatusTitle => IsFlashing ? "Firmware update in progress"
            : UpdateAvailable ? "Firmware update available"
            : FirmwareUpToDate ? "Firmware is up to date"
            : IsReady ? "Controller ready to update"
            : IsNotReady ? "Controller online — enter bootloader mode"
            : "No controller detected";
        /// <summary>
        /// For example, firmware "4_7" with build 9 reads "In pre-start · firmware 4_7 · build 9 ·
        /// port auto-detect". BuildSuffix is empty when Build is 0 or less.
        /// </summary>
        public string StatusDetail => IsFlashing ? "Controller in bootloader mode — do not disconnect or power off"
            : UpdateAvailable ? "Version " + LatestVersion + " recommended — downloaded, click Update to flash"
            : FirmwareUpToDate ? "Version " + FwVersion + BuildSuffix + " — no update needed"
            : IsReady ? "In pre-start · firmware " + FwVersion + BuildSuffix + " · port auto-detect"
            : IsNotReady ? "Put it into pre-start / bootloader to update (see Help)"
            : "Connect the controller via USB, then put it into bootloader mode";
        public string StatusGlyph => IsFlashing ? "↻" : UpdateAvailable ? "↓" :
            (FirmwareUpToDate || IsReady) ? "✓" : IsNotReady ? "!" : "✕";
        /// <summary>
        /// True when ready or not connected; only a controller that is online but outside pre-start
        /// counts as a failed step.
        /// </summary>
        public bool ControllerStepOk => IsReady || IsNotConnected;
        public string HelpUrl => "https://docs.vendor.example/getting-started/publish-your-docs/firmware-updates";
        public string DownloadLatestUrl => "https://docs.vendor.example/downloads";
        public string GithubUrl => "https://github.com/example-maker/servo-controller/tree/master/firmware";
    }
}
