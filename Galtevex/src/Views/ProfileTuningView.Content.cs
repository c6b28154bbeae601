using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Galtevex.Localization;

namespace Galtevex.Views;

public partial class ProfileTuningView : UserControl
{
    /// <summary>
    /// Every path bound here is relative to the DataContext of the built content, meaning the
    /// settings of one axis. The service provider is used only to resolve localization keys.
    /// </summary>
    private partial class ProfileTuningContentBuilder
    {
        public static object BuildContent(IServiceProvider services)
        {
            var root = new StackPanel { Spacing = 3, Margin = new Thickness(0, 3, 0, 3) };

            // ── Axis name, gain and input limit ──────────────────────────────
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
            root.Children.Add(header);

            // The fixed width with ellipsis trimming keeps the gain and limit editors at the same
            // x in every axis row. A long name is cut off instead of pushing them right.
            var name = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Width = 150,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            header.Children.Add(name);

            var gain = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, VerticalAlignment = VerticalAlignment.Center };
            // The gain group, limit group and each crop row are hidden while the axis reports that
            // setting as absent.
            gain.Bind(Visual.IsVisibleProperty, new Binding("Gain.Present"));
            header.Children.Add(gain);

            var gainLabel = Label(services, "Tune_Gain");
            gainLabel.Width = 30;
            gainLabel.TextAlignment = TextAlignment.Right;
            gain.Children.Add(gainLabel);
            gain.Children.Add(Editor("gain", "Gain.Value", commitOnLostFocus: true));

            var limit = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, VerticalAlignment = VerticalAlignment.Center };
            limit.Bind(Visual.IsVisibleProperty, new Binding("Limit.Present"));
            header.Children.Add(limit);

            var limitLabel = Label(services, "Tune_InputLimit");
            limitLabel.Width = 64;
            limitLabel.TextAlignment = TextAlignment.Right;
            limit.Children.Add(limitLabel);
            limit.Children.Add(Editor("lim", "Limit.Min", commitOnLostFocus: true));
            limit.Children.Add(new TextBlock { Text = "…", VerticalAlignment = VerticalAlignment.Center });
            limit.Children.Add(Editor("lim", "Limit.Max", commitOnLostFocus: true));
            limit.Children.Add(UnitLabel());
            limit.Children.Add(Hint("CROP·in"));

            // ── Brake crop ───────────────────────────────────────────────────
            var brakeCrop = SettingsRow("BrakeCrop.Present");
            root.Children.Add(brakeCrop);

            brakeCrop.Children.Add(CenteredLabel(services, "SoftCrop_SoftStart"));
            brakeCrop.Children.Add(Editor("lim", "BrakeCrop.SoftStart", minimum: 0));
            // Both crop rows use the same "80%" button layout and tooltip key. Only the command
            // path differs.
            var brakeUse80 = CommandButton("BrakeCrop.SoftStart80Command");
            brakeUse80.Content = "80%";
            SetLocalized(brakeUse80, ToolTip.TipProperty, "SoftCrop_Use80Tip", services);
            brakeCrop.Children.Add(brakeUse80);
            brakeCrop.Children.Add(CenteredLabel(services, "SoftCrop_Limit"));
            brakeCrop.Children.Add(Editor("lim", "BrakeCrop.Limit", minimum: 0));
            brakeCrop.Children.Add(UnitLabel());
            brakeCrop.Children.Add(CenteredLabel(services, "SoftCrop_Hardness"));
            brakeCrop.Children.Add(PresetButton(services, "SoftCrop_Soft", "BrakeCrop.PresetSoftCommand"));
            brakeCrop.Children.Add(PresetButton(services, "SoftCrop_Medium", "BrakeCrop.PresetMediumCommand"));
            brakeCrop.Children.Add(PresetButton(services, "SoftCrop_Hard", "BrakeCrop.PresetHardCommand"));
            var maxAccel = Editor("lim", "BrakeCrop.MaxAccel", minimum: 0);
            SetLocalized(maxAccel, ToolTip.TipProperty, "SoftCrop_AccelTip", services);
            brakeCrop.Children.Add(maxAccel);
            brakeCrop.Children.Add(Hint("BRAKECROP·in"));

            // ── Soft crop ────────────────────────────────────────────────────
            var softCrop = SettingsRow("SoftCrop.Present");
            root.Children.Add(softCrop);

            softCrop.Children.Add(CenteredLabel(services, "SoftCrop_SoftStart"));
            softCrop.Children.Add(Editor("lim", "SoftCrop.SoftStart", minimum: 0));
            var softUse80 = CommandButton("SoftCrop.SoftStart80Command");
            softUse80.Content = "80%";
            SetLocalized(softUse80, ToolTip.TipProperty, "SoftCrop_Use80Tip", services);
            softCrop.Children.Add(softUse80);
            softCrop.Children.Add(CenteredLabel(services, "SoftCrop_Limit"));
            softCrop.Children.Add(Editor("lim", "SoftCrop.Limit", minimum: 0));
            softCrop.Children.Add(UnitLabel());
            softCrop.Children.Add(CenteredLabel(services, "SoftCrop_Time"));
            softCrop.Children.Add(PresetButton(services, "SoftCrop_Soft", "SoftCrop.PresetSoftCommand"));
            softCrop.Children.Add(PresetButton(services, "SoftCrop_Medium", "SoftCrop.PresetMediumCommand"));
            softCrop.Children.Add(PresetButton(services, "SoftCrop_Hard", "SoftCrop.PresetHardCommand"));
            // Steps of 10 match the millisecond unit shown after it. The unit is a fixed text, not
            // the bound Unit.
            var time = Editor("lim", "SoftCrop.TimeMs", minimum: 0, increment: 10);
            SetLocalized(time, ToolTip.TipProperty, "SoftCrop_TimeTip", services);
            softCrop.Children.Add(time);
            var ms = new TextBlock { Text = "ms", Width = 20 };
            ms.Classes.Add("lbl");
            softCrop.Children.Add(ms);
            softCrop.Children.Add(Hint("SOFTCROP·in"));

            // ── Spike low-pass ───────────────────────────────────────────────
            var spike = SettingsRow(null);
            root.Children.Add(spike);

            var enable = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            SetLocalized(enable, ContentControl.ContentProperty, "SpikeLp_Enable", services);
            enable.Bind(CheckBox.IsCheckedProperty, new Binding("SpikeLp.Enabled"));
            SetLocalized(enable, ToolTip.TipProperty, "SpikeLp_Tip", services);
            spike.Children.Add(enable);

            var spikeSettings = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            // This binds to the same Enabled path as the check box, so the filter settings show
            // only while the filter is on.
            spikeSettings.Bind(Visual.IsVisibleProperty, new Binding("SpikeLp.Enabled"));
            spike.Children.Add(spikeSettings);

            spikeSettings.Children.Add(CenteredLabel(services, "SpikeLp_OnJerk"));
            // OnJerk steps in hundreds, so spinning from 0 gives 100, 200 and so on.
            var onJerk = Editor("lim", "SpikeLp.OnJerk", minimum: 0, increment: 100);
            SetLocalized(onJerk, ToolTip.TipProperty, "SpikeLp_OnJerkTip", services);
            spikeSettings.Children.Add(onJerk);
            spikeSettings.Children.Add(CenteredLabel(services, "SpikeLp_Smooth"));
            spikeSettings.Children.Add(Editor("lim", "SpikeLp.Smooth", minimum: 1));
            spikeSettings.Children.Add(CenteredLabel(services, "SpikeLp_Decay"));
            spikeSettings.Children.Add(Editor("lim", "SpikeLp.DecayMs", minimum: 0, increment: 10));
            // The spike presets reuse the soft-crop labels. Renaming those keys changes this row
            // too.
            spikeSettings.Children.Add(CenteredLabel(services, "SoftCrop_Hardness"));
            spikeSettings.Children.Add(PresetButton(services, "SoftCrop_Soft", "SpikeLp.PresetSoftCommand"));
            spikeSettings.Children.Add(PresetButton(services, "SoftCrop_Medium", "SpikeLp.PresetMediumCommand"));
            spikeSettings.Children.Add(PresetButton(services, "SoftCrop_Hard", "SpikeLp.PresetHardCommand"));
            spikeSettings.Children.Add(Hint("SPIKELP·in"));

            return root;
        }

        /// <summary>Indented horizontal row, optionally shown only while <paramref name="visiblePath"/> is true.</summary>
        private static StackPanel SettingsRow(string? visiblePath)
        {
            // The 159 indent is the 150 name width plus the 9 header spacing. This puts the crop
            // and filter rows under the gain column.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(159, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A null path leaves the row always visible. The spike row relies on this so its check
            // box can still turn the filter on.
            if (visiblePath is not null)
                row.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            return row;
        }

        private static TextBlock Label(IServiceProvider services, string key)
        {
            var label = new TextBlock();
            label.Classes.Add("lbl");
            SetLocalized(label, TextBlock.TextProperty, key, services);
            return label;
        }

        private static TextBlock CenteredLabel(IServiceProvider services, string key)
        {
            var label = Label(services, key);
            label.VerticalAlignment = VerticalAlignment.Center;
            return label;
        }

        private static TextBlock UnitLabel()
        {
            var unit = new TextBlock { Width = 36, TextAlignment = TextAlignment.Left };
            unit.Classes.Add("lbl");
            // Unit comes from the axis, so the limit and crop rows all show the same unit text.
            unit.Bind(TextBlock.TextProperty, new Binding("Unit"));
            return unit;
        }

        private static NumericUpDown Editor(string cssClass, string path, decimal? minimum = null, decimal? increment = null, bool commitOnLostFocus = false)
        {
            var editor = new NumericUpDown();
            editor.Classes.Add(cssClass);
            // Without a minimum, the control keeps its own default lower bound. Here the Smooth
            // editor is given 1 and every crop editor 0.
            if (minimum is { } min)
                editor.Minimum = min;
            if (increment is { } step)
                editor.Increment = step;

            var binding = new Binding(path);
            // Only these editors get an explicit two-way binding that writes back when focus
            // leaves, not on each keystroke or spin. Every other editor keeps the default mode and
            // trigger of NumericUpDown.Value.
            if (commitOnLostFocus)
            {
                binding.Mode = BindingMode.TwoWay;
                binding.UpdateSourceTrigger = UpdateSourceTrigger.LostFocus;
            }
            editor.Bind(NumericUpDown.ValueProperty, binding);
            return editor;
        }

        private static Button CommandButton(string commandPath)
        {
            var button = new Button { Padding = PresetPadding };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            return button;
        }

        private static Button PresetButton(IServiceProvider services, string key, string commandPath)
        {
            var button = CommandButton(commandPath);
            SetLocalized(button, ContentControl.ContentProperty, key, services);
            return button;
        }

        /// <summary>
        /// Hint text is a fixed literal and is never localized.
        /// </summary>
        private static Border Hint(string text)
        {
            var hint = new Border { Child = new TextBlock { Text = text } };
            hint.Classes.Add("hint");
            return hint;
        }

        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
        {
            // The localization extension may hand back either a live binding or a plain value.
            // Bindings must go through Bind; SetValue would store the binding object itself,
            // because Content and Tip are object-typed properties.
            var value = new TrExtension(key).ProvideValue(services);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
