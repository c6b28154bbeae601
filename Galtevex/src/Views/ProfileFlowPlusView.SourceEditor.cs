using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Immutable;
using Galtevex.Localization;

namespace Galtevex.Views;

public partial class ProfileFlowPlusView
{
    private partial class FlowEditorBuilder
    {
        /// <summary>
        /// Builds the lane editor tree in code. The services argument is passed down so that every
        /// localized text can resolve its provider.
        /// </summary>
        public static object BuildSourceEditor(IServiceProvider services)
        {
            var root = new StackPanel { Spacing = 8 };

            var header = Row(8);
            var kind = new TextBlock();
            kind.Classes.Add("edKind");
            SetTr(kind, TextBlock.TextProperty, "Flow_LaneSource", services);
            header.Children.Add(kind);
            var name = new TextBlock();
            name.Classes.Add("edHdr");
            name.Bind(TextBlock.TextProperty, FromContext("Name"));
            header.Children.Add(name);
            root.Children.Add(header);

            var gainRow = Row(10);
            // Hides the whole gain row when the lane has no gain.
            gainRow.Bind(Visual.IsVisibleProperty, FromContext("Gain.Present"));
            gainRow.Children.Add(Label("Tune_Gain", services, 90));
            var gain = NumberBox("Gain.Value");
            gain.Increment = 0.1m;
            gain.FormatString = "0.00";
            gainRow.Children.Add(gain);
            root.Children.Add(gainRow);

            var limitRow = Row(8);
            limitRow.Children.Add(Label("Tune_InputLimit", services, 82));
            limitRow.Children.Add(NumberBox("Limit.Min"));
            // The limit row is wrapped in a guard so that it disappears when the lane has no
            // limit.
            limitRow.Children.Add(new TextBlock { Text = "…", VerticalAlignment = VerticalAlignment.Center });
            limitRow.Children.Add(NumberBox("Limit.Max"));
            limitRow.Children.Add(UnitLabel());
            root.Children.Add(Guard(limitRow, "Limit.Present"));

            var brakeCrop = new StackPanel { Spacing = 6 };
            brakeCrop.Children.Add(CropLimitRow("BrakeCrop", "BrakeCrop_Label", services));
            var brakeHardness = Row(8);
            brakeHardness.Children.Add(Label("SoftCrop_Hardness", services, 82));
            AddPresetButtons(brakeHardness, "BrakeCrop", services);
            var maxAccel = NumberBox("BrakeCrop.MaxAccel", minimum: 0);
            SetTr(maxAccel, ToolTip.TipProperty, "SoftCrop_AccelTip", services);
            brakeHardness.Children.Add(maxAccel);
            brakeCrop.Children.Add(brakeHardness);
            root.Children.Add(Guard(brakeCrop, "BrakeCrop.Present"));

            var softCrop = new StackPanel { Spacing = 6 };
            softCrop.Children.Add(CropLimitRow("SoftCrop", "SoftCrop_Label", services));
            var softTime = Row(8);
            softTime.Children.Add(Label("SoftCrop_Time", services, 82));
            AddPresetButtons(softTime, "SoftCrop", services);
            var timeMs = NumberBox("SoftCrop.TimeMs", minimum: 0, increment: 10);
            SetTr(timeMs, ToolTip.TipProperty, "SoftCrop_TimeTip", services);
            softTime.Children.Add(timeMs);
            softTime.Children.Add(TextLabel("ms"));
            softCrop.Children.Add(softTime);
            root.Children.Add(Guard(softCrop, "SoftCrop.Present"));

            var spike = new StackPanel { Spacing = 6 };
            var spikeEnabled = new CheckBox();
            SetTr(spikeEnabled, ContentControl.ContentProperty, "SpikeLp_Label", services);
            spikeEnabled.Bind(ToggleButton.IsCheckedProperty, FromContext("SpikeLp.Enabled"));
            spikeEnabled.VerticalAlignment = VerticalAlignment.Center;
            SetTr(spikeEnabled, ToolTip.TipProperty, "SpikeLp_Tip", services);
            spike.Children.Add(spikeEnabled);

            var jerkRow = SpikeRow();
            jerkRow.Children.Add(Label("SpikeLp_OnJerk", services, 82));
            var onJerk = NumberBox("SpikeLp.OnJerk", minimum: 0, increment: 100);
            SetTr(onJerk, ToolTip.TipProperty, "SpikeLp_OnJerkTip", services);
            jerkRow.Children.Add(onJerk);
            jerkRow.Children.Add(Label("SpikeLp_Smooth", services, center: true));
            // Smoothing has a minimum of 1, unlike the other spike fields, which allow 0.
            jerkRow.Children.Add(NumberBox("SpikeLp.Smooth", minimum: 1));
            spike.Children.Add(jerkRow);

            var decayRow = SpikeRow();
            decayRow.Children.Add(Label("SpikeLp_Decay", services, 82));
            decayRow.Children.Add(NumberBox("SpikeLp.DecayMs", minimum: 0, increment: 10));
            decayRow.Children.Add(TextLabel("ms"));
            spike.Children.Add(decayRow);

            var spikeHardness = SpikeRow();
            spikeHardness.Children.Add(Label("SoftCrop_Hardness", services, 82));
            AddPresetButtons(spikeHardness, "SpikeLp", services);
            spike.Children.Add(spikeHardness);
            // Passes no presence path, so the spike filter border always shows. Only its detail
            // rows follow SpikeLp.Enabled, through SpikeRow, which keeps the checkbox reachable
            // while the filter is off.
            root.Children.Add(Guard(spike, null));

            var expertRow = Row(8);
            expertRow.Margin = new Thickness(0, 2, 0, 0);
            expertRow.Bind(Visual.IsVisibleProperty, FromView("ShowExpert"));
            var addInput = new ToggleButton();
            SetTr(addInput, ContentControl.ContentProperty, "FlowP_AddInput", services);
            addInput.Padding = new Thickness(8, 3, 8, 3);
            // Two-way binding, so the view model can close the picker and the toggle will reflect
            // it.
            addInput.Bind(ToggleButton.IsCheckedProperty, FromView("PickerOpen", BindingMode.TwoWay));
            expertRow.Children.Add(addInput);
            var removeInput = CommandButton("FlowP_RemoveInput", FromView("RemoveSelectedInputCommand"), services);
            removeInput.Padding = new Thickness(8, 3, 8, 3);
            expertRow.Children.Add(removeInput);
            var removeHint = new TextBlock();
            removeHint.Classes.Add("edNote");
            removeHint.Foreground = new ImmutableSolidColorBrush(0xFFBA7517);
            removeHint.VerticalAlignment = VerticalAlignment.Center;
            removeHint.Bind(TextBlock.TextProperty, FromView("RemoveHint"));
            // The hint shows only while removal is armed. Its text comes from the view, not the
            // lane.
            removeHint.Bind(Visual.IsVisibleProperty, FromView("RemoveArmed"));
            expertRow.Children.Add(removeHint);
            root.Children.Add(expertRow);

            var measureRow = Row(8);
            measureRow.Margin = new Thickness(0, 4, 0, 0);
            SetTr(measureRow, ToolTip.TipProperty, "FlowP_MeasHint", services);
            measureRow.Children.Add(CommandButton("FlowP_ToLimitMax", FromView("ApplyMeasMaxCommand"), services));
            measureRow.Children.Add(CommandButton("FlowP_ToLimitP99", FromView("ApplyMeasP99Command"), services));
            var reset = CommandButton("FlowP_Reset", FromView("ResetMeasureCommand"), services);
            reset.Opacity = 0.8;
            measureRow.Children.Add(reset);
            root.Children.Add(measureRow);

            return root;
        }

        /// <summary>
        /// Builds the soft-start and limit row for a crop group. Each binding path is prefixed with
        /// the group name, for example "BrakeCrop.SoftStart" and "BrakeCrop.SoftStart80Command".
        /// The lane must therefore expose a matching object per group.
        /// </summary>
        private static StackPanel CropLimitRow(string group, string labelKey, IServiceProvider services)
        {
            var row = Row(8);
            row.Children.Add(Label(labelKey, services, 82));
            row.Children.Add(Label("SoftCrop_SoftStart", services, center: true));
            row.Children.Add(NumberBox(group + ".SoftStart", minimum: 0));
            var use80 = new Button { Content = "80%", Padding = new Thickness(6, 2, 6, 2) };
            use80.Bind(Button.CommandProperty, FromContext(group + ".SoftStart80Command"));
            SetTr(use80, ToolTip.TipProperty, "SoftCrop_Use80Tip", services);
            row.Children.Add(use80);
            row.Children.Add(Label("SoftCrop_Limit", services, center: true));
            row.Children.Add(NumberBox(group + ".Limit", minimum: 0));
            row.Children.Add(UnitLabel());
            return row;
        }

        /// <summary>
        /// Adds Soft, Medium and Hard buttons bound to the group's preset commands. The same helper
        /// serves BrakeCrop, SoftCrop and SpikeLp, so each of those needs all three commands.
        /// </summary>
        private static void AddPresetButtons(StackPanel row, string group, IServiceProvider services)
        {
            row.Children.Add(CommandButton("SoftCrop_Soft", FromContext(group + ".PresetSoftCommand"), services));
            row.Children.Add(CommandButton("SoftCrop_Medium", FromContext(group + ".PresetMediumCommand"), services));
            row.Children.Add(CommandButton("SoftCrop_Hard", FromContext(group + ".PresetHardCommand"), services));
        }

        private static StackPanel Row(double spacing)
        {
            return new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        }

        /// <summary>
        /// Each spike detail row hides itself while the filter is disabled. The enable checkbox is
        /// not built with this, so it stays visible.
        /// </summary>
        private static StackPanel SpikeRow()
        {
            var row = Row(8);
            row.Bind(Visual.IsVisibleProperty, FromContext("SpikeLp.Enabled"));
            return row;
        }

        /// <summary>
        /// Wraps a section in a left-aligned "guard" border. With a null path the border is always
        /// visible. Any visibility rule then lives inside the child, as with the spike filter,
        /// whose rows hide themselves.
        /// </summary>
        private static Border Guard(Control child, string presentPath)
        {
            var border = new Border();
            border.Classes.Add("guard");
            if (presentPath != null)
                border.Bind(Visual.IsVisibleProperty, FromContext(presentPath));
            border.HorizontalAlignment = HorizontalAlignment.Left;
            border.Child = child;
            return border;
        }

        /// <summary>
        /// A NaN width means no fixed width, so the label sizes to its text. A width such as 82 or
        /// 90 lines up the label column across rows.
        /// </summary>
        private static TextBlock Label(string key, IServiceProvider services, double width = double.NaN, bool center = false)
        {
            var label = new TextBlock();
            label.Classes.Add("edLbl");
            if (!double.IsNaN(width))
                label.Width = width;
            SetTr(label, TextBlock.TextProperty, key, services);
            if (center)
                label.VerticalAlignment = VerticalAlignment.Center;
            return label;
        }

        private static TextBlock UnitLabel()
        {
            var label = new TextBlock();
            label.Classes.Add("edLbl");
            label.Bind(TextBlock.TextProperty, FromContext("Unit"));
            return label;
        }

        private static TextBlock TextLabel(string text)
        {
            var label = new TextBlock();
            label.Classes.Add("edLbl");
            label.Text = text;
            return label;
        }

        /// <summary>
        /// Minimum and increment are set only when given, so the NumericUpDown defaults apply
        /// otherwise. Values are bound two-way, so edits write back to the lane.
        /// </summary>
        private static NumericUpDown NumberBox(string path, decimal? minimum = null, decimal? increment = null)
        {
            var box = new NumericUpDown();
            if (minimum.HasValue)
                box.Minimum = minimum.Value;
            if (increment.HasValue)
                box.Increment = increment.Value;
            box.Bind(NumericUpDown.ValueProperty, FromContext(path, BindingMode.TwoWay));
            return box;
        }

        private static Button CommandButton(string key, Binding command, IServiceProvider services)
        {
            var button = new Button();
            SetTr(button, ContentControl.ContentProperty, key, services);
            button.Padding = new Thickness(8, 2, 8, 2);
            button.Bind(Button.CommandProperty, command);
            return button;
        }

        /// <summary>
        /// Paths resolve against the lane item that is the DataContext of this template.
        /// </summary>
        private static Binding FromContext(string path, BindingMode mode = BindingMode.Default)
        {
            return new Binding(path) { Mode = mode };
        }

        /// <summary>
        /// Binds against the DataContext of the nearest enclosing UserControl, not this template's
        /// own DataContext. Commands and flags such as ShowExpert, PickerOpen and the measure
        /// commands live on the view's model, while this panel's DataContext is the lane.
        /// </summary>
        private static Binding FromView(string path, BindingMode mode = BindingMode.Default)
        {
            return new Binding("DataContext." + path)
            {
                Mode = mode,
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            };
        }

        /// <summary>
        /// Runs the localization markup extension from code. It gets a provider that reports this
        /// target and property, so the extension sees the same context it would in XAML.
        /// </summary>
        private static void SetTr(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
        {
            object value = new TrExtension(key).ProvideValue(new TargetProvider(services, target, property));
            // The extension may return a binding, which keeps the text live when the language
            // changes, or a plain value. A binding must go through Bind, because SetValue would
            // store the binding object itself as the value.
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }

        /// <summary>
        /// Wraps the caller's services so the target is visible to the extension. Every other
        /// service request is passed on to the wrapped provider.
        /// </summary>
        private sealed class TargetProvider : IServiceProvider, IProvideValueTarget
        {
            private readonly IServiceProvider _inner;

            public TargetProvider(IServiceProvider inner, object targetObject, object targetProperty)
            {
                _inner = inner;
                TargetObject = targetObject;
                TargetProperty = targetProperty;
            }

            public object TargetObject { get; }

            public object TargetProperty { get; }

            public object? GetService(Type serviceType)
            {
                // Answers for IProvideValueTarget here, so the extension gets this target and
                // property instead of whatever target the outer provider has.
                if (serviceType == typeof(IProvideValueTarget))
                    return this;
                // A null inner provider yields null for every other service rather than throwing.
                return _inner?.GetService(serviceType);
            }
        }
    }
}
