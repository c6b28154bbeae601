using System;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Dashboard.Views.Config;

public partial class RigDesignerWindow : Window
{
    /// <summary>
    /// Template for one entry: a title tinted by its hex colour, followed by a wrapped description.
    /// </summary>
    private IDataTemplate BuildEntryTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var title = new TextBlock { FontSize = 12 };
        title.Bind(TextBlock.TextProperty, new Binding("Icon"));
        // The binding resolves against each entry's DataContext (a DesignerIssueVm with Icon, Color
        // and Message); a null or unparsable Color shows grey.
        title.Bind(TextBlock.ForegroundProperty, new Binding("Color")
        {
            Converter = this.FindResource("HexBrush") as IValueConverter
        });
        panel.Children.Add(title);

        var description = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Message"));
        panel.Children.Add(description);

        return panel;
    });
}

/// <summary>
/// Converts a hex colour string (#RRGGBB) to a <see cref="SolidColorBrush"/>.
/// Falls back to grey for null or unrecognised values.
/// </summary>
public sealed class HexBrushConverter : Avalonia.Data.Converters.IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Color.TryParse accepts more than #RRGGBB, such as #AARRGGBB and named colours, so those
        // also tint the title.
        if (value is string str && Color.TryParse(str, out Color c))
            return new SolidColorBrush(c);
        return Brushes.Gray;
    }

    /// <summary>
    /// Bindings here are one-way, display only.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
