/*
 * Avalonia user control whose content comes from its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Galtevex.Views;

public partial class ProfileEffectsView : UserControl
{
    public ProfileEffectsView()
    {
        // Loads that markup to build the control's visual tree.
        InitializeComponent();
    }
}
