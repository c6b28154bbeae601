using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Payload = System.ValueTuple<string, bool, bool, string, int, bool>;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Galtevex.ViewModels;
using Galtevex.Services;
using System.Collections.Generic;
using System.Linq;
using Galtevex.Models;

namespace Galtevex.Views;

public partial class MainWindow : Window
{
    private static string L(string key) => Loc(key);

    /// <summary>
    /// Opens the profile dialog. Returns (name, preset, readOnly, category, rigCode,
    /// showAllProfiles) or null when cancelled. Always ShowDialog so it stays owned/modal.
    /// </summary>
    private Task<(string name, bool preset, bool readOnly, string category, int rig,
                  bool showAll)?> EditProfileAsync(
        string name, bool isPreset, bool isReadOnly, bool expert, string category,
        IReadOnlyList<string> categories, int rigCode, bool showAllProfiles)
    {
        var tcs = new TaskCompletionSource<Payload?>();

        var nameBox = new TextBox { Text = name, MinWidth = 300 };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = L("Edit_Name"), Opacity = 0.8 });
        panel.Children.Add(nameBox);

        // Rig type — always visible. A category field appears only when categories exist.
        var rigOptions = RigTypeNames.Options(rigCode, L("Edit_NoRig"));
        var rigCombo = new ComboBox
        {
            ItemsSource = rigOptions,
            MinWidth = 300,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            SelectedItem = rigOptions.FirstOrDefault(o => o.Code == rigCode)
        };
        // If rigCode matches no option, fall back to the first entry so the combo never opens
        // empty.
        if (rigCombo.SelectedItem == null) rigCombo.SelectedIndex = 0;
        panel.Children.Add(new TextBlock { Text = L("Edit_RigType"), Opacity = 0.8 });
        panel.Children.Add(rigCombo);

        ComboBox? catCombo = null;
        if (categories.Count > 0)
        {
            catCombo = new ComboBox
            {
                ItemsSource = categories,
                MinWidth = 300,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                SelectedItem = categories.FirstOrDefault(c => c == category)
            };
            panel.Children.Add(new TextBlock { Text = L("Edit_Category"), Opacity = 0.8 });
            panel.Children.Add(catCombo);
        }

        // "All profiles" is shown in both modes.
        var showAllChk = new CheckBox { Content = L("Edit_ShowAllProfiles"), IsChecked = showAllProfiles };
        panel.Children.Add(showAllChk);

        CheckBox? presetChk = null, readonlyChk = null;
        if (expert)
        {
            presetChk = new CheckBox { Content = L("Edit_Preset"), IsChecked = isPreset };
            readonlyChk = new CheckBox { Content = L("Edit_ReadOnly"), IsChecked = isReadOnly };
            // Read-only only makes sense for a preset, so it is enabled only while the preset box
            // is checked; the next line applies the same rule to the initial state.
            presetChk.IsCheckedChanged += (_, _) => readonlyChk.IsEnabled = presetChk.IsChecked == true;
            readonlyChk.IsEnabled = presetChk.IsChecked == true;
            panel.Children.Add(new Separator());
            panel.Children.Add(presetChk);
            panel.Children.Add(readonlyChk);
        }

        var ok = new Button { Content = L("Common_Ok"), MinWidth = 80, IsDefault = true };
        var cancel = new Button { Content = L("Common_Cancel"), MinWidth = 80, IsCancel = true };
        panel.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancel, ok }
        });

        var dlg = new Window
        {
            Title = L("Edit_Title"),
            Icon = AppIcon.Value,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel
        };

        ok.Click += (_, _) =>
        {
            int picked = (rigCombo.SelectedItem as RigTypeOption?)?.Code ?? rigCode;
            // Without expert mode the preset and read-only checkboxes are never created, so the
            // incoming flags pass through unchanged. The name is trimmed, and null text becomes an
            // empty string.
            tcs.TrySetResult((nameBox.Text?.Trim() ?? string.Empty,
                              expert ? presetChk?.IsChecked == true : isPreset,
                              expert ? readonlyChk?.IsChecked == true : isReadOnly,
                              catCombo?.SelectedItem as string ?? category, picked,
                              showAllChk.IsChecked == true));
            dlg.Close();
        };
        cancel.Click += (_, _) =>
        {
            tcs.TrySetResult(null);
            dlg.Close();
        };
        // Closing by the title bar or Escape never runs ok/cancel, so this reports null; after ok
        // or cancel it does nothing because TrySetResult keeps the first result.
        dlg.Closed += (_, _) => tcs.TrySetResult(null);
        nameBox.AttachedToVisualTree += (_, _) => { nameBox.Focus(); nameBox.SelectAll(); };

        // The ShowDialog task is discarded on purpose: the caller awaits tcs.Task instead, which
        // carries the typed result and completes before the window has finished closing.
        _ = dlg.ShowDialog(this);
        return tcs.Task;
    }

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

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Only a user-initiated close is redirected; application shutdown and owner-driven closes
        // fall through to a real close.
        bool user = e.CloseReason == WindowCloseReason.WindowClosing;
        if (EmbeddedHost.IsEmbedded && !_forceClose && user)
        {
            // Embedded in a host: a user close hides to tray.
            e.Cancel = true;
            HideToTray();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Event handlers are detached and the tray disposed here so that static sources
        // (SingleInstance, EmbeddedHost, DebugLog) keep no reference to the closed window.
        Services.RigView.RigViewLauncher.Close();
        SingleInstance.ShowRequested -= OnShowRequested;
        EmbeddedHost.OwnerLost -= OnOwnerLost;
        _tray?.Dispose();
        DebugLog.Instance.Lines.CollectionChanged -= OnLogChanged;
        // Persist the Debug-Console height before teardown, unless it's collapsed (keep the
        // remembered size so re-expanding restores it).
        if (DataContext is MainWindowViewModel vm)
        {
            // Row 4 holds the debug console. When it is collapsed its ActualHeight is not the
            // user's size, so the remembered _debugHeight is saved instead.
            vm.SaveDebugHeight(vm.Settings.DebugConsoleVisible
                ? RootGrid.RowDefinitions[4].ActualHeight   // the user's (possibly just-resized) height
                : _debugHeight);
        }
        (DataContext as MainWindowViewModel)?.Shutdown();
        base.OnClosed(e);
    }

    private void OnOwnerLost()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // _forceClose bypasses the hide-to-tray branch in OnClosing, so losing the host always
            // ends the window. The work is posted because the event may fire off the UI thread.
            _forceClose = true;
            Close();
        });
    }

    private void OnShowRequested()
    {
        Dispatcher.UIThread.Post(() =>
        {
            DebugLog.Instance.Info("Show requested (second instance / owner) — showing window");
            ShowFromTray();
        });
    }

    // ---------- tray ----------

    private void SetupTray()
    {
        var menu = new NativeMenu();
        var show = new NativeMenuItem { Header = L("Tray_Show") };
        show.Click += (_, _) => ShowFromTray();
        var exit = new NativeMenuItem { Header = L("Tray_Exit") };
        // Setting _forceClose first makes Exit really close even when embedded, instead of hiding
        // again.
        exit.Click += (_, _) => { _forceClose = true; Close(); };
        menu.Items.Add(show);
        menu.Items.Add(exit);

        _tray = new TrayIcon
        {
            Icon = AppIcon.Value,
            ToolTipText = "GalteVex",
            Menu = menu,
            IsVisible = true
        };
        _tray.Clicked += (_, _) => ShowFromTray();

        // Registering the icon on the application makes it live beyond this window's visibility,
        // which hiding to the tray relies on.
        var icons = new TrayIcons { _tray };
        TrayIcon.SetIcons(Avalonia.Application.Current!, icons);
    }

    private void HideToTray() => Hide();

    private void ShowFromTray()
    {
        Show();
        // Show alone does not restore a minimized window, so the state is reset before Activate
        // brings it to the front.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}
