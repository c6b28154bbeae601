/*
 * Parameterless constructor that builds this Avalonia user control's markup-defined content via
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace Galtevex.Views;

public partial class ProfileTuningView : UserControl
{
    public ProfileTuningView()
    {
        InitializeComponent();
    }
}
