using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Dashboard.Views.Skins;

public partial class ClassicSkin : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; bindings target DashboardViewModel.
    /// </summary>
    public ClassicSkin()
    {
        // Required to build the named controls and styles from the XAML.
        InitializeComponent();
    }
}
