/*
 * Backs the settings dialog. The constructor copies a DashboardSettings object into observable
 * properties, filling defaults for empty values, and starts an update check. Save writes the
 * edited values back, persists them through SettingsStore, applies language and theme, and raises
 * CloseRequested. StartUpdate sets ApplyRequested before it closes. A click counter on the debug
 * label raises ControllerDebugUnlockRequested.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dashboard.Localization;
using Dashboard.Services;
using Dashboard.Services.Update;

namespace Dashboard.ViewModels;

/// <summary>Settings dialog – Save stores and applies the settings, then closes.</summary>
public partial class SettingsViewModel : ObservableObject
{
	private const int DebugClicksNeeded = 5;
	private const int DebugClickGapMs = 1500;

	/// <summary>
	/// Passes a new DashboardSettings, so the constructor's defaults fill every empty value.
	/// </summary>
	public SettingsViewModel() : this(new DashboardSettings()) { }

	private readonly DashboardSettings _settings;

	[ObservableProperty] private string _language;
	public string[] Languages { get; } = ["en", "de"];

	[ObservableProperty] private string _theme;
	public string[] Themes => ThemeHelper.Names;

	[ObservableProperty] private string _skin;
	public string[] Skins { get; } = ["Classic", "Hud", "Cockpit"];

	[ObservableProperty] private bool _debugEnabled;
	[ObservableProperty] private bool _logMessages;

	// ---- App update ---------------------------------------------------
	[ObservableProperty] private string _appUpdateChannel; // stable | testing
	[ObservableProperty] private string _updateStatus = "";
	[ObservableProperty] private bool _updateReady;
	public string[] UpdateChannels { get; } = ["stable", "testing"];

	// ---- Controller debug unlock -------------------------------------------
	// Five clicks on the debug label, each within 1.5 s of the previous one,
	// raise ControllerDebugUnlockRequested. A longer gap restarts the count.
	private int _debugClicks;
	private long _lastDebugClick;
	public event Action? ControllerDebugUnlockRequested;
	[ObservableProperty] private string _debugUnlockStatus = "";

	public SettingsViewModel(DashboardSettings settings)
	{
		_settings = settings;
		_language = string.IsNullOrEmpty(settings.Language) ? Localizer.Instance.CurrentLanguage : settings.Language;
		_theme = string.IsNullOrEmpty(settings.Theme) ? "Default" : settings.Theme;
		_skin = string.IsNullOrEmpty(settings.Skin) ? "Classic" : settings.Skin;
		_debugEnabled = settings.DebugEnabled;
		_logMessages = settings.LogMessages;

		// An empty channel falls back to the build's own channel. A stored "Beta" in any casing
		// becomes "testing". Any other value is kept unchanged.
		_appUpdateChannel = string.IsNullOrEmpty(settings.AppUpdateChannel)
			? new AppUpdateService(null).BuildChannel
			: string.Equals(settings.AppUpdateChannel, "beta", StringComparison.OrdinalIgnoreCase)
				? "testing" : settings.AppUpdateChannel;

		// The returned Task is not awaited, so construction finishes first and the status fields
		// change later.
		CheckUpdate();
	}

	/// <summary>
	/// Set only by StartUpdate, and meant to be read after CloseRequested.
	/// </summary>
	public bool ApplyRequested { get; private set; }

	public event Action? CloseRequested;
	public event Action? RestoreRequested;
	[RelayCommand]
	private void Save()
	{
		_settings.Language = Language;
		_settings.Theme = Theme;
		_settings.Skin = Skin;
		_settings.DebugEnabled = DebugEnabled;
		_settings.LogMessages = LogMessages;
		_settings.AppUpdateChannel = AppUpdateChannel;
		// Skin, DebugEnabled and LogMessages are only stored here, while language and theme are
		// also applied at once.
		SettingsStore.Save(_settings);

		Localizer.Instance.SetLanguage(Language);
		ThemeHelper.Apply(Theme);
		CloseRequested?.Invoke();
	}

	// ---- Update buttons ------------------------------------------------
	[RelayCommand]
	private async Task CheckUpdate()
	{
		var local = Localizer.Instance;
		// The old result is cleared before the await, so no stale update is offered while the
		// check runs.
		UpdateStatus = local["Upd_Searching"];
		UpdateReady = false;
		// Uses the currently selected channel, so after a channel change a recheck queries the new
		// feed.
		var result = await new AppUpdateService(AppUpdateChannel).CheckAsync();
		UpdateReady = result.Kind == AppUpdateKind.UpdateAvailable;
		// Any result other than UpToDate or UpdateAvailable shows the no-feed text.
		UpdateStatus = result.Kind switch
		{
			AppUpdateKind.UpToDate => string.Format(local["Upd_UpToDate"], result.Version),
			AppUpdateKind.UpdateAvailable => string.Format(local["Upd_Available"], result.Version),
			_ => local["Upd_NoFeed"]
		};
	}

	[RelayCommand]
	private void StartUpdate()
	{
		// The flag is set before CloseRequested, so close handlers already see it.
		ApplyRequested = true;
		CloseRequested?.Invoke();
	}

	public void RegisterDebugLabelClick()
	{
		// Clicks at 0, 1000, 2000, 3000 and 4000 ms count 1 through 5 and raise the event. A click
		// 1600 ms after the previous one restarts the count at 1.
		long now = Environment.TickCount64;
		_debugClicks = now - _lastDebugClick <= DebugClickGapMs
			? _debugClicks + 1
			: 1;
		_lastDebugClick = now;
		if (_debugClicks < DebugClicksNeeded) return;

		// The count resets, so a further click within the gap starts again at 1.
		_debugClicks = 0;
		ControllerDebugUnlockRequested?.Invoke();
	}
	[RelayCommand]
	private void Cancel() => CloseRequested?.Invoke();

	[RelayCommand]
	private void Restore() => RestoreRequested?.Invoke();
}
