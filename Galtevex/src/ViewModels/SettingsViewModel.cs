/*
 * Presents the application settings stored in the library's workspace as bindable properties and
 * writes each user change straight back. The constructor copies the stored values into the
 * generated observable properties while the suppress flag is set, so the generated change hooks
 * skip saving during that copy. After construction, each property change runs its hook, which
 * updates the matching app-settings field and calls SaveSettings. Language and theme changes are
 * also applied to the running app at once, and zoom and debug-console changes raise events. The
 * eight statistics thresholds share one save routine that copies all of them back together.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Galtevex.Localization;
using Galtevex.Models;
using Galtevex.Services;

namespace Galtevex.ViewModels;

/// <summary>
/// Pairs a stored code with the text shown in the picker. Record value equality makes two options
/// with the same code and text compare equal, so reselecting an equal option raises no change and
/// causes no save.
/// </summary>
public sealed record LanguageOption(string Code, string Display);
public sealed record ThemeOption(string Code, string Display);

public partial class SettingsViewModel : ViewModelBase
{
    private readonly ProfileLibrary _library;
    private readonly bool _init;                        // suppress persistence while loading

    public ObservableCollection<LanguageOption> Languages { get; } = new()
    {
        new("en", "English"),
        new("de", "Deutsch"),
    };

    public ObservableCollection<ThemeOption> Themes { get; } = new()
    {
        new("default", "System"),
        new("dark", "Dark"),
        new("light", "Light"),
    };

    public LicenseViewModel License { get; }

    public SettingsViewModel(ProfileLibrary library, LicenseViewModel? license = null)
    {
        _library = library;
        License = license!;
        var app = _library.Workspace.App;
        _init = true;
        // A stored code missing from the list falls back to the first entry. For example, a stored
        // "fr" shows English, but nothing is saved because loading is still suppressed, so the
        // stored value stays "fr" until the user picks a language.
        SelectedLanguage = Languages.FirstOrDefault(l => l.Code == app.Language) ?? Languages[0];
        SelectedTheme = Themes.FirstOrDefault(t => t.Code == app.Theme) ?? Themes[0];
        AutoLoadOnConnect = app.AutoLoadOnConnect;
        StartMinimized = app.StartMinimized;
        ZoomEnabled = app.ZoomEnabled;
        DebugConsoleVisible = app.DebugConsoleVisible;
        TrueMotionOutput = app.TrueMotionOutput;
        var st = app.Stats;
        // The stored doubles become decimals for the numeric editors; a NaN, infinite or
        // out-of-range stored value makes this cast throw OverflowException.
        StatClipWarnPct = (decimal)st.ClipWarnPct;
        StatUnderPct = (decimal)st.UnderPct;
        StatTargetUtilPct = (decimal)st.TargetUtilPct;
        StatBiasWarnPct = (decimal)st.BiasWarnPct;
        StatSpikeCrest = (decimal)st.SpikeCrest;
        StatAccelTightPct = (decimal)st.AccelTightPct;
        StatAccelLoosePct = (decimal)st.AccelLoosePct;
        StatJerkCrest = (decimal)st.JerkCrest;
        // Cleared only after every property is loaded, so any hook that fires before this point
        // returns without saving.
        _init = false;
    }

    public event System.Action? ZoomEnabledChanged;
    public event System.Action? DebugConsoleVisibleChanged;

    /// <summary>
    /// Copies all eight thresholds back as doubles and saves once. A change to one threshold
    /// therefore also rewrites the other seven from their current values.
    /// </summary>
    private void SaveStats()
    {
        var st = _library.Workspace.App.Stats;
        st.ClipWarnPct = (double)StatClipWarnPct;  st.UnderPct = (double)StatUnderPct;
        st.TargetUtilPct = (double)StatTargetUtilPct; st.BiasWarnPct = (double)StatBiasWarnPct;
        st.SpikeCrest = (double)StatSpikeCrest; st.AccelTightPct = (double)StatAccelTightPct;
        st.AccelLoosePct = (double)StatAccelLoosePct; st.JerkCrest = (double)StatJerkCrest;
        _library.SaveSettings();
    }

    public string LibraryPath => _library.LibraryPath;

    // Expert-unlock state, surfaced read-only.
    public bool ExpertMode => _library.ExpertMode;

    /// <summary>
    /// ExpertMode is computed from the library, so after the library updates, the change
    /// notification has to be raised by hand here.
    /// </summary>
    public void SetExpertMode(bool on) { _library.SetExpertMode(on); OnPropertyChanged(nameof(ExpertMode)); }

    [ObservableProperty]
    private LanguageOption _selectedLanguage;

    [ObservableProperty]
    private ThemeOption _selectedTheme;

    [ObservableProperty]
    private bool _autoLoadOnConnect;

    [ObservableProperty]
    private bool _startMinimized;

    [ObservableProperty]
    private bool _zoomEnabled;

    [ObservableProperty]
    private bool _debugConsoleVisible;

    [ObservableProperty]
    private bool _trueMotionOutput;

    // Optimization statistics tuning (persisted in AppSettings)
    [ObservableProperty] private decimal _statClipWarnPct;
    [ObservableProperty] private decimal _statUnderPct;
    [ObservableProperty] private decimal _statTargetUtilPct;
    [ObservableProperty] private decimal _statBiasWarnPct;
    [ObservableProperty] private decimal _statSpikeCrest;
    [ObservableProperty] private decimal _statAccelTightPct;
    [ObservableProperty] private decimal _statAccelLoosePct;
    [ObservableProperty] private decimal _statJerkCrest;

    partial void OnSelectedLanguageChanged(LanguageOption value)
    {
        // A null arrives when the bound selection is cleared; it is ignored so the stored code is
        // kept.
        if (_init || value is null) return;
        Localizer.Instance.SetLanguage(value.Code);
        _library.Workspace.App.Language = value.Code;
        _library.SaveSettings();
    }

    partial void OnSelectedThemeChanged(ThemeOption value)
    {
        if (_init || value is null) return;
        AppTheme.Apply(value.Code);
        _library.Workspace.App.Theme = value.Code;
        _library.SaveSettings();
    }

    partial void OnAutoLoadOnConnectChanged(bool value)
    {
        if (_init) return;
        _library.Workspace.App.AutoLoadOnConnect = value;
        _library.SaveSettings();
    }

    partial void OnStartMinimizedChanged(bool value)
    {
        if (_init) return;
        _library.Workspace.App.StartMinimized = value;
        _library.SaveSettings();
    }

    partial void OnZoomEnabledChanged(bool value)
    {
        if (_init) return;
        _library.Workspace.App.ZoomEnabled = value;
        _library.SaveSettings();
        // Raised after the new value is stored and saved, so a subscriber reading the app settings
        // already sees it. The event carries no argument, so handlers read ZoomEnabled themselves.
        ZoomEnabledChanged?.Invoke();
    }

    partial void OnDebugConsoleVisibleChanged(bool value)
    {
        if (_init) return;
        _library.Workspace.App.DebugConsoleVisible = value;
        _library.SaveSettings();
        DebugConsoleVisibleChanged?.Invoke();
    }

    partial void OnTrueMotionOutputChanged(bool value)
    {
        if (_init) return;
        _library.Workspace.App.TrueMotionOutput = value;
        _library.SaveSettings();
    }

    // The eight threshold knobs all save through one path so none is missed.
    partial void OnStatClipWarnPctChanged(decimal value) { if (!_init) SaveStats(); }
    partial void OnStatUnderPctChanged(decimal value) { if (!_init) SaveStats(); }
    partial void OnStatTargetUtilPctChanged(decimal value) { if (!_init) SaveStats(); }
    partial void OnStatBiasWarnPctChanged(decimal value) { if (!_init) SaveStats(); }
    partial void OnStatSpikeCrestChanged(decimal value) { if (!_init) SaveStats(); }
    partial void OnStatAccelTightPctChanged(decimal value) { if (!_init) SaveStats(); }
    partial void OnStatAccelLoosePctChanged(decimal value) { if (!_init) SaveStats(); }
    partial void OnStatJerkCrestChanged(decimal value) { if (!_init) SaveStats(); }
}
