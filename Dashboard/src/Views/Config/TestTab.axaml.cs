using Avalonia.Controls;
using Dashboard.ViewModels.Config;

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
        // The tab control detaches a tab's content when another tab is selected; streaming stops
        // then.
        DetachedFromVisualTree += (_, _) => (DataContext as TestTabViewModel)?.Stop();
    }
}
