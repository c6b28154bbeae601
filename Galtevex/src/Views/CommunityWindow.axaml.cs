/*
 * Avalonia window with no behavior beyond what its markup declares.
 */
using Avalonia.Controls;

namespace Galtevex.Views;

public partial class CommunityWindow : Window
{
    public CommunityWindow()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}
