using System.Net.Http;
using System.Text.Json;
using Dashboard.Config;
using Dashboard.Services;
using Dashboard.Services.RigView;
using Dashboard.ViewModels;
using Dashboard.ViewModels.Config;
using PeterO.Cbor;
using TaldaLor.RigLink;
using TaldaLor.RigLink.Geometry;
using Xunit;
using static Dashboard.Tests.NetworkTests;

namespace Dashboard.Tests;

/// <summary>Config window: reload/transmit, disk files, factory presets, the Rig tab's windows, Test, Setup and Debug tabs.</summary>
[Collection("rig")]
public class ConfigWindowTests
{
    /// <summary>
    /// Reads lock the list, because it is written while Pump polls and is also cleared under the
    /// same lock.
    /// </summary>
    static bool Logged(List<string> log, string text) { lock (log) return log.Any(l => l.Contains(text)); }

    [Fact]
    public void Reload_shows_the_rigs_values_and_a_transmit_is_read_back() => WithRigConfig(cfg =>
    {
        // These are the values the rig reports on reload, before anything is changed here.
        Assert.Equal((RigType.RotatingActuator6Dof, 140m, 150m, 6, 120m, 75m),
            (cfg.Rig.SelectedRigType.Value, cfg.Rig.L1, cfg.Rig.CorPitchUp, cfg.Actuators.Actuators.Count, cfg.Actuators.Actuators[0].CrankLength, cfg.Dynamics.LowpassSize));
        Assert.True(Pump(() => cfg.IsRigInSafePosition));
        cfg.Rig.L1 = 150; cfg.Rig.CorPitchUp = 162.5m; cfg.Actuators.Actuators[2].RodLength = 470; cfg.Dynamics.LowpassSize = 60; cfg.Setup.BrakeDelay = 7;
        // The middle step spoils L1 and BrakeDelay locally, so only a real read-back from the rig
        // can bring back 150 and 7.
        TransmitAndReload(cfg, () => { cfg.Rig.L1 = 1; cfg.Setup.BrakeDelay = 0; }, () => cfg.Rig.L1 == 150);
        Assert.Equal((162.5m, 470m, 60m, 7m),
            (cfg.Rig.CorPitchUp, cfg.Actuators.Actuators[2].RodLength, cfg.Dynamics.LowpassSize, cfg.Setup.BrakeDelay));
    });

    [Fact]
    public void Transmit_is_safe_only_with_a_connected_rig_in_PreStart()
    {
        // With no link, nothing counts as received, connected or safe.
        using (var none = new ConfigViewModel(null))
            Assert.Equal((false, false, false, "not connected"), (none.HasReceivedConfig, none.IsControllerConnected, none.IsRigInSafePosition, none.RigPositionText));
        var (_, link, _) = StartRig();
        var cfg = new ConfigViewModel(link);
        try
        {
            Assert.True(Pump(() => cfg.IsRigInSafePosition));
            Assert.Equal("Pre-Start", cfg.RigPositionText);
            link.Send(JALNERAProtocol.set_EncButton);   // start: Pre-Start -> park
            Assert.True(Pump(() => cfg.RigPositionText == "parked"));
            Assert.True(cfg.IsControllerConnected);
            // Once parked, the controller is still connected but a transmit is no longer safe.
            Assert.False(cfg.IsRigInSafePosition);
        }
        finally
        {
            // Reboot to Pre-Start and wait for it, so the next test on the shared rig starts from
            // the same state.
            link.Send(JALNERAProtocol.req_ResetDevice);
            Pump(() => cfg.IsRigInSafePosition);
            cfg.Dispose();
            link.Stop();
        }
    }

    [Fact]
    public void A_saved_disk_file_loads_back_with_the_same_values()
    {
        // A new temp folder each run, so no file from an earlier run can be loaded.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "rig.jalnera");
        using var a = new ConfigViewModel(null);
        a.Rig.SelectedRigType = RigTypes.Option(RigType.LinearActuator6Dof);
        // SetCount(4) has to come first, because Actuators[3] exists only once there are four.
        a.Rig.L3 = 333; a.Rig.CorRollUp = 12.5m; a.Actuators.SetCount(4); a.Actuators.Actuators[3].MiddlePos = 512;
        a.Dynamics.SpikeFilterSize = 9; a.Setup.TimeoutEnabled = true; a.Setup.MotorTimeout = 11; a.Collision.Boxes[1].Hx = 210; a.Wled.WledName = "desk";
        a.SaveDiskFile(path);
        using var b = new ConfigViewModel(null);
        b.LoadDiskFile(path);
        Assert.Equal((RigType.LinearActuator6Dof, 333m, 12.5m, 4, 512m, 9m, 11m, 210m, "desk"),
            (b.Rig.SelectedRigType.Value, b.Rig.L3, b.Rig.CorRollUp, b.Actuators.Actuators.Count, b.Actuators.Actuators[3].MiddlePos,
             b.Dynamics.SpikeFilterSize, b.Setup.MotorTimeout, b.Collision.Boxes[1].Hx, b.Wled.WledName));
    }

    [Fact]
    public void Every_factory_preset_ships_and_loads_its_rig_type_and_choosing_a_type_offers_it()
    {
        var types = Enum.GetValues<RigType>().Where(t => FactoryPresets.FileFor(t) != null).ToList();
        // Every rig type with a preset file is counted, so adding or removing a preset means
        // changing 23.
        Assert.Equal(23, types.Count);
        using var cfg = new ConfigViewModel(null);
        var offered = new List<RigType>();
        cfg.FactoryPresetRequested += offered.Add;
        cfg.Network.IpAddress = "127.0.0.1"; cfg.Network.DhcpEnabled = true;   // the board's own network, as shown before
        foreach (var t in types)
        {
            Assert.True(File.Exists(FactoryPresets.PathFor(t)), t.ToString());
            cfg.LoadFactory(t);
            // Corner3 rigs have 3 legs, Corner4 rigs 4, and all others 6.
            var legs = RigGeometryKind.Classify((int)t).Family switch { RigFamily.Corner3 => 3, RigFamily.Corner4 => 4, _ => 6 };
            Assert.Equal((t, legs, "127.0.0.1", true), (cfg.Rig.SelectedRigType.Value, cfg.Actuators.Actuators.Count, cfg.Network.IpAddress, cfg.Network.DhcpEnabled));
            // A zero speed or lowpass size in any preset fails here.
            Assert.DoesNotContain(0m, new[] { cfg.Dynamics.HomingSpeed, cfg.Dynamics.TransitionSpeed, cfg.Dynamics.MotionSpeed, cfg.Dynamics.LowpassSize });
        }
        Assert.Empty(offered);   // loading a file changes the type without asking
        cfg.Rig.SelectedRigType = RigTypes.Option(RigType.SFX100);
        cfg.Rig.SelectedRigType = RigTypes.Option(RigType.Custom);   // no preset for Custom
        // Only the choice of a type that has a preset raises the event.
        Assert.Equal([RigType.SFX100], offered);
    }

    [Fact]
    public void Coverage_and_3D_view_of_the_factory_rig_stand_at_rest_height_with_travel_on_every_axis()
    {
        using var cfg = new ConfigViewModel(null);
        cfg.LoadFactory(RigType.RotatingActuator6Dof);
        var g = RigGeometryBuilder.FromConfig(cfg.Rig, cfg.Actuators.Actuators);
        var axes = RigCoverage.Compute(g, RigGeometryFactory.LegLimits(g)!);
        // Every axis must move both ways from rest: Neg below zero and Pos above.
        Assert.All(axes, a => Assert.True(a.Neg < 0 && a.Pos > 0, a.Name));
        Assert.Equal(6, RigCoverage.JointSwings(g, RigGeometryFactory.LegLimits(g)!, axes).Count);

        using var server = new RigViewServer(Path.Combine(AppContext.BaseDirectory, "RigView", "web"));
        server.SetFrame(RigGeometryBuilder.FrameJson(cfg.Rig, cfg.Actuators.Actuators, null));
        server.Start();
        using var http = new HttpClient();
        Assert.Contains("frame.json", http.GetStringAsync(server.Url).Result);
        // The frame is served next to the page, so its URL is the page URL with index.html swapped
        // out.
        var frame = JsonDocument.Parse(http.GetStringAsync(server.Url.Replace("index.html", "frame.json")).Result).RootElement;
        Assert.Equal(6, frame.GetProperty("base").GetArrayLength());
        Assert.True(frame.GetProperty("restHeight").GetDouble() > 0);
    }

    [Fact]
    public void Actuators_add_up_to_eight_remove_and_copy_to_all_keeping_each_ones_port()
    {
        var acts = new ActuatorTabViewModel();
        for (int i = 0; i < 3; i++) acts.AddActuatorCommand.Execute(null);
        // Three adds end at eight, the upper limit the test name gives.
        Assert.Equal(8, acts.Actuators.Count);
        acts.RemoveActuatorCommand.Execute(null);
        acts.SelectedActuator = acts.Actuators[2];
        acts.Actuators[2].GearboxRatio = 5; acts.Actuators[2].EcParams.Fields[0].Value = 1234;
        acts.CopyToAllCommand.Execute(null);
        Assert.All(acts.Actuators, a => Assert.Equal((5m, 1234m), (a.GearboxRatio, a.EcParams.Fields[0].Value)));
        // Copy-to-all spreads the settings, but each actuator keeps its own socket, 0 to 6 after
        // the remove.
        Assert.Equal(Enumerable.Range(0, 7), acts.Actuators.Select(a => a.Socket));
    }

    [Fact]
    public void Kinematic_matrix_and_collision_cancel_restore_the_values_at_open()
    {
        var acts = new ActuatorTabViewModel();
        var a = acts.Actuators[1];
        var kin = a.KinSnapshot(); var coll = a.CollSnapshot();
        var boxes = new CollisionTabViewModel().Boxes; var box = boxes[0].Snapshot();
        a.MountAngle = 33; a.TopZ = 9; a.Reversed = true; a.CollRadius = 77; a.CollJointLimit = true; boxes[0].Cy = 5;
        a.KinRestore(kin); a.CollRestore(coll); boxes[0].Restore(box);
        // These are the values at open: 0, 0, false, radius 30, false and 0.
        Assert.Equal((0m, 0m, false, 30m, false, 0m), (a.MountAngle, a.TopZ, a.Reversed, a.CollRadius, a.CollJointLimit, boxes[0].Cy));
    }

    [Fact]
    public void Designer_solves_the_rig_and_apply_makes_it_custom_with_the_solved_legs()
    {
        using var cfg = new ConfigViewModel(null);
        cfg.LoadFactory(RigType.LinearActuator6Dof);
        var d = new RigDesignerViewModel(cfg.Rig, cfg.Actuators.Actuators);
        d.ComputeCommand.Execute(null);
        Assert.True(d.CanApply, d.StatusText);
        // Issues can be listed even when apply is allowed.
        Assert.NotEmpty(d.Issues);
        Assert.NotEmpty(d.Measures);
        var json = d.ToDesignJson();
        var e = new RigDesignerViewModel();
        Assert.True(e.LoadDesignJson(json));
        // A design loaded from JSON has to write the same JSON back.
        Assert.Equal(json, e.ToDesignJson());
        Assert.Contains("App.Vector(", d.ToFreeCadMacro());
        var applied = false;
        d.Applied += () => applied = true;
        d.ApplyCommand.Execute(null);
        Assert.True(applied);
        Assert.Equal(RigType.Custom, cfg.Rig.SelectedRigType.Value);
        Assert.Equal((d.Legs[4].BaseX, d.Legs[4].TopY), (cfg.Actuators.Actuators[4].BaseX, cfg.Actuators.Actuators[4].TopY));
    }

    [Fact]
    public void Test_tab_streams_direct_then_position_frames_to_the_rig_until_stopped()
    {
        var (_, link, log) = StartRig();
        var test = Ui(() => new TestTabViewModel(link));
        try
        {
            Assert.True(Pump(() => link.State.Connection == ConnectionState.Active));
            Ui(() => test.ToggleRunCommand.Execute(null));
            // The third byte is 00 for direct frames and 01 once PositionMode is on.
            Assert.True(Pump(() => Logged(log, "test frames:") && Logged(log, "bytes: F7 F7 00")));
            Assert.Equal("8388607", test.Channels[7].Status);
            Ui(() => test.PositionMode = true);
            Assert.True(Pump(() => Logged(log, "bytes: F7 F7 01")));
            Ui(test.Stop);
            // The pause lets frames already sent reach the log before it is cleared; then 2.5 s
            // without "test frames:" proves the stream stopped.
            Thread.Sleep(1200);
            lock (log) log.Clear();
            Assert.False(Pump(() => Logged(log, "test frames:"), 2500));
        }
        finally { link.Stop(); }
    }

    [Fact]
    public void Setup_app_options_are_saved_at_once_and_a_factory_reset_reaches_the_rig() => WithRigConfig(cfg =>
    {
        cfg.Setup.StartToTray = !cfg.Setup.StartToTray;
        // The option is stored as soon as it changes, with no Save step.
        Assert.Equal(cfg.Setup.StartToTray, SettingsStore.Load().StartToTray);
        cfg.Setup.SendCommand(JALNERAProtocol.req_FactoryResetLinear, "FactoryResetLinear");
        cfg.ReloadCommand.Execute(null);
        Assert.True(Pump(() => cfg.Rig.SelectedRigType.Value == RigType.LinearActuator6Dof));
        // Going back to the rotating factory setup keeps the rig as the other rig tests expect it.
        cfg.Setup.SendCommand(JALNERAProtocol.req_FactoryResetRotating, "FactoryResetRotating");
    });

    [Fact]
    public void Debug_tab_shows_the_controllers_decoded_log_filters_it_and_writes_the_file()
    {
        var (_, link, _) = StartRig();
        var debug = Ui(() => new DebugTabViewModel());
        try
        {
            Ui(() => ControllerLog.Instance.Activate(link));
            link.Send(JALNERAProtocol.req_ResetDevice);   // the controller logs its boot
            Assert.True(Pump(() => debug.Visible.Any(e => e.Module == "Sys" && e.Line.Contains("boot"))));
            Assert.True(debug.IsActive);
            Ui(() => debug.FindText = "reset requested");
            // Marker entries stay visible whatever the filter text.
            Assert.True(debug.Visible.Count > 0 && debug.Visible.All(e => e.IsMarker || e.Line.Contains("reset requested")));
            // The log file is written after the entry appears, so this polls.
            Assert.True(Pump(() => File.ReadAllText(ControllerLog.Instance.FilePath!).Contains("reset requested")));
        }
        finally { Ui(() => { ControllerLog.Instance.Deactivate(); debug.Dispose(); }); link.Stop(); }
    }

    [Fact]
    public void Centre_of_rotation_stored_as_integers_is_read_as_numbers()
    {
        var map = CBORObject.NewMap().Add(0x3180, 11).Add(0x31A0, 120);   // legacy three-axis CoR (X, Z) as integers
        var rig = new RigTabViewModel();
        RigConfigCbor.Read(map, rig);
        // The single legacy Z value fills both CorPitchUp and CorRollUp.
        Assert.Equal((11m, 120m, 120m), (rig.CorRollSide, rig.CorPitchUp, rig.CorRollUp));
        var file = WebConfigCbor.FromCbor(CBORObject.NewMap().Add(8, 8).Add(0x31E0, 150));   // pitch up (cor6) as an integer
        // The web file keeps the integer as a double.
        Assert.Equal(150.0, file.Rig.CorPitchUp);
    }
}
