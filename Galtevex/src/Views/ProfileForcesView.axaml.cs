/*
 * Avalonia user control whose constructor only loads its layout from markup.
 */
using Avalonia.Controls;

namespace Galtevex.Views;

public partial class ProfileForcesView : UserControl
{
    public ProfileForcesView()
    {
        InitializeComponent();
    }
}
