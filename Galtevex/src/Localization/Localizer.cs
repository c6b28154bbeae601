using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace Galtevex.Localization;

/// <summary>
/// Runtime language switch backed by the Strings resources.
/// Changing the language raises a change of CurrentLanguage so bound translations refresh.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    /// <summary>
    /// The string resources are loaded explicitly through a ResourceManager.
    /// </summary>
    private readonly ResourceManager _rm = new(
        "Galtevex.Resources.Strings", typeof(Localizer).Assembly);

    /// <summary>
    /// This starts from the OS UI culture until SetLanguage is called.
    /// </summary>
    private CultureInfo _culture = CultureInfo.CurrentUICulture;

    public static Localizer Instance { get; } = new();

    public string this[string key]
    {
        // If a key has no translation, the key itself is returned, so a missing entry shows up as
        // its key text in the UI.
        get => _rm.GetString(key, _culture) ?? key;
    }

    public string CurrentLanguage => _culture.TwoLetterISOLanguageName;

    public void SetLanguage(string twoLetterCode)
    {
        // Setting the same language again, in any letter case, returns early and raises no change.
        // Invalid codes throw CultureNotFoundException from the CultureInfo constructor.
        if (string.Equals(_culture.TwoLetterISOLanguageName, twoLetterCode, StringComparison.OrdinalIgnoreCase))
            return;
        _culture = new CultureInfo(twoLetterCode);
        // This also sets the thread's UI culture, so resource lookups elsewhere follow the switch.
        CultureInfo.CurrentUICulture = _culture;
        // Only CurrentLanguage is announced. Every Tr binding listens to it and re-runs the
        // lookup.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// {Loc:Tr Key} — a binding on Localizer.CurrentLanguage (updates on every language
/// switch) plus the ResourceManager lookup. Usage: Text="{Loc:Tr BTN_CANCEL}".
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    public TrExtension()
    {
    }

    public TrExtension(string key)
    {
        Key = key;
    }

    public string Key { get; set; } = string.Empty;

    public override object? ProvideValue(IServiceProvider serviceProvider)
    {
        // The bound value, the language code, only triggers the refresh. The converter ignores it
        // and looks up ConverterParameter instead.
        var b = new Binding(nameof(Localizer.CurrentLanguage)) { Source = Localizer.Instance };
        b.Mode = BindingMode.OneWay;
        b.Converter = LookupConverter.Instance;
        b.ConverterParameter = Key;
        return b;
    }

    private sealed class LookupConverter : IValueConverter
    {
        public static readonly LookupConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            Localizer.Instance[parameter as string ?? string.Empty];

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
