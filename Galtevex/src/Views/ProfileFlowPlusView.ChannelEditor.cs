using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Galtevex.Localization;
using Galtevex.Services;

namespace Galtevex.Views;

public partial class ProfileFlowPlusView : UserControl
{
    /// <summary>
    /// Builds the channel editor panel in code. Every path below is relative to the DataContext the
    /// returned control inherits, except the measurement buttons, which look past it to the
    /// enclosing UserControl.
    /// </summary>
    private static Control BuildChannelEditor(IServiceProvider serviceProvider)
    {
        void Tr(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            // A translation key can resolve to a binding, so the text follows a language change,
            // or to a fixed value. Each case needs its own call: SetValue with a binding object
            // would store the object, not its value.
            var value = new TrExtension(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }

        StackPanel Row(params Control[] children)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.AddRange(children);
            return row;
        }

        StackPanel Column(params Control[] children)
        {
            var column = new StackPanel { Spacing = 6 };
            column.Children.AddRange(children);
            return column;
        }

        // Passing null leaves the border always visible. A path hides the whole block when that
        // section of the channel is not present.
        Border Guard(string? presentPath, Control child)
        {
            var border = new Border();
            border.Classes.Add("guard");
            if (presentPath != null)
                border.Bind(Visual.IsVisibleProperty, new Binding(presentPath));
            border.HorizontalAlignment = HorizontalAlignment.Left;
            border.Child = child;
            return border;
        }

        TextBlock TrLabel(string key, bool fixedWidth = false, bool centered = false)
        {
            var label = new TextBlock();
            label.Classes.Add("edLbl");
            // A fixed width of 82 lines up the first label of each row so the inputs start in one
            // column.
            if (fixedWidth)
                label.Width = 82;
            Tr(label, TextBlock.TextProperty, key);
            if (centered)
                label.VerticalAlignment = VerticalAlignment.Center;
            return label;
        }

        TextBlock BoundLabel(string path)
        {
            var label = new TextBlock();
            label.Classes.Add("edLbl");
            label.Bind(TextBlock.TextProperty, new Binding(path));
            return label;
        }

        TextBlock TextLabel(string text)
        {
            var label = new TextBlock();
            label.Classes.Add("edLbl");
            label.Text = text;
            return label;
        }

        NumericUpDown Number(string path, decimal? minimum = null, decimal? increment = null, string? tipKey = null)
        {
            var number = new NumericUpDown();
            if (minimum.HasValue)
                number.Minimum = minimum.Value;
            if (increment.HasValue)
                number.Increment = increment.Value;
            // TwoWay is spelled out so edits in the box reach the bound value. The checkbox on the
            // spike smoothing row has no mode set, so it relies on the property's default.
            number.Bind(NumericUpDown.ValueProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            if (tipKey != null)
                Tr(number, ToolTip.TipProperty, tipKey);
            return number;
        }

        Button TrButton(string key, BindingBase command)
        {
            var button = new Button();
            Tr(button, ContentControl.ContentProperty, key);
            button.Padding = new Thickness(8, 2, 8, 2);
            button.Bind(Button.CommandProperty, command);
            return button;
        }

        // Each call creates fresh buttons, because a control can have only one parent. Both crop
        // sections and the acceleration row therefore call it separately.
        Button[] Presets(string owner) => new[]
        {
            TrButton("SoftCrop_Soft", new Binding(owner + ".PresetSoftCommand")),
            TrButton("SoftCrop_Medium", new Binding(owner + ".PresetMediumCommand")),
            TrButton("SoftCrop_Hard", new Binding(owner + ".PresetHardCommand")),
        };

        // The caption "80%" is literal, not translated. Only its tooltip goes through a
        // translation key.
        Button Use80Button(string owner)
        {
            var button = new Button
            {
                Content = "80%",
                Padding = new Thickness(6, 2, 6, 2),
            };
            button.Bind(Button.CommandProperty, new Binding(owner + ".SoftStart80Command"));
            Tr(button, ToolTip.TipProperty, "SoftCrop_Use80Tip");
            return button;
        }

        StackPanel SoftStartRow(string owner, string labelKey) => Row(
            TrLabel(labelKey, fixedWidth: true),
            TrLabel("SoftCrop_SoftStart", centered: true),
            Number(owner + ".SoftStart", 0),
            Use80Button(owner),
            TrLabel("SoftCrop_Limit", centered: true),
            Number(owner + ".Limit", 0),
            BoundLabel("Unit"));

        // These commands live on the view's own DataContext, not the channel's. The search starts
        // at the button and climbs to the first UserControl ancestor, which is this view when the
        // panel is hosted directly inside it.
        BindingBase ViewCommand(string name) => new Binding("DataContext." + name)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        };

        var root = new StackPanel { Spacing = 8 };

        var kind = new TextBlock();
        kind.Classes.Add("edKind");
        Tr(kind, TextBlock.TextProperty, "Flow_LaneRig");
        var header = new TextBlock();
        header.Classes.Add("edHdr");
        header.Bind(TextBlock.TextProperty, new Binding("Name"));
        root.Children.Add(Row(kind, header));

        var active = new CheckBox();
        Tr(active, ContentControl.ContentProperty, "Tune_OutEnable");
        active.Bind(ToggleButton.IsCheckedProperty, new Binding("Channel.Active") { Mode = BindingMode.TwoWay });
        root.Children.Add(active);

        var ellipsis = new TextBlock { Text = "…", VerticalAlignment = VerticalAlignment.Center };
        root.Children.Add(Guard("OutRange.Present", Row(
            TrLabel("Tune_OutputRange", fixedWidth: true),
            Number("OutRange.Min"),
            ellipsis,
            Number("OutRange.Max"),
            BoundLabel("Unit"))));

        root.Children.Add(Guard("OutSpeed.Present", Row(
            TrLabel("Tune_SpeedLimit", fixedWidth: true),
            Number("OutSpeed.Value", 0),
            BoundLabel("SpeedUnit"))));

        // The hardness label and the three presets share the HasPresets binding. They show or hide
        // together, while the limit box stays visible whenever the section is present.
        var accelHardness = TrLabel("SoftCrop_Hardness", centered: true);
        accelHardness.Bind(Visual.IsVisibleProperty, new Binding("OutAccel.HasPresets"));
        var accelPresets = Presets("OutAccel");
        foreach (var preset in accelPresets)
            preset.Bind(Visual.IsVisibleProperty, new Binding("OutAccel.HasPresets"));
        var accelRow = Row(
            TrLabel("Tune_AccelLimit", fixedWidth: true),
            Number("OutAccel.Value", 0),
            BoundLabel("AccelUnit"),
            accelHardness);
        // The presets are appended after the hardness label, so the buttons follow the label.
        accelRow.Children.AddRange(accelPresets);
        root.Children.Add(Guard("OutAccel.Present", accelRow));

        var brakeHardnessRow = Row(TrLabel("SoftCrop_Hardness", fixedWidth: true));
        brakeHardnessRow.Children.AddRange(Presets("OutBrakeCrop"));
        // The minimum is 0 with the default step, so this value cannot go negative from the box.
        brakeHardnessRow.Children.Add(Number("OutBrakeCrop.MaxAccel", 0, tipKey: "SoftCrop_AccelTip"));
        var brakeAccelUnit = BoundLabel("AccelUnit");
        brakeAccelUnit.VerticalAlignment = VerticalAlignment.Center;
        brakeHardnessRow.Children.Add(brakeAccelUnit);
        root.Children.Add(Guard("OutBrakeCrop.Present", Column(
            SoftStartRow("OutBrakeCrop", "BrakeCrop_Label"),
            brakeHardnessRow)));

        var softTimeRow = Row(TrLabel("SoftCrop_Time", fixedWidth: true));
        softTimeRow.Children.AddRange(Presets("OutSoftCrop"));
        // The minimum is 0 and the step is 10, so each arrow press moves the time by 10 ms.
        softTimeRow.Children.Add(Number("OutSoftCrop.TimeMs", 0, 10, "SoftCrop_TimeTip"));
        softTimeRow.Children.Add(TextLabel("ms"));
        root.Children.Add(Guard("OutSoftCrop.Present", Column(
            SoftStartRow("OutSoftCrop", "SoftCrop_Label"),
            softTimeRow)));

        var spikeEnabled = new CheckBox();
        Tr(spikeEnabled, ContentControl.ContentProperty, "SpikeLp_Label");
        spikeEnabled.Bind(ToggleButton.IsCheckedProperty, new Binding("OutSpikeLp.Enabled"));
        spikeEnabled.VerticalAlignment = VerticalAlignment.Center;
        Tr(spikeEnabled, ToolTip.TipProperty, "SpikeLp_Tip");
        var spikeJerkRow = Row(
            TrLabel("SpikeLp_OnJerk", fixedWidth: true),
            Number("OutSpikeLp.OnJerk", 0, 100, "SpikeLp_OnJerkTip"),
            TrLabel("SpikeLp_Smooth", centered: true),
            Number("OutSpikeLp.Smooth", 1));
        // Both parameter rows hide while smoothing is off. The checkbox itself always stays
        // visible so it can be turned back on.
        spikeJerkRow.Bind(Visual.IsVisibleProperty, new Binding("OutSpikeLp.Enabled"));
        var spikeDecayRow = Row(
            TrLabel("SpikeLp_Decay", fixedWidth: true),
            Number("OutSpikeLp.DecayMs", 0, 10),
            TextLabel("ms"));
        spikeDecayRow.Bind(Visual.IsVisibleProperty, new Binding("OutSpikeLp.Enabled"));
        // There is no presence path, so the spike smoothing block is always shown.
        root.Children.Add(Guard(null, Column(spikeEnabled, spikeJerkRow, spikeDecayRow)));

        var reset = TrButton("FlowP_Reset", ViewCommand("ResetMeasureCommand"));
        reset.Opacity = 0.8;
        var measureRow = Row(
            TrButton("FlowP_ToSpeedLimit", ViewCommand("ApplySpeedLimitCommand")),
            TrButton("FlowP_ToAccelLimit", ViewCommand("ApplyAccelLimitCommand")),
            reset);
        measureRow.Margin = new Thickness(0, 4, 0, 0);
        // One tooltip on the row covers all three buttons.
        Tr(measureRow, ToolTip.TipProperty, "FlowP_ChanMeasHint");
        root.Children.Add(measureRow);

        return root;
    }
}
