using Avalonia.Controls;

namespace Dashboard.Views.Config;

/// <summary>
/// Diagnostics tab: run control and rig status, a direct or position test mode
/// with travel ranges, and a vertical slider per actuator channel with a center button.
/// </summary>
public partial class TestTab : UserControl
{
    /// <summary>
    /// Bindings are compiled against TestTabViewModel, so the DataContext assigned later must be
    /// that type.
    /// </summary>
    public TestTab()
    {
        InitializeComponent();
    }
}
