using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace Galtevex.Views;

public partial class ProfileFlowPlusView : UserControl
{
private partial class FlowEditorBuilder
{
/// <summary>
/// Panel template for the item list; horizontal orientation fills rows left to right and wraps to a
/// new row when width runs out.
/// </summary>
public static object BuildChipPanel(IServiceProvider serviceProvider)
{
var wrapPanel = new WrapPanel();
wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
return wrapPanel;
}

public static object BuildSelectedChip(IServiceProvider serviceProvider)
{
var border = new Border();
border.Classes.Add("nchip");
border.Margin = new Thickness(0, 0, 3, 3);
var textBlock = new TextBlock();
border.Child = textBlock;
textBlock.Bind(TextBlock.TextProperty, new Binding());
return border;
}

public static object BuildPickerItem(IServiceProvider serviceProvider)
{
var button = new Button();
button.HorizontalAlignment = HorizontalAlignment.Stretch;
button.HorizontalContentAlignment = HorizontalAlignment.Left;
// Fully transparent white, so the row shows no fill yet still takes pointer hits, which a null
// background would not.
button.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
button.BorderThickness = new Thickness(0, 0, 0, 0);
button.Padding = new Thickness(6, 3, 6, 3);
button.Bind(Visual.OpacityProperty, new Binding("Dim"));
// Items carry no add command; the binding climbs to the enclosing UserControl and uses its
// DataContext, passing the item itself as parameter.
button.Bind(Button.CommandProperty, new Binding("DataContext.AddPickedCommand")
{
RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
});
button.Bind(Button.CommandParameterProperty, new Binding());
var textBlock = new TextBlock();
button.Content = textBlock;
textBlock.Bind(TextBlock.TextProperty, new Binding("Label"));
return button;
}
}
}
