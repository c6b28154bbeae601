using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Dashboard.Behaviors;

/// <summary>
/// Reverts invalid input to the previous valid value when the focus is lost.
/// The error indicator is shown by the built-in validation of NumericUpDown/TextBox;
/// this behavior does not touch DataValidationErrors.
///
/// The value is remembered on GotFocus while the control has no errors
/// and restored on LostFocus when errors exist.
/// </summary>
public static class RevertInvalidInput
{
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Enabled", typeof(RevertInvalidInput));

    private static readonly AttachedProperty<object?> LastGoodProperty =
        AvaloniaProperty.RegisterAttached<Control, object?>("LastGood", typeof(RevertInvalidInput));

    public static void SetEnabled(Control o, bool v) => o.SetValue(EnabledProperty, v);
    public static bool GetEnabled(Control o) => o.GetValue(EnabledProperty);

    static RevertInvalidInput()
    {
        // Handlers are attached only when Enabled becomes true; setting it false later does not
        // detach them, and setting true twice attaches them twice.
        EnabledProperty.Changed.AddClassHandler<Control>((c, e) =>
        {
            if (!e.GetNewValue<bool>()) return;
            c.GotFocus += (_, _) => OnGotFocus(c);
            c.LostFocus += (_, _) => OnLostFocus(c);
        });
    }

    private static void OnGotFocus(Control c)
    {
        // The value is stored only while the control is valid, so an invalid value is never kept
        // as the restore target.
        if (!DataValidationErrors.GetHasErrors(c))
            c.SetValue(LastGoodProperty, CurrentValue(c));
    }

    private static void OnLostFocus(Control c)
    {
        if (!DataValidationErrors.GetHasErrors(c)) return;
        var lastGood = c.GetValue(LastGoodProperty);
        // Nothing was remembered yet, so the invalid input is left as it is.
        if (lastGood is null) return;

        // The cast matches the type stored by CurrentValue for the same control kind.
        if (c is NumericUpDown nud) nud.Value = lastGood as decimal?;
        else if (c is TextBox tb) tb.Text = lastGood as string;
    }

    private static object? CurrentValue(Control c) => c switch
    {
        NumericUpDown nud => nud.Value,
        TextBox tb => tb.Text,
        _ => null,
    };
}
