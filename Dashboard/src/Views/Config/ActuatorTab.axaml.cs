using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Dashboard.ViewModels.Config;

namespace Dashboard.Views.Config;

/// <summary>
/// Actuator Config tab. Two layouts of the same parameters, swapped by a
/// List/Table toggle:
///
/// <list type="bullet">
///   <item><b>List</b> – the single-column list (XAML).</item>
///   <item><b>Table</b> – parameters as rows, actuators as columns, one headed
///   section per group. Built in code, because the number of actuator columns
///   only becomes known at runtime, and rebuilt when the actuator count changes.</item>
/// </list>
///
/// In the table layout the enclosing window gets a minimum width that fits
/// every column.
/// </summary>
public partial class ActuatorTab : UserControl
{
    // table-layout metrics
    private const double LabelW = 150;           // parameter-name column
    private const double UnitW = 64;             // the unit annotation column
    private const double GroupInset = 11;        // left/right inset of the header row
    private const double NumericFloor = 75;      // minimum width of a numeric cell
    private const double TableChrome = 100;      // extra window width beyond the columns

    // Window floor in the list layout.
    private const double TabViewMinWidth = 480;

    private ActuatorTabViewModel? _vm;

    public ActuatorTab()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e) => UpdateWindowMinWidth();

    /// <summary>
    /// Sets the enclosing window's minimum width: wide enough for every table
    /// column in the table layout, the list floor otherwise.
    /// </summary>
    private void UpdateWindowMinWidth()
    {
        // Before the control is attached to a window (or when hosted outside a Window) there is
        // nothing to size, so this returns; OnLoaded calls it again once the TopLevel exists.
        if (TopLevel.GetTopLevel(this) is not Window window) return;

        // a numeric cell plus its 1px margins on either side
        var tableWidth = LabelW
                         + Math.Max(1, _vm?.Actuators.Count ?? 1) * (NumericFloor + 2)
                         + UnitW + TableChrome;
        // Table width example: with 6 actuators, 150 + 6 × 77 + 64 + 100 = 776 px. The count is
        // floored at 1, so a missing view-model or an empty collection still yields 150 + 77 + 164
        // = 391 px.
        window.MinWidth = _vm?.TableView == true ? tableWidth : TabViewMinWidth;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhook the previous view-model first, otherwise a replaced view-model would keep driving
        // rebuilds of this tab and keep it alive through its event lists.
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.Actuators.CollectionChanged -= OnActuatorsChanged;
        }

        _vm = DataContext as ActuatorTabViewModel;

        if (_vm != null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.Actuators.CollectionChanged += OnActuatorsChanged;
            // Only the table layout is built in code; the list layout comes from XAML bindings, so
            // a view-model arriving in list mode needs no work here.
            if (_vm.TableView) BuildTableView();
        }
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the layout toggle matters here; other property changes reach the cells through
        // their own bindings.
        if (e.PropertyName != nameof(ActuatorTabViewModel.TableView)) return;

        if (_vm!.TableView) BuildTableView();
        else TableHost.Children.Clear();
        UpdateWindowMinWidth();
    }

    private void OnActuatorsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Any add, remove, replace or reset rebuilds the whole table, since columns and every cell
        // index follow the collection order.
        if (_vm?.TableView == true) BuildTableView();   // a column per actuator
        UpdateWindowMinWidth();                          // and a wider table
    }

    // ── table-view construction ──────────────────────────────────────────

    // Parameter-to-property map for the table layout. Paths are relative to
    // each column's ActuatorVm; the optional flag path binds IsEnabled.
    private static readonly Group[] Groups =
    [
        new("Actuator Type", [
            new("Actuator type", Kind.Combo, "ActType", "ActTypesForDevice"),
        ]),
        new("Kinematics", [
            new("Part of kinematics", Kind.Check, "IsKinematic", EnabledProp: "KinematicFlagEnabled"),
            new("Middle position",    Kind.Numeric, "MiddlePos",  Unit: "mm", EnabledProp: "LinearKinTableEnabled"),
            new("Half range",         Kind.Numeric, "HalfRange",  Unit: "mm", EnabledProp: "LinearKinTableEnabled"),
            new("Crank length",       Kind.Numeric, "CrankLength", Unit: "mm", EnabledProp: "ShowRotatingKin"),
            new("Rod length",         Kind.Numeric, "RodLength",   Unit: "mm", EnabledProp: "ShowRotatingKin"),
        ]),
        new("Motor", [
            new("Motor type",            Kind.Combo,   "MotorType",       "MotorTypes",             EnabledProp: "MotorTableEnabled"),
            new("Direction",             Kind.Combo,   "Direction",       "Directions",             EnabledProp: "ShowMotor"),
            new("Encoder CPR/PPR",       Kind.Numeric, "EncoderCpr",      Unit: "pulses",             EnabledProp: "EncoderTableEnabled"),
            new("Electronic gear",       Kind.Numeric, "ElectronicGear",  Unit: "1:Ratio",            EnabledProp: "ShowMotor"),
            new("Gearbox ratio",         Kind.Numeric, "GearboxRatio",    Unit: "Ratio:1",            EnabledProp: "ShowMotor"),
            new("Socket / Slave id",     Kind.Combo,   "SelectedSocket",  "SocketOptions",          EnabledProp: "SocketCellEnabled"),
            new("Servo enable active high", Kind.Check, "ServoActiveHigh", EnabledProp: "ServoTableEnabled"),
        ]),
        new("Linear", [
            new("Lead screw length", Kind.Numeric, "LeadScrewLength", Unit: "mm", EnabledProp: "ShowLinear"),
            new("Lead screw pitch",  Kind.Numeric, "LeadScrewPitch",  Unit: "mm", EnabledProp: "ShowLinear"),
            new("Linear safety",     Kind.Numeric, "LinearSafety",    Unit: "mm", EnabledProp: "ShowLinear"),
        ]),
        new("Rotating", [
            new("Rotation range", Kind.Numeric, "RotationRange", Unit: "°",      EnabledProp: "ShowRotating"),
            new("Parkoffset",     Kind.Numeric, "ParkPosition",  Unit: "pulses", EnabledProp: "ShowRotating"),
        ]),
        new("Homing", [
            new("Homing offset",       Kind.Numeric, "HomingOffset",         Unit: "pulses", EnabledProp: "ShowHoming"),
            new("Home opposite dir.",  Kind.Check,   "HomeOppositeRotation", EnabledProp: "HomeTableEnabled"),
        ]),
        new("Belt", [
            new("Belt auto homing", Kind.Check,   "BeltAutoHoming", EnabledProp: "ShowBelt"),
            new("Belt release",     Kind.Numeric, "BeltRelease", Unit: "pulses", EnabledProp: "ShowBelt"),
        ]),
        new("PWM", [
            new("PWM channel", Kind.Combo, "PwmChannel", "PwmChannels", EnabledProp: "PwmTableEnabled"),
        ]),
        new("Shutdown / Parking", [
            new("Enable parking",        Kind.Check,   "EnableParking",    EnabledProp: "ShowShutdownParking"),
            new("Shutdown backoff",      Kind.Numeric, "ShutdownBackoff",  Unit: "pulses", EnabledProp: "ShutdownTableEnabled"),
        ]),
        new("Input Assignment", [
            new("Input slot", Kind.Combo, "SelectedInputSlot", "InputSlotOptions"),
        ]),
        new("Misc", [
            new("Actuator check", Kind.Check, "ActuatorCheck", EnabledProp: "ActuatorCheckTableEnabled"),
        ]),
    ];

    /// <summary>Builds the table: a header row, then per group a headed section
    /// with parameters as rows and actuators as columns. Called when the toggle
    /// switches to Table, on a new view-model in table layout, and when the
    /// actuator count changes.</summary>
    private void BuildTableView()
    {
        // Clear before the early return, so an empty actuator list leaves no stale columns bound
        // to removed actuators.
        TableHost.Children.Clear();
        if (_vm == null || _vm.Actuators.Count == 0) return;

        var n = _vm.Actuators.Count;
        TableHost.Children.Add(BuildHeaderRow(n));

        foreach (var group in Groups)
        {
            // Each group gets its own grid built from the same column layout as the header row, so
            // the columns line up across sections.
            var grid = NewColumns(n);
            int row = 0;
            foreach (var f in group.Fields)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                // Row header. The unit annotation lives in its own column next to
                // the values, so a group's values share one left edge and one right
                // edge.
                var hdr = new TextBlock
                {
                    Text = f.Label,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 3, 8, 3),
                };
                Grid.SetColumn(hdr, 0); Grid.SetRow(hdr, row);
                grid.Children.Add(hdr);

                // One control per actuator, bound to that column's ActuatorVm.
                for (int c = 0; c < n; c++)
                {
                    // Column 0 is the label, so actuator c sits in grid column c + 1, and the unit
                    // column is n + 1.
                    var cell = CreateCell(f, _vm.Actuators[c]);
                    Grid.SetColumn(cell, c + 1); Grid.SetRow(cell, row);
                    grid.Children.Add(cell);
                }

                // Unit, after the columns, vertically centred on the row, and from a
                // fixed column so it starts at the same x in every group.
                if (f.Unit != null)
                {
                    var u = new TextBlock
                    {
                        Text = f.Unit, Opacity = 0.7,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0, 0, 0),
                    };
                    Grid.SetColumn(u, n + 1); Grid.SetRow(u, row);
                    grid.Children.Add(u);
                }
                row++;
            }

            // The "grp" class lets styles address the section containers; the header row is not
            // wrapped and instead takes GroupInset on both sides to line up with the section
            // contents.
            TableHost.Children.Add(new HeaderedContentControl
            {
                Header = group.Name,
                Content = grid,
                Classes = { "grp" },
            });
        }
    }

    /// <summary>A column layout for the in-table grids: a fixed label column, one
    /// star column per actuator, and a fixed column for the unit after the values
    /// (equal star columns would otherwise scatter the unit across the window).</summary>
    private static Grid NewColumns(int n)
    {
        var grid = new Grid();
        // Fixed LabelW and UnitW widths are the same constants UpdateWindowMinWidth adds up, so
        // changing one here changes the window floor too.
        grid.ColumnDefinitions.Add(new ColumnDefinition(LabelW, GridUnitType.Pixel));
        for (int i = 0; i < n; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(UnitW, GridUnitType.Pixel));
        return grid;
    }

    /// <summary>One "Actuator N" per column, over the values, in the same columns
    /// as the groups below it.</summary>
    private static Grid BuildHeaderRow(int n)
    {
        var grid = NewColumns(n);
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // GroupInset offsets the header row the same amount as the content inside a group box, so
        // the "Actuator N" titles sit over their value columns.
        grid.Margin = new Thickness(GroupInset, 0, GroupInset, 4);
        for (int i = 0; i < n; i++)
        {
            var h = new TextBlock
            {
                Text = $"Actuator {i + 1}", FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            Grid.SetColumn(h, i + 1); Grid.SetRow(h, 0);
            grid.Children.Add(h);
        }
        return grid;
    }

    /// <summary>Builds the ComboBox / NumericUpDown / CheckBox for one cell, bound
    /// to that actuator's own view-model.</summary>
    private static Control CreateCell(Field f, ActuatorVm act)
    {
        Control ctrl = f.Kind switch
        {
            Kind.Combo => new ComboBox
            {
                Margin = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinWidth = 0,
            },
            Kind.Numeric => new NumericUpDown
            {
                Margin = new Thickness(1),
                FormatString = "0.###",
                ShowButtonSpinner = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                // Layout floor of the column, so the star columns share one width
                // instead of one column taking the whole table.
                MinWidth = NumericFloor,
                Classes = { "cell" },
            },
            _ => new CheckBox
            {
                Margin = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        };

        // Each cell gets its own DataContext, so every binding path in Groups resolves against
        // that column's ActuatorVm, not the tab view-model.
        ctrl.DataContext = act;

        switch (f.Kind)
        {
            case Kind.Combo:
                // Items are bound before the selection, so the selected value can match an entry
                // once the list is present.
                ctrl.Bind(ItemsControl.ItemsSourceProperty, new Avalonia.Data.Binding(f.ItemsProp));
                ctrl.Bind(SelectingItemsControl.SelectedItemProperty,
                    new Avalonia.Data.Binding(f.ValueProp) { Mode = Avalonia.Data.BindingMode.TwoWay });
                break;
            case Kind.Numeric:
                ctrl.Bind(NumericUpDown.ValueProperty,
                    new Avalonia.Data.Binding(f.ValueProp) { Mode = Avalonia.Data.BindingMode.TwoWay });
                break;
            case Kind.Check:
                ctrl.Bind(ToggleButton.IsCheckedProperty,
                    new Avalonia.Data.Binding(f.ValueProp) { Mode = Avalonia.Data.BindingMode.TwoWay });
                break;
        }

        // Without an enabled path the cell stays enabled for every actuator.
        if (f.EnabledProp != null)
            ctrl.Bind(IsEnabledProperty, new Avalonia.Data.Binding(f.EnabledProp));

        return ctrl;
    }

    private void OnEditEcParams(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext is expected to be the ActuatorVm of its list row; anything else
        // is ignored.
        if ((sender as Control)?.DataContext is not ActuatorVm actuator) return;

        // The window edits this actuator's own EtherCAT parameters.
        var win = new EtherCatParamsWindow
        {
            DataContext = actuator.EcParams,
            Title = $"EtherCAT — Actuator {actuator.Index}",
        };

        // "Copy to all actuators": a one-time overwrite of every other
        // actuator's values, not a live link. The handler walks the tab's
        // collection and skips `actuator` by reference.
        if (DataContext is ActuatorTabViewModel tab)
        {
            // The handler captures `tab` and `actuator` as they are when the window opens; the
            // loop reads tab.Actuators at click time, so actuators added later are included.
            win.CopyToAllRequested += () =>
            {
                // Only EcParams are copied; the other actuator fields shown in the table are left
                // as they are.
                foreach (var peer in tab.Actuators)
                    if (!ReferenceEquals(peer, actuator))
                        peer.EcParams.CopyFrom(actuator.EcParams);
            };
        }

        // With an owner window the editor is modal; without one it opens as a free window and the
        // tab stays usable.
        if (TopLevel.GetTopLevel(this) is Window owner)
            win.ShowDialog(owner);
        else
            win.Show();
    }

    private enum Kind { Combo, Numeric, Check }

    private sealed record Group(string Name, Field[] Fields);

    /// <summary>
    /// Field paths are strings resolved by the binding system at runtime, so a misspelled path
    /// fails only when the table is shown, not at compile time.
    /// </summary>
    private sealed record Field(
        string Label,
        Kind Kind,
        string ValueProp,                 // ActuatorVm path
        string? ItemsProp = null,         // ItemsSource path
        string? Unit = null,              // unit label, in its own column to the right
        string? EnabledProp = null);      // IsEnabled bool path
}
