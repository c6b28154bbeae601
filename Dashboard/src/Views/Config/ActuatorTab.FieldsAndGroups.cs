/*
 * Describes the actuator tab's rows and groups and holds two shared Avalonia templates. The
 * control template draws a HeaderedContentControl as a rounded, grey-bordered box with a bold blue
 * header above its content. The items-panel template lays items out in a horizontal StackPanel.
 * Both factories build new controls each time they are applied, so the static instances can be
 * shared.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Dashboard.Views.Config;

public partial class ActuatorTab : UserControl
{
    /// <summary>One actuator row.</summary>
    private sealed record Field(string Label, Kind Kind, string ValueProp,
                                string? ItemsProp, string? Unit = null,
                                string? EnabledProp = null);

    /// <summary>
    /// Record equality compares Fields by array reference, not element by element, so two groups
    /// built from separate arrays with the same rows are not equal.
    /// </summary>
    private sealed record Group(string Name, Field[] Fields);

    /// <summary>Group frame: bordered box with the header above the content.</summary>
    private static readonly IControlTemplate GroupFrameTemplate =
        new FuncControlTemplate<HeaderedContentControl>((_, _) => new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFF5A5A5A),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 6, 10, 10),
            Child = new DockPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        // Docking the header to Top puts it first along the top edge. The
                        // ContentPresenter is the last child, so it fills the space left below.
                        [DockPanel.DockProperty] = Dock.Top,
                        [!TextBlock.TextProperty] = new TemplateBinding(HeaderedContentControl.HeaderProperty),
                        FontWeight = FontWeight.Bold,
                        Foreground = new ImmutableSolidColorBrush(0xFF4D90FF),
                        Margin = new Thickness(0, 0, 0, 6),
                    },
                    new ContentPresenter
                    {
                        [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                    },
                },
            },
        });

    /// <summary>Items panel that lays its items out side by side.</summary>
    private static readonly ITemplate<Panel?> HorizontalItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });
}
