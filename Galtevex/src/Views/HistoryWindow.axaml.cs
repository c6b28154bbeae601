/*
 * Shows history entries through a HistoryViewModel set as DataContext. The list is refreshed when
 * the window opens. Restoring asks for confirmation in a modal dialog built in code, while
 * deleting acts on the selected entry straight away.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Galtevex.ViewModels;

namespace Galtevex.Views;

public partial class HistoryWindow : Window
{
    public HistoryWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // The list is reloaded only if DataContext is already a HistoryViewModel when the window
        // opens.
        if (DataContext is HistoryViewModel vm)
            vm.Refresh();
    }

    private async void OnRestoreClick(object sender, RoutedEventArgs e)
    {
        // A view model and a selected HistoryEntryVm are both required; otherwise the click does
        // nothing.
        if (DataContext is not HistoryViewModel vm || vm.SelectedEntry is not HistoryEntryVm entry) return;
        if (await ConfirmAsync(string.Format(L("History_RestoreConfirm"), entry.ProfileName, entry.When)))
            vm.RestoreEntry(entry);
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is HistoryViewModel vm)
            vm.DeleteEntry(vm.SelectedEntry);
    }

    private static string L(string key) => Galtevex.Localization.Localizer.Instance[key];

    private Task<bool> ConfirmAsync(string message)
    {
        // The task completes once through TrySetResult, so the first answer wins.
        var tcs = new TaskCompletionSource<bool>();
        var okBtn = new Button { Content = L("Common_Ok"), MinWidth = 80, IsDefault = true };
        var cancelBtn = new Button { Content = L("Common_Cancel"), MinWidth = 80, IsCancel = true };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 360 });
        panel.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancelBtn, okBtn }
        });
        var dlg = new Window
        {
            Title = L("History_Restore"),
            Icon = Services.AppIcon.Value,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel
        };
        okBtn.Click += (_, _) => { tcs.TrySetResult(true); dlg.Close(); };
        cancelBtn.Click += (_, _) => { tcs.TrySetResult(false); dlg.Close(); };
        // Closing from the title bar gives false, but after OK this later false is ignored because
        // the result is already set.
        dlg.Closed += (_, _) => tcs.TrySetResult(false);
        // ShowDialog is not awaited here; callers await tcs.Task, which finishes on the first
        // button click or on close.
        dlg.ShowDialog(this);
        return tcs.Task;
    }
}
