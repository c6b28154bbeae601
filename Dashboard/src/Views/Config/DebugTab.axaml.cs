/*
 * Code-behind for a log list view. It tracks the current view model through DataContextChanged and
 * subscribes ScrollToEnd to that view model's scroll requests. Keyboard shortcuts and menu
 * handlers all go through CopyAsync, which joins entries into newline-separated text and puts it
 * on the window's clipboard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Dashboard.ViewModels.Config;
using Dashboard.Services;

namespace Dashboard.Views.Config;

/// <summary>
/// The controller debug-log viewer: level filter, level colouring, search, pause,
/// auto-scroll, and copy (selected lines — or all shown — to the clipboard as text).
/// </summary>
public partial class DebugTab : UserControl
{
    /// <summary>
    /// Set only in the DataContextChanged handler; it is null when the data context is not a
    /// DebugTabViewModel, and then Clear and copy-all do nothing.
    /// </summary>
    private DebugTabViewModel? _vm;

    public DebugTab()
    {
        InitializeComponent();

        // Follow the tail: whenever the view model asks for it, scroll the list to its end.
        DataContextChanged += (_, _) =>
        {
            // Unsubscribe from the previous view model so it no longer drives this list's scrolling.
            if (_vm is not null)
                _vm.ScrollToEndRequested -= ScrollToEnd;
            _vm = DataContext as DebugTabViewModel;
            if (_vm is not null)
                _vm.ScrollToEndRequested += ScrollToEnd;
        };
    }

    private void ScrollToEnd()
    {
        // Posted at Background priority so it runs after higher-priority work such as layout,
        // letting newly added rows count in ItemCount; with 10 items it scrolls to index 9.
        Dispatcher.UIThread.Post(() =>
        {
            var count = LogList.ItemCount;
            if (count > 0)
                LogList.ScrollIntoView(count - 1);
        }, DispatcherPriority.Background);
    }

    private async void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Ctrl combinations are handled; Handled is set so the key event stops bubbling past
        // the list.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        switch (e.Key)
        {
            case Key.C or Key.Insert:
                e.Handled = true;
                await CopyAsync(selectedOnly: true);
                break;
            case Key.A:
                e.Handled = true;
                LogList.SelectAll();
                break;
        }
    }

    /// <summary>
    /// Copies the selection when there is one, otherwise falls back to every shown row.
    /// </summary>
    private async void OnCopy(object? sender, RoutedEventArgs e)
        => await CopyAsync(selectedOnly: LogList.SelectedItems is { Count: > 0 });

    private async void OnCopySelected(object? sender, RoutedEventArgs e)
        => await CopyAsync(selectedOnly: true);

    private async void OnCopyAll(object? sender, RoutedEventArgs e)
        => await CopyAsync(selectedOnly: false);

    private void OnSelectAll(object? sender, RoutedEventArgs e) => LogList.SelectAll();

    private void OnClear(object? sender, RoutedEventArgs e) => _vm?.ClearCommand.Execute(null);

    private async Task CopyAsync(bool selectedOnly)
    {
        // Selected entries are sorted by Id so the copied order does not depend on SelectedItems
        // order; with no selection or selectedOnly false, Visible is used, and a missing view
        // model gives an empty sequence.
        IEnumerable<ControllerLogEntry> rows = selectedOnly && LogList.SelectedItems is { Count: > 0 } sel
            ? sel.OfType<ControllerLogEntry>().OrderBy(x => x.Id)
            : (IEnumerable<ControllerLogEntry>?)_vm?.Visible ?? Array.Empty<ControllerLogEntry>();
        var text = string.Join(Environment.NewLine, rows.Select(x => x.Display));
        // No rows means empty text, so the clipboard is left untouched; a missing top level or
        // clipboard also returns silently.
        if (text.Length == 0) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateText(text));
        await clipboard.SetDataAsync(data);
    }
}
