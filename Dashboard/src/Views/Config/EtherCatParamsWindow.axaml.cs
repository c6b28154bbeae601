/*
 * Avalonia window that reports a copy-to-all click to subscribers through an event and closes
 * itself on request.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Dashboard.Views.Config;

public partial class EtherCatParamsWindow : Window
{
    public event Action? CopyToAllRequested;

    public EtherCatParamsWindow() => InitializeComponent();

    /// <summary>
    /// With no subscriber the click does nothing, and the window stays open after raising the
    /// event.
    /// </summary>
    private void OnCopyToAll(object? sender, RoutedEventArgs e) => CopyToAllRequested?.Invoke();
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
