/*
 * Code-behind: the constructor loads the markup, and a routed-event handler turns the sender's
 * bound WledNode IP into an http URL that the shell opens.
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
        if ((sender as Control)?.DataContext is not WledNode node) return;
        var ip = (node.Ip ?? "").Trim();
        if (ip.Length == 0) return;
        try
        {
            // UseShellExecute lets the operating system pass the URL to its default handler
            // instead of trying to run it as an executable.
            Process.Start(new ProcessStartInfo($"http://{ip}") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DebugLog.Instance.Write($"[wled] cannot open http://{ip}: {ex.Message}");
        }
    }
}
