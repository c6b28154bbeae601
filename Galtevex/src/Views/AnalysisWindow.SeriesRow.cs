/*
 * Builds the row template for one data series: a 140-wide header with a coloured swatch and a
 * name, then thirty numeric cells in a horizontal line. Every visible value comes from bindings to
 * the item's data context (Brush, Name, Value1 to Value30, Columns.Show1 to Show30). A style
 * scoped to the row gives all cells one fixed width, so columns line up from row to row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Galtevex.Views;

public partial class AnalysisWindow
{
    private const int ValueColumnCount = 30;

    // Columns 21..26 are drawn slightly dimmed.
    private const int DimmedFirstColumn = 20;
    private const int DimmedColumnCount = 6;

    /// <summary>
    /// The data argument is ignored; each item gets a freshly built row and receives its data only
    /// through the bindings.
    /// </summary>
    public static readonly IDataTemplate SeriesRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildSeriesRow());

    private static Control BuildSeriesRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 1, 0, 1),
        };

        // The selector matches only TextBlocks with class "v", so the header label keeps its own
        // font.
        var valueStyle = new Style(x => x.OfType<TextBlock>().Class("v"));
        valueStyle.Setters.Add(new Setter(Layoutable.WidthProperty, 56d));
        valueStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        valueStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12d));
        valueStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, new FontFamily("Consolas,monospace")));
        row.Styles.Add(valueStyle);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Width = 140,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var swatch = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
        header.Children.Add(swatch);

        var label = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(label);

        row.Children.Add(header);

        for (var i = 0; i < ValueColumnCount; i++)
        {
            var cell = new TextBlock();
            cell.Classes.Add("v");
            // Binding paths are one-based: i = 0 binds Value1 and Columns.Show1.
            cell.Bind(TextBlock.TextProperty, new Binding($"Value{i + 1}"));
            cell.Bind(Visual.IsVisibleProperty, new Binding($"Columns.Show{i + 1}"));
            // The zero-based range 20 to 25 here is what the comment above numbers from one.
            if (i >= DimmedFirstColumn && i < DimmedFirstColumn + DimmedColumnCount)
                cell.Opacity = 0.85;
            row.Children.Add(cell);
        }

        return row;
    }
}
