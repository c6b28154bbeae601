/*
 * Defines an Avalonia user control whose constructor only builds its layout from the paired markup
 * by calling InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Galtevex.Views;

public partial class ProfileOutputsView : UserControl
{
    public ProfileOutputsView() => InitializeComponent();
}
