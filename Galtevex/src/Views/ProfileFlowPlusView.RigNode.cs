using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Galtevex.ViewModels;

namespace Galtevex.Views
{
    // Node canvas: each node shows its name above its live value, a fill bar and
    // limit chips (range, speed, acceleration). Clicking a node selects it.
    public partial class ProfileFlowPlusView : UserControl
    {
        private static Control BuildRigNode()
        {
            var button = new Button();
            button.Classes.Add("nodeBtn");
            // The command lives on the view's DataContext, not on the node item, so the binding
            // walks up to the enclosing UserControl; the node item itself goes in as the command
            // parameter.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            button.Bind(Button.CommandParameterProperty, new Binding());

            var node = new Border();
            node.Classes.Add("node");
            // Toggles the "sel" style class as IsSelected changes; with a null source the binding
            // resolves against the node item.
            node.BindClass("sel", new Binding("IsSelected"), null);
            // Tag carries the node item itself, so code that reaches the Border can get back to
            // its item.
            node.Bind(Control.TagProperty, new Binding());
            button.Content = node;

            var stack = new StackPanel();
            node.Child = stack;

            var name = new TextBlock();
            name.Classes.Add("nodeName");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            stack.Children.Add(name);

            var value = new TextBlock();
            value.Classes.Add("nodeVal");
            value.Bind(TextBlock.TextProperty, new Binding("LiveText"));
            stack.Children.Add(value);

            var bar = new Border();
            bar.Classes.Add("bar");
            var fill = new Border();
            fill.Classes.Add("barfill");
            // Fill width comes straight from BarWidth in device-independent pixels, so the item
            // must supply a value already scaled to the bar's width.
            fill.Bind(Layoutable.WidthProperty, new Binding("BarWidth"));
            fill.Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1D9E75));
            bar.Child = fill;
            stack.Children.Add(bar);

            var chips = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                Margin = new Thickness(0, 5, 0, 0)
            };
            chips.Children.Add(BuildChip("LimitHit", "OutRange.Present", "OutRange.Max", "⊓ ±{0:0.#}"));
            chips.Children.Add(BuildChip("SpeedHit", "OutSpeed.Present", "OutSpeed.Value", "v≤{0:0}"));
            chips.Children.Add(BuildChip("AccelHit", "OutAccel.Present", "OutAccel.Value", "a≤{0:0}"));
            stack.Children.Add(chips);

            return button;
        }

        private static Border BuildChip(string hitPath, string presentPath, string valuePath, string format)
        {
            var chip = new Border();
            chip.Classes.Add("chip");
            chip.BindClass("hit", new Binding(hitPath), null);
            // Each chip shows only when its limit is present; "hit" only recolours it.
            chip.Bind(Visual.IsVisibleProperty, new Binding(presentPath));

            var text = new TextBlock();
            // A format like "v≤{0:0}" rounds 12.6 to "v≤13"; "±{0:0.#}" keeps one decimal, so 2.25
            // shows as "±2.2".
            text.Bind(TextBlock.TextProperty, new Binding(valuePath) { StringFormat = format });
            chip.Child = text;

            return chip;
        }
    }
}
