/*
 * Code-behind for a frameless main window. The constructor hooks the load and pointer-press
 * handlers. On load, the game list is filled from the view model, and a left press near a window
 * edge starts a resize while a press elsewhere moves the window. The file also builds, in code,
 * data templates for game list entries and flyout menu buttons. These bind to the item objects by
 * property name, and some markers get localized tooltips.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using System;
using System.Text.Json;
using ScottPlot;
using ScottPlot.Avalonia;
using AvaPlot = ScottPlot.Avalonia.AvaPlot;
using Avalonia.Threading;
using Galtevex.Dialogs;
using Galtevex.Localization;
using Galtevex.Services;
using Galtevex.Settings;
using Galtevex.SimTools;
using Galtevex.UDP;
using Galtevex.ViewModels;

namespace Galtevex.Views;

/// <summary>
/// Code-Behind des Hauptfensters – beherbergt den Spiele-Launcher.
/// </summary>
public partial class MainWindow : Window
{

    /// <summary>
    /// Initialisiert eine neue Instanz des <see cref="MainWindow"/>.
    /// </summary>
    public MainWindow()
    {
        // Loads the markup and creates the named controls, such as GamesList, that
        // OnMainWindowLoaded reads later.
        InitializeComponent();
        Loaded += OnMainWindowLoaded;
        // A handler attached with += only receives presses that no child control has marked as
        // handled, so clicks on controls that handle the press do not start a drag.
        PointerPressed += OnWindowPointerPressed;
    }

    /// <inheritdoc/>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
    }

    // -------------------------------------------------------------------------

    #region Dragging + Resize

    /// <summary>
    /// Startet Drag bzw. Resize des Frameless-Fensters bei linkem Mausklick auf
    /// der leeren Titelleiste oder einem Fensterrand.
    /// Muss synchron im PointerPressed-Handler erfolgen – BeginMoveDrag bzw.
    /// BeginResizeDrag können nicht in async void aufgerufen werden.
    /// </summary>
    private void OnWindowPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        var properties = e.GetCurrentPoint(this).Properties;
        // Right or middle presses leave the window unchanged.
        if (!properties.IsLeftButtonPressed)
            return;

        var pos = e.GetPosition(this);
        // Width of the grab band along each border, in device-independent units. Example: in an
        // 800-wide window, X = 797 counts as right because 797 > 795, and with Y = 2 it is also
        // top, which gives a NorthEast resize.
        const double edge = 5;

        bool left   = pos.X < edge;
        bool right  = pos.X > Bounds.Width  - edge;
        bool top    = pos.Y < edge;
        bool bottom = pos.Y > Bounds.Height - edge;

        // Corners are tested before single edges so that a press inside two bands resizes
        // diagonally. If the window is narrower than twice the band, left and right can both be
        // true, and the left-hand cases win because they come first.
        if      (left && bottom)  BeginResizeDrag(WindowEdge.SouthWest, e);
        else if (right && bottom) BeginResizeDrag(WindowEdge.SouthEast, e);
        else if (left && top)     BeginResizeDrag(WindowEdge.NorthWest, e);
        else if (right && top)    BeginResizeDrag(WindowEdge.NorthEast, e);
        else if (left)            BeginResizeDrag(WindowEdge.West, e);
        else if (right)           BeginResizeDrag(WindowEdge.East, e);
        else if (bottom)          BeginResizeDrag(WindowEdge.South, e);
        else if (top)             BeginResizeDrag(WindowEdge.North, e);
        else                      BeginMoveDrag(e);
    }

    #endregion

    // ── Fenstersteuerung ──────────────────────────────────────────────────────

    #region Window Controls

    /// <summary>Verbindet die Spieleliste nach dem Laden mit dem ViewModel.</summary>
    private void OnMainWindowLoaded(object? sender, RoutedEventArgs e)
    {
        // This runs once, so a DataContext that is not a MainViewModel, or that is null, leaves
        // ItemsSource null and the list empty, and a later DataContext change is not picked up.
        GamesList.ItemsSource = (DataContext as MainViewModel)?.Games;
    }

    #endregion

    // ── Hilfsmethoden ─────────────────────────────────────────────────────────

    #region Helpers

    // ── Game Tiles ───────────────────────────────────

    /// <summary>
    /// Vorlage für einen Eintrag der Spieleliste: entweder eine Gruppenüberschrift
    /// oder eine Zeile mit Statussymbolen und Spielname.
    /// </summary>
    private static FuncDataTemplate<object> CreateGameTileTemplate() => new((_, _) =>
    {
        // The header and the row share the single Grid cell. Their visibility bindings are
        // opposites, so only one of them shows for a given item.
        var grid = new Grid();

        var groupHeader = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            Opacity = 0.55
        };
        groupHeader.Bind(TextBlock.TextProperty, new Binding("GroupName"));
        groupHeader.Bind(Visual.IsVisibleProperty, new Binding("IsGroupHeader"));
        grid.Children.Add(groupHeader);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        // The leading "!" negates the bound value, which makes the row visible exactly when the
        // header is hidden.
        row.Bind(Visual.IsVisibleProperty, new Binding("!IsGroupHeader"));
        grid.Children.Add(row);

        // The markers appear left to right in the order live, favorite, locked, update, followed
        // by the name, and each is hidden unless its bound flag is true.
        var liveMarker = new TextBlock
        {
            Text = "●",
            Foreground = new SolidColorBrush(0xFF4CAF50)
        };
        liveMarker.Bind(Visual.IsVisibleProperty, new Binding("HasLiveProfile"));
        // Only the live and update markers carry tooltips.
        SetLocalizedTip(liveMarker, "Header_ProfileLive");
        row.Children.Add(liveMarker);

        var favoriteMarker = new TextBlock
        {
            Text = "★",
            Foreground = new SolidColorBrush(0xFFE0A020)
        };
        favoriteMarker.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));
        row.Children.Add(favoriteMarker);

        var lockedMarker = new TextBlock
        {
            Text = "🔒",
            Opacity = 0.7
        };
        lockedMarker.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
        row.Children.Add(lockedMarker);

        var updateMarker = new TextBlock
        {
            Text = "⬆",
            Foreground = new SolidColorBrush(0xFF4CAF50)
        };
        updateMarker.Bind(Visual.IsVisibleProperty, new Binding("HasUpdate"));
        SetLocalizedTip(updateMarker, "Header_UpdateAvail");
        row.Children.Add(updateMarker);

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        row.Children.Add(name);

        return grid;
    });

    /// <summary>Vorlage für einen Menüeintrag im Flyout.</summary>
    private FuncDataTemplate<object> CreateFlyoutItemTemplate() => new((_, _) => CreateFlyoutItemButton());

    /// <summary>Erzeugt die Schaltfläche eines Flyout-Menüeintrags.</summary>
    private Button CreateFlyoutItemButton()
    {
        // Content and Command come from the item's Label and Command properties, and every created
        // button also gets the OnFlyoutItemClick handler.
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            Margin = new Avalonia.Thickness(0, 1, 0, 1)
        };
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Click += OnFlyoutItemClick;
        return button;
    }

    /// <summary>Setzt einen lokalisierten Tooltip.</summary>
    private static void SetLocalizedTip(Control control, string key)
    {
        // ProvideValue is called without a service provider. If it returns an IBinding, the tip
        // stays bound and follows that binding; any other value is set once as a fixed tip.
        var value = new TrExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            control.Bind(ToolTip.TipProperty, binding);
        else
            ToolTip.SetTip(control, value);
    }

    #endregion
}
