using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Galtevex.ViewModels;

namespace Galtevex.Views;

// Item templates of the code-built layout (axis toggles, time-flow axis picker, metric rows),
// ported from the generated LatencyView.axaml.g.cs, which stays out of the build.
public partial class LatencyView : UserControl
{
    /// <summary>
    /// The toggles line up side by side in one row.
    /// </summary>
    private static Panel BuildAxisItemsPanel() => new StackPanel { Orientation = Orientation.Horizontal };

    private static Control BuildAxisToggle(AxisMetricsItem item)
    {
        var checkBox = new CheckBox { Margin = new Thickness(0, 0, 6, 0) };
        // IsChecked binds two-way by default in Avalonia, so ticking the box writes back to
        // Selected.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(AxisMetricsItem.Selected)));
        checkBox.Bind(ContentControl.ContentProperty, new Binding(nameof(AxisMetricsItem.Name)));
        return checkBox;
    }

    /// <summary>
    /// The text binds to Name on the DataContext the host gives the template.
    /// </summary>
    private static Control BuildTimeFlowAxisItem(object item)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding(nameof(AxisMetricsItem.Name)));
        return textBlock;
    }

    private static Control BuildAxisMetricsRow(AxisMetricsItem item)
    {
        // Six fixed-width columns match the header row, and the last star column takes the rest
        // for the reason note.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("70,95,100,85,80,90,*"),
            Margin = new Thickness(0, 1, 0, 1)
        };
        AddCell(grid, 0, nameof(AxisMetricsItem.Name));
        // The numeric columns use a monospaced font so digits line up from row to row.
        AddCell(grid, 1, nameof(AxisMetricsItem.DeadTimeText)).FontFamily = new FontFamily("Consolas");
        AddCell(grid, 2, nameof(AxisMetricsItem.DelayText)).FontFamily = new FontFamily("Consolas");
        AddCell(grid, 3, nameof(AxisMetricsItem.CorrText)).FontFamily = new FontFamily("Consolas");
        AddCell(grid, 4, nameof(AxisMetricsItem.RatioText)).FontFamily = new FontFamily("Consolas");
        AddCell(grid, 5, nameof(AxisMetricsItem.VibrationText)).FontFamily = new FontFamily("Consolas");
        var note = AddCell(grid, 6, nameof(AxisMetricsItem.Reason));
        note.Opacity = 0.6;
        note.FontSize = 11;
        return grid;
    }

    /// <summary>
    /// Returns the cell so the caller can style it after the binding is set.
    /// </summary>
    private static TextBlock AddCell(Grid grid, int column, string path)
    {
        var textBlock = new TextBlock();
        grid.Children.Add(textBlock);
        Grid.SetColumn(textBlock, column);
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        return textBlock;
    }
}
