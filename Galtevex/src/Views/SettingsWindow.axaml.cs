/*
 * Runs a settings window that polls the view model's license state once a second while it is open,
 * asks for a localized Yes/No confirmation before expert mode is turned on, and opens the library
 * folder in the system's file handler. The timer is created in OnOpened and stopped in OnClosed,
 * so polling lasts only as long as the window. The confirm dialog is built in code and reports the
 * choice through a task that completes on a button click or when the dialog closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Galtevex.Localization;   // L()
using Galtevex.ViewModels;

namespace Galtevex.Views;

public partial class SettingsWindow : Window
{
    private Avalonia.Threading.DispatcherTimer? _licenseTimer; // polls the license state while the window is open
    public SettingsWindow()
    {
        InitializeComponent();   // parses AXAML and resolves named controls
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        // refresh the license panel on open, and poll for a background refresh result
                (DataContext as SettingsViewModel)?.License?.Poll();
        _licenseTimer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = System.TimeSpan.FromSeconds(1),
        };
        // DataContext is read again on every tick, so polling follows a replaced context, and it
        // is skipped while there is no SettingsViewModel or License.
        _licenseTimer.Tick += (_, _) => (DataContext as SettingsViewModel)?.License?.Poll();
        _licenseTimer.Start();
    }
    protected override void OnClosed(System.EventArgs e)
    {
        _licenseTimer?.Stop();
        _licenseTimer = null;
        base.OnClosed(e);
    }
    /// <summary>Localize a static resource key for a C# message box.</summary>
    private static string L(string key) => Galtevex.Localization.Localizer.Instance[key];

    private async void OnExpertToggled(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleSwitch ts || DataContext is not SettingsViewModel vm) return;
        // IsChecked is a nullable bool, so an indeterminate state counts as off.
        var want = ts.IsChecked == true;
        // When the switch already matches the view model, SetExpertMode is not called again.
        if (want == vm.ExpertMode) return;          // nothing
        if (want)
        {
            // turning expert ON needs explicit confirmation
            var ok = await ConfirmAsync(L("Settings_ExpertConfirmTitle"), L("Settings_ExpertConfirmBody"));
            // A declined or closed dialog puts the switch back to off and leaves ExpertMode
            // unchanged. Turning expert mode off needs no confirmation.
            if (!ok) { ts.IsChecked = false; return; }   // revert
        }
        vm.SetExpertMode(want);
    }
    private async void OnOpenLibraryFolder(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        try
        {
            var top = TopLevel.GetTopLevel(this);
            var sp = top?.StorageProvider;
            if (sp == null) return;
            // System.Uri needs an absolute path here; an empty or relative LibraryPath throws, and
            // the catch below swallows it.
            var folder = await sp.TryGetFolderFromPathAsync(
                new System.Uri(vm.LibraryPath));
            // A null folder means the path could not be resolved, and nothing is opened.
            if (folder != null) await top!.Launcher.LaunchFileAsync(folder);
        }
        catch { /* couldn't open it - fine */ }
    }

    /// <summary>Localized Yes/No confirm (Title + Yes/No button captions routed).</summary>
    private System.Threading.Tasks.Task<bool> ConfirmAsync(string title, string message)
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
        var ok = new Avalonia.Controls.Button { Content = L("Common_Yes"), MinWidth = 80, IsDefault = true };
        var no = new Avalonia.Controls.Button { Content = L("Common_No"), MinWidth = 80, IsCancel = true };
        var dlg = new Avalonia.Controls.Window
        {
            Title = title,
            Width = 420, SizeToContent = Avalonia.Controls.SizeToContent.Height,
            CanResize = false, WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            Icon = Galtevex.Services.AppIcon.Value,   // taskbar/titlebar icon
            Content = new Avalonia.Controls.StackPanel
            {
                Margin = new Avalonia.Thickness(18), Spacing = 16,
                Children =
                {
                    new Avalonia.Controls.TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new Avalonia.Controls.StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Children = { no, ok },
                    },
                },
            },
        };
        // TrySetResult keeps the first answer: after Yes sets true, Close raises Closed, and its
        // false is ignored.
        ok.Click += (_, _) => { tcs.TrySetResult(true); dlg.Close(); };
        no.Click += (_, _) => { tcs.TrySetResult(false); dlg.Close(); };
        // Closing from the title bar or with Escape yields false.
        dlg.Closed += (_, _) => tcs.TrySetResult(false);
        // ShowDialog's own task is not awaited; the caller awaits tcs.Task instead.
        dlg.ShowDialog(this);
        return tcs.Task;
    }
}
