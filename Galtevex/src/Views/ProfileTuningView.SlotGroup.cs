using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Galtevex.Localization;

namespace Galtevex.Views
{
    // Per-axis profile tuning view.
    public partial class ProfileTuningView : UserControl
    {
        private static readonly Thickness PresetPadding = new Thickness(6, 1, 6, 1);

        // Content of one output slot: header line, expandable shaping rows and the slot's axes.
        private Control BuildSlotGroup()
        {
            return new Border
            {
                Classes = { "gb" },
                Margin = new Thickness(0, 0, 0, 8),
                Child = new StackPanel
                {
                    Children =
                    {
                        BuildSlotHeader(),
                        BuildSlotBody(),
                    },
                },
            };
        }

        private Control BuildSlotHeader()
        {
            // Docked right before the axis strip, so the live value sits at the far right and the
            // strip sits to its left. DockPanel docks children in the order they are added.
            var liveText = new TextBlock
            {
                Width = 250,
                [!TextBlock.TextProperty] = new Binding("LiveText"),
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
            };
            DockPanel.SetDock(liveText, Dock.Right);

            // Visible only for single-axis slots, where it stands in for the collapsed body. It is
            // also disabled with the view's CanEdit, like the shaping rows.
            var primaryAxis = new ContentControl
            {
                [!ContentControl.ContentProperty] = new Binding("PrimaryAxis"),
                [!Visual.IsVisibleProperty] = new Binding("SingleAxis"),
                ContentTemplate = this.FindResource("PoseStrip") as IDataTemplate,
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center,
                [!InputElement.IsEnabledProperty] = ParentBinding("CanEdit"),
            };
            DockPanel.SetDock(primaryAxis, Dock.Right);

            var toggles = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new ToggleButton
                    {
                        // The expand toggle shows when advanced settings are on, or when the slot
                        // has more than one axis, because the axis list also sits in the body. A
                        // single-axis slot with advanced settings off has nothing to expand, and
                        // its one axis is shown inline in the header instead.
                        Classes = { "pm" },
                        [!ToggleButton.IsCheckedProperty] = new Binding("Expanded"),
                        [!Visual.IsVisibleProperty] = new MultiBinding
                        {
                            Converter = BoolConverters.Or,
                            Bindings = { ParentBinding("ShowAdvanced"), new Binding("!SingleAxis") },
                        },
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SlotName"),
                        FontWeight = FontWeight.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Width = 150,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                    Tr(new CheckBox
                    {
                        [!ToggleButton.IsCheckedProperty] = new Binding("EnableShown"),
                        VerticalAlignment = VerticalAlignment.Center,
                        [!InputElement.IsEnabledProperty] = new MultiBinding
                        {
                            Converter = BoolConverters.And,
                            Bindings = { ParentBinding("CanEdit"), new Binding("!IsolationActive") },
                        },
                    }, ContentControl.ContentProperty, "Tune_OutEnable"),
                    Tr(Tr(new CheckBox
                    {
                        [!ToggleButton.IsCheckedProperty] = new Binding("Isolated"),
                        VerticalAlignment = VerticalAlignment.Center,
                    }, ContentControl.ContentProperty, "Tune_Isolate"), ToolTip.TipProperty, "Tune_IsolateHint"),
                },
            };

            // Children order matters: liveText and primaryAxis take their docked space first, and
            // toggles, added last, fills what is left.
            return new Border
            {
                Classes = { "gbh" },
                Child = new DockPanel
                {
                    Children = { liveText, primaryAxis, toggles },
                },
            };
        }

        private Control BuildSlotBody()
        {
            // The whole body, shaping rows and axis list alike, is hidden while the slot is
            // collapsed.
            return new StackPanel
            {
                Margin = new Thickness(9, 8, 0, 8),
                [!Visual.IsVisibleProperty] = new Binding("Expanded"),
                Children =
                {
                    new StackPanel
                    {
                        // The shaping block is visible only in advanced mode. The empty-axes note
                        // and the axis list below it do not depend on that flag.
                        Orientation = Orientation.Vertical,
                        Spacing = 20,
                        Margin = new Thickness(0, 0, 0, 8),
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.IsVisibleProperty] = ParentBinding("ShowAdvanced"),
                        Children =
                        {
                            BuildOutRangeRow(),
                            BuildScaleRow(),
                            BuildSpeedAccelRow(),
                            BuildBrakeCropRow(),
                            BuildSoftCropRow(),
                            BuildSpikeFilterRow(),
                        },
                    },
                    Tr(new TextBlock
                    {
                        Opacity = 0.5,
                        FontStyle = FontStyle.Italic,
                        [!Visual.IsVisibleProperty] = new Binding("!HasAxes"),
                    }, TextBlock.TextProperty, "Tune_NoAxes"),
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Axes"),
                        ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildAxisItem()),
                    },
                },
            };
        }

        private static Control BuildOutRangeRow()
        {
            var row = Row("OutRange.Present", editable: true);
            row.Children.AddRange(new Control[]
            {
                Caption("Tune_OutputRange"),
                Limit("OutRange.Min"),
                new TextBlock { Text = "…", VerticalAlignment = VerticalAlignment.Center },
                Limit("OutRange.Max"),
                UnitLabel("OutUnit", 36),
                Hint("CROP·out"),
            });
            return row;
        }

        private static Control BuildScaleRow()
        {
            var row = Row("ScaleTo.Present", editable: true);
            row.Children.AddRange(new Control[]
            {
                Caption("Tune_ScaleTo"),
                Limit("ScaleTo.Value", 0),
                UnitLabel("OutUnit", 36),
                Hint("BITSCALE·out"),
            });
            return row;
        }

        /// <summary>
        /// The outer row shows when either the speed limit or the acceleration limit is present.
        /// Each inner row then hides itself by its own Present flag, so only the missing one
        /// disappears.
        /// </summary>
        private static Control BuildSpeedAccelRow()
        {
            var row = Row(editable: true);
            row[!Visual.IsVisibleProperty] = new MultiBinding
            {
                Converter = BoolConverters.Or,
                Bindings = { new Binding("OutSpeed.Present"), new Binding("OutAccel.Present") },
            };

            var speed = Row("OutSpeed.Present");
            speed.Children.AddRange(new Control[]
            {
                Caption("Tune_SpeedLimit"),
                Limit("OutSpeed.Value", 0),
                UnitLabel("OutSpeedUnit", 36),
            });

            var accel = Row("OutAccel.Present");
            accel.Children.AddRange(new Control[]
            {
                Caption("Tune_AccelLimit"),
                Limit("OutAccel.Value", 0),
                UnitLabel("OutAccelUnit", 42),
                VisibleWhen(Caption("SoftCrop_Hardness"), "OutAccel.HasPresets"),
                VisibleWhen(PresetButton("SoftCrop_Soft", "OutAccel.PresetSoftCommand"), "OutAccel.HasPresets"),
                VisibleWhen(PresetButton("SoftCrop_Medium", "OutAccel.PresetMediumCommand"), "OutAccel.HasPresets"),
                VisibleWhen(PresetButton("SoftCrop_Hard", "OutAccel.PresetHardCommand"), "OutAccel.HasPresets"),
            });

            row.Children.AddRange(new Control[] { speed, accel, Hint("SPEED/ACC·out") });
            return row;
        }

        private static Control BuildBrakeCropRow()
        {
            var row = Row("OutBrakeCrop.Present", editable: true);
            AddSoftStartAndLimit(row.Children, "OutBrakeCrop");
            row.Children.AddRange(new Control[]
            {
                Caption("SoftCrop_Hardness"),
                PresetButton("SoftCrop_Soft", "OutBrakeCrop.PresetSoftCommand"),
                PresetButton("SoftCrop_Medium", "OutBrakeCrop.PresetMediumCommand"),
                PresetButton("SoftCrop_Hard", "OutBrakeCrop.PresetHardCommand"),
                Tr(Limit("OutBrakeCrop.MaxAccel", 0), ToolTip.TipProperty, "SoftCrop_AccelTip"),
                Hint("BRAKECROP·out"),
            });
            return row;
        }

        private static Control BuildSoftCropRow()
        {
            var row = Row("OutSoftCrop.Present", editable: true);
            AddSoftStartAndLimit(row.Children, "OutSoftCrop");
            row.Children.AddRange(new Control[]
            {
                Caption("SoftCrop_Time"),
                PresetButton("SoftCrop_Soft", "OutSoftCrop.PresetSoftCommand"),
                PresetButton("SoftCrop_Medium", "OutSoftCrop.PresetMediumCommand"),
                PresetButton("SoftCrop_Hard", "OutSoftCrop.PresetHardCommand"),
                Tr(Limit("OutSoftCrop.TimeMs", 0, 10), ToolTip.TipProperty, "SoftCrop_TimeTip"),
                new TextBlock { Classes = { "lbl" }, Text = "ms", Width = 20 },
                Hint("SOFTCROP·out"),
            });
            return row;
        }

        /// <summary>
        /// The enable checkbox stays visible so the filter can be switched on. Its parameter fields
        /// are hidden whenever OutSpikeLp.Enabled is false.
        /// </summary>
        private static Control BuildSpikeFilterRow()
        {
            var row = Row(editable: true);

            var details = Row("OutSpikeLp.Enabled");
            details.Children.AddRange(new Control[]
            {
                Caption("SpikeLp_OnJerk"),
                Tr(Limit("OutSpikeLp.OnJerk", 0, 100), ToolTip.TipProperty, "SpikeLp_OnJerkTip"),
                Caption("SpikeLp_Smooth"),
                Limit("OutSpikeLp.Smooth", 1),
                Caption("SpikeLp_Decay"),
                Limit("OutSpikeLp.DecayMs", 0, 10),
                Hint("SPIKELP·out"),
            });

            row.Children.AddRange(new Control[]
            {
                Tr(Tr(new CheckBox
                {
                    [!ToggleButton.IsCheckedProperty] = new Binding("OutSpikeLp.Enabled"),
                    VerticalAlignment = VerticalAlignment.Center,
                }, ContentControl.ContentProperty, "SpikeLp_Enable"), ToolTip.TipProperty, "SpikeLp_Tip"),
                details,
            });
            return row;
        }

        /// <summary>
        /// Shared between brake crop and soft crop. The source prefix must expose SoftStart,
        /// SoftStart80Command and Limit, for example "OutBrakeCrop" gives "OutBrakeCrop.SoftStart".
        /// </summary>
        private static void AddSoftStartAndLimit(Avalonia.Controls.Controls children, string source)
        {
            children.AddRange(new Control[]
            {
                Caption("SoftCrop_SoftStart"),
                Limit(source + ".SoftStart", 0),
                Tr(new Button
                {
                    Content = "80%",
                    Padding = PresetPadding,
                    [!Button.CommandProperty] = new Binding(source + ".SoftStart80Command"),
                }, ToolTip.TipProperty, "SoftCrop_Use80Tip"),
                Caption("SoftCrop_Limit"),
                Limit(source + ".Limit", 0),
                UnitLabel("OutUnit", 30),
            });
        }

        /// <summary>
        /// Builds a horizontal row. visibleWhen is a binding path that hides the row when false,
        /// and null means always shown. editable ties IsEnabled to the view's CanEdit. Nested rows
        /// inherit the disabled state from their parent, so they pass editable false.
        /// </summary>
        private static StackPanel Row(string? visibleWhen = null, bool editable = false)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (visibleWhen != null)
                row[!Visual.IsVisibleProperty] = new Binding(visibleWhen);
            if (editable)
                row[!InputElement.IsEnabledProperty] = ParentBinding("CanEdit");
            return row;
        }

        private static TextBlock Caption(string key) =>
            Tr(new TextBlock { Classes = { "lbl" }, VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, key);

        private static TextBlock UnitLabel(string path, double width) => new TextBlock
        {
            Classes = { "lbl" },
            [!TextBlock.TextProperty] = new Binding(path),
            Width = width,
            TextAlignment = TextAlignment.Left,
        };

        /// <summary>
        /// Left unset, minimum and increment keep the NumericUpDown defaults. Passing 0 as the
        /// minimum blocks negative values.
        /// </summary>
        private static NumericUpDown Limit(string path, decimal? minimum = null, decimal? increment = null)
        {
            var box = new NumericUpDown { Classes = { "lim" } };
            if (minimum.HasValue)
                box.Minimum = minimum.Value;
            if (increment.HasValue)
                box.Increment = increment.Value;
            box[!NumericUpDown.ValueProperty] = new Binding(path);
            return box;
        }

        private static Button PresetButton(string key, string commandPath) =>
            Tr(new Button
            {
                Padding = PresetPadding,
                [!Button.CommandProperty] = new Binding(commandPath),
            }, ContentControl.ContentProperty, key);

        /// <summary>
        /// The hint text is a fixed, untranslated tag naming the output stage.
        /// </summary>
        private static Border Hint(string text) => new Border
        {
            Classes = { "hint" },
            Child = new TextBlock { Text = text },
        };

        private static T VisibleWhen<T>(T control, string path) where T : Control
        {
            control[!Visual.IsVisibleProperty] = new Binding(path);
            return control;
        }

        // Binds to a property of the hosting view's data context.
        private static Binding ParentBinding(string property) =>
            new Binding("DataContext." + property)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            };

        /// <summary>
        /// Applies a localized string by key. TrExtension is called with a null service provider,
        /// so it must not need one; if it hands back a binding, the text follows that binding,
        /// otherwise the returned value is set once and does not change later.
        /// </summary>
        private static T Tr<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
        {
            object? value = new TrExtension(key).ProvideValue(null!);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
            return target;
        }
    }
}
