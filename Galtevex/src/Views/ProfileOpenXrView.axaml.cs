/*
 * Avalonia user control whose layout is defined in its paired XAML.
 */
using Avalonia.Controls;

namespace Galtevex.Views;

public partial class ProfileOpenXrView : UserControl
{
    public ProfileOpenXrView()
    {
        // Loads the XAML layout; child elements exist only after this call.
        InitializeComponent();
    }
}
