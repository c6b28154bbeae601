/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Dashboard.Views.Config;

public partial class DynamicsTab : UserControl
{
    public DynamicsTab()
    {
        InitializeComponent(true);
    }
}
