using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Galtevex.ViewModels;

namespace Galtevex.Views;

public partial class ProfileFlowPlusView : UserControl
{
    /// <summary>
    /// P0 to P3 hold the curve's control points; Phase tracks the moving dot along it.
    /// </summary>
    private sealed class Wire
    {
        public Path Path = default!;
        public Ellipse Dot = default!;
        public object From = default!;
        public object To = default!;
        public Point P0, P1, P2, P3;
        public double Phase;
    }

    private static readonly FuncDataTemplate<object> NameTemplate = new((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    });

    private static readonly FuncDataTemplate<object> NodeTemplate = new((_, _) => BuildSourceNode());

    private static Control BuildSourceNode()
    {
        var button = new Button();
        button.Classes.Add("nodeBtn");
        // The command comes from the enclosing UserControl's DataContext, not the node item, so
        // one SelectCommand serves every node; the item itself is passed as the parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding());

        var node = new Border();
        node.Classes.Add("node");
        // The "sel" class follows IsSelected, letting styles highlight the chosen node without a
        // separate template.
        node.BindClass("sel", new Binding("IsSelected"), null);
        // Tag carries the node item so code walking the visual tree can map this border back to
        // its data, for example when anchoring wires.
        node.Bind(Control.TagProperty, new Binding());
        button.Content = node;

        var body = new StackPanel();
        node.Child = body;

        var name = new TextBlock();
        name.Classes.Add("nodeName");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        body.Children.Add(name);

        var valueRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        body.Children.Add(valueRow);

        var live = new TextBlock();
        live.Classes.Add("nodeVal");
        live.Bind(TextBlock.TextProperty, new Binding("Live") { StringFormat = "{0:0.00}" });
        valueRow.Children.Add(live);

        var unit = new TextBlock { Opacity = 0.6 };
        unit.Classes.Add("nodeVal");
        unit.Bind(TextBlock.TextProperty, new Binding("Unit"));
        valueRow.Children.Add(unit);

        var bar = new Border();
        bar.Classes.Add("bar");
        body.Children.Add(bar);

        var barFill = new Border { Background = new ImmutableSolidColorBrush(0xFF888780) };
        barFill.Classes.Add("barfill");
        // Width is taken directly from BarWidth in device-independent pixels, so the view model
        // must scale it to the bar's track width.
        barFill.Bind(Layoutable.WidthProperty, new Binding("BarWidth"));
        bar.Child = barFill;

        var chipRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Margin = new Thickness(0, 5, 0, 0) };
        body.Children.Add(chipRow);

        var gainChip = new Border();
        gainChip.Classes.Add("nchip");
        gainChip.Bind(Visual.IsVisibleProperty, new Binding("Gain.Present"));
        chipRow.Children.Add(gainChip);

        var gainText = new TextBlock();
        // "0.#" drops a trailing zero: a gain of 2 shows as ×2, 1.25 as ×1.3.
        gainText.Bind(TextBlock.TextProperty, new Binding("Gain.Value") { StringFormat = "×{0:0.#}" });
        gainChip.Child = gainText;

        var limitChip = new Border();
        limitChip.Classes.Add("chip");
        // "hit" is toggled independently of visibility, so a hidden limit chip can still hold the
        // class; styles only show it when Limit.Present is true.
        limitChip.BindClass("hit", new Binding("LimitHit"), null);
        limitChip.Bind(Visual.IsVisibleProperty, new Binding("Limit.Present"));
        chipRow.Children.Add(limitChip);

        var limitText = new TextBlock();
        limitText.Bind(TextBlock.TextProperty, new Binding("Limit.Max") { StringFormat = "⊓ ±{0:0.#}" });
        limitChip.Child = limitText;

        return button;
    }
}
