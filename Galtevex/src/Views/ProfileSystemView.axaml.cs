/*
 * Avalonia user control whose code only loads its markup layout.
 */
using Avalonia.Controls;

namespace Galtevex.Views;

public partial class ProfileSystemView : UserControl
{
    public ProfileSystemView()
    {
        // Builds the controls declared in the paired markup.
        InitializeComponent();
    }
}
