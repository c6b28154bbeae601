using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dashboard.Services;

namespace Dashboard.ViewModels.Config;

/// <summary>The Config -> "Debug" page. A live, read-only console of the controller's debug lines, with a
/// level filter, a module filter, text search, pause / auto-scroll, counters, and Enable / Clear / Open log
/// file / Open folder. Everything comes from <see cref="ControllerLog"/>.</summary>
public partial class DebugTabViewModel : ObservableObject, IDisposable
{
    public const string AllModules = "All modules";

    private readonly ControllerLog _log;
    private int _newWhilePaused;

    [ObservableProperty] private int _levelIndex;
    [ObservableProperty] private string _selectedModule;
    [ObservableProperty] private string _findText;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private bool _autoScroll;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private string _statusText;
    [ObservableProperty] private bool _statusOn;
    [ObservableProperty] private bool _statusWait;
    [ObservableProperty] private bool _statusErr;
    [ObservableProperty] private string _counters;
    [ObservableProperty] private string _fileText;
    [ObservableProperty] private bool _canEnable;

    public DebugTabViewModel() : this(ControllerLog.Instance) { }

    public DebugTabViewModel(ControllerLog log)
    {
        _log = log;
        Visible = new AvaloniaList<ControllerLogEntry>();
        LevelOptions = ["All (debug +)", "Info +", "Warnings +", "Errors only"];
        ModuleOptions = new AvaloniaList<string> { AllModules };
        foreach (var m in log.Modules.OrderBy(m => m, System.StringComparer.Ordinal)) ModuleOptions.Add(m);
        _selectedModule = AllModules;
        _findText = "";
        _autoScroll = true;
        _statusText = "";
        _counters = "";
        _fileText = "";

        // Handlers are attached before the first Rebuild and OnChanged, and Dispose detaches the
        // same four, so the log holds no reference to this page after disposal.
        log.Changed += OnChanged;
        log.Appended += OnAppended;
        // Clearing the log reuses Rebuild, which empties the visible list and resets the paused
        // count against the now empty buffer.
        log.Cleared += Rebuild;
        log.ModuleDiscovered += OnModuleDiscovered;
        // Rebuild fills the visible rows first, so the counters written by OnChanged already see
        // the final shown count.
        Rebuild();
        OnChanged();
    }

    /// <summary>The entries currently shown, oldest first (backs the list box).</summary>
    public AvaloniaList<ControllerLogEntry> Visible { get; }

    /// <summary>The level filter choices, from everything down to errors only.</summary>
    public string[] LevelOptions { get; }

    /// <summary>The module filter choices: "All modules" then each module seen, sorted.</summary>
    public AvaloniaList<string> ModuleOptions { get; }

    /// <summary>Raised when the view should scroll to the newest row.</summary>
    public event System.Action? ScrollToEndRequested;

    // ---- filtering -------------------------------------------------------

    private bool IsFiltered => LevelIndex > 0 || SelectedModule != AllModules || FindText.Length > 0;

    /// <summary>Whether an entry passes the current level / module / text filters. Marker lines always pass.</summary>
    private bool Matches(ControllerLogEntry e)
    {
        if (e.IsMarker) return true;
        // Ranks run from 0 for error to 3 for debug; any level other than E, W or D ranks as info.
        // With LevelIndex 2 the limit is 3 - 2 = 1, so errors and warnings pass and info and debug
        // are dropped.
        int rank = e.Level switch { 'E' => 0, 'W' => 1, 'D' => 3, _ => 2 };   // 0=Error … 3=Debug
        if (rank > 3 - LevelIndex) return false;                              // LevelIndex 0 shows Debug and up
        if (SelectedModule != AllModules && SelectedModule != e.Module) return false;
        return FindText.Length == 0 || e.Line.Contains(FindText, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Re-filter the whole retained buffer into <see cref="Visible"/> (level / module / text changes).</summary>
    private void Rebuild()
    {
        // A full refilter replaces everything counted during a pause, so the count restarts at
        // zero.
        _newWhilePaused = 0;
        Visible.Clear();
        Visible.AddRange(_log.Entries.Where(Matches));
        UpdateCounters();
        if (AutoScroll) ScrollToEndRequested?.Invoke();
    }

    private void OnAppended(IReadOnlyList<ControllerLogEntry> batch)
    {
        // While paused the visible list is frozen and new lines are only counted; unpausing calls
        // Rebuild, which refills from the retained buffer and resets the count.
        if (IsPaused) { _newWhilePaused += batch.Count; UpdateCounters(); return; }

        // Drop rows that have been trimmed off the front of the retained buffer (we only ever append to the
        // end and trim from the start, so this is a prefix removal).
        long oldestKept = _log.Entries.Count > 0 ? _log.Entries[0].Id : long.MaxValue;
        // Trimming is found by id, not by count: visible rows with an id below the oldest retained
        // entry are the leading rows to remove. An empty buffer sets the bound to long.MaxValue,
        // which drops every visible row.
        int drop = 0;
        while (drop < Visible.Count && Visible[drop].Id < oldestKept) drop++;
        if (drop > 0) Visible.RemoveRange(0, drop);

        var additions = batch.Where(Matches).ToList();
        // With no matching additions, no scroll is requested, even if leading rows were just
        // dropped.
        if (additions.Count == 0) return;
        Visible.AddRange(additions);
        if (AutoScroll) ScrollToEndRequested?.Invoke();
    }

    private void OnModuleDiscovered(string module)
    {
        // Starts at index 1 so "All modules" stays first; the rest follow in ordinal order, the
        // same order the constructor sorts with.
        int i = 1;   // keep "All modules" first, then insert ordinally
        while (i < ModuleOptions.Count && string.CompareOrdinal(ModuleOptions[i], module) < 0) i++;
        ModuleOptions.Insert(i, module);
    }

    private void OnChanged()
    {
        IsActive = _log.IsActive;
        StatusText = _log.StatusText;
        StatusOn = _log.StatusKind == "on";
        StatusWait = _log.StatusKind == "wait";
        StatusErr = _log.StatusKind == "err";
        FileText = "Log file: " + (_log.FilePath ?? "(not available)");
        CanEnable = _log.CanRequest;
        UpdateCounters();
    }

    private void UpdateCounters()
    {
        string s = $"{_log.LineCount:N0} lines · {_log.ErrorCount:N0} errors · {_log.WarningCount:N0} warnings";
        // The shown count appears only while a level, module or text filter narrows the list.
        if (IsFiltered) s += $" · {Visible.Count:N0} shown";
        if (IsPaused) s += $" · paused ({_newWhilePaused:N0} new)";
        Counters = s;
    }

    partial void OnLevelIndexChanged(int value) => Rebuild();

    partial void OnSelectedModuleChanged(string value) => Rebuild();

    partial void OnFindTextChanged(string value) => Rebuild();

    partial void OnIsPausedChanged(bool value)
    {
        // Pausing only updates the counter text; resuming refilters the whole buffer so lines that
        // arrived during the pause appear.
        if (value) { UpdateCounters(); return; }
        Rebuild();
    }

    partial void OnAutoScrollChanged(bool value)
    {
        if (value) ScrollToEndRequested?.Invoke();
    }

    // ---- commands ----------------------------------------------------------

    [RelayCommand] private void Enable() => _log.Request();

    [RelayCommand] private void Clear() => _log.Clear();

    [RelayCommand]
    private void Deactivate() => _log.Deactivate();

    /// <summary>
    /// With no file path there is nothing to open, so the command does nothing.
    /// </summary>
    [RelayCommand] private void OpenLogFile() { if (_log.FilePath is { } p) AppLinks.OpenExternal(p); }

    [RelayCommand]
    private void OpenFolder()
    {
        // Creating the folder may fail; the open is still attempted.
        try { Directory.CreateDirectory(ControllerLog.Folder); } catch { /* best effort */ }
        AppLinks.OpenExternal(ControllerLog.Folder);
    }

    public void Dispose()
    {
        _log.Changed -= OnChanged;
        _log.Appended -= OnAppended;
        _log.Cleared -= Rebuild;
        _log.ModuleDiscovered -= OnModuleDiscovered;
    }
}
