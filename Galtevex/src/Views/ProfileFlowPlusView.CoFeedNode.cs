using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Immutable;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using Avalonia.Threading;
using Avalonia.Data;
using Galtevex.Localization;

namespace Galtevex.Views;

public partial class ProfileFlowPlusView : UserControl
{
    /// <summary>
    /// Builds one flow-node tile; every binding below without a path resolves against the tile's
    /// DataContext, which is the node item itself.
    /// </summary>
    private static Control BuildCoFeedNode()
    {
        var nodeButton = new Avalonia.Controls.Button();
        nodeButton.Classes.Add("nodeBtn");
        // The command lives on the view's DataContext, not the node, so the binding climbs to the
        // enclosing UserControl to reach SelectCommand.
        nodeButton.Bind(Avalonia.Controls.Button.CommandProperty, new Binding("DataContext.SelectCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Avalonia.Controls.UserControl) }
        });
        // An empty binding passes the node item itself as the parameter, so clicking selects
        // exactly this tile's node.
        nodeButton.Bind(Avalonia.Controls.Button.CommandParameterProperty, new Binding());

        var nodeBorder = new Avalonia.Controls.Border();
        nodeButton.Content = nodeBorder;
        nodeBorder.Classes.Add("node");
        // The style classes toggle with the node's flags, letting the stylesheet restyle co-fed
        // and selected tiles without code here.
        nodeBorder.BindClass("cofeed", new Binding("IsCoFeed"), null!);
        nodeBorder.BindClass("sel", new Binding("IsSelected"), null!);
        nodeBorder.Bind(Control.TagProperty, new Binding());

        var content = new Avalonia.Controls.StackPanel();
        nodeBorder.Child = content;

        var header = new Avalonia.Controls.StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 5d
        };
        content.Children.Add(header);

        var nameText = new Avalonia.Controls.TextBlock();
        header.Children.Add(nameText);
        nameText.Classes.Add("nodeName");
        nameText.Bind(Avalonia.Controls.TextBlock.TextProperty, new Binding("Name"));

        var cueBadge = new Avalonia.Controls.Border();
        header.Children.Add(cueBadge);
        cueBadge.Background = new ImmutableSolidColorBrush(0x22808080u);
        cueBadge.CornerRadius = new Avalonia.CornerRadius(3d, 3d, 3d, 3d);
        cueBadge.Padding = new Avalonia.Thickness(4d, 0d, 4d, 0d);
        cueBadge.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        cueBadge.Bind(Visual.IsVisibleProperty, new Binding("IsCoFeed"));

        var cueText = new Avalonia.Controls.TextBlock();
        cueBadge.Child = cueText;
        // The localized cue may come back as a binding, which keeps the text following language
        // changes, or as a plain value, which is set once.
        var cueValue = new TrExtension("Flow_Cue").ProvideValue(null!);
        if (cueValue is BindingBase cueBinding)
            cueText.Bind(Avalonia.Controls.TextBlock.TextProperty, cueBinding);
        else
            cueText.Text = cueValue?.ToString();
        cueText.FontSize = 9d;
        cueText.Opacity = 0.7;

        var valueRow = new Avalonia.Controls.StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4d
        };
        content.Children.Add(valueRow);

        var liveText = new Avalonia.Controls.TextBlock();
        valueRow.Children.Add(liveText);
        liveText.Classes.Add("nodeVal");
        liveText.Foreground = new ImmutableSolidColorBrush(0xFF7F77DDu);
        // Shows one decimal place, so a live value of 12.34 reads as 12.3.
        liveText.Bind(Avalonia.Controls.TextBlock.TextProperty, new Binding("Live") { StringFormat = "{0:0.0}" });

        var unitText = new Avalonia.Controls.TextBlock();
        valueRow.Children.Add(unitText);
        unitText.Classes.Add("nodeVal");
        unitText.Foreground = new ImmutableSolidColorBrush(0xFF7F77DDu);
        unitText.Opacity = 0.7;
        unitText.Bind(Avalonia.Controls.TextBlock.TextProperty, new Binding("Unit"));

        var bar = new Avalonia.Controls.Border();
        content.Children.Add(bar);
        bar.Classes.Add("bar");

        var barFill = new Avalonia.Controls.Border();
        bar.Child = barFill;
        barFill.Classes.Add("barfill");
        // The fill width is taken from BarWidth as given; nothing here scales or clamps it to the
        // bar.
        barFill.Bind(Avalonia.Layout.Layoutable.WidthProperty, new Binding("BarWidth"));
        barFill.Background = new ImmutableSolidColorBrush(0xFF7F77DDu);

        return nodeButton;
    }
}
