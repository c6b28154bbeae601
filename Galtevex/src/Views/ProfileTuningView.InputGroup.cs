using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Galtevex.Localization;

namespace Galtevex.Views;

public partial class ProfileTuningView : UserControl
{
    // Card for one input group: header with expander toggle, name and the single-input
    // gain/limit fields, then the crop and spike filters of the primary input, then the inputs.
    private static Control BuildInputGroup()
    {
        // The bottom margin of 6 spaces consecutive cards; the "gb" and "gbh" classes take their
        // look from the view's styles.
        var card = new Border { Margin = new Thickness(0, 0, 0, 6) };
        card.Classes.Add("gb");

        var body = new StackPanel();
        card.Child = body;

        var headerBorder = new Border();
        headerBorder.Classes.Add("gbh");
        body.Children.Add(headerBorder);

        var header = new DockPanel();
        headerBorder.Child = header;

        var toggle = new ToggleButton();
        toggle.Classes.Add("pm");
        DockPanel.SetDock(toggle, Dock.Left);
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Expanded"));
        // The "!" prefix negates the bound value, so the toggle shows only for groups with more
        // than one input.
        toggle.Bind(Visual.IsVisibleProperty, new Binding("!SingleInput"));
        header.Children.Add(toggle);

        var headerRow = Row(9);
        header.Children.Add(headerRow);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        headerRow.Children.Add(name);

        var single = Row(9);
        // The toggle hides when SingleInput is true and these fields show, so the header carries
        // either the expander or the inline gain and limit, never both.
        single.Bind(Visual.IsVisibleProperty, new Binding("SingleInput"));
        // From here down the row's bindings resolve against PrimaryInput, not the group, so paths
        // like Gain.Value refer to the primary input.
        single.Bind(StyledElement.DataContextProperty, new Binding("PrimaryInput"));
        single.Bind(InputElement.IsEnabledProperty, CanEditBinding());
        headerRow.Children.Add(single);

        var gainRow = Row(9);
        gainRow.Bind(Visual.IsVisibleProperty, new Binding("Gain.Present"));
        single.Children.Add(gainRow);

        var gainLabel = Label("Tune_Gain");
        gainLabel.Width = 30;
        gainLabel.TextAlignment = TextAlignment.Right;
        gainRow.Children.Add(gainLabel);
        gainRow.Children.Add(EditField("gain", "Gain.Value"));

        var limitRow = Row(9);
        limitRow.Bind(Visual.IsVisibleProperty, new Binding("Limit.Present"));
        single.Children.Add(limitRow);

        var limitLabel = Label("Tune_InputLimit");
        limitLabel.Width = 64;
        limitLabel.TextAlignment = TextAlignment.Right;
        limitRow.Children.Add(limitLabel);
        limitRow.Children.Add(EditField("lim", "Limit.Min"));
        // Min and max share the "lim" class and sit on one line as a range, min first.
        limitRow.Children.Add(new TextBlock { Text = "…", VerticalAlignment = VerticalAlignment.Center });
        limitRow.Children.Add(EditField("lim", "Limit.Max"));
        limitRow.Children.Add(UnitLabel());
        limitRow.Children.Add(Hint("CROP·in"));

        var filters = new StackPanel();
        // Filters also bind to PrimaryInput, so crop and spike settings always edit the first
        // input even when the group has several.
        filters.Bind(StyledElement.DataContextProperty, new Binding("PrimaryInput"));
        filters.Margin = new Thickness(9, 0, 0, 6);
        filters.Spacing = 4;
        filters.Bind(InputElement.IsEnabledProperty, CanEditBinding());
        body.Children.Add(filters);

        var brakeCrop = Row(6);
        brakeCrop.Bind(Visual.IsVisibleProperty, new Binding("BrakeCrop.Present"));
        filters.Children.Add(brakeCrop);
        brakeCrop.Children.Add(CenteredLabel("SoftCrop_SoftStart"));
        brakeCrop.Children.Add(LimitField("BrakeCrop.SoftStart", 0));
        brakeCrop.Children.Add(Use80Button("BrakeCrop.SoftStart80Command"));
        brakeCrop.Children.Add(CenteredLabel("SoftCrop_Limit"));
        brakeCrop.Children.Add(LimitField("BrakeCrop.Limit", 0));
        brakeCrop.Children.Add(UnitLabel());
        brakeCrop.Children.Add(CenteredLabel("SoftCrop_Hardness"));
        brakeCrop.Children.Add(PresetButton("SoftCrop_Soft", "BrakeCrop.PresetSoftCommand"));
        brakeCrop.Children.Add(PresetButton("SoftCrop_Medium", "BrakeCrop.PresetMediumCommand"));
        brakeCrop.Children.Add(PresetButton("SoftCrop_Hard", "BrakeCrop.PresetHardCommand"));
        var maxAccel = LimitField("BrakeCrop.MaxAccel", 0);
        SetTr(maxAccel, ToolTip.TipProperty, "SoftCrop_AccelTip");
        brakeCrop.Children.Add(maxAccel);
        brakeCrop.Children.Add(Hint("BRAKECROP·in"));

        var softCrop = Row(6);
        softCrop.Bind(Visual.IsVisibleProperty, new Binding("SoftCrop.Present"));
        filters.Children.Add(softCrop);
        softCrop.Children.Add(CenteredLabel("SoftCrop_SoftStart"));
        softCrop.Children.Add(LimitField("SoftCrop.SoftStart", 0));
        softCrop.Children.Add(Use80Button("SoftCrop.SoftStart80Command"));
        softCrop.Children.Add(CenteredLabel("SoftCrop_Limit"));
        softCrop.Children.Add(LimitField("SoftCrop.Limit", 0));
        softCrop.Children.Add(UnitLabel());
        softCrop.Children.Add(CenteredLabel("SoftCrop_Time"));
        softCrop.Children.Add(PresetButton("SoftCrop_Soft", "SoftCrop.PresetSoftCommand"));
        softCrop.Children.Add(PresetButton("SoftCrop_Medium", "SoftCrop.PresetMediumCommand"));
        softCrop.Children.Add(PresetButton("SoftCrop_Hard", "SoftCrop.PresetHardCommand"));
        var time = LimitField("SoftCrop.TimeMs", 0, 10);
        SetTr(time, ToolTip.TipProperty, "SoftCrop_TimeTip");
        softCrop.Children.Add(time);
        var ms = new TextBlock { Text = "ms", Width = 20 };
        ms.Classes.Add("lbl");
        softCrop.Children.Add(ms);
        softCrop.Children.Add(Hint("SOFTCROP·in"));

        // Unlike the crop rows this row has no Present binding, so the spike filter is offered for
        // every group.
        var spike = Row(6);
        filters.Children.Add(spike);

        var spikeEnabled = new CheckBox();
        SetTr(spikeEnabled, ContentControl.ContentProperty, "SpikeLp_Enable");
        spikeEnabled.Bind(ToggleButton.IsCheckedProperty, new Binding("SpikeLp.Enabled"));
        spikeEnabled.VerticalAlignment = VerticalAlignment.Center;
        SetTr(spikeEnabled, ToolTip.TipProperty, "SpikeLp_Tip");
        spike.Children.Add(spikeEnabled);

        var spikeSettings = Row(6);
        // The settings row collapses while the filter is off; the checkbox stays visible so it can
        // be turned back on.
        spikeSettings.Bind(Visual.IsVisibleProperty, new Binding("SpikeLp.Enabled"));
        spike.Children.Add(spikeSettings);
        spikeSettings.Children.Add(CenteredLabel("SpikeLp_OnJerk"));
        var onJerk = LimitField("SpikeLp.OnJerk", 0, 100);
        SetTr(onJerk, ToolTip.TipProperty, "SpikeLp_OnJerkTip");
        spikeSettings.Children.Add(onJerk);
        spikeSettings.Children.Add(CenteredLabel("SpikeLp_Smooth"));
        spikeSettings.Children.Add(LimitField("SpikeLp.Smooth", 1));
        spikeSettings.Children.Add(CenteredLabel("SpikeLp_Decay"));
        spikeSettings.Children.Add(LimitField("SpikeLp.DecayMs", 0, 10));
        spikeSettings.Children.Add(CenteredLabel("SoftCrop_Hardness"));
        spikeSettings.Children.Add(PresetButton("SoftCrop_Soft", "SpikeLp.PresetSoftCommand"));
        spikeSettings.Children.Add(PresetButton("SoftCrop_Medium", "SpikeLp.PresetMediumCommand"));
        spikeSettings.Children.Add(PresetButton("SoftCrop_Hard", "SpikeLp.PresetHardCommand"));
        spikeSettings.Children.Add(Hint("SPIKELP·in"));

        var inputs = new ItemsControl();
        inputs.Bind(ItemsControl.ItemsSourceProperty, new Binding("Inputs"));
        inputs.Margin = new Thickness(9, 6, 9, 6);
        inputs.Bind(Visual.IsVisibleProperty, new Binding("ShowInputList"));
        inputs.Bind(InputElement.IsEnabledProperty, CanEditBinding());
        // The template ignores the item and builds a fresh row per item; each row takes its data
        // from the item through the inherited DataContext.
        inputs.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildInputRow());
        body.Children.Add(inputs);

        return card;
    }

    private static StackPanel Row(double spacing) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = spacing,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Walks up to the nearest UserControl so that CanEdit is read from the view's own DataContext
    /// even inside rows whose DataContext was switched to PrimaryInput or to a list item.
    /// </summary>
    private static Binding CanEditBinding() => new("DataContext.CanEdit")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    private static TextBlock Label(string key)
    {
        var label = new TextBlock();
        label.Classes.Add("lbl");
        SetTr(label, TextBlock.TextProperty, key);
        return label;
    }

    private static TextBlock CenteredLabel(string key)
    {
        var label = Label(key);
        label.VerticalAlignment = VerticalAlignment.Center;
        return label;
    }

    private static TextBlock UnitLabel()
    {
        var label = new TextBlock();
        label.Classes.Add("lbl");
        // Unit is read from the current DataContext, which at every use here is PrimaryInput.
        label.Bind(TextBlock.TextProperty, new Binding("Unit"));
        label.Width = 36;
        label.TextAlignment = TextAlignment.Left;
        return label;
    }

    private static NumericUpDown EditField(string cssClass, string path)
    {
        var field = new NumericUpDown();
        field.Classes.Add(cssClass);
        // Writes back only when the field loses focus, so typing an intermediate number does not
        // push a half-entered value to the model.
        field.Bind(NumericUpDown.ValueProperty, new Binding(path)
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
        });
        return field;
    }

    private static NumericUpDown LimitField(string path, decimal minimum, decimal? increment = null)
    {
        var field = new NumericUpDown();
        field.Classes.Add("lim");
        // Minimum clamps what the spinner offers; Smooth uses 1 so it cannot be stepped to zero,
        // the other limits use 0.
        field.Minimum = minimum;
        // Without an increment the control keeps its own default step; TimeMs and DecayMs step by
        // 10 and OnJerk by 100.
        if (increment.HasValue)
            field.Increment = increment.Value;
        // Unlike EditField this uses the binding's default mode and trigger, so write-back follows
        // whatever NumericUpDown.Value defaults to.
        field.Bind(NumericUpDown.ValueProperty, new Binding(path));
        return field;
    }

    private static Button Use80Button(string command)
    {
        var button = new Button { Content = "80%", Padding = PresetPadding };
        button.Bind(Button.CommandProperty, new Binding(command));
        SetTr(button, ToolTip.TipProperty, "SoftCrop_Use80Tip");
        return button;
    }

    /// <summary>
    /// The translation may come back either as a binding, which keeps the text live when the
    /// language changes, or as a plain value, so both cases are handled.
    /// </summary>
    private static void SetTr(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue is given no service provider, so this relies on TrExtension not needing
        // one.
        var value = new TrExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
