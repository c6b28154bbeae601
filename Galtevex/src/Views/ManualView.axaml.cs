/*
 * Avalonia user control whose constructor loads its visual content from markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Galtevex.Views;

public partial class ManualView : UserControl
{
    public ManualView()
    {
        InitializeComponent();
    }
}
