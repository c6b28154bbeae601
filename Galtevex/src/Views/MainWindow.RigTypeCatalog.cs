using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Galtevex.Models;
using Galtevex.Services;
using Galtevex.ViewModels;
using Galtevex.ViewModels.PlugIns;

namespace Galtevex.Views;

public partial class MainWindow : Window
{
    // Singleton reference to MainWindow for the whole app
    public static MainWindow Current { get; private set; }

    // Hot reload and reopening can raise Closing more than once.
    private bool _closeHandled;

    private readonly MonitoringConfigViewModel? _cfgVm;

    public MainWindow()
    {
        InitializeComponent();

        // Subscribe after InitializeComponent: editorAll is now resolved
        _cfgVm = this.FindControl<MonitoringConfigViewModel>("editorAll");
        if (_cfgVm is not null)
        {
            // Prevent dup subscriptions (safe if ctor ran once, but cheap to guard)
            _cfgVm.RequestEditProcesses -= OnRequestEditProcesses;
            _cfgVm.RequestEditProcesses += OnRequestEditProcesses;
        }

        _vm = new MainWindowViewModel();

        DataContext = _vm;
        // Set last in the constructor, so Current is only published once the DataContext and other
        // fields are set up.
        Current = this;

        // Tunnel routing lets the window see input before child controls handle it, so idle time
        // is reset even when a control marks the event handled.
        AddHandler(InputElement.PointerMovedEvent, (_, _) => _vm?.ResetIdleTimer(), RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyDownEvent,      (_, _) => _vm?.ResetIdleTimer(), RoutingStrategies.Tunnel);

        AddHandler(Button.ClickEvent, (_, _) => _vm?.ResetIdleTimer(), RoutingStrategies.Tunnel);

        Closing += OnClosing;
    }

    private readonly MainWindowViewModel? _vm;

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Dispose and the unload log should run only once, even though Closing can fire again.
        if (_closeHandled) return;
        _closeHandled = true;
        DebugLog.Instance.Info("System unloading.");
        // Any exception from disposal is swallowed so that it cannot stop the window from closing.
        try { _cfgVm?.Dispose(); } catch { /* best-effort */ }
    }

    private void OnRequestEditProcesses(string category)
    {
        if (_cfgVm is null) return;
        // Only flags are set here; the config view model is expected to act on them.
        _cfgVm.LaunchOpenDesignerForEdit = true;
        _cfgVm.ForcedEditCategory = category;
    }

    private bool _untestedDialogOpen;

    public async Task ShowUntestedSourceDialogIfNeededAsync(string gameName)
    {
        // Only one untested-source dialog at a time; extra requests made while one is open are
        // dropped, not queued.
        if (_untestedDialogOpen) return;
        if (!IsVisible)
        {
            // Main window may be hidden; log the hint rather than show a blocking dialog.
            DebugLog.Instance.Warn($"Untested source '{gameName}' — built to spec but never verified on a rig.");
            return;
        }
        _untestedDialogOpen = true;
        try
        {
            // A true result hides the hint. Closing the dialog any other way leaves it, so the
            // warning can appear again.
            if (await UntestedSourceDialog.Show(this, gameName))
                (DataContext as MainWindowViewModel)?.DismissUntestedSourceHint();
        }
        catch (Exception ex)
        {
            DebugLog.Instance.Warn($"Untested-source dialog: {ex.Message}");
        }
        finally
        {
            // Cleared in finally so that a failed dialog does not block every later hint.
            _untestedDialogOpen = false;
        }
    }

    private async void OnAddRigType(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var result = await ShowAddRigTypeDialog(
            _vm.AllRigTypes,
            _vm.AvailableCategories,
            _vm.ExpertMode,
            false,
            false,
            _vm.SelectedCategory,
            _vm.SelectedTypeCode,
            _vm.ShowAllTypes);
        if (result is null) return;

        var (name, isPreset, isReadOnly, category, rigCode, showAll) = result.Value;

        // The dialog can return an empty name, for example when not in expert mode and the chosen
        // code has no matching label.
        if (string.IsNullOrWhiteSpace(name)) name = "Unnamed";
        if (string.IsNullOrWhiteSpace(category))
            category = (await RigTypeConfig.LoadCatalogAsync()).DefaultCategory;

        var cat = await RigTypeConfig.AddCustomCategoryIfNeededAsync(category);

        // A code that already exists is updated in place (its label is overwritten) rather than
        // added twice, so re-adding the same code renames that type.
        var opt = _vm.AllRigTypes.FirstOrDefault(o => o.Code == rigCode);
        if (opt is null)
        {
            opt = new RigTypeOption(rigCode, name, rigCode);
            _vm.AllRigTypes.Add(opt);
        }
        else
        {
            opt.Label           = name;
        }

        opt.IsPreset = isPreset;
        opt.IsReadOnly = isReadOnly;
        opt.DefaultCategory = cat.Key;

        // Save before changing the selection, so the view model reacts to a catalog that already
        // includes this rig type.
        await RigTypeConfig.UpsertAndSaveAsync([opt]);

        // The check avoids setting the property when only the letter case differs, which would
        // cause extra change notifications.
        if (!string.Equals(_vm.SelectedCategory, cat.Key, StringComparison.OrdinalIgnoreCase))
            _vm.SelectedCategory = cat.Key;

        if (showAll != _vm.ShowAllTypes)
            _vm.ShowAllTypes = showAll;

        _vm.SelectedTypeCode = rigCode;

        // Done last, after the category, filter and selection have all changed, so the scoped
        // collections are rebuilt only once, from the final state.
        _vm.RaiseScopedCategoryCollectionProperties();
    }

    private async Task<(string name, bool isPreset, bool isReadOnly, string category, int rigCode, bool showAll)?> ShowAddRigTypeDialog(
        IReadOnlyList<RigTypeOption> allTypes,
        IReadOnlyList<string>        categories,
        bool                         expert,
        bool                         isPreset,
        bool                         isReadOnly,
        string?                      preferredCategory,
        int                          preferredRigCode,
        bool                         showAll = false)
    {
        var rigCombo  = RigPickerFactory.CreateRigPicker(allTypes, preferredRigCode);
        var catCombo  = expert
            ? new ComboBox { ItemsSource = categories, Width = 240 }
            : null;

        if (catCombo is not null)
            catCombo.SelectedItem = categories.FirstOrDefault(c =>
                                        string.Equals(c, preferredCategory, StringComparison.OrdinalIgnoreCase))
                                    ?? categories.FirstOrDefault();

        var presetChk = new CheckBox { Content = "Preset (filename stamp is the source of truth)",
                                       IsChecked = isPreset, IsVisible = expert };
        var readonlyChk = new CheckBox { Content = "Read-only (engineering master)",
                                         IsChecked = isReadOnly || isPreset, IsVisible = expert };
        var showAllChk = new CheckBox { Content = "Show all rig types", IsChecked = expert && showAll, IsVisible = expert };

        // A preset is always read-only, so read-only is forced on and locked while Preset is
        // checked. Unchecking Preset unlocks the box but leaves it checked.
        void ApplyEnable()
        {
            if (presetChk.IsChecked == true)
            {
                readonlyChk.IsChecked = true;
                readonlyChk.IsEnabled = false;
            }
            else
            {
                readonlyChk.IsEnabled = true;
            }
        }

        presetChk.IsCheckedChanged += (_, _) => ApplyEnable();
        // Run once now so the starting state follows the same rule before the user touches
        // anything.
        ApplyEnable();

        var nameBox = new TextBox
        {
            Text = expert ? string.Empty
                         : allTypes.FirstOrDefault(o => o.Code == preferredRigCode)?.Label ?? string.Empty,
            Width = 240,
        };

        var panel = new StackPanel
        {
            Spacing = 8,
            Margin  = new Avalonia.Thickness(16),
            Children =
            {
                new TextBlock { Text = "Add rig type", FontWeight = Avalonia.Media.FontWeight.Bold,
                                FontSize = 14 },
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                                 IsVisible = expert,
                    Children = { new TextBlock { Text = "Name", Width = 90, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, nameBox } },
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                                 IsVisible = !expert,
                    Children =
                    {
                        new TextBlock { Text = "★", Foreground = Avalonia.Media.Brushes.Gold,
                                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, IsVisible = isPreset },
                        new TextBlock { Text = "Rig type", Width = 90, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                        rigCombo
                    }
                },
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                                 IsVisible = expert,
                    Children = { new TextBlock { Text = "Rig kind", Width = 90, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, (Control?)catCombo ?? new Panel() } },
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
                                 IsVisible = expert, Children = { presetChk } },
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
                                 Children = { readonlyChk } },
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                                 Children = { showAllChk } },
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                                 HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                                 Children =
                                 {
                                     new Button { Content = "OK", Width = 80 },
                                     new Button { Content = "Cancel", Width = 80 }
                                 } }
            }
        };

        var tcs = new TaskCompletionSource<(string name, bool isPreset, bool isReadOnly, string category, int rigCode, bool showAll)?>();

        var dlg = new Window
        {
            Title  = "Add Rig Type",
            Width  = 360,
            SizeToContent = SizeToContent.Height,
            CanResize     = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel
        };

        // The button row must stay the last child of the panel and OK must stay before Cancel;
        // this cast and the index lookups below depend on that layout.
        var buttons = (StackPanel)panel.Children[panel.Children.Count - 1];
        ((Button)buttons.Children[0]).Click += (_, _) =>
        {
            var name     = expert ? (nameBox.Text ?? "")
                                  : (rigCombo.SelectedItem as RigTypeOption)?.Label ?? nameBox.Text ?? "";
            // When not in expert mode the checkboxes are hidden, so the preset and read-only flags
            // passed in are returned unchanged.
            bool preset = expert ? (presetChk.IsChecked ?? false) : isPreset;
            bool readOnly = expert ? (readonlyChk.IsChecked ?? false) : isReadOnly;
            // When not in expert mode there is no category combo, so the preferred category is
            // returned. It can still be null or blank, and the caller then falls back to the
            // catalog default.
            var category = (catCombo?.SelectedItem as string) ?? preferredCategory;
            // In expert mode the type combo is hidden and the typed name is a new type, so it takes
            // the next free code; otherwise, if nothing is picked, the preferred code is used, so
            // the caller always receives a rig code.
            int  code    = expert ? allTypes.Select(o => o.Code).DefaultIfEmpty().Max() + 1
                                  : (rigCombo.SelectedItem as RigTypeOption)?.Code ?? preferredRigCode;
            tcs.TrySetResult((name, preset, readOnly, category, code, showAllChk.IsChecked ?? false));
            dlg.Close();
        };
        ((Button)buttons.Children[1]).Click += (_, _) => { tcs.TrySetResult(null); dlg.Close(); };
        // Closing with the title bar sets the result to null. After OK or Cancel this call does
        // nothing, because TrySetResult keeps only the first result.
        dlg.Closed += (_, _) => tcs.TrySetResult(null);

        nameBox.AttachedToVisualTree += (_, _) =>
        {
            nameBox.SelectAll();
            nameBox.Focus();
        };

        await dlg.ShowDialog(this);
        // ShowDialog returns once the window has closed, and by then OK, Cancel or Closed has
        // always set the task, so this await does not wait any longer.
        return await tcs.Task;
    }
}
