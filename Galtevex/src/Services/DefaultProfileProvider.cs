/*
 * Loads default profiles for a game from JSON files. ForGame picks the game's folder under the
 * root by the first space-separated word of the game name, then adds the shared _common folder,
 * reading each folder's files in case-insensitive name order. Files that fail to deserialize or
 * yield null are skipped, and a profile with a blank name takes its file name. HasDefaults checks
 * the same two folders for any .json file without reading it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Galtevex.Models;

namespace Galtevex.Services;

public sealed class DefaultProfileProvider
{
    public const string CommonDirName = "_common";
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    readonly string _root;

    // root = defaults directory. Bundled default: <app>/defaults
    public DefaultProfileProvider(string? root = null)
    {
        _root = root ?? Path.Combine(AppContext.BaseDirectory, "defaults");
    }

    public string Root => _root;

    public IReadOnlyList<DefaultProfile> ForGame(string gameName)
    {
        var list = new List<DefaultProfile>();
        // Game-specific profiles come before the common ones in the returned list, and a missing
        // game folder adds nothing.
        LoadInto(ResolveGameDir(gameName), list);
        LoadInto(Path.Combine(_root, CommonDirName), list);
        return list;
    }

    public bool HasDefaults(string gameName)
        => HasJson(ResolveGameDir(gameName)) || HasJson(Path.Combine(_root, CommonDirName));

    static void LoadInto(string? dir, List<DefaultProfile> list)
    {
        if (dir == null || !Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir, "*.json")
                                      .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            DefaultProfile? p = null;
            try { p = JsonSerializer.Deserialize<DefaultProfile>(File.ReadAllText(file), Json); }
            catch { /* defaults must not break the app */ }
            if (p == null) continue;
            if (string.IsNullOrWhiteSpace(p.Name)) p.Name = Path.GetFileNameWithoutExtension(file);
            list.Add(p);
        }
    }

    static bool HasJson(string? dir)
        => dir != null && Directory.Exists(dir) &&
           Directory.EnumerateFiles(dir, "*.json").Any();

    // First word of the game name -> "<root>/<word>", exact or case-insensitive.
    string? ResolveGameDir(string gameName)
    {
        if (string.IsNullOrWhiteSpace(gameName) || !Directory.Exists(_root)) return null;
        // For example, "Foo Bar 2" resolves via the word "Foo": "<root>/Foo" is tried first, then
        // any subfolder whose name matches case-insensitively, such as "<root>/foo". If neither
        // exists, the result is null.
        var baseName = gameName.Split(new[] { ' ' }, StringSplitOptions.None)[0];
        var direct = Path.Combine(_root, baseName);
        if (Directory.Exists(direct)) return direct;
        return Directory.EnumerateDirectories(_root)
            .FirstOrDefault(d => string.Equals(Path.GetFileName(d), baseName,
                                               StringComparison.OrdinalIgnoreCase));
    }
}
