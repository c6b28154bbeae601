using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using TaldaLor.RigConfig;
using Galtevex.Localization;
using Galtevex.Models;

namespace Galtevex.Views;

public partial class ProfileFlowPlusView : UserControl
{
    // Editor body for a lane-combine step.
    private static Control BuildCombineLaneEditor()
    {
        var root = new StackPanel { Spacing = 8 };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        root.Children.Add(header);

        var kind = new TextBlock();
        header.Children.Add(kind);
        kind.Classes.Add("edKind");
        SetLocalized(kind, TextBlock.TextProperty, "Flow_LaneCombine");

        var name = new TextBlock();
        header.Children.Add(name);
        name.Classes.Add("edHdr");
        // Relative to the step this editor is bound to.
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var note = new TextBlock();
        root.Children.Add(note);
        note.Classes.Add("edNote");
        SetLocalized(note, TextBlock.TextProperty, "Flow_CombineNote");

        var addInput = new ToggleButton();
        root.Children.Add(addInput);
        SetLocalized(addInput, ContentControl.ContentProperty, "FlowP_AddInput");
        addInput.Padding = new Thickness(8, 3, 8, 3);
        addInput.HorizontalAlignment = HorizontalAlignment.Left;
        // Resolved against the nearest UserControl ancestor's DataContext rather than this
        // editor's own, whose DataContext is the step (see the "Name" binding); the toggle is
        // shown only in expert mode.
        addInput.Bind(Visual.IsVisibleProperty, new Binding("DataContext.ShowExpert")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // TwoWay so that clicking the toggle opens or closes the picker through PickerOpen, and
        // the toggle follows when PickerOpen changes elsewhere.
        addInput.Bind(ToggleButton.IsCheckedProperty, new Binding("DataContext.PickerOpen")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            Mode = BindingMode.TwoWay
        });

        return root;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue may return a binding that tracks the current language, or a fixed value;
        // the null service provider means the extension must not depend on one.
        var value = new TrExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
