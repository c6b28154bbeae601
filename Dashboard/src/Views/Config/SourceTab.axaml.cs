/*
 * Code-behind for a config tab that turns button clicks into view-model patch and install calls,
 * each with a game path chosen here. Every handler first requires the DataContext to be a
 * SourceTabViewModel. Condor 2 and LFS always open a single-selection picker. rFactor 2, IL-2,
 * Aerofly and FS25 try autodetection first and open a folder picker only when detection finds
 * nothing. Separately, the constructor keeps one subscription to the current view model's
 * PatchSucceeded event, which shows an OK dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Dashboard.Config;
using Dashboard.Services;
using Dashboard.ViewModels.Config;
using System;
using System.Linq;

namespace Dashboard.Views.Config;

public partial class SourceTab : UserControl
{
    /// <summary>
    /// The view model whose PatchSucceeded is currently subscribed. It is null whenever DataContext
    /// is not a SourceTabViewModel.
    /// </summary>
    private SourceTabViewModel? _vm;

    public SourceTab()
    {
        InitializeComponent();

        // rebind when the DataContext changes (in case the tab is connected
        // to the ViewModel later)
        DataContextChanged += (_, _) =>
        {
            // Detaching from the previous view model first keeps exactly one subscription. Without
            // it, a replaced view model would still raise dialogs through this tab, and repeated
            // rebinding to the same one would show duplicate dialogs.
            if (_vm is not null)
                _vm.PatchSucceeded -= OnPatchSucceeded;

            _vm = DataContext as SourceTabViewModel;

            if (_vm is not null)
                _vm.PatchSucceeded += OnPatchSucceeded;
        };
    }

    private async void OnPatchSucceeded(string message)
    {
        // GetTopLevel returns null when the control is not attached, and the top level may not be
        // a Window. In either case the message is dropped and no dialog is shown.
        if (TopLevel.GetTopLevel(this) is Window window)
            await ConfirmDialog.ShowOkAsync(window, "Patch", message);
    }

    private async void OnPatchCondor2(object? sender, RoutedEventArgs e)
    {
        // The click handlers read DataContext directly instead of using _vm, so they work on
        // whatever is bound at click time.
        if (DataContext is not SourceTabViewModel vm)
            return;

        var topLevel = TopLevel.GetTopLevel(this);
        // Without a top level there is no StorageProvider to open a picker from, so the click does
        // nothing.
        if (topLevel is null)
            return;

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                Title = "Select Condor Main Directory",
                AllowMultiple = false,
            });

        // A cancelled picker returns an empty list, so FirstOrDefault gives null. TryGetLocalPath
        // also gives null for items without a file-system path. Both cases skip the view-model
        // call.
        var folder = folders.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(folder))
            await vm.RunCondor2(folder);
    }

    private async void OnPatchLfs(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SourceTabViewModel vm)
            return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
            return;

        // The filter limits the dialog to *.txt files, and only the first selection is used.
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = "Select cfg.txt file",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Text files") { Patterns = new[] { "*.txt" } },
                },
            });

        var file = files.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(file))
            await vm.RunLfs(file);
    }

    private async void OnPatchRfactor2(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SourceTabViewModel vm)
            return;

        // Try autodetection first. Only if that fails does the user get to
        // pick manually.
        var gameDir = Rfactor2Patcher.AutoDetectGameDir();

        // A null result means autodetection failed. A non-null path is passed on without any
        // confirmation from the user.
        if (gameDir is null)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
                return;

            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions
                {
                    Title = "Select rFactor 2 folder (e.g. Steam\\steamapps\\common\\rFactor 2)",
                    AllowMultiple = false,
                });

            var folder = folders.FirstOrDefault()?.TryGetLocalPath();
            // Cancelling the fallback picker ends the click without patching.
            if (string.IsNullOrWhiteSpace(folder))
                return;

            gameDir = folder;
        }

        await vm.RunRfactor2(gameDir);
    }

    private async void OnPatchIl2(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SourceTabViewModel vm)
            return;

        var gameDir = Il2Patcher.AutoDetectGameDir();

        if (gameDir is null)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
                return;

            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions
                {
                    Title = "Select IL-2 folder (e.g. Steam\\steamapps\\common\\IL-2 Sturmovik Battle of Stalingrad)",
                    AllowMultiple = false,
                });

            var folder = folders.FirstOrDefault()?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(folder))
                return;

            gameDir = folder;
        }

        await vm.RunIl2(gameDir);
    }

    private async void OnInstallAerofly(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SourceTabViewModel vm)
            return;

        // Check the usual folders; if none is found, fall through to the
        // manual picker.
        var dirs = AeroflyPluginInstaller.AutoDetectAeroflyDirs();

        // Autodetection can return several folders. When one or more are found, all of them are
        // handed to the installer without asking the user.
        if (dirs.Count == 0)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
                return;

            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions
                {
                    Title = "Select Aerofly folder (e.g. Documents\\Aerofly FS 2)",
                    AllowMultiple = false,
                });

            var folder = folders.FirstOrDefault()?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(folder))
                return;

            // The single picked folder is wrapped in an array so it has the same list shape that
            // autodetection returns.
            dirs = new[] { folder };
        }

        await vm.RunInstallAerofly(dirs);
    }

    private async void OnInstallFs25(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SourceTabViewModel vm)
            return;

        var profileDir = Fs25ModInstaller.AutoDetectProfileDir();

        // The same fallback applies here: the picked mods folder takes the place of the
        // autodetected profile directory.
        if (profileDir is null)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
                return;

            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions
                {
                    Title = "Select the Farming Simulator 25 mods folder (e.g. Documents\\My Games\\FarmingSimulator2025\\mods)",
                    AllowMultiple = false,
                });

            var folder = folders.FirstOrDefault()?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(folder))
                return;

            profileDir = folder;
        }

        await vm.RunInstallFs25(profileDir);
    }
}
