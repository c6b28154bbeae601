/*
 * Code-behind for a playback view that opens the platform file pickers to load a recording or save
 * part of one, and passes the chosen local path to the PlaybackViewModel in DataContext. Each
 * handler returns quietly if there is no view model, no top-level window, the dialog is cancelled,
 * or the picked file has no local path.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Galtevex.Localization;
using Galtevex.Services;
using Galtevex.ViewModels;

namespace Galtevex.Views;

public partial class PlaybackView : UserControl
{
    public PlaybackView()
    {
        InitializeComponent();
    }

    private async void OnLoadClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PlaybackViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        // The picker starts in the last used folder, or in the demo folder when no folder has been
        // recorded yet.
        var start = string.IsNullOrEmpty(vm.LastFolder)
            ? RecordingPaths.DemoFolder : vm.LastFolder;
        var startFolder = await top.StorageProvider.TryGetFolderFromPathAsync(start);

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localizer.Instance["Play_Load"],
            AllowMultiple = false,
            SuggestedStartLocation = startFolder,
            FileTypeFilter =
            [
                new FilePickerFileType("TaldaLor recording") { Patterns = ["*.m4srec"] },
                FilePickerFileTypes.All,
            ],
        });
        if (files.Count == 0) return;
        // Only the first entry matters because AllowMultiple is false.
        var path = files[0].TryGetLocalPath();
        if (!string.IsNullOrEmpty(path)) vm.LoadFile(path);
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // Saving needs a loaded file and has no demo-folder fallback, so a null start folder
        // leaves the location to the picker.
        if (DataContext is not PlaybackViewModel vm || !vm.HasFile) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        IStorageFolder? startFolder = null;
        if (!string.IsNullOrEmpty(vm.LastFolder))
            startFolder = await top.StorageProvider.TryGetFolderFromPathAsync(vm.LastFolder);

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localizer.Instance["Play_SavePart"],
            SuggestedStartLocation = startFolder,
            SuggestedFileName = vm.SuggestedSaveName,
            DefaultExtension = "m4srec",
            FileTypeChoices = [ new FilePickerFileType("TaldaLor recording")
                { Patterns = ["*.m4srec"] } ],
        });
        // The file is null when the dialog is cancelled, which leaves the path null and skips the
        // save.
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path)) vm.SavePart(path);
    }
}
