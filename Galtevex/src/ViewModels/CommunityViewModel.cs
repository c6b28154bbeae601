/*
 * Backs a community dialog for browsing and importing shared motion profiles, publishing the
 * current profile, and keeping cloud backups. It reads and changes application state only through
 * the delegates handed to its constructor, and each command invokes them at the moment it runs.
 * Refresh, ImportSelected, Publish, BackupNow and RestoreBackup share the Busy flag, so one of
 * them started while another is running returns without doing anything. Results go to three
 * separate status strings: Status for browsing, PublishStatus for the publish form and
 * BackupStatus for backups. OnOpened starts the first listing.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Localization;
using Galtevex.Models;
using Galtevex.Services.Community;

namespace Galtevex.ViewModels;

public sealed partial class CommunityViewModel : ObservableObject
{
    private readonly CommunityClient _client;
    private readonly CommunityCache _cache;
    /// <summary>
    /// Delegates are read when a command runs, so game, rig and profile always reflect what is
    /// current at that moment, not at construction.
    /// </summary>
    private readonly Func<int?> _currentGameId;
    private readonly Func<string> _currentGameName;
    private readonly Func<int> _connectedRigCode;
    private readonly Func<MotionProfile?> _currentProfile;
    private readonly Func<string?> _authorHandle;
    private readonly Action<string?> _setAuthorHandle;
    private readonly Action<MotionProfile> _import;
    /// <summary>
    /// These may be null. BackupNow and RestoreBackup invoke them anyway, and any exception that
    /// results is shown in BackupStatus by their catch blocks.
    /// </summary>
    private readonly Func<string>? _buildBackup;
    private readonly Func<string, int>? _restoreBackup;
    private readonly Action<bool> _setOnlyMyRig;

    /// <summary>
    /// Set only at the end of the constructor, so OnOnlyMyRigChanged passes values back through
    /// _setOnlyMyRig only for changes made after setup.
    /// </summary>
    private bool _initialized;

    [ObservableProperty] private bool _busy;
    /// <summary>
    /// Starts true and is overwritten in the constructor from the client's token state.
    /// </summary>
    [ObservableProperty] private bool _hasToken = true;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private int _sortIndex; // 0 top · 1 new · 2 rating
    [ObservableProperty] private int _scopeIndex; // 0 public · 1 group
    /// <summary>
    /// The group name and password are sent with list and download requests only while ScopeIndex
    /// is 1.
    /// </summary>
    [ObservableProperty] private string _groupName = "";
    [ObservableProperty] private string _groupPassword = "";
    [ObservableProperty] private bool _onlyCurrentGame = true;
    [ObservableProperty] private bool _onlyMyRig;
    [ObservableProperty] private ProfileMeta? _selected;

    // Publish form
    [ObservableProperty] private int _publishVisibilityIndex; // 0 public · 1 group · 2 private
    [ObservableProperty] private string _publishTitle = "";
    [ObservableProperty] private string _publishSummary = "";
    [ObservableProperty] private string _publishGroupName = "";
    [ObservableProperty] private string _publishGroupPassword = "";
    [ObservableProperty] private string _authorHandleText = "";
    [ObservableProperty] private string _publishStatus = "";
    [ObservableProperty] private string _currentProfileName = "";
    [ObservableProperty] private bool _hasCurrentProfile;

    // Cloud backup (encrypted vault)
    [ObservableProperty] private string _backupSlot = "default";
    /// <summary>
    /// An empty vault password means BackupNow uploads plain text, and RestoreBackup refuses to
    /// restore encrypted slots.
    /// </summary>
    [ObservableProperty] private string _vaultPassword = "";
    [ObservableProperty] private string _backupStatus = "";
    [ObservableProperty] private BackupSlot? _selectedBackupSlot;

    public ObservableCollection<ProfileMeta> Items { get; } = [];
    public ObservableCollection<BackupSlot> BackupSlots { get; } = [];

    public CommunityViewModel(
        CommunityClient client,
        CommunityCache cache,
        Func<int?> currentGameId,
        Func<string> currentGameName,
        Func<int> connectedRigCode,
        Func<MotionProfile?> currentProfile,
        Func<string?> authorHandle,
        Action<string?> setAuthorHandle,
        Action<MotionProfile> import,
        Func<string>? buildBackup,
        Func<string, int>? restoreBackup,
        bool onlyMyRig,
        Action<bool> setOnlyMyRig)
    {
        _client = client;
        _cache = cache;
        _currentGameId = currentGameId;
        _currentGameName = currentGameName;
        _connectedRigCode = connectedRigCode;
        _currentProfile = currentProfile;
        _authorHandle = authorHandle;
        _setAuthorHandle = setAuthorHandle;
        _import = import;
        _buildBackup = buildBackup;
        _restoreBackup = restoreBackup;
        _onlyMyRig = onlyMyRig;
        _setOnlyMyRig = setOnlyMyRig;

        // Writes backing fields directly, so no change notifications or partial change hooks fire
        // during construction.
        _hasToken = _client.HasToken;
        _authorHandleText = _authorHandle() ?? "";
        var current = _currentProfile();
        _hasCurrentProfile = current != null;
        _currentProfileName = current?.Name ?? "";
        _publishTitle = current?.Name ?? "";
        if (!_hasToken)
            _status = L("Community_NoToken");

        _initialized = true;
    }

    public event Action? CloseRequested;

    /// <summary>
    /// Looks up the localized text for a resource key.
    /// </summary>
    private static string L(string k) => Localizer.Instance[k];

    public void OnOpened() => RefreshCommand.Execute(null);

    /// <summary>
    /// Computed property. OnScopeIndexChanged raises its change notification.
    /// </summary>
    public bool IsGroupScope => ScopeIndex == 1;
    public bool IsGroupPublish => PublishVisibilityIndex == 1;

    /// <summary>
    /// Any index other than 1 maps to "public".
    /// </summary>
    private string ScopeKey => ScopeIndex == 1 ? "group" : "public";

    // ------------------------------------------------------------------ stöbra

    [RelayCommand]
    private async Task Refresh()
    {
        // Busy is checked before the token, so a second click while a command runs neither changes
        // Status nor sends a request.
        if (Busy) return;
        if (!_client.HasToken)
        {
            Status = L("Community_NoToken");
            return;
        }
        Busy = true;
        Status = L("Community_Loading");
        try
        {
            var rigType = _connectedRigCode();
            // The rig filter applies only when OnlyMyRig is set and the connected rig is known.
            // For example, with an Unknown rig the filter is dropped and profiles for all rigs are
            // listed.
            var q = new ListQuery
            {
                Scope = ScopeKey,
                GroupName = ScopeIndex == 1 ? GroupName : null,
                GroupPassword = ScopeIndex == 1 ? GroupPassword : null,
                GameId = OnlyCurrentGame ? _currentGameId() : null,
                RigTypeCode = OnlyMyRig && rigType != RigTypeNames.Unknown ? rigType : null,
                Search = string.IsNullOrWhiteSpace(Search) ? null : Search.Trim(),
                Sort = SortIndex switch { 1 => "new", 2 => "rating", _ => "top" },
            };
            var resp = await _client.ListAsync(q);
            // The list is cleared before the result is checked, so a failed request leaves it
            // empty rather than showing stale entries.
            Items.Clear();
            if (resp.Ok)
            {
                foreach (var it in resp.Items) Items.Add(it);
                // The count shown comes from the response, not from Items.Count.
                Status = string.Format(L("Community_Found"), resp.Count);
            }
            else
            {
                Status = L("Community_Error") + ": " + (resp.Error ?? "?");
            }
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task ImportSelected()
    {
        // Selection is checked before Busy, so a missing selection is reported even while another
        // command runs.
        var sel = Selected;
        if (sel == null)
        {
            Status = L("Community_NoSelection");
            return;
        }
        if (Busy) return;
        Busy = true;
        Status = L("Community_Downloading");
        try
        {
            // Group credentials are sent only in group scope, matching the scope the list was
            // fetched with.
            var resp = await _client.DownloadAsync(sel.Id, 0,
                ScopeIndex == 1 ? GroupName : null,
                ScopeIndex == 1 ? GroupPassword : null);
            if (!resp.Ok || resp.Payload == null)
            {
                Status = L("Community_Error") + ": " + (resp.Error ?? "?");
                return;
            }
            // The current game takes precedence. If no game is current (null), the game id stored
            // with the shared item is used instead.
            var gameId = _currentGameId() ?? sel.GameId;
            var profile = SharedProfilePayload.FromPayload(resp.Payload, gameId, sel.Id, resp.Rev);
            _import(profile);
            // Records the downloaded revision and update time in the cache once the import has
            // succeeded.
            _cache.Note(sel.Id, resp.Rev, resp.UpdatedUtc);
            Status = string.Format(L("Community_Imported"), profile.Name);
            // The dialog closes only after a successful import. Error paths return earlier and
            // leave it open.
            CloseRequested?.Invoke();
        }
        finally { Busy = false; }
    }

    // ------------------------------------------------------------------ publicera

    [RelayCommand]
    private async Task Publish()
    {
        var profile = _currentProfile();
        if (profile == null)
        {
            PublishStatus = L("Community_NoProfile");
            return;
        }
        if (!_client.HasToken)
        {
            PublishStatus = L("Community_NoToken");
            return;
        }
        if (Busy) return;
        Busy = true;
        PublishStatus = L("Community_Publishing");
        try
        {
            // A blank handle becomes null. It is stored before the upload, so it is remembered
            // even if publishing fails.
            var handle = string.IsNullOrWhiteSpace(AuthorHandleText) ? null : AuthorHandleText.Trim();
            _setAuthorHandle(handle); // minns mellan sessioner

            // Index 2, or any other value, publishes as private.
            var visibility = PublishVisibilityIndex switch { 0 => "public", 1 => "group", _ => "private" };
            var opts = new PublishOptions
            {
                Visibility = visibility,
                GroupName = visibility == "group" ? PublishGroupName : null,
                GroupPassword = visibility == "group" ? PublishGroupPassword : null,
                Title = string.IsNullOrWhiteSpace(PublishTitle) ? profile.Name : PublishTitle.Trim(),
                Summary = PublishSummary,
                AuthorHandle = handle,
                GameName = _currentGameName(),
                RigTypeCode = profile.Hardware?.RigTypeCode ?? _connectedRigCode(),
                RigTypeName = profile.Hardware?.RigTypeName,
                AppVersion = AppVersion(),
            };
            var resp = await _client.UploadAsync(profile, opts);
            PublishStatus = resp.Ok
                ? string.Format(L("Community_Published"), resp.Id)
                : L("Community_Error") + ": " + (resp.Error ?? "?");
        }
        finally { Busy = false; }
    }

    // ------------------------------------------------------------------ molnbackup

    private string SlotOrDefault =>
        string.IsNullOrWhiteSpace(BackupSlot) ? "default" : BackupSlot.Trim();

    /// <summary>
    /// Uploads the backup built by _buildBackup to the chosen slot, then reloads the slot list.
    /// </summary>
    [RelayCommand]
    private async Task BackupNow()
    {
        if (!_client.HasToken)
        {
            BackupStatus = L("Community_NoToken");
            return;
        }
        if (Busy) return;
        Busy = true;
        BackupStatus = L("Community_BackupRunning");
        try
        {
            var payload = _buildBackup!();
            // Encryption is decided only by whether a vault password is entered. The flag is sent
            // with the payload, and a later restore uses it to decide whether to decrypt.
            var encrypted = !string.IsNullOrEmpty(VaultPassword);
            var sendPayload = encrypted ? VaultCrypto.Encrypt(payload, VaultPassword) : payload;
            var resp = await _client.BackupAsync(SlotOrDefault, sendPayload, encrypted);
            BackupStatus = resp.Ok
                ? string.Format(L("Community_BackupDone"), resp.Slot)
                : L("Community_Error") + ": " + (resp.Error ?? "?");
            // Runs whether or not the upload succeeded. A listing error from it replaces the
            // backup result in BackupStatus.
            await RefreshBackups();
        }
        catch (Exception ex)
        {
            BackupStatus = L("Community_Error") + ": " + ex.Message;
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Does not check or set Busy, so it can run alongside other commands. The slot list is cleared
    /// before the result is checked.
    /// </summary>
    [RelayCommand]
    private async Task RefreshBackups()
    {
        if (!_client.HasToken)
        {
            BackupStatus = L("Community_NoToken");
            return;
        }
        var resp = await _client.ListBackupsAsync();
        BackupSlots.Clear();
        if (resp.Ok)
            foreach (var s in resp.Items) BackupSlots.Add(s);
        else
            BackupStatus = L("Community_Error") + ": " + (resp.Error ?? "?");
    }

    [RelayCommand]
    private async Task RestoreBackup()
    {
        if (!_client.HasToken)
        {
            BackupStatus = L("Community_NoToken");
            return;
        }
        if (Busy) return;
        // A slot selected in the list takes precedence over the typed slot name.
        var slot = SelectedBackupSlot?.Slot ?? SlotOrDefault;
        Busy = true;
        BackupStatus = L("Community_RestoreRunning");
        try
        {
            var resp = await _client.RestoreAsync(slot);
            if (!resp.Ok || resp.Payload == null)
            {
                BackupStatus = L("Community_Error") + ": " + (resp.Error ?? "?");
                return;
            }
            string json;
            // Only slots flagged as encrypted are decrypted. Plain slots are restored as stored,
            // whatever password is entered.
            if (resp.Enc)
            {
                if (string.IsNullOrEmpty(VaultPassword))
                {
                    BackupStatus = L("Community_VaultNeeded");
                    return;
                }
                // Any exception from decryption is reported as a wrong vault password.
                try { json = VaultCrypto.Decrypt(resp.Payload, VaultPassword); }
                catch { BackupStatus = L("Community_VaultWrong"); return; }
            }
            else json = resp.Payload;

            // The returned number is shown in the completion message.
            var n = _restoreBackup!(json);
            BackupStatus = string.Format(L("Community_RestoreDone"), n);
        }
        catch (Exception ex)
        {
            BackupStatus = L("Community_Error") + ": " + ex.Message;
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task DeleteBackup()
    {
        // Deletion works only on the selected list entry, never on the typed slot name, and it
        // does not check Busy.
        var sel = SelectedBackupSlot;
        if (sel == null)
        {
            BackupStatus = L("Community_NoSelection");
            return;
        }
        var resp = await _client.DeleteBackupAsync(sel.Slot);
        BackupStatus = resp.Ok
            ? string.Format(L("Community_BackupDeleted"), sel.Slot)
            : L("Community_Error") + ": " + (resp.Error ?? "?");
        // Reloads the slot list whether or not the delete succeeded.
        await RefreshBackups();
    }

    /// <summary>
    /// Returns an empty string when the assembly has no version.
    /// </summary>
    private static string AppVersion()
        => typeof(CommunityViewModel).Assembly.GetName().Version?.ToString() ?? "";

    /// <summary>
    /// IsGroupScope is computed, so the view is told it changed together with ScopeIndex.
    /// </summary>
    partial void OnScopeIndexChanged(int value) => OnPropertyChanged(nameof(IsGroupScope));

    partial void OnOnlyMyRigChanged(bool value)
    {
        // Passes the new filter choice back through the delegate so it can be kept.
        if (_initialized) _setOnlyMyRig(value);
    }

    /// <summary>
    /// Notifies the view of IsGroupPublish so group fields can follow the visibility choice.
    /// </summary>
    partial void OnPublishVisibilityIndexChanged(int value) => OnPropertyChanged(nameof(IsGroupPublish));
}
