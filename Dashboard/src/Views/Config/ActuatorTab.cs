/*
 * Adds a private three-member enum to the partial ActuatorTab user control class.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Dashboard.Services;
using Dashboard.Views;

namespace Dashboard.Views.Config;

public partial class ActuatorTab : UserControl
{
    private enum Kind { Combo, Numeric, Check }
}
