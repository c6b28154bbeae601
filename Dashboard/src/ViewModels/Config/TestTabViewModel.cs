/*
 * Streams the eight test channel values to the rig link about thirty times a second while
 * IsRunning is true, since the timer is started and stopped purely from that flag. Each tick
 * rounds the slider values and builds either a position frame scaled by the two ranges or a direct
 * frame, then sends it. Streaming turns itself off when there is no active link or a send fails.
 * Channel labels are rebuilt whenever the mode, or in position mode either range, changes.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using TaldaLor.RigLink;
using Dashboard.Config;
using Dashboard.Services;

namespace Dashboard.ViewModels.Config;

/// <summary>One motion channel row; neutral Value is 0x7FFFFF.</summary>
public partial class TestChannelVm : ObservableObject
{
    public int Index { get; }
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private double _value = 0x7FFFFF;
    [ObservableProperty] private string _status = "";

    public TestChannelVm(int index) => Index = index;
}

/// <summary>Rig test mode: eight live sliders streaming while the link is
/// active. Mode is swap-exclusive (position OR direct).</summary>
public partial class TestTabViewModel : ObservableObject
{
    private readonly IRigLink? _link;
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// With no link, the first tick finds _link null and switches IsRunning back off.
    /// </summary>
    public TestTabViewModel() : this(null) { }

    /// <summary>
    /// Both label sets hold eight names, so UpdateNames relies on TestFrames.Channels being no more
    /// than eight.
    /// </summary>
    public TestChannelVm[] Channels { get; } =
        Enumerable.Range(0, TestFrames.Channels).Select(i => new TestChannelVm(i)).ToArray();

    [ObservableProperty] private bool _isRunning;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirectMode))] private bool _positionMode;
    public bool IsDirectMode => !PositionMode;
    [ObservableProperty] private decimal _rangeTranslation = 180m;
    [ObservableProperty] private decimal _rangeRotation = 30m;
    [ObservableProperty] private string _rigStatus = "";

    public TestTabViewModel(IRigLink? link)
    {
        _link = link;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) }; // ~30 Hz
        _timer.Tick += (_, _) => Tick();
        UpdateNames();
    }

    /// <summary>
    /// Every path that clears IsRunning, including Tick and Stop, halts the timer here.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        if (value)
            _timer.Start();
        else
            _timer.Stop();
    }

    partial void OnPositionModeChanged(bool value) => UpdateNames();

    /// <summary>
    /// Direct labels do not show ranges, so they need no refresh in direct mode.
    /// </summary>
    partial void OnRangeTranslationChanged(decimal value)
    {
        if (PositionMode)
            UpdateNames();
    }

    partial void OnRangeRotationChanged(decimal value)
    {
        if (PositionMode)
            UpdateNames();
    }

    private void UpdateNames()
    {
        var names = PositionMode ? PositionNames() : DirectNames;
        for (var i = 0; i < TestFrames.Channels; i++)
            Channels[i].Name = names[i];
    }

    private string[] PositionNames()
    {
        // With RangeTranslation 180 this yields "±180 mm", shown under Sway, Surge and Heave.
        var tr = $"±{RangeTranslation} mm";
        var rot = $"±{RangeRotation}°";
        return new[] { "Sway\n" + tr, "Surge\n" + tr, "Heave\n" + tr,
                       "Yaw\n" + rot, "Roll\n" + rot, "Pitch\n" + rot, "Belt", "Wind" };
    }

    [RelayCommand] private void ToggleRun() => IsRunning = !IsRunning;
    [RelayCommand] private void Center(TestChannelVm? ch) { if (ch != null) ch.Value = 0x7FFFFF; }

    private void Tick()
    {
        // A link that drops mid-stream ends the run instead of ticking uselessly.
        if (_link is null || _link.State.Connection != ConnectionState.Active)
        {
            IsRunning = false;
            return;
        }
        // Slider doubles are rounded to the nearest integer before framing, so the frame and the
        // Status readout use the same numbers.
        var values = Channels.Select(c => (int)Math.Round(c.Value)).ToArray();
        var bytes = PositionMode
            ? TestFrames.BuildFloat(values, RangeTranslation, RangeRotation)
            : TestFrames.BuildDirect(values);
        if (!_link.Send(bytes))
        {
            DebugLog.Instance.Write("[config] test: senden fehlgeschlagen — Streaming gestoppt");
            IsRunning = false;
            return; // no misleading "running" readout
        }
        // Status is written only after a successful send, so it reflects values actually sent.
        for (var i = 0; i < TestFrames.Channels; i++)
            Channels[i].Status = values[i].ToString();
    }

    /// <summary>Stop streaming (called when the tab is left).</summary>
    public void Stop() => IsRunning = false;

    private static readonly string[] DirectNames =
        { "Actuator 1", "Actuator 2", "Actuator 3", "Actuator 4", "Actuator 5", "Actuator 6", "Actuator 7", "Actuator 8" };
}
