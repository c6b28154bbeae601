using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Localization;
using Galtevex.Services;

namespace Galtevex.ViewModels;

/// <summary>
/// View model for the OpenXR-MC.ini settings: each changed value is written
/// back to the file immediately, and a shortcut list can send its hotkey
/// combination on demand.
/// </summary>
public partial class OxrmcIniViewModel : ObservableObject
{
    private readonly OxrmcIniFile _file = new();
    private bool _built;

    public ObservableCollection<OxrmcSectionVm> Sections { get; } = [];
    public ObservableCollection<OxrmcShortcutVm> Shortcuts { get; } = [];

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _path = "";
    [ObservableProperty] private OxrmcShortcutVm? _selectedShortcut;
    [ObservableProperty] private bool _available;

    public bool HasShortcuts => Shortcuts.Count > 0;

    /// <summary>
    /// Loads the file the first time it is needed.
    /// </summary>
    public void EnsureLoaded()
    {
        // The flag is set before loading, so a failed first load is not retried here; only the
        // Reload command tries again.
        if (_built) return;
        _built = true;
        Reload();
    }

    [RelayCommand]
    private void Reload()
    {
        // Reload can run many times, so both lists are emptied first to avoid duplicate sections
        // and shortcuts.
        Sections.Clear();
        Shortcuts.Clear();

        var loaded = _file.Load();
        Path = _file.Path;
        Available = loaded;
        if (!loaded)
        {
            Status = L("Oxrmc_NotFound");
            return;
        }

        Status = "";
        foreach (var section in _file.Sections)
        {
            // The shortcuts section becomes the list of sendable combinations rather than editable
            // fields.
            if (section.Name.Equals("shortcuts", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var entry in section.Entries)
                    Shortcuts.Add(new OxrmcShortcutVm(entry.Key, entry.Value));
                continue;
            }

            var vm = new OxrmcSectionVm(section.Name);
            foreach (var entry in section.Entries)
            {
                var (kind, readOnly, options, decimals) = Classify(section.Name, entry.Key, entry.Value);
                // A current value outside the fixed choices is put at the front so the list can
                // still show it, e.g. type "foo" gives "foo", "controller", "vive", and so on.
                if (options != null && !options.Contains(entry.Value, StringComparer.OrdinalIgnoreCase))
                    options = new[] { entry.Value }.Concat(options).ToList();
                vm.Fields.Add(new OxrmcFieldVm(entry, kind, readOnly, options, decimals, Commit));
            }
            // Sections with no entries are not shown.
            if (vm.Fields.Count > 0) Sections.Add(vm);
        }

        SelectedShortcut = Shortcuts.FirstOrDefault();
        // HasShortcuts is computed from the collection, so its change has to be raised by hand.
        OnPropertyChanged(nameof(HasShortcuts));
    }

    private void Commit(IniEntry entry, string value)
    {
        // The status line reports each save, so a failed write shows up after the change that
        // caused it.
        Status = _file.Set(entry, value)
            ? L("Oxrmc_Saved")
            : L("Oxrmc_SaveFailed");
    }

    [RelayCommand]
    private void SendShortcut()
    {
        if (SelectedShortcut == null) return;
        // Only the combination string of the selected entry is sent, and the status line reports
        // whether sending worked.
        var ok = WinHotkeys.TrySend(SelectedShortcut.Combo);
        Status = ok
            ? L("Oxrmc_Sent") + ": " + SelectedShortcut.Name
            : L("Oxrmc_SendFailed");
    }

    /// <summary>
    /// How a field is edited. The tracker type and side get fixed choices
    /// and the tracker COR values are read-only. Any other field is
    /// classified by its value: 0/1 is a switch, digits are a number,
    /// anything else is free text.
    /// </summary>
    private static (OxrmcKind Kind, bool ReadOnly, IReadOnlyList<string>? Options, int Decimals) Classify(
        string section, string key, string value)
    {
        string s = section.ToLowerInvariant(), k = key.ToLowerInvariant();

        if (s == "tracker")
        {
            if (k == "type")
                return (OxrmcKind.Enum,
                    false,
                    new[] { "controller", "vive", "yaw", "srs", "flypt", "rotovr" }, 0);
            if (k == "side")
                return (OxrmcKind.Enum,
                    false,
                    ["right", "left", "*_foot", "*_shoulder", "*_elbow", "*_knee",
                        "waist", "chest", "camera", "keyboard"], 0);
            // COR values are shown read-only; non-numeric ones as text.
            if (k.StartsWith("cor"))
            {
                // Any COR value containing '.' is shown as a number with two decimals, e.g. "0.5"
                // shows as 0.50. A whole number like "12" has no decimals, and anything else is
                // text.
                bool fraction = value.Contains('.');
                return (fraction || int.TryParse(value, out _) ? OxrmcKind.Number : OxrmcKind.Text,
                    true, null, fraction ? 2 : 0);
            }
        }

        // Only the exact strings "0" and "1" match here. Other spellings fall through to the
        // integer parse below.
        if (value == "0" || value == "1")
            return (OxrmcKind.Bool, false, null, 0);
        // A value with '.' stays a two-decimal number, so "1.0" is never taken as a switch.
        if (value.Contains('.') && double.TryParse(value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out _))
            return (OxrmcKind.Number, false, null, 2);
        // The integer style allows spaces and a sign, so " 1" or "+1" still parses to 1 and
        // becomes a switch.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
        {
            // 0/1 stays a switch; any other integer is a whole number.
            return n is 0 or 1 ? (OxrmcKind.Bool, false, null, 0) : (OxrmcKind.Number, false, null, 0);
        }
        // Values that parse as neither kind of number, including an empty value, are edited as
        // free text.
        return (OxrmcKind.Text, false, null, 0);
    }

    private static string L(string key) => Localizer.Instance[key];
}

/// <summary>One [section] of OpenXR-MC.ini.</summary>
public sealed class OxrmcSectionVm
{
    public string Name { get; }
    public List<OxrmcFieldVm> Fields { get; } = new();

    public OxrmcSectionVm(string name) => Name = name;
}

/// <summary>One [shortcuts] entry: a name and its key combination.</summary>
public sealed class OxrmcShortcutVm
{
    public OxrmcShortcutVm(string name, string combo)
    {
        Name = name;
        Combo = combo;
    }

    public string Name { get; }
    public string Combo { get; }
    public string Display => Name + "  (" + Combo + ")";
}
