using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;
using Galtevex.ViewModels;

namespace Galtevex.Views;

// Resources, templates and handlers that BuildLayout and the slot/axis builders call by name:
// the compact spinner themes, the PoseStrip template, the slot template, the axis card
// (formerly ProfileTuningView.axaml) and the Comfort/Balanced/Sport safety buttons.
public partial class ProfileTuningView : UserControl
{
    private void InitializeComponent() => BuildLayout(new TuningServices(this, null), this);

    /// <summary>
    /// Hands the builders the view as root object and resource parent, and a template's name
    /// scope, as the XAML loader would.
    /// </summary>
    private sealed class TuningServices(ProfileTuningView root, INameScope? scope)
        : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider
    {
        public object RootObject => root;
        public object IntermediateRootObject => root;
        public IEnumerable<object> Parents => new object[] { root };

        public object? GetService(Type serviceType)
        {
            if (serviceType == typeof(INameScope)) return scope;
            return serviceType.IsInstanceOfType(this) ? this : null;
        }
    }

    private static ProfileTuningView RootOf(IServiceProvider serviceProvider) =>
        (ProfileTuningView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

    // Compact ButtonSpinner for the NumericUpDown fields: the theme's look, less height.
    private static ControlTheme BuildMiniSpinResource(IServiceProvider serviceProvider)
    {
        Application.Current!.TryFindResource(typeof(ButtonSpinner), out var baseTheme);
        return new ControlTheme(typeof(ButtonSpinner))
        {
            BasedOn = baseTheme as ControlTheme,
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0.0)),
            }
        };
    }

    // NumericUpDown templated by BuildSpinnerTemplate (spinner themed with MiniSpin).
    private static ControlTheme BuildMiniNumResource(IServiceProvider serviceProvider)
    {
        var root = RootOf(serviceProvider);
        Application.Current!.TryFindResource(typeof(NumericUpDown), out var baseTheme);
        return new ControlTheme(typeof(NumericUpDown))
        {
            BasedOn = baseTheme as ControlTheme,
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 22.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4.0, 0.0, 4.0, 0.0)),
                new Setter(TemplatedControl.FontSizeProperty, 10.0),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<NumericUpDown>((_, scope) =>
                    (Control)ProfileTuningContentBuilder.BuildSpinnerTemplate(new TuningServices(root, scope)))),
            }
        };
    }

    // One axis' pose row (gain, smoothness, washout) for a TuningAxisVm.
    private static IDataTemplate BuildPoseStripResource(IServiceProvider serviceProvider) =>
        new FuncDataTemplate<TuningAxisVm>((_, _) => BuildTuningRow(serviceProvider));

    // One TuningSlotVm card.
    private static IDataTemplate BuildTuningSlotTemplate(IServiceProvider serviceProvider)
    {
        var root = RootOf(serviceProvider);
        return new FuncDataTemplate<object>((_, _) => root.BuildSlotGroup());
    }

    private static Control BuildInputRow() => (Control)ProfileTuningContentBuilder.BuildContent(null!);

    private partial class ProfileTuningContentBuilder
    {
        private static object BuildItemContent(IServiceProvider serviceProvider) => BuildContent(serviceProvider);
    }

    /// <summary>
    /// The Tag of the safety button names the level. The plan is shown first and only applied
    /// after the user confirms it.
    /// </summary>
    private async void OnSafetyClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProfileEditorViewModel vm) return;
        if ((sender as Control)?.Tag is not string tag || !Enum.TryParse(tag, out HardnessLevel level)) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        if (await SafetyResetDialog.Show(owner, vm.BuildSafetyPlan(level)))
            vm.ApplySafetyLevel(level);
    }

    // Card for one TuningAxisVm: header (expand, name, enable tick, pose strip) and, in the
    // advanced view, its forces as input groups.
    private Control BuildAxisItem()
    {
        var body = new StackPanel();
        var card = new Border { Margin = new Thickness(0, 0, 0, 6), Child = body };
        card.Classes.Add("gb");

        var headerBorder = new Border();
        headerBorder.Classes.Add("gbh");
        headerBorder.Bind(Visual.IsVisibleProperty, new Binding("ShowAxisHeader"));
        body.Children.Add(headerBorder);
        var header = new DockPanel();
        headerBorder.Child = header;

        var spacer = new Border { Width = 250, Background = Brushes.Transparent, Margin = new Thickness(0, 0, 14, 0) };
        DockPanel.SetDock(spacer, Dock.Right);
        header.Children.Add(spacer);

        // Editing is enabled by the parent view's CanEdit flag.
        var pose = new ContentControl
        {
            ContentTemplate = this.FindResource("PoseStrip") as IDataTemplate,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        pose.Bind(ContentControl.ContentProperty, new Binding());
        pose.Bind(IsEnabledProperty, ParentBinding("CanEdit"));
        DockPanel.SetDock(pose, Dock.Right);
        header.Children.Add(pose);

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, VerticalAlignment = VerticalAlignment.Center };
        var toggle = new ToggleButton();
        toggle.Classes.Add("pm");
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Expanded"));
        toggle.Bind(Visual.IsVisibleProperty, ParentBinding("ShowAdvanced"));
        left.Children.Add(toggle);
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("AxisName"));
        left.Children.Add(name);
        var enable = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        SetTr(enable, ContentControl.ContentProperty, "Tune_OutEnable");
        enable.Bind(ToggleButton.IsCheckedProperty, new Binding("Enabled"));
        enable.Bind(IsEnabledProperty, ParentBinding("CanEdit"));
        left.Children.Add(enable);
        header.Children.Add(left);

        // Forces block, shown only when the axis has forces and advanced mode is on.
        var forces = new StackPanel { Margin = new Thickness(9, 7, 0, 7) };
        forces.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings = { new Binding("ShowForces"), ParentBinding("ShowAdvanced") },
        });
        var title = new TextBlock { FontSize = 12, Margin = new Thickness(0, 0, 0, 4) };
        title.Classes.Add("lbl");
        SetTr(title, TextBlock.TextProperty, "Tune_Forces");
        title.Bind(Visual.IsVisibleProperty, new Binding("HasForces"));
        forces.Children.Add(title);
        var list = new ItemsControl { ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildInputGroup()) };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Forces"));
        forces.Children.Add(list);
        body.Children.Add(forces);
        return card;
    }
}
