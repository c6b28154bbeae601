using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Dashboard.Views.Config;

public partial class ActuatorTab : UserControl
{
    /// <summary>Content of the actuator page: one group per parameter area, each shown only
    /// when it applies to the selected actuator type.</summary>
    private Control BuildActuatorContent()
    {
        // Groups are added top to bottom in the order they appear on the page.
        var root = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };

        // Type selection with a preview picture on the right.
        var typeRow = Row(null, LabelText("Actuator type"), Choice("ActTypesForDevice", "ActType"));
        typeRow.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(typeRow, 0);
        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(6, 6, 6, 6) };
        image.Bind(Image.SourceProperty, new Binding("Image"));
        var preview = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFF3A3A3A),
            BorderThickness = new Thickness(1, 1, 1, 1),
            Background = new ImmutableSolidColorBrush(0xFF101010),
            Width = 120,
            Height = 120,
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = image
        };
        Grid.SetColumn(preview, 2);
        // Auto,*,Auto keeps the type row at its natural width and pushes the preview to the far
        // right column; the star column absorbs any extra width.
        var typeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        typeGrid.Children.Add(typeRow);
        typeGrid.Children.Add(preview);
        root.Children.Add(GroupBox("Actuator Type", null, typeGrid));

        root.Children.Add(GroupBox("Kinematics", "ShowKinematicsGroup", Stack(
            Row("ShowKinematicFlag", LabelText("Part of kinematics"),
                Check("IsKinematic", "KinematicFlagEnabled")),
            Row("ShowLinearKin", LabelText("Middle position"),
                Number("MiddlePos", "LinearKinEnabled"), UnitText("mm")),
            Row("ShowLinearKin", LabelText("Half range"),
                Number("HalfRange", "LinearKinEnabled"), UnitText("mm")),
            Row("ShowRotatingKin", LabelText("Crank length"), Number("CrankLength"), UnitText("mm")),
            Row("ShowRotatingKin", LabelText("Rod length"), Number("RodLength"), UnitText("mm")))));

        // Encoder resolution is either typed in or picked from a list, depending on the motor.
        var encoderValue = Number("EncoderCpr", "EncoderEditable");
        // Encoder counts are whole numbers, so the box shows no decimals.
        encoderValue.FormatString = "0";
        // The value box and its unit bind to "!IsEncoderCombo" while the list binds to
        // "IsEncoderCombo", so exactly one input shows at a time; change both sides together.
        encoderValue.Bind(Visual.IsVisibleProperty, new Binding("!IsEncoderCombo"));
        var encoderChoice = Choice("EncoderOptions", "SelectedEncoder");
        encoderChoice.Bind(Visual.IsVisibleProperty, new Binding("IsEncoderCombo"));
        var encoderUnit = UnitText("pulses");
        encoderUnit.Bind(Visual.IsVisibleProperty, new Binding("!IsEncoderCombo"));

        // The label text comes from the view model, so one row serves whichever drive option the
        // motor type offers.
        var driveOptionLabel = new TextBlock();
        driveOptionLabel.Classes.Add("lbl");
        driveOptionLabel.Bind(TextBlock.TextProperty, new Binding("SocketLabel"));

        var ecButton = new Button
        {
            Content = "EtherCAT parameters…",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0)
        };
        ecButton.Bind(Visual.IsVisibleProperty, new Binding("IsEtherCat"));
        // The button only opens a separate editor; its visibility follows IsEtherCat
        // independently of the rest of the Motor group.
        ecButton.Click += OnEditEcParams;

        root.Children.Add(GroupBox("Motor", "ShowMotor", Stack(
            Row(null, LabelText("Motor type"), Choice("MotorTypes", "MotorType", "MotorTypeEnabled")),
            Row(null, LabelText("Direction"), Choice("Directions", "Direction")),
            Row(null, LabelText("Encoder CPR/PPR"), encoderValue, encoderChoice, encoderUnit),
            Row(null, LabelText("Electronic gear"), Number("ElectronicGear"), UnitText("1:Ratio")),
            Row(null, LabelText("Gearbox ratio"), Number("GearboxRatio"), UnitText("Ratio:1")),
            Row("ShowSocket", driveOptionLabel,
                Choice("SocketOptions", "SelectedSocket", "SocketControlEnabled")),
            Row("ShowServoActiveHigh", LabelText("Servo enable active high"),
                Check("ServoActiveHigh", "ServoFieldEnabled")),
            ecButton)));

        root.Children.Add(GroupBox("Linear", "ShowLinear", Stack(
            Row(null, LabelText("Lead screw length"), Number("LeadScrewLength"), UnitText("mm")),
            Row(null, LabelText("Lead screw pitch"), Number("LeadScrewPitch"), UnitText("mm")),
            Row(null, LabelText("Linear safety"), Number("LinearSafety"), UnitText("mm")))));

        root.Children.Add(GroupBox("Rotating", "ShowRotating", Stack(
            Row(null, LabelText("Rotation range"), Number("RotationRange"), UnitText("°")),
            Row(null, LabelText("Parkoffset"), Number("ParkPosition"), UnitText("pulses")))));

        // The tooltip explains that turning this off changes parking and excludes the actuator
        // from the controlled shutdown, which is not apparent from the label.
        var homeOpposite = Check("HomeOppositeRotation", "HomeTableEnabled");
        ToolTip.SetTip(homeOpposite,
            "On (normal): reference at the retracted end, homes against the working direction. Off: reference at the extended end - after homing the actuator travels the full range back to its retracted park position and takes no part in the controlled shutdown. Endless actuators: search direction only.");
        root.Children.Add(GroupBox("Homing", "ShowHoming", Stack(
            Row("ShowHoming", LabelText("Homing offset"), Number("HomingOffset"), UnitText("pulses")),
            Row(null, LabelText("Home opposite dir."), homeOpposite))));

        root.Children.Add(GroupBox("Belt", "ShowBelt", Stack(
            Row(null, LabelText("Belt auto homing"), Check("BeltAutoHoming")),
            Row(null, LabelText("Belt release"), Number("BeltRelease"), UnitText("pulses")))));

        root.Children.Add(GroupBox("PWM", "ShowPwm",
            Row(null, LabelText("PWM channel"), Choice("PwmChannels", "PwmChannel", "!IsLegacy"))));

        root.Children.Add(GroupBox("Shutdown / Parking", "ShowShutdownParking", Stack(
            Row(null, LabelText("Enable parking"), Check("EnableParking")),
            Row(null, LabelText("Shutdown backoff"), Number("ShutdownBackoff", "!IsLegacy"), UnitText("pulses")))));

        root.Children.Add(GroupBox("Input Assignment", null,
            Row(null, LabelText("Input slot"), Choice("InputSlotOptions", "SelectedInputSlot"))));

        root.Children.Add(GroupBox("Misc", "ShowActuatorCheck",
            Row(null, LabelText("Actuator check"), Check("ActuatorCheck", "!IsLegacy"))));

        // Empty spacer so the last group is not flush with the bottom edge when scrolled to the
        // end.
        root.Children.Add(new Panel { Height = 30 });
        return root;
    }

    /// <summary>
    /// Wraps content in a styled "grp" header block; with a null visiblePath the group is always
    /// shown, as for the type and input groups.
    /// </summary>
    private static HeaderedContentControl GroupBox(string header, string? visiblePath, Control content)
    {
        var group = new HeaderedContentControl { Header = header, Content = content };
        group.Classes.Add("grp");
        BindIfSet(group, Visual.IsVisibleProperty, visiblePath);
        return group;
    }

    private static StackPanel Stack(params Control[] children)
    {
        var panel = new StackPanel();
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>
    /// A row is a "row"-styled stack of its controls; visiblePath lets single rows hide inside an
    /// otherwise visible group, as the kinematics rows do for linear versus crank types.
    /// </summary>
    private static StackPanel Row(string? visiblePath, params Control[] children)
    {
        var row = Stack(children);
        row.Classes.Add("row");
        BindIfSet(row, Visual.IsVisibleProperty, visiblePath);
        return row;
    }

    private static TextBlock LabelText(string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("lbl");
        return label;
    }

    private static TextBlock UnitText(string text)
    {
        var unit = new TextBlock { Text = text };
        unit.Classes.Add("unit");
        return unit;
    }

    /// <summary>
    /// Binds the value with the default binding mode; enabledPath may use the "!" prefix, as
    /// "!IsLegacy" does, to enable the box only while the bound flag is false.
    /// </summary>
    private static NumericUpDown Number(string valuePath, string? enabledPath = null)
    {
        var number = new NumericUpDown();
        number.Bind(NumericUpDown.ValueProperty, new Binding(valuePath));
        BindIfSet(number, InputElement.IsEnabledProperty, enabledPath);
        return number;
    }

    /// <summary>
    /// Items and selection are bound separately, so the selected item must be one of the items in
    /// the bound list for the combo to show it.
    /// </summary>
    private static ComboBox Choice(string itemsPath, string selectedPath, string? enabledPath = null)
    {
        var combo = new ComboBox();
        combo.Classes.Add("fld");
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        BindIfSet(combo, InputElement.IsEnabledProperty, enabledPath);
        return combo;
    }

    private static CheckBox Check(string checkedPath, string? enabledPath = null)
    {
        var check = new CheckBox();
        check.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath));
        BindIfSet(check, InputElement.IsEnabledProperty, enabledPath);
        return check;
    }

    private static void BindIfSet(Control control, AvaloniaProperty property, string? path)
    {
        // A null path leaves the property at its default, so a group or row without a path is
        // always visible and a control without an enabled path is always enabled.
        if (path != null) control.Bind(property, new Binding(path));
    }
}
