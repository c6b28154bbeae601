using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Dashboard.Services;
using Dashboard.ViewModels.Config;

namespace Dashboard.Views.Config;

public partial class RigDesignerWindow : Window
{
    /// <summary>
    /// Set only by the view model's Applied event, just before the window closes; stays false when
    /// the window is closed any other way, so the caller can tell an apply from a cancel.
    /// </summary>
    public bool ChangesCommitted { get; private set; }

    public RigDesignerWindow()
    {
        // Registered before InitializeComponent, so the markup's {StaticResource HexBrush} and the
        // issue entry template below find the converter while the window is built.
        Resources["HexBrush"] = new HexBrushConverter();
        InitializeComponent();
        IssuesList.ItemTemplate = BuildEntryTemplate();
    }

    public void Setup(RigTabViewModel rig, ActuatorTabViewModel actuators)
    {
        var vm = new RigDesignerViewModel(rig, actuators.Actuators);
        vm.Applied += () =>
        {
            // Must be set before Close so that anything reacting to the close already sees the
            // committed state.
            ChangesCommitted = true;
            Close();
        };
        // Async lambda on an event: exceptions cannot reach the raiser, so failures are swallowed
        // here and a copy may silently do nothing.
        vm.CopyRequested += async text =>
        {
            // The clipboard comes from the hosting top level and can be null, for example before
            // the window is attached; the copy is then dropped.
            IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
                return;
            try
            {
                var transfer = new Avalonia.Input.DataTransfer();
                transfer.Add(Avalonia.Input.DataTransferItem.CreateText(text));
                await clipboard.SetDataAsync(transfer);
            }
            catch
            {
            }
        };
        DataContext = vm;
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OnLoadDesign(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RigDesignerViewModel vm)
            return;
        System.Collections.Generic.IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load rig design",
            AllowMultiple = false,
            FileTypeFilter = new FilePickerFileType[]
            {
                new("Rig design") { Patterns = new[] { "*.m4sdesign", "*.json" } },
            },
        });
        // A cancelled picker yields an empty or null list; nothing is loaded then.
        if (files is null || files.Count == 0)
            return;
        try
        {
            await using System.IO.Stream stream = await files[0].OpenReadAsync();
            using var reader = new StreamReader(stream);
            string json = await reader.ReadToEndAsync();
            // A false result means the text was read but not accepted as a design; it is only
            // logged, and the user sees no message.
            if (!vm.LoadDesignJson(json))
                DebugLog.Instance.Write("RigDesigner load: Datei nicht lesbar/kein gültiger Entwurf.");
        }
        catch (Exception ex)
        {
            DebugLog.Instance.Write($"RigDesigner load failed: {ex.Message}");
        }
    }

    private async void OnExportFreeCad(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RigDesignerViewModel vm)
            return;
        IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export FreeCAD macro",
            SuggestedFileName = "rig-skeleton.FCMacro",
            FileTypeChoices = new FilePickerFileType[]
            {
                new("FreeCAD macro") { Patterns = new[] { "*.FCMacro" } },
            },
        });
        if (file is null)
            return;
        try
        {
            await using System.IO.Stream stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            // The writer is disposed before the stream, so buffered text is flushed into the file
            // before it closes.
            await writer.WriteAsync(vm.ToFreeCadMacro());
        }
        catch (Exception ex)
        {
            DebugLog.Instance.Write($"RigDesigner FreeCAD export failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes only the .m4sdesign pattern, though loading also accepts .json.
    /// </summary>
    private async void OnSaveDesign(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RigDesignerViewModel vm)
            return;
        IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save rig design",
            SuggestedFileName = "rig-design.m4sdesign",
            FileTypeChoices = new FilePickerFileType[]
            {
                new("Rig design") { Patterns = new[] { "*.m4sdesign" } },
            },
        });
        if (file is null)
            return;
        try
        {
            await using System.IO.Stream stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(vm.ToDesignJson());
        }
        catch (Exception ex)
        {
            DebugLog.Instance.Write($"RigDesigner save failed: {ex.Message}");
        }
    }
}
