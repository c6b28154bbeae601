using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Galtevex.Localization;
using Galtevex.Services;

namespace Galtevex.Views;

public partial class ProfileTuningView : UserControl
{
    /// <summary>
    /// Builds one tuning row whose fields each hide when their setting is absent; bindings resolve
    /// against the row's data context, so every field expects Gain, Smoothness and Washout objects
    /// with Present and Value.
    /// </summary>
    private static Control BuildTuningRow(IServiceProvider serviceProvider)
    {
        // Columns 1 and 3 are 12-pixel gaps, so the three panels sit in columns 0, 2 and 4.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("91,12,194,12,186"),
            VerticalAlignment = VerticalAlignment.Center
        };

        var gainPanel = CreateRowPanel(0, new Binding("Gain.Present"));
        gainPanel.Children.Add(CreateLabel(serviceProvider, "Tune_Gain", 30d));
        var gainInput = new NumericUpDown();
        gainInput.Classes.Add("gain");
        // Writing back only on lost focus keeps partly typed numbers from reaching the profile on
        // every keystroke.
        gainInput.Bind(NumericUpDown.ValueProperty, new Binding("Gain.Value")
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
        });
        gainPanel.Children.Add(gainInput);
        grid.Children.Add(gainPanel);

        var smoothnessPanel = CreateRowPanel(2, new Binding("Smoothness.Present"));
        smoothnessPanel.Children.Add(CreateLabel(serviceProvider, "Tune_Smoothness", 62d));
        smoothnessPanel.Children.Add(CreateSlider("Smoothness.Value"));
        smoothnessPanel.Children.Add(CreateValueText("Smoothness.Value"));
        grid.Children.Add(smoothnessPanel);

        // And means washout shows only when both the setting exists and advanced mode is on; a
        // missing value in either hides it.
        var washoutVisible = new MultiBinding { Converter = BoolConverters.And };
        washoutVisible.Bindings.Add(new Binding("Washout.Present"));
        // This path is read from the enclosing UserControl's data context rather than the row's,
        // so the advanced toggle is shared by every row.
        washoutVisible.Bindings.Add(new Binding("DataContext.ShowAdvanced")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });

        var washoutPanel = CreateRowPanel(4, washoutVisible);
        washoutPanel.Children.Add(CreateLabel(serviceProvider, "Tune_Washout", 54d));
        washoutPanel.Children.Add(CreateSlider("Washout.Value"));
        washoutPanel.Children.Add(CreateValueText("Washout.Value"));
        grid.Children.Add(washoutPanel);

        return grid;
    }

    private static StackPanel CreateRowPanel(int column, BindingBase visibility)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5d,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(panel, column);
        panel.Bind(Visual.IsVisibleProperty, visibility);
        return panel;
    }

    private static TextBlock CreateLabel(IServiceProvider serviceProvider, string key, double width)
    {
        var label = new TextBlock
        {
            Width = width,
            TextAlignment = TextAlignment.Right
        };
        label.Classes.Add("lbl");

        // The translation may come back as a live binding, which keeps the label following
        // language changes, or as a plain value that is set once.
        var text = new TrExtension(key).ProvideValue(serviceProvider);
        if (text is BindingBase binding)
            label.Bind(TextBlock.TextProperty, binding);
        else
            label.Text = text?.ToString();

        return label;
    }

    private static Slider CreateSlider(string path)
    {
        var slider = new Slider
        {
            Width = 100d,
            Minimum = 1d,
            Maximum = 100d,
            TickFrequency = 1d,
            IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        slider.Bind(RangeBase.ValueProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return slider;
    }

    private static TextBlock CreateValueText(string path)
    {
        var valueText = new TextBlock
        {
            Width = 22d,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Rounds to a whole number, matching the slider's 1-step snapping, so 37.0 shows as 37.
        valueText.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = "{0:0}" });
        return valueText;
    }
}
