using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Galtevex.Localization;

namespace Galtevex.Views
{
    public partial class ProfileFlowPlusView : UserControl
    {
        private partial class FlowEditorBuilder
        {
            /// <summary>
            /// Builds the panel as a five-column grid: poses in column 0, tuning in column 2, curve
            /// previews in column 4. Columns 1 and 3 are fixed 28 and 20 pixel gutters, so any new
            /// child needs its own column set or it lands in column 0.
            /// </summary>
            public static object BuildPoseEditor(IServiceProvider serviceProvider)
            {
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,28,*,20,Auto")
                };

                // Lane pose selection
                var poseColumn = new StackPanel
                {
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Top,
                    MinWidth = 120
                };
                Grid.SetColumn(poseColumn, 0);
                grid.Children.Add(poseColumn);

                var kindText = new TextBlock();
                kindText.Classes.Add("edKind");
                Localize(kindText, TextBlock.TextProperty, "Flow_LanePose", serviceProvider);
                poseColumn.Children.Add(kindText);

                var nameText = new TextBlock { FontSize = 14 };
                nameText.Classes.Add("edHdr");
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                poseColumn.Children.Add(nameText);

                var poseChoice = new StackPanel
                {
                    Spacing = 2,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                // Binds through the enclosing UserControl's DataContext rather than the local one,
                // because the lane item here supplies Name and the tuning settings while the pose
                // choice lives on the profile view model.
                poseChoice.Bind(Visual.IsVisibleProperty, ViewModelBinding("IsFlightSource"));
                poseColumn.Children.Add(poseChoice);

                poseChoice.Children.Add(CreatePoseOption("Tune_Primary", "PosePrimary", serviceProvider));
                poseChoice.Children.Add(CreatePoseOption("Tune_Ground", "PoseGround", serviceProvider));

                // Tuning values
                var tuningColumn = new StackPanel
                {
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetColumn(tuningColumn, 2);
                grid.Children.Add(tuningColumn);

                var gainRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10
                };
                // Each tuning row hides itself when its setting is not present on the lane, so the
                // visible rows follow the lane rather than a fixed layout.
                gainRow.Bind(Visual.IsVisibleProperty, new Binding("Gain.Present"));
                gainRow.Children.Add(CreateLabel("Tune_Gain", serviceProvider));
                // Minimum is zero but no maximum is set, so the gain can be stepped up in 0.1
                // steps without an upper bound from this control.
                var gainInput = new NumericUpDown
                {
                    Increment = 0.1m,
                    FormatString = "0.00",
                    Minimum = 0m
                };
                gainInput.Bind(NumericUpDown.ValueProperty, new Binding("Gain.Value") { Mode = BindingMode.TwoWay });
                gainRow.Children.Add(gainInput);
                tuningColumn.Children.Add(gainRow);

                tuningColumn.Children.Add(CreateSliderRow("Smoothness", "Tune_Smoothness", serviceProvider));
                tuningColumn.Children.Add(CreateSliderRow("Washout", "Tune_Washout", serviceProvider));

                var noteText = new TextBlock();
                noteText.Classes.Add("edNote");
                Localize(noteText, TextBlock.TextProperty, "Flow_PoseNote", serviceProvider);
                tuningColumn.Children.Add(noteText);

                // Curve previews
                var previewColumn = new StackPanel
                {
                    Spacing = 4,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 24, 0, 0)
                };
                Grid.SetColumn(previewColumn, 4);
                grid.Children.Add(previewColumn);

                var stepText = new TextBlock();
                stepText.Classes.Add("edKind");
                Localize(stepText, TextBlock.TextProperty, "FlowP_Step", serviceProvider);
                // The caption and its curve box bind to the same Present path so they show and
                // hide together; changing one path without the other leaves a caption with no
                // preview or the reverse.
                stepText.Bind(Visual.IsVisibleProperty, new Binding("Smoothness.Present"));
                previewColumn.Children.Add(stepText);

                // The colour values are ARGB with an opaque alpha byte, so the stroke draws at
                // full opacity.
                previewColumn.Children.Add(CreateCurveBox("Smoothness.Present", "SmoothCurve", 0xFF7F77DD));

                var returnText = new TextBlock();
                returnText.Classes.Add("edKind");
                Localize(returnText, TextBlock.TextProperty, "FlowP_Return", serviceProvider);
                returnText.Margin = new Thickness(0, 4, 0, 0);
                returnText.Bind(Visual.IsVisibleProperty, new Binding("Washout.Present"));
                previewColumn.Children.Add(returnText);

                previewColumn.Children.Add(CreateCurveBox("Washout.Present", "WashCurve", 0xFFBA7517));

                return grid;
            }

            private static RadioButton CreatePoseOption(string labelKey, string viewModelProperty, IServiceProvider serviceProvider)
            {
                // All pose options share one group name, so checking one clears the others. That
                // group name is shared across every control that uses the same name in the same
                // scope.
                var option = new RadioButton { GroupName = "flowpluspose" };
                Localize(option, ContentControl.ContentProperty, labelKey, serviceProvider);
                // Two-way binding lets each option both reflect and set its own view-model flag;
                // the flags are expected to agree with the single-checked rule of the group.
                option.Bind(ToggleButton.IsCheckedProperty, ViewModelBinding(viewModelProperty, BindingMode.TwoWay));
                return option;
            }

            private static TextBlock CreateLabel(string labelKey, IServiceProvider serviceProvider)
            {
                var label = new TextBlock { Width = 90 };
                label.Classes.Add("edLbl");
                Localize(label, TextBlock.TextProperty, labelKey, serviceProvider);
                return label;
            }

            private static StackPanel CreateSliderRow(string settingPath, string labelKey, IServiceProvider serviceProvider)
            {
                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10
                };
                // Every row binds relative to settingPath, so the setting object must expose both
                // Present and Value.
                row.Bind(Visual.IsVisibleProperty, new Binding(settingPath + ".Present"));
                row.Children.Add(CreateLabel(labelKey, serviceProvider));

                // Snapping to whole ticks keeps the value integral between 1 and 100, which
                // matches the "{0:0}" format of the readout beside it.
                var slider = new Slider
                {
                    Width = 220,
                    Minimum = 1,
                    Maximum = 100,
                    TickFrequency = 1,
                    IsSnapToTickEnabled = true
                };
                slider.Bind(RangeBase.ValueProperty, new Binding(settingPath + ".Value") { Mode = BindingMode.TwoWay });
                slider.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(slider);

                var valueText = new TextBlock
                {
                    Width = 30,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // One-way readout of the same Value the slider edits; it refreshes on every slider
                // step.
                valueText.Bind(TextBlock.TextProperty, new Binding(settingPath + ".Value") { StringFormat = "{0:0}" });
                row.Children.Add(valueText);

                return row;
            }

            private static Border CreateCurveBox(string presentPath, string pointsPath, uint strokeColor)
            {
                var box = new Border
                {
                    Width = 154,
                    Height = 44,
                    Background = new ImmutableSolidColorBrush(0x0E808080),
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                box.Bind(Visual.IsVisibleProperty, new Binding(presentPath));

                var curve = new Polyline();
                box.Child = curve;
                curve.Bind(Polyline.PointsProperty, new Binding(pointsPath));
                curve.Stroke = new ImmutableSolidColorBrush(strokeColor);
                curve.StrokeThickness = 1.5;
                // The 2 pixel margin keeps the 1.5 pixel stroke from being cut at the clipped
                // edges.
                curve.Margin = new Thickness(2);

                return box;
            }

            private static Binding ViewModelBinding(string viewModelProperty, BindingMode mode = BindingMode.Default)
            {
                // FindAncestor stops at the nearest UserControl above the target, so nesting this
                // panel inside another UserControl changes which DataContext is read.
                return new Binding("DataContext." + viewModelProperty)
                {
                    Mode = mode,
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                };
            }

            private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
            {
                object value = new TrExtension(key).ProvideValue(serviceProvider);
                // The translation extension may return a binding, which keeps text live when the
                // language changes, or a plain value, which is set once and never updates.
                if (value is BindingBase binding)
                {
                    target.Bind(property, binding);
                }
                else
                {
                    target.SetValue(property, value);
                }
            }
        }
    }
}
