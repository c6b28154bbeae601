/*
 * Builds the actuator configuration tab entirely in code. It registers local styles and a "Global
 * Settings" group whose buttons bind to view-model commands for toggling the view, changing the
 * actuator count and copying one actuator to all. Two scroll areas share one Panel, and the
 * TableView binding shows only one at a time. One area holds a horizontal actuator picker and an
 * editor for the selected actuator. The other holds TableHost, which is left empty here for
 * BuildTableView to fill.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Dashboard.ViewModels.Config;

namespace Dashboard.Views.Config;

public partial class ActuatorTab : UserControl
{
    /// <summary>Table-layout container; filled by BuildTableView.</summary>
    private StackPanel TableHost = null!;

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
                        // The header docks to the top, so the content presenter, added last, fills
                        // the rest of the DockPanel.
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

    /// <summary>
    /// The NumericUpDown style skips controls with the "cell" class, so table cells keep their own
    /// width and format. TableHost is registered in a name scope that is attached to this control
    /// and completed at the end, so name lookups can find it.
    /// </summary>
    private void InitializeComponent()
    {
        Styles.Add(new Style(x => x.OfType<HeaderedContentControl>().Class("grp"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.TemplateProperty, GroupFrameTemplate)
            }
        });
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("row"))
        {
            Setters =
            {
                new Setter(StackPanel.OrientationProperty, Orientation.Horizontal),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2))
            }
        });
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("row").Child().OfType<TextBlock>().Class("lbl"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 175d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("unit"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(8, 0, 0, 0)),
                new Setter(Visual.OpacityProperty, 0.7)
            }
        });
        Styles.Add(new Style(x => x.OfType<NumericUpDown>().Not(y => y.Class("cell")))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, LabelW),
                new Setter(NumericUpDown.FormatStringProperty, "0.###")
            }
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("fld"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 180d)
            }
        });

        var nameScope = new NameScope();
        var root = new DockPanel();
        Content = root;

        root.Children.Add(new HeaderedContentControl
        {
            [DockPanel.DockProperty] = Dock.Top,
            Classes = { "grp" },
            Header = "Global Settings",
            Margin = new Thickness(8, 8, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Button
                    {
                        Width = 120,
                        [!ContentControl.ContentProperty] = new Binding("ViewToggleLabel"),
                        [!Button.CommandProperty] = new Binding("ToggleTableViewCommand")
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Text = "Actuator Count", VerticalAlignment = VerticalAlignment.Center },
                            new Button
                            {
                                Content = "−",
                                Width = 32,
                                [!Button.CommandProperty] = new Binding("RemoveActuatorCommand")
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Actuators.Count"),
                                MinWidth = 20,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new Button
                            {
                                Content = "+",
                                Width = 32,
                                [!Button.CommandProperty] = new Binding("AddActuatorCommand")
                            }
                        }
                    },
                    new Button
                    {
                        Content = "Copy Actuator To All",
                        [!Button.CommandProperty] = new Binding("CopyToAllCommand")
                    }
                }
            }
        });

        root.Children.Add(new ListBox
        {
            [DockPanel.DockProperty] = Dock.Top,
            Margin = new Thickness(8, 0, 8, 0),
            Height = 46,
            [!Visual.IsVisibleProperty] = new Binding("!TableView"),
            [!ItemsControl.ItemsSourceProperty] = new Binding("Actuators"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedActuator"),
            ItemsPanel = HorizontalItemsPanel
        });

        var detailScroll = new ScrollViewer
        {
            [!Visual.IsVisibleProperty] = new Binding("!TableView"),
            Padding = new Thickness(8),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new ContentControl
            {
                [!ContentControl.ContentProperty] = new Binding("SelectedActuator"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ContentTemplate = new FuncDataTemplate<ActuatorVm>((vm, scope) => new ActuatorView(BuildActuatorContent()))
            }
        };
        TabScroll.SetWheelToScroll(detailScroll, true);

        TableHost = new StackPanel { Name = "TableHost" };
        nameScope.Register("TableHost", TableHost);

        var tableScroll = new ScrollViewer
        {
            [!Visual.IsVisibleProperty] = new Binding("TableView"),
            Padding = new Thickness(8),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = TableHost
        };

        root.Children.Add(new Panel
        {
            Children = { detailScroll, tableScroll }
        });

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
