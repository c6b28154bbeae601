/*
 * Tab code-behind whose one action opens a WLED node's web interface, using the node bound as
 * DataContext of whichever control raised the event.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dashboard.Services;

namespace Dashboard.Views.Config;

public partial class WledTab : UserControl
{
    public WledTab()
    {
        InitializeComponent();
    }

    /// Opens the selected WLED node's native control UI (http://<ip>) in the
    /// system browser.
    private void OnOpenWledUi(object? sender, RoutedEventArgs e)
    {
        // Senders whose DataContext is not a WledNode are ignored.
        if ((sender as Control)?.DataContext is not WledNode node) return;
        var ip = (node.Ip ?? "").Trim();
        if (ip.Length == 0) return;
        try
        {
            Process.Start(new ProcessStartInfo($"http://{ip}") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Launch failures are logged and not rethrown, so the click handler does not crash the
            // UI.
            DebugLog.Instance.Write($"[wled] cannot open http://{ip}: {ex.Message}");
        }
    }
}
