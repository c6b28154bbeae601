/*
 * Lets XAML write a localization key and returns a one-way binding to the shared Localizer's
 * indexer, so the text updates whenever the language changes.
 */
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using System;

namespace Dashboard.Localization;

// Markup-Extension die einen Binding auf Localizer.Instance["key"] erzeugt. {loc:Tr UI_Header_ConnectedTo}
public sealed class TrExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public TrExtension()
    {
    }

    public TrExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The "[key]" path targets the indexer, which is what the Localizer's "Item" change
        // notification refreshes.
        return new Binding($"[{Key}]")
        {
            Source = Localizer.Instance,
            Mode = BindingMode.OneWay
        };
    }
}
