/*
 * Code-behind for an editor view that restores two splitter positions from its view model on load
 * and writes them back after each drag. It also toggles recording through a save-file dialog and
 * opens an analysis window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Galtevex.Localization;
using Galtevex.ViewModels;
using Galtevex.Views;

namespace Galtevex.Views;

/// <summary>力场编辑器视图 — 左竖着,右横着,列表滚动。</summary>
public partial class ForceEditorView : UserControl
{
    public ForceEditorView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Both splitters call the same SaveLayout, so dragging either one stores both current
        // sizes.
        ColSplitter.DragCompleted += (_, _) => SaveLayout();
        RowSplitter.DragCompleted += (_, _) => SaveLayout();
    }

    /// <summary>初始化分割条到记录的位置。</summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ForceEditorViewModel vm) return;
        // 右侧栏宽度
        if (vm.InitialRawWidth >= 160)
            LayoutGrid.ColumnDefinitions[2].Width = new GridLength(vm.InitialRawWidth);
        // 左侧竖直分割
        if (vm.InitialTopHeight > 0)
            LeftGrid.RowDefinitions[0].Height = new GridLength(vm.InitialTopHeight);
    }

    /// <summary>把用户调过的分割条位置写回 ViewModel。</summary>
    private void SaveLayout()
    {
        if (DataContext is ForceEditorViewModel vm)
        {
            vm.SaveLayout(
                LayoutGrid.ColumnDefinitions[2].ActualWidth,
                LeftGrid.RowDefinitions[0].ActualHeight);
        }
    }

    private async void OnRecordClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ForceEditorViewModel vm) return;
        // The same button toggles: while recording, a click only stops and no dialog opens.
        if (vm.IsRecording) { vm.StopRecord(); return; }

        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;

        // 上次保存目录作为对话框起点
        IStorageFolder? suggest = null;
        if (!string.IsNullOrEmpty(vm.RecordLastFolder))
            suggest = await top.StorageProvider.TryGetFolderFromPathAsync(vm.RecordLastFolder);

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localizer.Instance["Rec_Save"],
            SuggestedStartLocation = suggest,
            SuggestedFileName = vm.RecordSuggestedName,
            DefaultExtension = "m4srec",
            FileTypeChoices = [new FilePickerFileType("TaldaLor recording") { Patterns = ["*.m4srec"] }]
        });
        var path = file?.TryGetLocalPath();
        // A cancelled dialog or a file without a local path starts nothing.
        if (!string.IsNullOrEmpty(path)) vm.StartRecord(path);
    }

    /// <summary>打开新的数据分析子窗口。</summary>
    private void OnAnalyzeClick(object? sender, RoutedEventArgs e)
    {
        // The click does nothing unless both flags allow it.
        if (DataContext is ForceEditorViewModel vm && vm.CanUsePremium && vm.CanAnalyze)
        {
            AnalysisWindowHost.Show(this, vm.CreateAnalysis);
        }
    }
}
