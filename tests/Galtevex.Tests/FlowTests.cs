using Galtevex.Interop;
using Galtevex.Services;
using Galtevex.ViewModels;
using Xunit;

namespace Galtevex.Tests;

/// <summary>Flow+, source panel, stats and filter safety through the main view model.</summary>
[Collection("core")]
public sealed class FlowTests
{
    private static readonly MotionCoreClient Core = new();

    /// <summary>An editable copy of the preset, a square wave of ±5 on vertical_accel_g (→ Heave), the Flow tab shown.</summary>
    private static async Task<FlowPlusViewModel> FlowWithWave(MainWindowViewModel vm)
    {
        vm.CopyCommand.Execute(null);
        // Force 11 is vertical_accel_g, which feeds Heave.
        var row = vm.Generator!.Rows.First(r => r.Force == 11);
        row.Wave = 3; row.Amplitude = 5; row.PeriodSec = 0.2; row.Enabled = true;
        vm.Generator.IsActive = true;
        vm.WorkTabIndex = 2;
        // Waits for a live value, so the measurements below have samples.
        await MotionUi.Until(() => vm.FlowPlus!.Sources.Any(s => s.Input.RawForce == 11 && s.Live != 0));
        return vm.FlowPlus!;
    }

    [Fact]
    public Task Flow_measure_and_limit_helpers_reach_profile_and_core() => MotionUi.Run(async vm =>
    {
        var f = await FlowWithWave(vm);
        Assert.True(f.CanEdit);
        var src = f.Sources.First(s => s.Input.RawForce == 11);
        f.SelectCommand.Execute(src);
        await MotionUi.Until(() => f.MeasText == "-5 … 5");
        Assert.Equal("-5 … 5", f.MeasText);
        Assert.StartsWith("±5", f.MeasP99Text);
        f.ApplyMeasMaxCommand.Execute(null);
        // The crop is set to the measured range.
        Assert.Equal((-5.0, 5.0), FilterValues.Crop(src.Input.InputFilter));

        var heave = f.Rigs.First(r => r.Index == 2);
        f.SelectCommand.Execute(heave);
        f.ApplySpeedLimitCommand.Execute(null);
        Assert.True(heave.OutSpeed.Value > 800);   // the ±5 square's 10 mm steps (filters aren't applied by the stand-in)
        // Finds the copied profile by its id anywhere under the library's profiles folder.
        string Saved() => File.ReadAllText(Directory.GetFiles(Path.Combine(MotionUi.Home, "config/TaldaLor/library/profiles"), vm.SelectedProfileItem!.Profile.Id + ".json", SearchOption.AllDirectories).Single());
        // the editor saves and applies after two quiet 250 ms ticks
        await MotionUi.Until(() => Core.GetConfigJson().Contains(vm.Editor!.Channels[2].OutputFilter) && Saved().Contains(src.Input.InputFilter));
        var cfg = Core.GetConfigJson();
        Assert.Contains(src.Input.InputFilter, cfg);
        Assert.Contains(vm.Editor!.Channels[2].OutputFilter, cfg);
        Assert.Contains(src.Input.InputFilter, Saved());
    });

    [Fact]
    public Task Flow_adds_and_removes_inputs_and_slots() => MotionUi.Run(async vm =>
    {
        var f = await FlowWithWave(vm);
        f.SelectCommand.Execute(f.Sources.First(s => s.Input.RawForce == 11));
        f.PickerOpen = true;
        f.AddPickedCommand.Execute(f.PickerItems.First(p => p.Id == 10));
        Assert.Contains(f.Sources, s => s.Input.RawForce == 10);
        // The first press only arms; the second removes.
        f.RemoveSelectedInputCommand.Execute(null);   // armed
        Assert.Contains(f.Sources, s => s.Input.RawForce == 10);
        f.RemoveSelectedInputCommand.Execute(null);
        Assert.DoesNotContain(f.Sources, s => s.Input.RawForce == 10);

        int n = vm.Editor!.Channels.Count;
        f.AddSlotCommand.Execute(null);
        Assert.Equal(n + 1, vm.Editor.Channels.Count);
        // The core's config takes the new slot only after the editor applies it.
        await MotionUi.Until(() => System.Text.Json.Nodes.JsonNode.Parse(Core.GetConfigJson())!["outputChannels"]!.AsArray().Count == n + 1);
        Assert.Equal(n + 1, System.Text.Json.Nodes.JsonNode.Parse(Core.GetConfigJson())!["outputChannels"]!.AsArray().Count);
        f.RemoveSlotCommand.Execute(null);
        Assert.Equal(n, vm.Editor.Channels.Count);
    });

    [Fact]
    public Task Source_panel_shows_live_forces_and_recording_stops_at_the_licence_gate() => MotionUi.Run(async vm =>
    {
        await FlowWithWave(vm);
        var src = vm.ForceEditor!;
        // Also waits for the rate text to leave its placeholder.
        await MotionUi.Until(() => src.Groups.SelectMany(g => g.Items).Any(i => i.Name == "Vertical acceleration with gravity" && i.Value != 0) && src.UpdateRateText != "–");
        Assert.Contains(src.OtherSources, c => c.Name == "JGS Racing");
        Assert.Contains(src.Groups.SelectMany(g => g.Items), i => i.Name == "Vertical acceleration with gravity" && i.Value != 0);
        Assert.Equal("500 Hz", src.UpdateRateText);
        src.ToggleFavoriteCommand.Execute(null);
        // A favourite moves to the top, below a header row at index 0.
        Assert.True(vm.GameItems[1] is { IsFavorite: true, Name: "JGS Flight" } && vm.GameItems[0].IsHeader);
        Assert.False(src.CanRecord);
        var path = Path.Combine(MotionUi.Home, "free.m4srec");
        // On FREE, recording is refused without creating the file.
        src.StartRecord(path);
        Assert.False(src.IsRecording || File.Exists(path));
        // Toggles the favourite back off.
        src.ToggleFavoriteCommand.Execute(null);
    });

    [Fact]
    public Task Stats_cards_follow_the_core_report() => MotionUi.Run(async vm =>
    {
        var f = await FlowWithWave(vm);
        using var stats = f.CreateStats();
        await MotionUi.Until(() => stats.HasData);
        var heave = stats.Channels.Single(c => c.Name == "Heave");
        Assert.True(stats.HasData);
        Assert.Contains("Generator", stats.SourceName);
        Assert.NotEqual("—", stats.RateText);
        Assert.Equal(stats.Channels.Count, stats.Limiter.Count);
        Assert.Contains(stats.Energy, e => e.Name == "Heave");
        Assert.NotNull(heave.Limit);
    });

    [Fact]
    public Task Safety_level_is_planned_then_applied_to_profile_and_core() => MotionUi.Run(async vm =>
    {
        vm.CopyCommand.Execute(null);
        var ed = vm.Editor!;
        var plan = ed.BuildSafetyPlan(HardnessLevel.Comfort);
        Assert.True(plan.ChangeCount > 0);
        ed.ApplySafetyLevel(HardnessLevel.Comfort);
        Assert.Equal(SafetyPlanKind.AlreadyTarget, ed.BuildSafetyPlan(HardnessLevel.Comfort).Kind);
        await MotionUi.Until(() => Core.GetConfigJson().Contains(ed.Channels[0].OutputFilter));   // saved and applied after two quiet 250 ms ticks
        Assert.Contains(ed.Channels[0].OutputFilter, Core.GetConfigJson());
    });

    [Fact]
    public Task Untested_game_hint_comes_once_and_dismissal_is_remembered() => MotionUi.Run(async vm =>
    {
        // Reset, so the hint can fire in this run.
        vm.AppSettings.UntestedSourceHintDismissed = false;
        var hints = new List<string>();
        vm.UntestedSourceSelected += hints.Add;
        var generic = vm.Games.First(g => g.Name == "JGS Generic");
        vm.SelectedGame = generic;
        vm.SelectedGame = vm.Games.First();
        // Selecting the same game again after another one raises no second hint.
        vm.SelectedGame = generic;
        Assert.Equal(["JGS Generic"], hints);
        vm.DismissUntestedSourceHint();
        Assert.True(vm.AppSettings.UntestedSourceHintDismissed);
        // Keeps the lambda async, matching the delegate MotionUi.Run takes.
        await Task.CompletedTask;
    });
    [Fact]
    public void Stats_columns_count_window_values_clips_and_crossings()
    {
        var s = new TelemetrySeries("Heave", 2, true, "#ffffff");
        s.T.AddRange([0, 1, 2, 3, 4, 9]);
        s.V.AddRange([-1, 1, -1, 1, 3, 50]);
        s.C.AddRange([0, 1, 3, 2, 0, 1]);
        // Window 0..4 holds -1, 1, -1, 1, 3: min -1, max 3, mean 3 / 5 = 0.6. The sample at T = 9
        // lies outside.
        var st = SeriesStat.From(s, new StatColumns(), 0, 4);
        Assert.Equal(("-1.00", "3.00", "0.60"), (st.Value1, st.Value2, st.Value3));
        Assert.Equal("3.00", st.Value11);                          // peak
        // C values 1 and 3 count as crop clips and 3 and 2 as speed clips, giving 2, 2 and 0.
        Assert.Equal(("2", "2", "0"), (st.Value21, st.Value22, st.Value23));   // crop, speed, accel clips
        // Clips on three samples in a row. The signs flip three times, from -1 to 1 and back.
        Assert.Equal(("3", "3"), (st.Value27, st.Value29));      // clip streak, zero crossings
        // Each step changes by 2 in 1 s.
        Assert.Equal("2.00", st.Value15);                          // |velocity| max
        // A window with no samples shows "–".
        Assert.Equal("–", SeriesStat.From(s, new StatColumns(), 5, 8).Value1);
    }
}
