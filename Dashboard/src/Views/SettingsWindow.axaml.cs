using Avalonia.Controls;
using Avalonia.Input;
using Dashboard.ViewModels;

namespace Dashboard.Views;

/// <summary>
/// جعبه‌ی گفت‌وگوی تنظیمات برنامه.
/// فشردن برچسب «خطایابی» با کلید چپ به مدل نما گزارش می‌شود.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow() => InitializeComponent();

    private void OnDebugLabelPressed(object? sender, PointerPressedEventArgs e)
    {
        var p = e.GetCurrentPoint(this);
        // Right and middle presses are ignored; only a left press is reported as a debug label
        // click.
        if (!p.Properties.IsLeftButtonPressed)
            return;
        // Without a SettingsViewModel as DataContext, the press is silently dropped.
        if (DataContext is SettingsViewModel vm)
            vm.RegisterDebugLabelClick();
    }
}
