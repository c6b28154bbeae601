using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace Galtevex.Views;

public partial class ProfileFlowPlusView : UserControl
{
    private static Control BuildCombineNode()
    {
        var button = new Button();
        button.Classes.Add("nodeBtn");
        // The tile's own DataContext is the node, so the command is looked up on the nearest
        // UserControl's DataContext instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty binding passes the node itself, so the command learns which node was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var node = new Border();
        button.Content = node;
        node.Classes.Add("node");
        // Adds the "sel" class only while IsSelected is true, which gives the highlight.
        node.BindClass("sel", new Binding("IsSelected"), null);
        node.Bind(Control.TagProperty, new Binding());

        var content = new StackPanel();
        node.Child = content;

        var nameText = new TextBlock();
        content.Children.Add(nameText);
        nameText.Classes.Add("nodeName");
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

        var valueText = new TextBlock();
        content.Children.Add(valueText);
        valueText.Classes.Add("nodeVal");
        // Two decimals, so a Live of 0.456 shows as "0.46".
        valueText.Bind(TextBlock.TextProperty, new Binding("Live") { StringFormat = "{0:0.00}" });

        var bar = new Border();
        content.Children.Add(bar);
        bar.Classes.Add("bar");

        var barFill = new Border();
        bar.Child = barFill;
        barFill.Classes.Add("barfill");
        // The fill width comes from BarWidth as is, so that value must already be in pixels.
        barFill.Bind(Layoutable.WidthProperty, new Binding("BarWidth"));
        barFill.Background = new ImmutableSolidColorBrush(0xFF378ADDu);

        var chips = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3.0,
            Margin = new Thickness(0.0, 5.0, 0.0, 0.0)
        };
        content.Children.Add(chips);

        var inputChip = new Border();
        chips.Children.Add(inputChip);
        inputChip.Classes.Add("nchip");

        var inputCountText = new TextBlock();
        inputChip.Child = inputCountText;
        // An InputCount of 3 shows as "Σ 3".
        inputCountText.Bind(TextBlock.TextProperty, new Binding("InputCount") { StringFormat = "Σ {0}" });

        return button;
    }
}
