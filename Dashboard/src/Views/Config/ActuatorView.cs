using Avalonia.Controls;

namespace Dashboard.Views.Config;

/// <summary>
/// List layout of one actuator (DataContext: its ActuatorVm), shown for the selected actuator
/// in the Actuator tab. The tab builds the content (ActuatorTab.BuildActuatorContent), so the
/// tab's row/label/unit styles and its EtherCAT editor apply to it.
/// </summary>
public class ActuatorView : UserControl
{
    public ActuatorView(Control content)
    {
        Content = content;
    }
}
