using Avalonia.Controls;

namespace Dashboard.Views.Skins;

/// <summary>
/// HUD skin.
/// </summary>
public partial class HudSkin : UserControl
{
    /// <summary>
    /// Loads the XAML layout; this skin's behavior comes from bindings, not code.
    /// </summary>
    public HudSkin() => InitializeComponent();
}
