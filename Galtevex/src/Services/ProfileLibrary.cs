using System.Text.Json;
using System.Text.Json.Nodes;
using Galtevex.Models;
using Galtevex.Storage;

namespace Galtevex.Services;

/// <summary>
/// Verwaltet die Profil-Bibliothek (Spiele -> Profile) und die persistierte
/// Settings-Oberflaeche.
/// </summary>
public sealed class ProfileLibrary
{
    private readonly IProfileStore _store;

    // Stammverzeichnis des Stores.
    public string LibraryPath => _store.Root;

    public Workspace Workspace { get; private set; } = new();
    private readonly Dictionary<string, MotionProfile> _profiles = new();

    /// <summary>Loest eine Spiel-Id in ihren Ablageordner auf.</summary>
    public Func<int, string> GameKey { get; set; } = id => id.ToString();

    /// <summary>Oberste Ablageordner zu einer Spiel-Id (ein Ordner je Kategorie), leer = oben.</summary>
    public Func<int, string> GameCategory { get; set; } = _ => "";

    /// <summary>Alle bekannten Kategorie-Ordner (für die Bereinigung abgelegter Kategorie-Tags).</summary>
    public IReadOnlyCollection<string> KnownCategories { get; set; } = Array.Empty<string>();

    public ProfileLibrary(IProfileStore store)
    {
        _store = store;
    }

    /// <summary>Expertenmodus — thin delegate persisted globally in App.ExpertMode (one source of truth).</summary>
    public bool ExpertMode => Workspace.App.ExpertMode;

    public void SetExpertMode(bool on)
    {
        Workspace.App.ExpertMode = on;   // no separate field — Workspace.App is the only store
        _store.SaveManifest(Workspace);
    }

    public void Load()
    {
        Workspace = _store.LoadManifest();
        _profiles.Clear();
        foreach (var p in _store.LoadAllProfiles())
        {
            NormalizeHardware(p);
            _profiles[p.Id] = p;
        }

        // Profile ohne Spiel-Eintrag dennoch anzeigen.
        SyncManifest();
    }

    public void SaveSettings()
    {
        _store.SaveManifest(Workspace);
    }

    public MotionProfile? Get(string id)
    {
        return _profiles.TryGetValue(id, out var p) ? p : null;
    }

    public IReadOnlyCollection<MotionProfile> AllProfiles()
    {
        return _profiles.Values.ToList();
    }

    public IReadOnlyList<MotionProfile> ProfilesForGame(int gameId)
    {
        // Profiles named in the game's ProfileOrder come first in that order; the rest follow
        // sorted by name, ignoring case. Ids in the order with no loaded profile are skipped.
        var items = _profiles.Values.Where(p => p.GameId == gameId).ToDictionary(p => p.Id);
        var ordered = new List<MotionProfile>();

        var game = GameEntryFor(gameId, false);
        if (game != null)
        {
            foreach (var id in game.ProfileOrder)
            {
                // Remove, not TryGetValue, so a profile already placed is not added again at the
                // end and a duplicate id in ProfileOrder is placed only once.
                if (items.Remove(id, out var p))
                {
                    ordered.Add(p);
                }
            }
        }

        ordered.AddRange(items.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase));
        return ordered;
    }

    public MotionProfile AddProfile(int gameId, JsonObject motionConfig, string name)
    {
        return Register(new MotionProfile { GameId = gameId, Name = name, MotionConfig = motionConfig });
    }

    /// <summary>Store profile imported from backup — kept intact (incl. IsPreset/IsReadOnly + GUI + full config).</summary>
    public MotionProfile AddImported(MotionProfile profile)
    {
        return Register(profile);
    }

    /// <summary>
    /// Build + install a profile from a default profile. The config is already complete;
    /// with asPreset the profile is IsPreset/IsReadOnly.
    /// </summary>
    public MotionProfile AddProfileFromDefault(int gameId, DefaultProfile def, bool asPreset = false)
    {
        return Register(BuildFromDefault(gameId, def, asPreset));
    }

    /// <summary>
    /// Ensure a newly referenced game has at least a preset profile so the auto-load machinery
    /// has a target — without ever touching an existing game.
    /// Seeds the preset ONLY when the game has no profile at all (so a manually deleted preset
    /// of an existing game is never resurrected). Persisted immediately. Returns the seeded
    /// profile, or null when nothing was seeded.
    /// </summary>
    public MotionProfile? SeedPresetsIfMissing(int gameId, DefaultProfile? firstPreset)
    {
        if (firstPreset == null) return null;
        // Any existing profile blocks seeding, so a deleted preset of a known game is not brought
        // back.
        if (ProfilesForGame(gameId).Count > 0) return null;
        return Register(BuildFromDefault(gameId, firstPreset, asPreset: true));
    }

    /// <summary>Baut ein Profil aus einer Vorlage; asPreset = schreibgeschuetztes Preset.</summary>
    private static MotionProfile BuildFromDefault(int gameId, DefaultProfile def, bool asPreset)
    {
        var p = new MotionProfile { GameId = gameId, Name = def.Name };
        // Description is the fallback when Notes is null or empty.
        p.Notes = !string.IsNullOrEmpty(def.Notes) ? def.Notes : def.Description;   // profile notes from the default
        p.Gui = CloneGui(def.Gui);                                               // clone — not shared by reference
        p.MotionConfig = (JsonObject)def.MotionConfig.DeepClone();               // game-tuned config from the default
        p.Hardware = CloneHardware(def.Hardware);                                // game hardware
        p.OpenXrEnabled = def.OpenXrEnabled;
        p.IsPreset = asPreset;
        p.IsReadOnly = asPreset;
        // Default hardware goes through the same MasterGain clamp as loaded profiles.
        NormalizeHardware(p);                                                    // Sanity: values into the valid control range
        return p;
    }

    private MotionProfile Register(MotionProfile p)
    {
        ApplyCategoryTag(p);
        _profiles[p.Id] = p;
        // Creates the game entry on demand, so registering for an unknown game id always succeeds.
        var game = GameEntryFor(p.GameId, true)!;
        game.ProfileOrder.Add(p.Id);
        // The first profile registered for a game becomes its auto-load target; an existing choice
        // is never overwritten.
        game.AutoLoadProfileId ??= p.Id;

        _store.SaveProfile(p, GameKey(p.GameId));
        _store.SaveManifest(Workspace);
        return p;
    }

    /// <summary>
    /// Dupliziert ein Profil (Preset/ReadOnly wird bewusst NICHT mitkopiert).
    /// Liegt im selben Spiel direkt hinter dem Originalprofil, in einem anderen Spiel
    /// am Ende. Gibt die Kopie zurueck.
    /// </summary>
    public MotionProfile CopyProfile(string id, string? newName = null, int? targetGameId = null)
    {
        var src = Get(id) ?? throw new InvalidOperationException($"Profil nicht gefunden: {id}");
        var srcGameId = src.GameId;
        var gameId = targetGameId ?? srcGameId;

        // The JSON round trip gives the copy its own Gui, config and hardware, so edits to it
        // never reach the source profile.
        var copy = CloneProfile(src);
        // A fresh id is needed because the clone carries the source id and would overwrite the
        // original in the dictionary and the store.
        copy.Id = Guid.NewGuid().ToString("D");
        copy.GameId = gameId;
        copy.Name = newName ?? src.Name + " (Kopie)";
        copy.CreatedUtc = copy.ModifiedUtc = DateTime.UtcNow;
        copy.IsPreset = false;
        copy.IsReadOnly = false;
        ApplyCategoryTag(copy);

        _profiles[copy.Id] = copy;
        var game = GameEntryFor(gameId, true)!;
        if (gameId == srcGameId)
        {
            var i = game.ProfileOrder.IndexOf(id);
            // If the source id is missing from the order, the copy goes to the end instead of
            // index 0.
            game.ProfileOrder.Insert(i >= 0 ? i + 1 : game.ProfileOrder.Count, copy.Id);
        }
        else
        {
            game.ProfileOrder.Add(copy.Id);
            // A copy into another game only becomes auto-load when that game had no target yet;
            // the source game keeps its choice.
            game.AutoLoadProfileId ??= copy.Id;
        }

        _store.SaveProfile(copy, GameKey(copy.GameId));
        _store.SaveManifest(Workspace);
        return copy;
    }

    /// <summary>
    /// Loescht ein Profil.
    /// </summary>
    public bool DeleteProfile(string id)
    {
        var p = Get(id);
        if (p == null) return false;
        // Presets and read-only profiles are refused outside expert mode; false is also returned
        // for an unknown id.
        if ((p.IsReadOnly || p.IsPreset) && !ExpertMode) return false; // Preset/Read-Only nur im Expertenmodus loeschbar

        _profiles.Remove(id);

        var game = GameEntryFor(p.GameId, false);
        if (game != null)
        {
            game.ProfileOrder.Remove(id);
            if (game.AutoLoadProfileId == id)
            {
                // The auto-load target moves to the first remaining profile, or null when the game
                // is now empty.
                game.AutoLoadProfileId = game.ProfileOrder.FirstOrDefault();
            }
        }

        _store.DeleteProfile(id, GameKey(p.GameId));
        _store.SaveManifest(Workspace);
        return true;
    }

    public bool SaveProfile(MotionProfile p)
    {
        var existing = Get(p.Id);
        // Only the stored profile's IsReadOnly is checked, not the passed one; an unknown id is
        // saved as new. The manifest is not saved here, so ProfileOrder stays unchanged for a new
        // id.
        if (existing?.IsReadOnly == true && !ExpertMode) return false;
        _profiles[p.Id] = p;
        _store.SaveProfile(p, GameKey(p.GameId));
        return true;
    }

    /// <summary>
    /// Autoloadprofil eines Spiels (Fallback: erstes Preset, sonst erstes Profil).
    /// </summary>
    public MotionProfile? AutoLoadProfile(int gameId)
    {
        var gameEntry = GameEntryFor(gameId, false);
        // A stale auto-load id that no longer resolves falls through to the preset, then to the
        // first profile.
        if (gameEntry?.AutoLoadProfileId != null &&
            _profiles.TryGetValue(gameEntry.AutoLoadProfileId, out var auto))
        {
            return auto;
        }
        var all = ProfilesForGame(gameId);
        return all.FirstOrDefault(p => p.IsPreset) ?? all.FirstOrDefault();
    }

    public void SetAutoLoadProfile(int gameId, string profileId)
    {
        GameEntryFor(gameId, true)!.AutoLoadProfileId = profileId;
        _store.SaveManifest(Workspace);
    }

    public bool IsGameFavorite(int gameId)
    {
        return GameEntryFor(gameId, false)?.IsFavorite == true;
    }

    public void SetGameFavorite(int gameId, bool favorite)
    {
        GameEntryFor(gameId, true)!.IsFavorite = favorite;
        _store.SaveManifest(Workspace);
    }
    private GameEntry? GameEntryFor(int gameId, bool create)
    {
        var entry = Workspace.Games.FirstOrDefault(g => g.GameId == gameId);
        if (entry == null && create)
        {
            entry = new GameEntry { GameId = gameId };
            Workspace.Games.Add(entry);
        }
        return entry;
    }

    /// <summary>
    /// Stellt sicher, dass Spiel- und Profil-Einträge im Manifest konsistent sind
    /// (manuell hinzugefuegte Profil-Ordner erscheinen ebenso).
    /// </summary>
    private void SyncManifest()
    {
        // First pass adds profile files found on disk to their game order, creating game entries
        // as needed.
        foreach (var group in _profiles.Values.GroupBy(p => p.GameId))
        {
            var game = GameEntryFor(group.Key, true)!;
            foreach (var profile in group)
            {
                if (!game.ProfileOrder.Contains(profile.Id))
                {
                    game.ProfileOrder.Add(profile.Id);
                }
            }
        }
        // Second pass drops order ids without a loaded profile and repairs a dangling auto-load
        // id.
        foreach (var game in Workspace.Games)
        {
            game.ProfileOrder.RemoveAll(id => !_profiles.ContainsKey(id));
            if (game.AutoLoadProfileId != null && !_profiles.ContainsKey(game.AutoLoadProfileId))
            {
                game.AutoLoadProfileId = game.ProfileOrder.FirstOrDefault();
            }
        }
    }

    /// <summary>
    /// Read-time migration: legacy profiles may store MasterGain×10.
    /// Values above 10 are divided by 10; the result is clamped to [1,10].
    /// </summary>
    private static void NormalizeHardware(MotionProfile p)
    {
        var hw = p.Hardware;
        if (hw == null) return;
        int g = hw.MasterGain;
        // Example: 70 becomes 7, 105 rounds to 10 (banker's rounding gives 10 for 10.5), 0 or
        // negative becomes 1.
        hw.MasterGain = g > 10
            ? Math.Clamp((int)Math.Round(g / 10.0), 1, 10)   // leftover ×10 value → /10
            : Math.Clamp(g, 1, 10);                          // ≤10: zu [1,10] klemmen
    }

    // Tiefe Klone — die Kopie darf keine Knoten mit dem Original teilen.
    private static readonly JsonSerializerOptions CloneJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    // Vollstaendige tiefe Kopie per JSON-Roundtrip.
    private static ProfileGuiSettings CloneGui(ProfileGuiSettings g) =>
        JsonSerializer.Deserialize<ProfileGuiSettings>(JsonSerializer.Serialize(g))!;

    private static HardwareConfig? CloneHardware(HardwareConfig? h) =>
        h == null ? null : JsonSerializer.Deserialize<HardwareConfig>(JsonSerializer.Serialize(h));

    private static MotionProfile CloneProfile(MotionProfile p) =>
        JsonSerializer.Deserialize<MotionProfile>(JsonSerializer.Serialize(p, CloneJson), CloneJson)!;

    /// <summary>Setzt den kategorie-eigenen Tag als IST-Zustand:
    /// fehlt er, wird er angelegt; liegt das Profil in einem anderen Ordner, wird ein fremder Kategorie-Tag entfernt und
    /// der neue angelegt. Tags, die keine bekannte Kategorie sind, bleiben. true = etwas geändert.</summary>
    private bool ApplyCategoryTag(MotionProfile p) =>
        SetCategoryTagTo(p, GameCategory(p.GameId));

    /// <summary>Ordnet EIN Profil dem gewählten Ordner zu (Kategorie-Tag = wo es liegt).</summary>
    public void SetCategoryTag(MotionProfile p, string category) => SetCategoryTagTo(p, category);

    private bool SetCategoryTagTo(MotionProfile p, string cat)
    {
        bool changed = false;
        // Fremde (andere bekannte Kategorie-)Tags entfernen — Kategorie-Tag = genau EIN Ordner.
        // Eigene Tags (nicht von anderen Ordnern beansprucht) bleiben erhalten. Nur wenn Kategorien bekannt sind.
        if (KnownCategories.Count > 0)
            changed |= p.Gui.Tags.RemoveAll(t => !string.Equals(t, cat, StringComparison.OrdinalIgnoreCase) &&
                                                 KnownCategories.Any(k => string.Equals(k, t, StringComparison.OrdinalIgnoreCase))) > 0;
        // An empty category only strips foreign category tags and adds none.
        if (string.IsNullOrWhiteSpace(cat)) return changed;                                          // keine Kategorie → nur Fremdtags weg
        if (!p.Gui.Tags.Any(t => string.Equals(t, cat, StringComparison.OrdinalIgnoreCase)))
        { p.Gui.Tags.Add(cat); changed = true; }                                                     // Kategorie-Tag = wo es liegt
        return changed;
    }

    /// <summary>Bestehende Profile: Kategorie-Tag-IST nachziehen (fehlend anlegen, fremden entfernen) — nach dem Laden.
    /// Persistiert nur geänderte. Gibt die Zahl der Änderungen zurück.</summary>
    public int BackfillCategoryTags()
    {
        int n = 0;
        foreach (var p in _profiles.Values)
            if (ApplyCategoryTag(p)) { _store.SaveProfile(p, GameKey(p.GameId)); n++; }
        return n;
    }
}
