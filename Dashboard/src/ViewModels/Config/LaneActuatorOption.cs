namespace Dashboard.ViewModels.Config;

/// <summary>An actuator entry for a lane picker: the text shown and the actuator index.</summary>
public sealed record LaneActuatorOption(string Display, int Value)
{
    /// <summary>
    /// List controls show the record through ToString, so this keeps only the display text.
    /// </summary>
    public override string ToString() => Display;
}
