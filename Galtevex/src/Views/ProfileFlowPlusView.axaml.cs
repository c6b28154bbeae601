using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Galtevex.Controls;
using Galtevex.Localization;
using System;

namespace Galtevex.Views;

public partial class ProfileFlowPlusView : UserControl
{
    /// <summary>
    /// A comma-separated list, so monospace is used where Consolas is missing.
    /// </summary>
    private static readonly FontFamily Mono = new("Consolas,monospace");

    private Grid SplitGrid = null!;
    private Canvas WireCanvas = null!;
    private Grid Lanes = null!;
    private GridSplitter DockSplitter = null!;
    private ScrollViewer DockScroll = null!;
    private Border SparkBox = null!;
    private Path Spark = null!;

    /// <summary>
    /// Takes ARGB with alpha in the top byte, so 0x00FFFFFF is fully transparent.
    /// </summary>
    private static ImmutableSolidColorBrush Solid(uint argb) => new(argb);

    /// <summary>
    /// Builds the whole view in code. Named elements go into one NameScope that is attached and
    /// completed only at the end, so lookups by name such as "SplitGrid" or "Spark" resolve only
    /// after this method has returned.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();
        FontSize = 12;

        Styles.Add(Rule(x => x.OfType<StackPanel>().Class("lane"),
            (StackPanel.SpacingProperty, 6d),
            (Layoutable.MinWidthProperty, 150d)));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("laneHdr"),
            (Visual.OpacityProperty, 0.6),
            (TextBlock.FontSizeProperty, 11d),
            (Layoutable.MarginProperty, new Thickness(2, 0, 0, 2))));
        Styles.Add(Rule(x => x.OfType<Button>().Class("nodeBtn"),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (TemplatedControl.BackgroundProperty, Solid(0x00FFFFFF)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            (Layoutable.MarginProperty, new Thickness(0, 0, 0, 6))));
        Styles.Add(Rule(x => x.OfType<Border>().Class("node"),
            (Border.BorderBrushProperty, Solid(0x30808080)),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(8)),
            (Decorator.PaddingProperty, new Thickness(10, 8)),
            (Border.BackgroundProperty, Solid(0x0A808080)),
            (Layoutable.MinWidthProperty, 150d)));
        Styles.Add(Rule(x => x.OfType<Border>().Class("node").Class("sel"),
            (Border.BorderBrushProperty, Solid(0xD87F77DD)),
            (Border.BorderThicknessProperty, new Thickness(2))));
        Styles.Add(Rule(x => x.OfType<Border>().Class("node").Class("cofeed"),
            (Visual.OpacityProperty, 0.85),
            (Border.BorderBrushProperty, Solid(0x558A7FDD))));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("nodeName"),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("nodeVal"),
            (TextBlock.FontFamilyProperty, Mono),
            (TextBlock.FontSizeProperty, 15d),
            (Layoutable.MarginProperty, new Thickness(0, 3, 0, 0))));
        Styles.Add(Rule(x => x.OfType<Border>().Class("bar"),
            (Layoutable.HeightProperty, 6d),
            (Layoutable.WidthProperty, 128d),
            (Border.BackgroundProperty, Solid(0x14808080)),
            (Border.CornerRadiusProperty, new CornerRadius(3)),
            (Layoutable.MarginProperty, new Thickness(0, 6, 0, 0)),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            (Visual.ClipToBoundsProperty, true)));
        Styles.Add(Rule(x => x.OfType<Border>().Class("barfill"),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            (Border.CornerRadiusProperty, new CornerRadius(3))));
        Styles.Add(Rule(x => x.OfType<Border>().Class("dock"),
            (Border.BorderBrushProperty, Solid(0x30808080)),
            (Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
            (Decorator.PaddingProperty, new Thickness(14, 10))));
        Styles.Add(Rule(x => x.OfType<Border>().Class("preview"),
            (Border.BackgroundProperty, Solid(0x0A808080)),
            (Border.BorderBrushProperty, Solid(0x30808080)),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(10)),
            (Decorator.PaddingProperty, new Thickness(12, 10))));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("edKind"),
            (Visual.OpacityProperty, 0.55),
            (TextBlock.FontSizeProperty, 11d),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("edHdr"),
            (TextBlock.FontWeightProperty, FontWeight.Bold),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("edLbl"),
            (Visual.OpacityProperty, 0.7),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
        Styles.Add(Rule(x => x.OfType<TextBlock>().Class("edNote"),
            (Visual.OpacityProperty, 0.55),
            (TextBlock.FontStyleProperty, FontStyle.Italic)));
        Styles.Add(Rule(x => x.OfType<Border>().Class("guard"),
            (Border.BackgroundProperty, Solid(0x18BA7517)),
            (Border.BorderBrushProperty, Solid(0x40BA7517)),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(6)),
            (Decorator.PaddingProperty, new Thickness(8, 5))));
        Styles.Add(Rule(x => x.OfType<NumericUpDown>(),
            (Layoutable.MinWidthProperty, 96d)));
        Styles.Add(Rule(x => x.OfType<Border>().Class("nchip"),
            (Border.BackgroundProperty, Solid(0x14808080)),
            (Border.BorderBrushProperty, Solid(0x30808080)),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(4)),
            (Decorator.PaddingProperty, new Thickness(5, 1)),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
        Styles.Add(Rule(x => x.OfType<Border>().Class("nchip").Child().OfType<TextBlock>(),
            (TextBlock.FontSizeProperty, 10d),
            (TextBlock.FontFamilyProperty, Mono),
            (Visual.OpacityProperty, 0.7)));
        Styles.Add(Rule(x => x.OfType<Border>().Class("chip"),
            (Border.BackgroundProperty, Solid(0x18BA7517)),
            (Border.BorderBrushProperty, Solid(0x40BA7517)),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(4)),
            (Decorator.PaddingProperty, new Thickness(5, 1)),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
        Styles.Add(Rule(x => x.OfType<Border>().Class("chip").Child().OfType<TextBlock>(),
            (TextBlock.FontSizeProperty, 10d),
            (TextBlock.FontFamilyProperty, Mono),
            (TextBlock.ForegroundProperty, Solid(0xFFBA7517))));

        var chipHit = Rule(x => x.OfType<Border>().Class("chip").Class("hit"),
            (Border.BackgroundProperty, Solid(0xFFBA7517)));
        chipHit.Animations.Add(new Animation
        {
            Duration = TimeSpan.FromMilliseconds(800),
            IterationCount = IterationCount.Infinite,
            Children =
            {
                OpacityFrame(0d, 1d),
                OpacityFrame(0.5, 0.4),
                OpacityFrame(1d, 1d),
            },
        });
        Styles.Add(chipHit);
        Styles.Add(Rule(x => x.OfType<Border>().Class("chip").Class("hit").Child().OfType<TextBlock>(),
            (TextBlock.ForegroundProperty, Solid(0xFFFFFFFF))));

        var root = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        Content = root;

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(toolbar);

        var slotLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 };
        Localize(slotLabel, TextBlock.TextProperty, "FlowP_Slot");
        toolbar.Children.Add(slotLabel);

        var slotBox = new ComboBox { MinWidth = 170, ItemTemplate = NameTemplate };
        slotBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Slots"));
        slotBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSlot"));
        toolbar.Children.Add(slotBox);

        var slotButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        slotButtons.Bind(IsVisibleProperty, new Binding("ShowExpert"));
        slotButtons.Children.Add(SlotButton("＋", "AddSlotCommand", "FlowP_AddSlotHint"));
        slotButtons.Children.Add(SlotButton("−", "RemoveSlotCommand", "FlowP_RemoveSlotHint"));
        toolbar.Children.Add(slotButtons);

        var liveText = new TextBlock { FontSize = 11, Opacity = 0.7 };
        Localize(liveText, TextBlock.TextProperty, "Flow_Live");
        toolbar.Children.Add(new Border
        {
            Background = Solid(0x22808080),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = liveText,
        });

        toolbar.Children.Add(Divider());

        var isolate = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Localize(isolate, ContentControl.ContentProperty, "Tune_Isolate");
        isolate.Bind(ToggleButton.IsCheckedProperty, new Binding("SlotVm.Isolated") { Mode = BindingMode.TwoWay });
        Localize(isolate, ToolTip.TipProperty, "Tune_IsolateHint");
        isolate.Bind(IsVisibleProperty, new Binding("SlotVm") { Converter = ObjectConverters.IsNotNull });
        toolbar.Children.Add(isolate);

        var outputEnable = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Localize(outputEnable, ContentControl.ContentProperty, "Tune_OutEnable");
        outputEnable.Bind(ToggleButton.IsCheckedProperty, new Binding("SlotVm.EnableShown") { Mode = BindingMode.TwoWay });
        outputEnable.Bind(IsVisibleProperty, new Binding("SlotVm") { Converter = ObjectConverters.IsNotNull });
        outputEnable.Bind(IsEnabledProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("CanEdit"),
                new Binding("!SlotVm.IsolationActive"),
            },
        });
        toolbar.Children.Add(outputEnable);

        toolbar.Children.Add(Divider());

        var analyze = new Button { VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 4) };
        analyze.Click += OnAnalyzeClick;
        Localize(analyze, ToolTip.TipProperty, "Stats_Title");
        var analyzeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        analyzeContent.Children.Add(new TextBlock { Text = "📊", FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        var analyzeText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Localize(analyzeText, TextBlock.TextProperty, "Stats_Button");
        analyzeContent.Children.Add(analyzeText);
        analyze.Content = analyzeContent;
        toolbar.Children.Add(analyze);

        var legend = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Margin = new Thickness(0, 8, 0, 0),
            Opacity = 0.7,
        };
        legend.Children.Add(LegendItem(0xFF888780, "Flow_LaneSource"));
        legend.Children.Add(LegendItem(0xFF378ADD, "Flow_LaneCombine"));
        legend.Children.Add(LegendItem(0xFF7F77DD, "Flow_LanePose"));
        legend.Children.Add(LegendItem(0xFF1D9E75, "Flow_LaneRig"));
        legend.Children.Add(LegendItem(0xFFBA7517, "Flow_LimitGuard"));
        header.Children.Add(legend);

        var empty = new TextBlock { Opacity = 0.6, FontStyle = FontStyle.Italic, VerticalAlignment = VerticalAlignment.Top };
        Localize(empty, TextBlock.TextProperty, "Flow_Empty");
        empty.Bind(IsVisibleProperty, new Binding("!HasPath"));
        root.Children.Add(empty);

        var splitGrid = new Grid { Name = "SplitGrid" };
        scope.Register("SplitGrid", splitGrid);
        splitGrid.Bind(IsVisibleProperty, new Binding("HasPath"));
        splitGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star) { MinHeight = 160 });
        splitGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        splitGrid.RowDefinitions.Add(new RowDefinition(280, GridUnitType.Pixel) { MinHeight = 140 });
        root.Children.Add(splitGrid);

        var flowScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Grid.SetRow(flowScroll, 0);
        splitGrid.Children.Add(flowScroll);

        var flowArea = new Grid();
        flowScroll.Content = flowArea;

        var wireCanvas = new Canvas { Name = "WireCanvas", IsHitTestVisible = false };
        scope.Register("WireCanvas", wireCanvas);
        flowArea.Children.Add(wireCanvas);

        var lanes = new Grid
        {
            Name = "Lanes",
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 8, 0),
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
        };
        scope.Register("Lanes", lanes);
        flowArea.Children.Add(lanes);

        var sourceLane = Lane(0, "Flow_LaneSource");
        sourceLane.Children.Add(LaneItems("Sources", NodeTemplate));
        lanes.Children.Add(sourceLane);

        var combineLane = Lane(1, "Flow_LaneCombine");
        combineLane.Children.Add(LaneItems("Combines", new FuncDataTemplate<object>((_, _) => BuildCombineNode())));
        lanes.Children.Add(combineLane);

        var poseLane = Lane(2, "Flow_LanePose");
        poseLane.Children.Add(PoseNodeButton());
        poseLane.Children.Add(LaneItems("CoFeeds", new FuncDataTemplate<object>((_, _) => BuildCoFeedNode())));
        lanes.Children.Add(poseLane);

        var rigLane = Lane(3, "Flow_LaneRig");
        rigLane.Children.Add(LaneItems("Rigs", new FuncDataTemplate<object>((_, _) => BuildRigNode())));
        lanes.Children.Add(rigLane);

        var dockSplitter = new GridSplitter
        {
            Name = "DockSplitter",
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ResizeDirection = GridResizeDirection.Rows,
            Background = Solid(0x30808080),
        };
        scope.Register("DockSplitter", dockSplitter);
        Grid.SetRow(dockSplitter, 1);
        splitGrid.Children.Add(dockSplitter);

        var dock = new Border();
        dock.Classes.Add("dock");
        Grid.SetRow(dock, 2);
        splitGrid.Children.Add(dock);

        var dockScroll = new ScrollViewer
        {
            Name = "DockScroll",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        scope.Register("DockScroll", dockScroll);
        dock.Child = dockScroll;

        var dockPanel = new Panel();
        dockScroll.Content = dockPanel;

        var selectHint = new TextBlock();
        selectHint.Classes.Add("edNote");
        Localize(selectHint, TextBlock.TextProperty, "Flow_SelectHint");
        selectHint.Bind(IsVisibleProperty, new Binding("SelectedNode") { Converter = ObjectConverters.IsNull });
        dockPanel.Children.Add(selectHint);

        var editor = new StackPanel { MaxWidth = 1300, HorizontalAlignment = HorizontalAlignment.Center };
        editor.Bind(IsVisibleProperty, new Binding("SelectedNode") { Converter = ObjectConverters.IsNotNull });
        dockPanel.Children.Add(editor);

        var editorGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        editor.Children.Add(editorGrid);

        var nodeEditor = new ContentControl { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(nodeEditor, 0);
        nodeEditor.Bind(ContentControl.ContentProperty, new Binding("SelectedNode"));
        // One editor per node kind; the lane tiles above use their own item templates.
        nodeEditor.DataTemplates.Add(new FuncDataTemplate<ViewModels.FlowSourceNode>((_, _) => (Control)FlowEditorBuilder.BuildSourceEditor(null!)));
        nodeEditor.DataTemplates.Add(new FuncDataTemplate<ViewModels.FlowForceNode>((_, _) => BuildCombineLaneEditor()));
        nodeEditor.DataTemplates.Add(new FuncDataTemplate<ViewModels.FlowPoseNode>((_, _) => (Control)FlowEditorBuilder.BuildPoseEditor(null!)));
        nodeEditor.DataTemplates.Add(new FuncDataTemplate<ViewModels.FlowChannelNode>((_, _) => BuildChannelEditor(null!)));
        nodeEditor.Bind(IsEnabledProperty, new Binding("CanEdit"));
        editorGrid.Children.Add(nodeEditor);

        var preview = new Border
        {
            Width = 380,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        preview.Classes.Add("preview");
        Grid.SetColumn(preview, 1);
        editorGrid.Children.Add(preview);

        var previewStack = new StackPanel();
        preview.Child = previewStack;

        var liveThrough = new TextBlock();
        liveThrough.Classes.Add("edKind");
        Localize(liveThrough, TextBlock.TextProperty, "Flow_LiveThrough");
        previewStack.Children.Add(liveThrough);

        previewStack.Children.Add(ReadoutRow(6, LocalizedLabel("Flow_In"), "PreviewIn", "HasPreviewIn", null));
        previewStack.Children.Add(ReadoutRow(3, LocalizedLabel("Flow_Out"), "PreviewOut", null, Solid(0xFF7F77DD)));
        previewStack.Children.Add(ReadoutRow(3, LocalizedLabel("FlowP_ColMeasured"), "MeasText", "ShowMeas", null));
        previewStack.Children.Add(ReadoutRow(3, PlainLabel("p99"), "MeasP99Text", "ShowMeas", null));
        previewStack.Children.Add(ReadoutRow(3, LocalizedLabel("FlowP_VMax"), "ChanRateText", "ShowChanMeas", null));
        previewStack.Children.Add(ReadoutRow(3, LocalizedLabel("FlowP_AMax"), "ChanAccelText", "ShowChanMeas", null));

        var sparkBox = new Border
        {
            Name = "SparkBox",
            Height = 46,
            Margin = new Thickness(0, 9, 0, 0),
            Background = Solid(0x0E808080),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
        };
        scope.Register("SparkBox", sparkBox);
        var spark = new Path
        {
            Name = "Spark",
            Stroke = Solid(0xFF7F77DD),
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        scope.Register("Spark", spark);
        sparkBox.Child = spark;
        previewStack.Children.Add(sparkBox);

        var chips = new ItemsControl
        {
            Margin = new Thickness(0, 9, 0, 0),
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)FlowEditorBuilder.BuildChipPanel(null!)),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)FlowEditorBuilder.BuildSelectedChip(null!)),
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedChips"));
        previewStack.Children.Add(chips);

        var rawFilter = new StackPanel { Spacing = 3, Margin = new Thickness(0, 9, 0, 0) };
        rawFilter.Bind(IsVisibleProperty, new Binding("ShowExpert"));
        rawFilter.Bind(IsEnabledProperty, new Binding("CanEdit"));
        var rawFilterTitle = new TextBlock();
        rawFilterTitle.Classes.Add("edKind");
        Localize(rawFilterTitle, TextBlock.TextProperty, "Flow_RawFilter");
        rawFilter.Children.Add(rawFilterTitle);
        var filterField = new FilterField();
        filterField.Bind(FilterField.ValueProperty, new Binding("SelectedFilter") { Mode = BindingMode.TwoWay });
        rawFilter.Children.Add(filterField);
        previewStack.Children.Add(rawFilter);

        var picker = new Border
        {
            Margin = new Thickness(0, 10, 0, 0),
            Background = Solid(0x0E808080),
            BorderBrush = Solid(0x30808080),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        picker.Bind(IsVisibleProperty, new Binding("PickerOpen"));
        picker.Bind(IsEnabledProperty, new Binding("CanEdit"));
        editor.Children.Add(picker);

        var pickerStack = new StackPanel { Spacing = 6 };
        picker.Child = pickerStack;

        var pickerSearch = new TextBox();
        Localize(pickerSearch, TextBox.WatermarkProperty, "FlowP_Search");
        pickerSearch.Bind(TextBox.TextProperty, new Binding("PickerSearch") { Mode = BindingMode.TwoWay });
        pickerStack.Children.Add(pickerSearch);

        var pickerScroll = new ScrollViewer { MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var pickerItems = new ItemsControl { ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)FlowEditorBuilder.BuildPickerItem(null!)) };
        pickerItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("PickerItems"));
        pickerScroll.Content = pickerItems;
        pickerStack.Children.Add(pickerScroll);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
        SplitGrid = splitGrid;
        WireCanvas = wireCanvas;
        Lanes = lanes;
        DockSplitter = dockSplitter;
        DockScroll = dockScroll;
        SparkBox = sparkBox;
        Spark = spark;
    }

    /// <summary>
    /// Each tuple becomes one Setter in the given order. The selector is built from a null starting
    /// selector.
    /// </summary>
    private static Style Rule(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value));
        return style;
    }

    /// <summary>
    /// The cue is a fraction of the animation's duration. The hit chip uses three frames to pulse
    /// opacity 1 → 0.4 → 1 over each 800 ms cycle.
    /// </summary>
    private static KeyFrame OpacityFrame(double cue, double opacity) => new()
    {
        Cue = new Cue(cue),
        Setters = { new Setter(Visual.OpacityProperty, opacity) },
    };

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue gets no service provider here. The result may be a binding, which follows
        // language changes, or a plain value, so both cases are handled below.
        object value = new TrExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private static Button SlotButton(string glyph, string commandPath, string hintKey)
    {
        var button = new Button { Content = glyph, Width = 26, Padding = new Thickness(0, 2) };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        Localize(button, ToolTip.TipProperty, hintKey);
        return button;
    }

    private static Border Divider() => new()
    {
        Width = 1,
        Height = 18,
        Background = Solid(0x30808080),
        Margin = new Thickness(4, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static StackPanel LegendItem(uint color, string key)
    {
        var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        item.Children.Add(new Border
        {
            Width = 9,
            Height = 9,
            CornerRadius = new CornerRadius(2),
            Background = Solid(color),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var text = new TextBlock { FontSize = 11 };
        Localize(text, TextBlock.TextProperty, key);
        item.Children.Add(text);
        return item;
    }

    private static StackPanel Lane(int column, string headerKey)
    {
        var lane = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        lane.Classes.Add("lane");
        Grid.SetColumn(lane, column);
        var header = new TextBlock();
        header.Classes.Add("laneHdr");
        Localize(header, TextBlock.TextProperty, headerKey);
        lane.Children.Add(header);
        return lane;
    }

    private static ItemsControl LaneItems(string path, IDataTemplate template)
    {
        var items = new ItemsControl { ItemTemplate = template };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(path));
        return items;
    }

    private static Button PoseNodeButton()
    {
        var button = new Button();
        button.Classes.Add("nodeBtn");
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding("Pose"));
        // The whole pose button is hidden while Pose is null, leaving only the co-feed items in
        // that lane.
        button.Bind(IsVisibleProperty, new Binding("Pose") { Converter = ObjectConverters.IsNotNull });

        var node = new Border();
        node.Classes.Add("node");
        // Toggles the "sel" class as Pose.IsSelected changes. The "node sel" style is added after
        // the plain "node" style so that its border brush and thickness take effect.
        node.BindClass("sel", new Binding("Pose.IsSelected"), null!);
        // The node border carries the pose it shows in its Tag.
        node.Bind(TagProperty, new Binding("Pose"));
        button.Content = node;

        var body = new StackPanel();
        node.Child = body;

        var name = new TextBlock();
        name.Classes.Add("nodeName");
        name.Bind(TextBlock.TextProperty, new Binding("Pose.Name"));
        body.Children.Add(name);

        var values = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var live = new TextBlock { Foreground = Solid(0xFF7F77DD) };
        live.Classes.Add("nodeVal");
        // One decimal place, so 3.14 shows as "3.1".
        live.Bind(TextBlock.TextProperty, new Binding("Pose.Live") { StringFormat = "{0:0.0}" });
        values.Children.Add(live);
        var unit = new TextBlock { Foreground = Solid(0xFF7F77DD), Opacity = 0.7 };
        unit.Classes.Add("nodeVal");
        unit.Bind(TextBlock.TextProperty, new Binding("Pose.Unit"));
        values.Children.Add(unit);
        body.Children.Add(values);

        var bar = new Border();
        bar.Classes.Add("bar");
        var barFill = new Border { Background = Solid(0xFF7F77DD) };
        barFill.Classes.Add("barfill");
        // The bar track is fixed at 128 wide and clips its content. A BarWidth of 200 therefore
        // still shows only 128 of fill.
        barFill.Bind(WidthProperty, new Binding("Pose.BarWidth"));
        bar.Child = barFill;
        body.Children.Add(bar);

        var nodeChips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Margin = new Thickness(0, 5, 0, 0) };
        var gainText = new TextBlock();
        // Drops a trailing zero, so a gain of 2 shows "×2" and 1.5 shows "×1.5".
        gainText.Bind(TextBlock.TextProperty, new Binding("Pose.Gain.Value") { StringFormat = "×{0:0.#}" });
        nodeChips.Children.Add(NodeChip("Pose.Gain.Present", gainText));
        nodeChips.Children.Add(NodeChip("Pose.Washout.Present", new TextBlock { Text = "∿ wash" }));
        nodeChips.Children.Add(NodeChip("Pose.Smoothness.Present", new TextBlock { Text = "≈ smooth" }));
        body.Children.Add(nodeChips);

        return button;
    }

    private static Border NodeChip(string presentPath, TextBlock content)
    {
        var chip = new Border { Child = content };
        chip.Classes.Add("nchip");
        chip.Bind(IsVisibleProperty, new Binding(presentPath));
        return chip;
    }

    private static TextBlock LocalizedLabel(string key)
    {
        var label = new TextBlock();
        label.Classes.Add("edLbl");
        Localize(label, TextBlock.TextProperty, key);
        return label;
    }

    private static TextBlock PlainLabel(string text)
    {
        var label = new TextBlock();
        label.Classes.Add("edLbl");
        label.Text = text;
        return label;
    }

    /// <summary>
    /// The top argument is the gap above the row. The first row uses 6 to separate it from the
    /// heading, the rest use 3.
    /// </summary>
    private static Grid ReadoutRow(double top, TextBlock label, string valuePath, string? visiblePath, IBrush? foreground)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, top, 0, 0),
        };
        // With a null path the row is always visible, as the Out row is.
        if (visiblePath != null)
            row.Bind(IsVisibleProperty, new Binding(visiblePath));
        row.Children.Add(label);

        var value = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right, FontFamily = Mono };
        // With a null brush the value keeps its inherited foreground.
        if (foreground != null)
            value.Foreground = foreground;
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        row.Children.Add(value);
        return row;
    }
}
