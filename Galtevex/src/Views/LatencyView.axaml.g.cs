using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;

namespace Galtevex.Views {
    public partial class LatencyView : UserControl {
        private static class TemplateBuilders {
            private static CompiledBindingExtension CreateBinding(IPropertyInfo property) {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            private static TextBlock AddCell(Grid grid, int column, IPropertyInfo property) {
                var textBlock = new TextBlock();
                grid.Children.Add(textBlock);
                Grid.SetColumn(textBlock, column);
                textBlock.Bind(TextBlock.TextProperty, CreateBinding(property));
                return textBlock;
            }

            public static object BuildValueTextBlock(IServiceProvider provider) {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.cst()));
                return textBlock;
            }

            public static object BuildStackPanel(IServiceProvider provider) {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object BuildCheckBox(IServiceProvider provider) {
                var checkBox = new CheckBox();
                checkBox.Bind(ToggleButton.IsCheckedProperty, CreateBinding(XamlIlHelpers.cuj()));
                checkBox.Bind(ContentControl.ContentProperty, CreateBinding(XamlIlHelpers.cul()));
                checkBox.Margin = new Thickness(0, 0, 6, 0);
                return checkBox;
            }

            public static object BuildLabelTextBlock(IServiceProvider provider) {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.cul()));
                return textBlock;
            }

            public static object BuildLatencyGrid(IServiceProvider provider) {
                var grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions {
                        new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(95, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(100, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(85, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(80, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                    },
                    Margin = new Thickness(0, 1, 0, 1)
                };

                AddCell(grid, 0, XamlIlHelpers.cul());
                AddCell(grid, 1, XamlIlHelpers.cwc()).FontFamily = new FontFamily("Consolas");
                AddCell(grid, 2, XamlIlHelpers.cwf()).FontFamily = new FontFamily("Consolas");
                AddCell(grid, 3, XamlIlHelpers.cwi()).FontFamily = new FontFamily("Consolas");
                AddCell(grid, 4, XamlIlHelpers.cwl()).FontFamily = new FontFamily("Consolas");
                AddCell(grid, 5, XamlIlHelpers.cwo()).FontFamily = new FontFamily("Consolas");

                var note = AddCell(grid, 6, XamlIlHelpers.cwr());
                note.Opacity = 0.6;
                note.FontSize = 11;

                return grid;
            }
        }
    }
}
