/*
 * Lists the configuration snapshots for the selected game, newest first. It merges the history of
 * profiles still in the library with history stored under profile ids that have no profile.
 * Restoring writes a snapshot back into its existing profile, or recreates a deleted profile under
 * its old id. Either way it then flushes history, hands the profile to the caller's callback and
 * rebuilds the list. Deleting removes one snapshot, found by game key, profile id and timestamp.
 * Refresh runs whenever the selected game changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Localization;
using Galtevex.Models;
using Galtevex.Services;

namespace Galtevex.ViewModels;

public partial class HistoryViewModel : ViewModelBase
{
    private readonly ProfileLibrary _library;
    private readonly ProfileHistoryStore _history;
    /// <summary>
    /// Receives the restored or recreated profile after it has been saved and its history flushed.
    /// </summary>
    private readonly Action<MotionProfile> _afterRestore;

    public ObservableCollection<NamedId> Games { get; }

    [ObservableProperty]
    private NamedId? _selectedGame;

    public ObservableCollection<HistoryEntryVm> Entries { get; } = new();

    [ObservableProperty]
    private HistoryEntryVm? _selectedEntry;

    [ObservableProperty]
    private string _status = "";

    public HistoryViewModel(ProfileLibrary library, ProfileHistoryStore history, ObservableCollection<NamedId> games, Action<MotionProfile> afterRestore)
    {
        _library = library;
        _history = history;
        _afterRestore = afterRestore;
        Games = games;
    }

    partial void OnSelectedGameChanged(NamedId? value) => Refresh();

    public void Refresh()
    {
        Entries.Clear();
        // Selection is cleared before the early return, so with no game selected the list is empty
        // and nothing stays selected.
        SelectedEntry = null;
        if (SelectedGame == null)
        {
            return;
        }

        // History is stored under the library's game key rather than the raw game id; each entry
        // keeps this key for later restore and delete.
        string key = _library.GameKey(SelectedGame.Id);
        var merged = new List<HistoryEntryVm>();

        // Each known profile's history is read with its own id.
        var known = _library.ProfilesForGame(SelectedGame.Id);
        // These ids are skipped in the second pass, so each snapshot of a known profile is listed
        // once.
        var knownIds = new HashSet<string>(known.Select(p => p.Id));
        foreach (MotionProfile p in known)
        {
            foreach (ProfileSnapshot snap in _history.Read(key, p.Id))
            {
                merged.Add(new HistoryEntryVm(p.Id, key, p.Name, snap, false));
            }
        }

        // History of profiles that no longer exist, grouped by id.
        foreach (string pid in _history.ProfileIdsWithHistory(key))
        {
            if (knownIds.Contains(pid))
            {
                continue;
            }

            var snaps = _history.Read(key, pid);
            // A deleted profile takes its name from the first snapshot Read returns, and falls
            // back to its id when there are none.
            string name = snaps.Count > 0 ? snaps[0].Name : pid;
            foreach (ProfileSnapshot snap in snaps)
            {
                merged.Add(new HistoryEntryVm(pid, key, name, snap, true));
            }
        }

        // Sorting across all profiles by timestamp interleaves their snapshots; OrderByDescending
        // is stable, so equal timestamps keep their read order.
        foreach (HistoryEntryVm e in merged.OrderByDescending(x => x.Snapshot.Ts))
        {
            Entries.Add(e);
        }

        // For example, 3 entries format History_Count with 3; an empty list shows History_Empty
        // instead.
        Status = Entries.Count == 0 ? Localizer.Instance["History_Empty"] : string.Format(Localizer.Instance["History_Count"], Entries.Count);
    }

    public void RestoreEntry(HistoryEntryVm? e)
    {
        if (e == null)
        {
            return;
        }

        // The lookup uses only the profile id, so a profile that still exists is updated in place
        // whatever game it belongs to.
        MotionProfile? target = _library.Get(e.ProfileId);
        if (target == null)
        {
            // The profile was deleted. Bring it back under its original id in
            // the selected game.
            if (SelectedGame == null)
            {
                Status = L("History_NotFound");
                return;
            }

            // MotionConfig is deep-cloned so later edits to the profile do not alter the snapshot,
            // and a missing config becomes an empty object; Hardware and Gui are assigned as they
            // are.
            var recreated = new MotionProfile
            {
                Id = e.ProfileId,
                GameId = SelectedGame.Id,
                Name = e.ProfileName,
                MotionConfig = e.Snapshot.MotionConfig != null ? (System.Text.Json.Nodes.JsonObject)e.Snapshot.MotionConfig.DeepClone() : new System.Text.Json.Nodes.JsonObject(),
                Hardware = e.Snapshot.Hardware,
                Gui = e.Snapshot.Gui ?? new ProfileGuiSettings(),
            };

            _library.AddImported(recreated);

            _history.Flush(recreated, e.GameKey);

            _afterRestore(recreated);
            Refresh();
            // Set after Refresh, because Refresh overwrites Status with the entry count.
            Status = string.Format(L("History_Restored"), recreated.Name);
            return;
        }

        // Read-only and preset profiles are refused before anything is written.
        if (target.IsReadOnly || target.IsPreset)
        {
            Status = L("History_ReadOnly");
            return;
        }

        // Parts missing from the snapshot leave the profile's current values; only the parts
        // present overwrite them.
        if (e.Snapshot.MotionConfig != null)
        {
            target.MotionConfig = (System.Text.Json.Nodes.JsonObject)e.Snapshot.MotionConfig.DeepClone();
        }

        if (e.Snapshot.Hardware != null)
        {
            target.Hardware = e.Snapshot.Hardware;
        }

        if (e.Snapshot.Gui != null)
        {
            target.Gui = e.Snapshot.Gui;
        }

        _library.SaveProfile(target);

        _history.Flush(target, e.GameKey);

        _afterRestore(target);
        Refresh();
        Status = string.Format(L("History_Restored"), e.ProfileName);
    }

    public void DeleteEntry(HistoryEntryVm? e)
    {
        if (e == null)
        {
            return;
        }

        // A snapshot is identified by game key, profile id and timestamp, so two snapshots sharing
        // all three cannot be told apart here.
        _history.Delete(e.GameKey, e.ProfileId, e.Snapshot.Ts);
        Refresh();
    }

    private static string L(string key) => Localizer.Instance[key];
}

/// <summary>
/// One configuration snapshot in the history dialog.
/// </summary>
public sealed class HistoryEntryVm
{
    public string ProfileId { get; }
    public string GameKey { get; }
    public string ProfileName { get; }
    public ProfileSnapshot Snapshot { get; }
    public bool IsProfileDeleted { get; }

    public HistoryEntryVm(string profileId, string gameKey, string profileName, ProfileSnapshot snapshot, bool deleted = false)
    {
        ProfileId = profileId;
        GameKey = gameKey;
        ProfileName = profileName;
        Snapshot = snapshot;
        IsProfileDeleted = deleted;
    }

    /// <summary>
    /// The deleted tag is appended after two spaces.
    /// </summary>
    public string Display => IsProfileDeleted ? ProfileName + "  " + Localizer.Instance["History_DeletedTag"] : ProfileName;

    /// <summary>
    /// The timestamp is shown in local time in a fixed 24-hour format that does not depend on the
    /// culture.
    /// </summary>
    public string When => Snapshot.Ts.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}
