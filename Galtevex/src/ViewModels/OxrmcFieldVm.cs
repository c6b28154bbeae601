using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Galtevex.Services;

namespace Galtevex.ViewModels;

/// <summary>
/// How one OpenXR-MC.ini value is edited.
/// </summary>
public enum OxrmcKind
{
    Bool,
    Number,
    Text,
    Enum
}

/// <summary>
/// One OpenXR-MC.ini value. Only one value property is meaningful for a
/// given <see cref="Kind"/>; writing any of them goes straight back to the
/// file through the commit callback.
/// </summary>
public partial class OxrmcFieldVm : ObservableObject
{
    private readonly IniEntry _entry;
    private readonly Action<IniEntry, string> _commit;
    private readonly bool _suppress;

    public OxrmcFieldVm(IniEntry entry, OxrmcKind kind, bool readOnly,
        IReadOnlyList<string>? options, int decimals,
        Action<IniEntry, string> commit)
    {
        _entry = entry;
        Kind = kind;
        IsReadOnly = readOnly;
        Options = options;
        _commit = commit;
        // The format string sets the decimals written back, e.g. decimals 2 gives "0.00", so 1.5
        // is saved as "1.50".
        FormatString = decimals > 0 ? "0." + new string('0', decimals) : "0";

        // The value properties are filled from the file here. Suppressing commits keeps that
        // initial filling from writing the same value back.
        _suppress = true;
        switch (kind)
        {
            case OxrmcKind.Bool:
                // Any stored value other than "1" starts the switch as off.
                BoolValue = entry.Value == "1";
                break;
            case OxrmcKind.Number:
                // A number that does not parse is shown as 0. It is only written back once the
                // user edits it.
                NumberValue = decimal.TryParse(entry.Value, NumberStyles.Any,
                    CultureInfo.InvariantCulture, out var d) ? d : 0;
                break;
            default:
                TextValue = entry.Value;
                break;
        }
        _suppress = false;
    }

    public string Key => _entry.Key;
    public OxrmcKind Kind { get; }
    public bool IsReadOnly { get; }
    /// <summary>Fixed choices for an Enum field; null for free entry.</summary>
    public IReadOnlyList<string>? Options { get; }
    /// <summary>"0" / "0.00" rendering for the numeric editor.</summary>
    public string FormatString { get; }

    public bool IsBool => Kind == OxrmcKind.Bool;
    public bool IsNumber => Kind == OxrmcKind.Number;
    public bool IsText => Kind == OxrmcKind.Text;
    public bool IsEnum => Kind == OxrmcKind.Enum;

    [ObservableProperty] private bool _boolValue;
    [ObservableProperty] private decimal _numberValue;
    [ObservableProperty] private string _textValue = "";

    partial void OnBoolValueChanged(bool value)
    {
        // Read-only fields never write, even when the editor changes the value.
        if (_suppress || IsReadOnly) return;
        _commit(_entry, value ? "1" : "0");
    }

    partial void OnNumberValueChanged(decimal value)
    {
        if (_suppress || IsReadOnly) return;
        _commit(_entry, value.ToString(FormatString, CultureInfo.InvariantCulture));
    }

    partial void OnTextValueChanged(string value)
    {
        if (_suppress || IsReadOnly) return;
        // A null from the editor is saved as an empty value.
        _commit(_entry, value ?? "");
    }
}
