using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dashboard.Config;
using Dashboard.Services;

namespace Dashboard.ViewModels.Config;

/// <summary>Source-tab actions: one-click plugin installs. Failures go to
/// the debug log; a successful install raises <see cref="PatchSucceeded"/>.</summary>
public partial class SourceTabViewModel : ObservableObject
{
    /// <summary>Fired with the message when a plugin install succeeds.</summary>
    public event Action<string>? PatchSucceeded;

    /// <summary>
    /// Classifies by substring only, case-insensitive; a success message that happens to contain
    /// "error" or "not found" is logged as a failure and raises no event.
    /// </summary>
    private void Report(string result)
    {
        // Failures land in the debug log; success raises PatchSucceeded.
        if (result.Contains("Error", StringComparison.OrdinalIgnoreCase) ||
            result.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
            result.Contains("not fully", StringComparison.OrdinalIgnoreCase))
        {
            // Each line is logged separately so multi-line results, such as the joined Aerofly
            // output, keep the prefix on every line.
            foreach (var line in result.Split('\n'))
                DebugLog.Instance.Write("[config] source: " + line);
            return;
        }
        PatchSucceeded?.Invoke(result);
    }

    [RelayCommand] private Task PatchDirtRally() => Run(GamePatcher.PatchDirtRally2);
    [RelayCommand] private Task PatchDcs() => Run(GamePatcher.PatchDcs);
    [RelayCommand] private Task PatchWrc() => Run(GamePatcher.PatchWrc);
    [RelayCommand] private Task PatchWrcGenerations() => Run(GamePatcher.PatchWrcGenerations);

    /// <summary>Views call these with the path picked in the pane.</summary>
    public Task RunRfactor2(string gameDir) =>
        RunVerbose(() => Rfactor2Patcher.Patch(gameDir));
    public Task RunIl2(string gameDir) => RunVerbose(() => Il2Patcher.Patch(gameDir));
    public Task RunCondor2(string dir) => Run(() => GamePatcher.PatchCondor2(dir));
    public Task RunLfs(string cfgPath) => Run(() => GamePatcher.PatchLfs(cfgPath));
    public Task RunInstallAerofly(IReadOnlyList<string> aeroflyDirs) =>
        Run(() =>
        {
            // One result per directory; an empty list yields an empty string, which counts as
            // success and raises PatchSucceeded with no text.
            var results = new List<string>();
            foreach (var dir in aeroflyDirs)
                results.Add(Services.AeroflyPluginInstaller.Install(dir));
            // A blank line separates the per-directory messages, so the keyword check sees all of
            // them at once: one failing directory routes the whole batch to the log.
            return string.Join("\n\n", results);
        });

    public Task RunInstallFs25(string profileOrModsDir) =>
        RunVerbose(() => Fs25ModInstaller.Install(profileOrModsDir));

    private async Task Run(Func<string> patch)
    {
        // The patch runs on the thread pool; the await resumes on the caller's context, so Report
        // and the event fire there.
        Report(await Task.Run(patch));
    }

    /// <summary>Always-confirm variant: logs the whole result and raises
    /// <see cref="PatchSucceeded"/>.</summary>
    private async Task RunVerbose(Func<string> patch)
    {
        // No keyword check here: even a failure message is logged and then raised as
        // PatchSucceeded.
        var msg = await Task.Run(patch);
        foreach (var line in msg.Split('\n'))
            DebugLog.Instance.Write("[config] source: " + line);
        PatchSucceeded?.Invoke(msg);
    }
}
