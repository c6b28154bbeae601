using Avalonia.Controls;

namespace Galtevex.Views;

/// <summary>
/// Editor for the settings of one movement profile: transition timings,
/// manual filter and ranges, input limits, tuning curve and the safety
/// presets. All fields bind to the DataContext; the view is disabled while
/// the profile is read-only.
/// </summary>
public partial class ProfileSettingsView : UserControl
{
    public ProfileSettingsView()
    {
        // Loads the AXAML; its bindings resolve by name at runtime, so a renamed DataContext
        // property fails without a compile error.
        InitializeComponent();
    }
}
