/*
 * Builds the profile tuning view entirely in code. BuildLayout first registers three resources on
 * the root, then adds styles selected by class names, then assembles a DockPanel with a toolbar
 * docked at the top and a scrolling list of tuning slots filling the rest. Toggles, commands and
 * enabled states come from string-path bindings resolved against whatever DataContext the view
 * inherits. The analyze and safety buttons call instance handlers on the root instead. Visible
 * text and tooltips go through SetLocalized, and the name scope is attached only after the whole
 * tree exists.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Galtevex.Localization;

namespace Galtevex.Views;

public partial class ProfileTuningView : UserControl
{
    /// <summary>
    /// Static builder that fills in the given root. It is called with the root instance because the
    /// click handlers it wires are instance methods, and the service provider is passed down to
    /// every localization lookup.
    /// </summary>
    private static void BuildLayout(IServiceProvider serviceProvider, ProfileTuningView root)
    {
        root.Name = "Root";
        // FontSize is inherited, so every descendant without its own size or a style override
        // renders at 10.
        root.FontSize = 10.0;

        // These entries must exist before the styles below are built, because the NumericUpDown
        // style reads MiniNum from this dictionary while it is being constructed.
        root.Resources.Add("MiniSpin", BuildMiniSpinResource(serviceProvider));
        root.Resources.Add("MiniNum", BuildMiniNumResource(serviceProvider));
        root.Resources.Add("PoseStrip", BuildPoseStripResource(serviceProvider));

        // The "gb" class draws a rounded thin outline. ClipToBounds keeps children, such as a
        // "gbh" header background, from painting past the rounded corners.
        root.Styles.Add(new Style(x => x.OfType<Border>().Class("gb"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x30808080u)),
                new Setter(Border.BorderThicknessProperty, new Thickness(0.5)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6.0)),
                new Setter(Visual.ClipToBoundsProperty, true)
            }
        });

        root.Styles.Add(new Style(x => x.OfType<Border>().Class("gbh"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x14808080u)),
                new Setter(Decorator.PaddingProperty, new Thickness(8.0, 5.0, 8.0, 5.0))
            }
        });

        // A "pm" toggle is a small square expander button whose content comes from styles, not
        // from local values. The base style shows "+".
        root.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("pm"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 22.0),
                new Setter(Layoutable.HeightProperty, 22.0),
                new Setter(Layoutable.MinWidthProperty, 0.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0.0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5.0)),
                new Setter(TemplatedControl.FontSizeProperty, 15.0),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.ContentProperty, "+")
            }
        });

        // This style adds the :checked pseudo-class and is added after the base "pm" style, so
        // while the toggle is checked its Content setter wins and shows "−".
        root.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("pm").Class(":checked"))
        {
            Setters =
            {
                new Setter(ContentControl.ContentProperty, "−")
            }
        });

        // Every NumericUpDown in the view takes the MiniNum resource as its theme. The "lim" and
        // "gain" classes below only layer width, step and format on top of it.
        root.Styles.Add(new Style(x => x.OfType<NumericUpDown>())
        {
            Setters =
            {
                new Setter(StyledElement.ThemeProperty, root.Resources["MiniNum"])
            }
        });

        // Limit fields step by whole units and show at most one decimal. For example, 12 displays
        // "12", 12.5 displays "12.5", and 12.34 displays "12.3".
        root.Styles.Add(new Style(x => x.OfType<NumericUpDown>().Class("lim"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 82.0),
                new Setter(NumericUpDown.IncrementProperty, 1m),
                new Setter(NumericUpDown.FormatStringProperty, "0.#")
            }
        });

        // Gain fields are fixed at 48 wide, step by 0.1 and always show two decimals. For example,
        // one step up from 1.1 displays "1.20".
        root.Styles.Add(new Style(x => x.OfType<NumericUpDown>().Class("gain"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 48.0),
                new Setter(Layoutable.MaxWidthProperty, 48.0),
                new Setter(TemplatedControl.FontSizeProperty, 10.0),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(NumericUpDown.IncrementProperty, 0.1m),
                new Setter(NumericUpDown.FormatStringProperty, "0.00")
            }
        });

        root.Styles.Add(new Style(x => x.OfType<Slider>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 16.0)
            }
        });

        // Template() reaches into the slider's control template, so only the Thumb part of
        // horizontal sliders is resized to 12 by 12.
        root.Styles.Add(new Style(x => x.OfType<Slider>().Class(":horizontal").Template().OfType<Thumb>())
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 12.0),
                new Setter(Layoutable.HeightProperty, 12.0)
            }
        });

        root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("lbl"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.6),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        root.Styles.Add(new Style(x => x.OfType<Border>().Class("hint"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x22808080u)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(3.0)),
                new Setter(Decorator.PaddingProperty, new Thickness(5.0, 1.0, 5.0, 1.0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // Text directly inside a "hint" border uses a monospace font at 11, which overrides the
        // inherited size of 10.
        root.Styles.Add(new Style(x => x.OfType<Border>().Class("hint").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new FontFamily("Consolas,monospace")),
                new Setter(TextBlock.FontSizeProperty, 11.0),
                new Setter(Visual.OpacityProperty, 0.7)
            }
        });

        // The DockPanel's last child has no Dock set, so with the default last-child fill it takes
        // all space left under the toolbar.
        var dock = new DockPanel
        {
            Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
        };
        root.Content = dock;

        // Left alignment keeps the toolbar at its natural width instead of stretching across the
        // dock.
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6.0,
            Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        DockPanel.SetDock(toolbar, Dock.Top);
        dock.Children.Add(toolbar);

        var viewGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        toolbar.Children.Add(viewGroup);

        // Both view radio buttons share the "tuneview" group, so checking one unchecks the other.
        // Their IsChecked bindings carry the choice back to IsSimpleView and ShowAdvanced.
        var simpleView = new RadioButton { GroupName = "tuneview" };
        SetLocalized(simpleView, ContentControl.ContentProperty, "Tune_ViewSimple", serviceProvider);
        simpleView.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSimpleView"));
        viewGroup.Children.Add(simpleView);

        var advancedView = new RadioButton { GroupName = "tuneview" };
        SetLocalized(advancedView, ContentControl.ContentProperty, "Tune_ViewAdvanced", serviceProvider);
        advancedView.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowAdvanced"));
        viewGroup.Children.Add(advancedView);

        viewGroup.Children.Add(CreateDivider());

        var poseGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6.0
        };
        // The whole pose group, including its trailing divider, is hidden unless IsFlightSource is
        // true. The analyze button after it is a direct toolbar child and stays visible.
        poseGroup.Bind(Visual.IsVisibleProperty, new Binding("IsFlightSource"));
        toolbar.Children.Add(poseGroup);

        var poseLabel = new TextBlock
        {
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetLocalized(poseLabel, TextBlock.TextProperty, "Tune_Pose", serviceProvider);
        poseGroup.Children.Add(poseLabel);

        // The "pose" group makes TuningPrimary and TuningGround mutually exclusive in the UI, with
        // each radio button bound to its own property.
        var primaryPose = new RadioButton { GroupName = "pose" };
        SetLocalized(primaryPose, ContentControl.ContentProperty, "Tune_Primary", serviceProvider);
        primaryPose.Bind(ToggleButton.IsCheckedProperty, new Binding("TuningPrimary"));
        poseGroup.Children.Add(primaryPose);

        var groundPose = new RadioButton { GroupName = "pose" };
        SetLocalized(groundPose, ContentControl.ContentProperty, "Tune_Ground", serviceProvider);
        groundPose.Bind(ToggleButton.IsCheckedProperty, new Binding("TuningGround"));
        poseGroup.Children.Add(groundPose);

        poseGroup.Children.Add(CreateDivider());

        var analyzeButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(10.0, 4.0, 10.0, 4.0)
        };
        // The click goes to an instance handler on the root, while enablement is driven separately
        // by CanUsePremium.
        analyzeButton.Click += root.OnAnalyzeClick;
        analyzeButton.Bind(InputElement.IsEnabledProperty, new Binding("CanUsePremium"));
        SetLocalized(analyzeButton, ToolTip.TipProperty, "Stats_Title", serviceProvider);
        toolbar.Children.Add(analyzeButton);

        var analyzeContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6.0
        };
        analyzeButton.Content = analyzeContent;

        analyzeContent.Children.Add(new TextBlock
        {
            Text = "📊",
            FontSize = 13.0,
            VerticalAlignment = VerticalAlignment.Center
        });

        var analyzeText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        SetLocalized(analyzeText, TextBlock.TextProperty, "Stats_Button", serviceProvider);
        analyzeContent.Children.Add(analyzeText);

        toolbar.Children.Add(CreateDivider());

        var nudgeGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Disabling the container disables every nudge button inside it, so CanEdit gates all four
        // commands at once.
        nudgeGroup.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        toolbar.Children.Add(nudgeGroup);

        nudgeGroup.Children.Add(CreateNudgeButton("Tune_Smoother", "SmoothUpCommand", serviceProvider));
        nudgeGroup.Children.Add(CreateNudgeButton("Tune_Harder", "SmoothDownCommand", serviceProvider));
        nudgeGroup.Children.Add(CreateDivider());
        nudgeGroup.Children.Add(CreateNudgeButton("Tune_GainUp", "GainUpCommand", serviceProvider));
        nudgeGroup.Children.Add(CreateNudgeButton("Tune_GainDown", "GainDownCommand", serviceProvider));

        toolbar.Children.Add(CreateDivider());

        var safetyGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        safetyGroup.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        toolbar.Children.Add(safetyGroup);

        var safetyLabel = new TextBlock
        {
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0.0, 0.0, 2.0, 0.0)
        };
        SetLocalized(safetyLabel, TextBlock.TextProperty, "Safety_Title", serviceProvider);
        safetyGroup.Children.Add(safetyLabel);

        // The three safety buttons share one click handler and differ only in label key and the
        // preset string stored in Tag.
        safetyGroup.Children.Add(CreateSafetyButton(root, "SoftCrop_Soft", "Comfort", serviceProvider));
        safetyGroup.Children.Add(CreateSafetyButton(root, "SoftCrop_Medium", "Balanced", serviceProvider));
        safetyGroup.Children.Add(CreateSafetyButton(root, "SoftCrop_Hard", "Sport", serviceProvider));

        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0.0, 0.0, 10.0, 0.0)
        };
        dock.Children.Add(scrollViewer);

        // Each item in TuningSlots is rendered with the template from BuildTuningSlotTemplate
        // inside the vertical scroller.
        var slots = new ItemsControl();
        slots.Bind(ItemsControl.ItemsSourceProperty, new Binding("TuningSlots"));
        slots.ItemTemplate = BuildTuningSlotTemplate(serviceProvider);
        scrollViewer.Content = slots;

        // Setting Name alone does not register the root. This scope maps "Root" to the view so
        // name lookups from inside the view resolve, and Complete is called last, once the tree is
        // built.
        var nameScope = new NameScope();
        nameScope.Register("Root", root);
        NameScope.SetNameScope(root, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Creates a thin vertical separator between toolbar groups. A new instance is needed for each
    /// use because a control can have only one parent.
    /// </summary>
    private static Border CreateDivider()
    {
        return new Border
        {
            Width = 1.0,
            Height = 18.0,
            Background = new ImmutableSolidColorBrush(0x30808080u),
            Margin = new Thickness(4.0, 0.0, 4.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Creates a button whose label comes from textKey and whose Command is bound by path. All
    /// nudge buttons share the "Tune_NudgeHint" tooltip.
    /// </summary>
    private static Button CreateNudgeButton(string textKey, string commandPath, IServiceProvider serviceProvider)
    {
        var button = new Button
        {
            Padding = new Thickness(8.0, 4.0, 8.0, 4.0)
        };
        SetLocalized(button, ContentControl.ContentProperty, textKey, serviceProvider);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        SetLocalized(button, ToolTip.TipProperty, "Tune_NudgeHint", serviceProvider);
        return button;
    }

    /// <summary>
    /// Creates a button that stores the preset name in Tag and routes clicks to root.OnSafetyClick.
    /// All safety buttons share the "Safety_Tip" tooltip.
    /// </summary>
    private static Button CreateSafetyButton(ProfileTuningView root, string textKey, string preset, IServiceProvider serviceProvider)
    {
        var button = new Button
        {
            Padding = new Thickness(8.0, 4.0, 8.0, 4.0),
            Tag = preset
        };
        SetLocalized(button, ContentControl.ContentProperty, textKey, serviceProvider);
        button.Click += root.OnSafetyClick;
        SetLocalized(button, ToolTip.TipProperty, "Safety_Tip", serviceProvider);
        return button;
    }

    /// <summary>
    /// Applies a localized value to a property. The TrExtension result is either a binding, which
    /// is attached so the value can update later, or a plain value, which is set once.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // Each call creates a fresh extension for the key and asks it for a value using the
        // provider passed into BuildLayout.
        object value = new TrExtension(key).ProvideValue(serviceProvider);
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
