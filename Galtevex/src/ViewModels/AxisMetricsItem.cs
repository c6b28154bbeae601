using CommunityToolkit.Mvvm.ComponentModel;

namespace Galtevex.ViewModels;

/// <summary>One axis of the Motion Analysis panel: its selection toggle plus its per-axis measurement numbers. An axis that
/// can't be measured cleanly is INVALID with an explicit reason, never a faked value.</summary>
public partial class AxisMetricsItem : ObservableObject
{
    public AxisMetricsItem(string name, string unit) { Name = name; Unit = unit; }

    /// <summary>Axis label, e.g. "X".</summary>
    public string Name { get; }
    /// <summary>Physical unit shown next to the result, e.g. "mm" or "deg".</summary>
    public string Unit { get; }

    [ObservableProperty] private bool _selected;
    /// <summary>Whether this axis produced a usable measurement.</summary>
    [ObservableProperty] private bool _valid;
    /// <summary>
    /// "—" marks a column with no number yet, the same placeholder Set and SetInvalid use for an
    /// unreadable value.
    /// </summary>
    [ObservableProperty] private string _deadTimeText = "—";
    [ObservableProperty] private string _delayText = "—";
    [ObservableProperty] private string _corrText = "—";
    [ObservableProperty] private string _ratioText = "—";
    [ObservableProperty] private string _vibrationText = "—";
    /// <summary>Why this axis is invalid (empty when <see cref="Valid"/>).</summary>
    [ObservableProperty] private string _reason = "no measurement yet";

    /// <summary>Fills the numeric columns for a valid measurement (<paramref name="ratio"/> NaN if unreadable).</summary>
    public void Set(double delayMs, double corr, double ratio)
    {
        Valid = true;
        Reason = "";
        // For example, 12.345 ms is shown as "12.3 ms" and a correlation of 0.987 as "0.99".
        DelayText = $"{delayMs:0.0} ms";
        CorrText = $"{corr:0.00}";
        // A NaN ratio shows "—" in its column, but the axis still counts as valid.
        RatioText = double.IsNaN(ratio) ? "—" : $"{ratio:0.00}";
    }

    /// <summary>Marks this axis invalid and explains why (it has no usable data shown).</summary>
    public void SetInvalid(string reason)
    {
        Valid = false;
        Reason = reason;
        // Clears only the delay, correlation and ratio columns, so a previous measurement's
        // numbers can't sit next to the invalid reason.
        DelayText = CorrText = RatioText = "—";
    }
}
