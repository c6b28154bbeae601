/*
 * Serves localized strings from one resource set through a string indexer and switches the UI
 * culture at runtime. After a language change it raises PropertyChanged for "Item", so every
 * binding on the indexer re-reads its string.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace Dashboard.Localization;

public sealed class Localizer : INotifyPropertyChanged
{
    public static Localizer Instance { get; } = new();

    private readonly ResourceManager _rm =
        new("Dashboard.Resources.Strings", typeof(Localizer).Assembly);

    private CultureInfo _culture = CultureInfo.CurrentUICulture;

    /// <summary>
    /// A missing resource returns the key itself, so an untranslated entry shows its key instead of
    /// an empty text.
    /// </summary>
    public string this[string key] => _rm.GetString(key, _culture) ?? key;

    public string CurrentLanguage => _culture.TwoLetterISOLanguageName;

    public void SetLanguage(string twoLetterCode)
    {
        // Asking for the current language again does nothing, so bindings are not refreshed
        // needlessly.
        if (string.Equals(_culture.TwoLetterISOLanguageName, twoLetterCode, StringComparison.OrdinalIgnoreCase))
            return;

        // An unrecognised code makes the CultureInfo constructor throw, leaving the previous
        // culture in place.
        _culture = new CultureInfo(twoLetterCode);
        CultureInfo.CurrentUICulture = _culture;

        // Alle "[key]"-Bindings feuern lassen (Avalonia hört auf den Indexer-Namen "Item").
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
