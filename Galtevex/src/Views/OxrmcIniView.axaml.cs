/*
 * Code-behind for an Avalonia user control whose layout is defined in markup.
 */
using Avalonia.Controls;

namespace Galtevex.Views;

public partial class OxrmcIniView : UserControl
{
    public OxrmcIniView()
    {
        // Loads the markup layout; without this call the control shows nothing.
        InitializeComponent();
    }
}
