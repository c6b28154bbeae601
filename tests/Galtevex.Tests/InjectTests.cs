using Avalonia;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Galtevex.Interop;
using Galtevex.Localization;
using Galtevex.Services;
using Galtevex.ViewModels;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Galtevex.Tests.MotionUi))]

namespace Galtevex.Tests;

/// <summary>The Inject tab's jobs through the main view model as the program's start builds it.</summary>
[Collection("core")]
public sealed class InjectTests
{
    private static readonly MotionCoreClient Core = new();

    /// <summary>
    /// Room for 42 raw forces; id 40 is on_ground.
    /// </summary>
    private static double Raw(int id) { var b = new double[42]; Core.GetRawForces(b); return b[id]; }
    private static double Channel(int i) { var b = new double[8]; Core.GetChannelValues(b); return b[i]; }

    [Fact]
    public Task Manual_sliders_and_direct_mode_drive_the_core_and_the_actuals_follow() => MotionUi.Run(async vm =>
    {
        var m = vm.Manual!;
        m.IsActive = true;
        var slider = m.Sliders.First(s => s.Index == 3);
        slider.Value = 12;
        // Waits for both the slider's feedback and the core channel.
        await MotionUi.Until(() => slider.Actual == 12 && Channel(0) == 12);
        Assert.Equal(12, Raw(3));
        Assert.Equal(12, slider.Actual);
        Assert.Equal(12, Channel(0));   // lateral_accel_g → Sway in the preset

        m.IsDirect = true;
        m.DirectSliders[2].Value = 40;
        await MotionUi.Until(() => m.DirectSliders[2].Actual == 40);
        Assert.Equal(40, Channel(2));
        Assert.Equal(40, m.DirectSliders[2].Actual);
        // An unclosed parenthesis makes the filter invalid.
        m.DirectFilter = "EMALP(VALUE";
        Assert.False(m.FilterValid);

        m.ResetAllCommand.Execute(null);
        await MotionUi.Until(() => Channel(2) == 0);
        Assert.Equal(0, Channel(2));
        m.IsActive = false;
        // Switching manual off stops the core's output.
        Assert.False(Core.IsOutputActive());
    });

    [Fact]
    public Task Generator_wave_reaches_the_flow_graph_and_switches_manual_off() => MotionUi.Run(async vm =>
    {
        vm.Manual!.IsActive = true;
        var g = vm.Generator!;
        var row = g.Rows.First(r => r.Force == 11);   // vertical_accel_g → Heave
        row.Wave = 3; row.Amplitude = 5; row.PeriodSec = 0.2; row.Enabled = true;
        g.IsActive = true;
        // Starting the generator switches manual mode off.
        Assert.False(vm.Manual.IsActive);
        vm.WorkTabIndex = 2;   // Flow
        var seen = new HashSet<double>();
        // "|| true" records the channel on every poll, even when Add finds a duplicate. Rounding
        // to 3 places lets both peaks match exactly.
        await MotionUi.Until(() => (seen.Add(Math.Round(Channel(2), 3)) || true) && seen.IsSupersetOf([5.0, -5.0])
            && vm.FlowPlus!.Sources.Any(s => s.Input.RawForce == 11 && Math.Abs(s.Live) == 5));
        Assert.Contains(5.0, seen);
        Assert.Contains(-5.0, seen);
        Assert.Contains(vm.FlowPlus!.Sources, s => s.Input.RawForce == 11 && Math.Abs(s.Live) == 5);
        // The generator rows are kept in the app settings.
        Assert.Contains(vm.AppSettings.Generator.Forces, f => f.Force == 11 && f.Enabled && f.Amplitude == 5);
        g.IsActive = false;
        // After stopping, the force drops back to 0.
        await MotionUi.Until(() => Raw(11) == 0);
        Assert.Equal(0, Raw(11));
    });

    [Fact]
    public Task Playback_loads_a_recording_but_stops_at_the_licence_gate() => MotionUi.Run(async vm =>
    {
        var path = Path.Combine(MotionUi.Home, "run.m4srec");
        vm.Generator!.Rows.First(r => r.Force == 3).Amplitude = 2;
        vm.Generator.Rows.First(r => r.Force == 3).Enabled = true;
        vm.Generator.IsActive = true;
        using (var w = new RecordingWriter(Core, 0.01))
        {
            w.Start(path);
            await Task.Delay(400);
            // One poll after 400 ms collects what was sampled so far.
            w.Poll();
            w.Stop();
        }
        vm.Generator.IsActive = false;
        var p = vm.Playback!;
        p.LoadFile(path);
        Assert.True(p.TotalSec > 0.2);
        Assert.True(Core.GetPlaybackInfo().Loaded);
        p.IsActive = true;
        await MotionUi.Until(() => !p.IsActive);     // the licence poll (~1 s) switches PRO features off on FREE
        Assert.False(p.IsActive);
        Assert.False(vm.CanUsePremium);
    });

    [Fact]
    public Task Telemetry_window_traces_the_channels_and_exports_csv() => MotionUi.Run(async vm =>
    {
        var row = vm.Generator!.Rows.First(r => r.Force == 11);
        row.Wave = 3; row.Amplitude = 5; row.PeriodSec = 0.2; row.Enabled = true;
        vm.Generator.IsActive = true;
        var win = new Views.TelemetryWindow(vm.AppSettings);
        win.Show();
        var t = (TelemetryViewModel)win.DataContext!;
        var heave = t.ChannelSeries.Single(s => s.Name.Contains("Heave"));
        await MotionUi.Until(() => heave.V.Contains(5.0) && heave.V.Contains(-5.0));
        Assert.True(heave.Selected);
        Assert.Contains(5.0, heave.V);
        var csv = Path.Combine(MotionUi.Home, "telemetry.csv");
        t.WriteCsv(csv);
        var lines = File.ReadAllLines(csv);
        // The header is "time" followed by the selected series' names, separated by ';'.
        Assert.Equal("time;" + string.Join(';', t.AllSeries.Where(s => s.Selected).Select(s => s.Name)), lines[0]);
        // Values are written with three decimals.
        Assert.Contains(lines.Skip(1), l => l.Split(';').Contains("-5.000"));
        win.Close();
    });

    [Fact]
    public Task SpikeLab_and_latency_stop_at_the_licence_gate() => MotionUi.Run(async vm =>
    {
        vm.WorkTabIndex = 1;
        vm.InjectTabIndex = 3;   // SpikeLab shown
        var lab = new Avalonia.Controls.Window { Content = new Views.SpikeLabView { DataContext = vm.SpikeLab } };
        lab.Show();
        var on = lab.GetVisualDescendants().OfType<Avalonia.Controls.ToggleSwitch>().Single();
        on.IsChecked = true;     // the view's switch turns the lab on
        Assert.Equal((true, Localizer.Instance["Spike_StatusActive"]), (vm.SpikeLab!.IsActive, vm.SpikeLab.StatusText));
        await MotionUi.Until(() => !vm.SpikeLab.IsActive);   // the licence poll switches it off again
        Assert.Equal((false, false, Localizer.Instance["Spike_StatusInactive"]), (vm.SpikeLab.IsActive, on.IsChecked, vm.SpikeLab.StatusText));
        lab.Close();
        // Latency is locked on FREE as well, and the core's IMU connect answers false.
        Assert.False(vm.CanUseLatency);
        Assert.False(Core.ImuConnect());
        // the latency view and the IMU calibration wizard still build and open
        var win = new Avalonia.Controls.Window { Content = new Views.LatencyView { DataContext = vm.Latency } };
        win.Show();
        var cal = new Views.ImuCalibrationWindow { DataContext = vm.Latency!.CreateCalibrationViewModel() };
        cal.Show();
        // Gives the windows time to lay out before closing.
        await Task.Delay(300);
        cal.Close();
        win.Close();
    });

    [Fact]
    public Task SpikeLab_view_leaves_the_profile_limits_alone() => MotionUi.Run(async vm =>
    {
        vm.CopyCommand.Execute(null);
        var before = vm.Editor!.Channels.Select(c => c.OutputFilter).ToList();
        vm.WorkTabIndex = 1;
        vm.InjectTabIndex = 3;
        var win = new Avalonia.Controls.Window { Content = new Views.SpikeLabView { DataContext = vm.SpikeLab } };
        win.Show();
        win.UpdateLayout();
        Assert.Equal(before, vm.Editor.Channels.Select(c => c.OutputFilter));   // no slider range clamps a limit
        win.Close();
    });

    [Fact]
    public Task Recording_round_trips_and_a_slice_starts_at_zero() => MotionUi.Run(async vm =>
    {
        var row = vm.Generator!.Rows.First(r => r.Force == 3);
        row.Wave = 2; row.Amplitude = 4; row.PeriodSec = 0.5; row.Enabled = true;
        vm.Generator.IsActive = true;
        var path = Path.Combine(MotionUi.Home, "rt.m4srec");
        // Not disposed with using; Stop ends the file.
        var w = new RecordingWriter(Core, 0.01);
        w.Start(path);
        for (int i = 0; i < 5; i++) { await Task.Delay(100); w.Poll(); }
        w.Stop();
        var rec = RecordingReader.Read(path);
        Assert.Equal((int)w.SampleCount, rec.SampleCount);
        Assert.Equal("Generator", rec.SourceName);
        // Only forces whose mask bit is set are stored, in ascending id order. With bits 0, 3 and
        // 11 set, force 3 is column 1.
        int col = Enumerable.Range(0, 64).Where(b => (rec.ForceMask >> b & 1) != 0).ToList().IndexOf(3);
        // Forces are stored sample by sample, ForceCount values each.
        var lat = Enumerable.Range(0, rec.SampleCount).Select(i => rec.Forces[i * rec.ForceCount + col]).ToList();
        Assert.True(lat.Max() > 2 && lat.Min() < -2);
        // Times must increase strictly.
        Assert.True(rec.Times.Zip(rec.Times.Skip(1)).All(p => p.Second > p.First));

        var part = Path.Combine(MotionUi.Home, "part.m4srec");
        // The slice starts at the first sample at or after 0.1 s, is rebased to time 0, and spans
        // at most 0.2 s.
        int n = RecordingWriter.SaveSlice(part, rec, 0.3, 0.1);
        var slice = RecordingReader.Read(part);
        Assert.Equal(n, slice.SampleCount);
        Assert.Equal(0, slice.Times[0]);
        Assert.InRange(slice.TotalSec, 0.15, 0.2);
        Assert.Equal(rec.Forces.Skip(Array.FindIndex(rec.Times, t => t >= 0.1) * rec.ForceCount).Take(rec.ForceCount), slice.Forces.Take(rec.ForceCount));
    });

    [Fact]
    public Task Generator_sends_phase_and_leaves_disabled_rows_silent() => MotionUi.Run(async vm =>
    {
        var g = vm.Generator!;
        var on = g.Rows.First(r => r.Force == 3);
        // A 180° phase starts the square in its negative half, at -3.
        on.Wave = 3; on.Amplitude = 3; on.PeriodSec = 1; on.PhaseDeg = 180; on.Enabled = true;
        var off = g.Rows.First(r => r.Force == 7);
        off.Amplitude = 9; off.Enabled = false;
        // Sets raw force 40 to 1.
        g.OnGround = true;
        g.IsActive = true;
        await MotionUi.Until(() => Raw(40) == 1);   // the generator's config has arrived
        Assert.Equal(-3, Raw(3));    // a square wave starts its second half at 180°
        Assert.Equal(0, Raw(7));
        Assert.Equal(1, Raw(40));    // on_ground
    });
}

/// <summary>Runs a test on the headless UI thread with a fresh main view model over a library in a temp folder.</summary>
internal static class MotionUi
{
    /// <summary>The program's own App (its theme templates the views' controls); headless, it opens no main window.</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// One folder per process id, so concurrent test runs don't share a library.
    /// </summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "galtevex-tests-" + Environment.ProcessId);
    /// <summary>
    /// The static initializer runs Start once, setting the variables before the session or any view
    /// model exists.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = Start();

    private static HeadlessUnitTestSession Start()
    {
        // ApplicationData / LocalApplicationData; GetFolderPath answers "" for a folder that doesn't exist
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, "data")).FullName);
        // Removed at process exit. Errors are ignored so exit is never blocked.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Home, true); } catch { } };
        return HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MotionUi).Assembly);
    }

    /// <summary>
    /// Runs on the headless UI thread. Shutdown runs even when the test fails, and 0 is only the
    /// value Dispatch needs back.
    /// </summary>
    public static Task Run(Func<MainWindowViewModel, Task> test) => Session.Dispatch(async () =>
    {
        var vm = new MainWindowViewModel();
        try { await test(vm); }
        finally { vm.Shutdown(); }
        return 0;
    }, CancellationToken.None);

    /// <summary>Polls on the UI thread until the condition holds, up to a few seconds (no fixed delays).</summary>
    public static async Task<bool> Until(Func<bool> cond)
    {
        // Times out after 6 s, polling every 50 ms. It returns false instead of throwing, so tests
        // repeat the check as an assert afterwards.
        for (var end = DateTime.UtcNow.AddSeconds(6); !cond(); await Task.Delay(50))
            if (DateTime.UtcNow > end) return false;
        return true;
    }
}
