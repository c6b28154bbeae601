/*
 * Code-behind that lets the user pick one recording file, opening in the view model's last folder
 * when one is set, and passes its local path to the view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Galtevex.Localization;
using Galtevex.ViewModels;

namespace Galtevex.Views;

public partial class SpikeLabView : UserControl
{
    public SpikeLabView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns without action when the DataContext is not a SpikeLabViewModel or the control has no
    /// top level.
    /// </summary>
    private async void OnLoadRecClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SpikeLabViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        // Stays null when no last folder is recorded, leaving the picker's default start location.
        IStorageFolder? startLocation = null;
        if (!string.IsNullOrEmpty(vm.LastFolder))
            startLocation = await top.StorageProvider.TryGetFolderFromPathAsync(vm.LastFolder);

        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localizer.Instance["Spike_LoadRec"],
            AllowMultiple = false,
            SuggestedStartLocation = startLocation,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("TaldaLor recording") { Patterns = new[] { "*.m4srec" } },
                FilePickerFileTypes.All
            }
        });
        if (picked.Count == 0) return;
        // Only a non-empty local path is passed on, so a picked item without a file-system path
        // loads nothing.
        var path = picked[0].TryGetLocalPath();
        if (!string.IsNullOrEmpty(path)) vm.LoadFile(path);
    }
}
