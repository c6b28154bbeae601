/*
 * Converts a parsed FlyPT Mover preset into a MotionProfile whose motion configuration is built as
 * a JSON tree, and collects German warning texts along the way. Convert picks the rig and keeps
 * only the poses the rig lists as inputs. Each pose's six DOF panels and optional cross-mixes
 * become contributions tagged with an air/ground band, which are grouped and merged into combined
 * forces, axes and channel routes that all share one running id. A DIRECT block, if present, adds
 * a single belt axis, and the rig's per-DOF limits and gain fill the output channels and the
 * hardware master gain. GuessGameName separately derives a game name from the SOURCE block types.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Galtevex.Models;
using Galtevex.Services.Profiles;

namespace Galtevex.Services.Import;

/// <summary>Wandelt ein FlyPT-Mover-Preset in ein Profil. Achsen entstehen aus Rig-Eingängen,
/// Kanäle aus Pose-Ausgängen — Panel-Affinität ist ohne Bedeutung.</summary>
public sealed class FlyptMoverImporter
{
    /// <summary>
    /// One entry per pose panel, giving the panel prefix used in setting keys, the target channel,
    /// and the force used when the panel's label is unknown. Each default matches what MapForce
    /// returns for the gravity-including linear label or the non-position rotation label.
    /// </summary>
    private static readonly DofSpec[] Dofs =
    {
        new("Sway","Sway",0,3), new("Surge","Surge",1,7), new("Heave","Heave",2,11),
        new("Yaw","Yaw",3,14), new("Roll","Roll",4,17), new("Pitch","Pitch",5,20),
    };
    /// <summary>
    /// Every output channel that is written out, in this order. Id indexes the driven array and
    /// equals the channel number used in routes. Only Wind has a slot that differs from its id.
    /// </summary>
    private static readonly ChDef[] Channels =
    {
        new(0,"Sway",0), new(1,"Surge",1), new(2,"Heave",2), new(3,"Yaw",3),
        new(4,"Roll",4), new(5,"Pitch",5), new(6,"Belt",6), new(7,"Wind",8),
    };

    /// <summary>
    /// Warnings are returned alongside the profile rather than thrown, so a partial import still
    /// yields a usable profile.
    /// </summary>
    public sealed record ImportResult(MotionProfile Profile, List<string> Warnings);

    public ImportResult Convert(FlyptMover mover, int gameId, string profileName, bool asPreset)
    {
        var warn = new List<string>();
        // A RIG whose type contains "Rigs." wins; otherwise any RIG is taken. With no RIG at all,
        // no poses qualify and no pose axes are produced.
        var rig = mover.OfKind("RIG").FirstOrDefault(r => r.Type.Contains("Rigs.", StringComparison.Ordinal))
                  ?? mover.OfKind("RIG").FirstOrDefault();
        if (rig == null) warn.Add("Kein RIG-Block gefunden — es entstehen keine Achsen.");

        // 1) Rig-Eingänge = die Posen, die am Rig hängen.
        var poses = new List<FlyptBlock>();
        // Inputs that do not resolve to a POSE block, including unknown names, are dropped with a
        // warning.
        foreach (var n in rig?.Inputs ?? Enumerable.Empty<string>())
        {
            var b = mover.ByName(n);
            if (b != null && b.Kind.Equals("POSE", StringComparison.OrdinalIgnoreCase)) poses.Add(b);
            else warn.Add($"Rig-Eingang '{n}' ist keine Pose — übersprungen.");
        }
        if (poses.Count == 0) warn.Add("Das Rig abonniert keine Pose.");
        // Reference comparison against the accepted list, so a pose counts as connected only if
        // the rig named it.
        foreach (var p in mover.OfKind("POSE").Where(p => !poses.Contains(p)))
            warn.Add($"Pose '{p.Name}' ist nicht mit dem Rig verbunden — nicht importiert.");

        // 2) Kanal-Beiträge sammeln.
        var contribs = new List<Contribution>();
        // Each pose yields six DOF contributions plus up to two mixes, all carrying that pose's
        // band.
        foreach (var pose in poses)
            CollectPose(pose, ClassifyBand(pose, warn), contribs, warn);

        // 3) Gruppieren pro Gruppenname (Kanal im Schlüssel).
        var combined = new JsonArray();
        var axes = new JsonArray();
        var outputs = new JsonArray();
        var driven = new bool[Channels.Length];
        int axisId = 0;

        // Grouping is by key, not channel, so SwayInRoll stays a separate group from Roll even
        // though both drive channel 4.
        foreach (var grp in contribs.GroupBy(c => c.Key, StringComparer.Ordinal))
        {
            // Example: two unbanded poses both feeding Sway give two descriptors, named "Sway#1"
            // and "Sway#2".
            var descs = MergeGroup(grp.ToList());
            bool multi = descs.Count > 1;
            for (int i = 0; i < descs.Count; i++)
            {
                var d = descs[i];
                // The combined force and the axis share this id (cfId equals axisId - 1), and the
                // axis maps to exactly that one combined force.
                int cfId = axisId++;
                string axName = multi ? $"{d.Name}#{i + 1}" : d.Name;

                combined.Add(Cf(cfId, axName + "-src", new JsonArray { Inp(d.RawForce, "VALUE") }, "VALUE"));
                axes.Add(Ax(axisId - 1, axName, d.Enabled, cfId, d.Air, d.Ground));
                outputs.Add(Rt(axisId - 1, d.Channel));
                // A channel counts as driven only when at least one enabled axis routes to it;
                // this later decides the channel's "active" flag.
                if (d.Enabled) driven[d.Channel] = true;
            }
        }

        // 4) Belt aus DIRECT: Vorsignal (force-Quelle .ddlValue) → Air/Enabled.
        var direct = mover.OfKind("DIRECT").FirstOrDefault();
        if (direct != null)
        {
            // The force comes from the belt panel's label and defaults to 7 when the label is not
            // recognised; the translated DIRECT filter becomes the combine filter, while the pose
            // filters pass VALUE through.
            int force = MapForce(direct.S("panel1.ddlValue", ""), 7, out _);
            string air = FlyptFilterTranslator.Translate(direct.S("AFCActuatorFilter.txtFilterText", "VALUE"), 1, 1);
            int cfId = axisId++;
            combined.Add(Cf(cfId, "BeltMixed", new JsonArray { Inp(force, "VALUE") }, air));
            axes.Add(Ax(axisId - 1, "Belt", true, cfId, "VALUE", "VALUE"));
            outputs.Add(Rt(axisId - 1, 6));
            driven[6] = true;
            // Only counts checkbox keys 0 to 255 for the warning text; the individual channels are
            // not mapped.
            int act = Enumerable.Range(0, 256).Count(i => direct.B($"pnlValues.chkValue{i}", false));
            warn.Add($"Belt (DIRECT) vereinfacht: {act} aktive Kanäle → 1 Eingang (force {force}); " +
                     "Mehrkanal-Mix im Pilot nicht aufgelöst.");
        }

        // 5) Output-Channels.
        var outCh = new JsonArray();
        foreach (var c in Channels)
        {
            // Limits are read only for the six DOF channels; Belt and Wind always get 0. Example:
            // NUDHeaveLimit 40 gives min -40 and max 40, and the limits are active only if Heave
            // is also driven.
            double lim = rig != null && c.Id < 6 ? rig.D("NUD" + c.Name + "Limit", 0) : 0;
            bool active = lim > 0;
            outCh.Add(new JsonObject
            {
                ["id"] = c.Id, ["name"] = c.Name, ["sink"] = 0, ["slot"] = c.Slot,
                ["limits"] = Lim(active ? -lim : 0, active ? lim : 0, driven[c.Id] && active),
                ["outputFilter"] = "VALUE", ["active"] = driven[c.Id],
            });
        }

        // Any OUTPUT block whose type contains OVRMC switches OpenXR on.
        bool openXr = mover.OfKind("OUTPUT").Any(o => o.Type.Contains("OVRMC", StringComparison.Ordinal));
        if (openXr) warn.Add("OVRMC-Output erkannt → OpenXrEnabled gesetzt (Sink-Filter im Pilot nicht übernommen).");

        // The same gain feeds the notes (formatted by Num) and the master gain below. Example: 2.5
        // rounds to even, giving 2, and 0.3 rounds to 0, which the clamp raises to 1.
        double gain = rig?.D("NUDGain", 1) ?? 1.0;
        var motionConfig = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["combinedForces"] = combined,
            ["axes"] = axes,
            ["outputChannels"] = outCh,
            ["outputs"] = outputs,
            ["transition"] = new JsonObject { ["airGroundSeconds"] = 2.0, ["guardSeconds"] = 1.0, ["lostRecenterSeconds"] = 4.0 },
            ["manual"] = new JsonObject { ["directFilter"] = "EMALP(VALUE;100)", ["forceRange"] = 50.0, ["directTransRange"] = 180.0, ["directRotRange"] = 30.0 },
        };

        var profile = new MotionProfile
        {
            GameId = gameId,
            Name = profileName,
            Notes = $"Importiert aus FlyPT Mover (Version {mover.Version}, Rig '{rig?.Name}', " +
                    "NUDGain " + Num(gain) + "). Geometrie/Transport/Viewer nicht übernommen.",
            IsPreset = asPreset,
            IsReadOnly = asPreset,
            OpenXrEnabled = openXr,
            Gui = BuildGui(),
            MotionConfig = motionConfig,
            // Nur die Verstärkung stammt aus FlyPT; Achsen/Limits/Extension bleiben unkonfiguriert.
            Hardware = new HardwareConfig { MasterGain = Math.Clamp((int)Math.Round(gain), 1, 10) },
        };
        return new ImportResult(profile, warn);
    }

    /// <summary>Leitet den Spielnamen aus dem ersten echten SOURCE-Block ab.</summary>
    public static string GuessGameName(FlyptMover mover)
    {
        // Blocks are visited in the order OfKind returns them, and calculated or joystick sources
        // are skipped.
        foreach (var src in mover.OfKind("SOURCE"))
        {
            string type = src.Type;
            if (type.Contains("Calculated", StringComparison.Ordinal) || type.Contains("Joystick", StringComparison.Ordinal)) continue;
            // Takes the text after the last dot, or the whole type if there is no dot. Example: a
            // type ending in ".FS2020" yields "MSFS2020".
            string name = MapSourceToken(type.Substring(type.LastIndexOf('.') + 1));
            if (name.Length > 0) return name;
        }
        return "";
    }

    /// <summary>
    /// Tokens that are not listed pass through unchanged, so an empty result only occurs when the
    /// type ends with a dot.
    /// </summary>
    private static string MapSourceToken(string token) => token switch
    {
        "DCS" => "DCS",
        "FS2020" or "P3D" => "MSFS2020",
        "FS2024" or "MSFS2024" => "MSFS2024",
        "XPlane" or "XPlane11" or "XPlane12" => "Xplane",
        _ => token,
    };

    // ---------- Helfer ----------

    private enum Band { Air, Ground, Always }
    private sealed record DofSpec(string Key, string Panel, int Channel, int DefaultForce);
    private sealed record ChDef(int Id, string Name, int Slot);
    private sealed record Contribution(string Key, int Channel, int RawForce, Band Band, string Filter, bool Enabled);
    private sealed record AxisDesc(string Name, int Channel, int RawForce, bool Enabled, string Air, string Ground);

    /// <summary>
    /// Looks only at the names of the pose's inputs: a trailing AIR or GROUND, ignoring case and
    /// trailing spaces, sets the band. A pose with neither suffix applies in both air and ground.
    /// </summary>
    private static Band ClassifyBand(FlyptBlock pose, List<string> warn)
    {
        bool air = pose.Inputs.Any(s => s.TrimEnd().EndsWith("AIR", StringComparison.OrdinalIgnoreCase));
        bool gnd = pose.Inputs.Any(s => s.TrimEnd().EndsWith("GROUND", StringComparison.OrdinalIgnoreCase));
        if (air && gnd) { warn.Add($"Pose '{pose.Name}' mischt AIR+GROUND-Quellen → als AIR behandelt."); return Band.Air; }
        if (air) return Band.Air;
        if (gnd) return Band.Ground;
        return Band.Always;
    }

    /// <summary>
    /// Output gain 0 marks a contribution as disabled, but it is still emitted, so its axis exists
    /// in the profile with enabled set to false.
    /// </summary>
    private static void CollectPose(FlyptBlock p, Band band, List<Contribution> outList, List<string> warn)
    {
        foreach (var d in Dofs)
        {
            string filter = p.S($"pnl{d.Panel}.afc{d.Panel}Filter.txtFilterText", "VALUE");
            double ingain = p.D($"pnl{d.Panel}.nud{d.Panel}InGain", 1);
            double outgain = p.D($"pnl{d.Panel}.nud{d.Panel}OutGain", 1);
            string sel = p.S($"pnl{d.Panel}.ddl{d.Panel}Value", "");
            // An empty label silently uses the default; only a non-empty unrecognised label
            // produces a warning.
            int force = MapForce(sel, d.DefaultForce, out bool known);
            if (!known && sel.Length > 0) warn.Add($"Pose '{p.Name}': unbekanntes Eingangs-Label '{sel}' ({d.Key}) → Default {d.DefaultForce}.");
            outList.Add(new Contribution(d.Key, d.Channel, force, band, FlyptFilterTranslator.Translate(filter, ingain, outgain), outgain != 0));
        }
        // The mixes reuse the Sway or Surge source label but are routed to the Roll (4) or Pitch
        // (5) channel, with their own filter and only an output gain.
        if (p.B("pnlRoll.chkMixSwayInRoll", false))
        {
            double g = p.D("pnlRoll.nudSwayInRollOutGain", 1);
            int force = MapForce(p.S("pnlSway.ddlSwayValue", ""), 3, out _);
            outList.Add(new Contribution("SwayInRoll", 4, force, band, FlyptFilterTranslator.Translate(p.S("pnlRoll.afcSwayInRollFilter.txtFilterText", "VALUE"), 1, g), g != 0));
        }
        if (p.B("pnlPitch.chkMixSurgeInPitch", false))
        {
            double g = p.D("pnlPitch.nudSurgeInPitchOutGain", 1);
            int force = MapForce(p.S("pnlSurge.ddlSurgeValue", ""), 7, out _);
            outList.Add(new Contribution("SurgeInPitch", 5, force, band, FlyptFilterTranslator.Translate(p.S("pnlPitch.afcSurgeInPitchFilter.txtFilterText", "VALUE"), 1, g), g != 0));
        }
    }

    /// <summary>Teilt eine Gruppe in Achsen auf: Always allein → 1 Achse; AIR+GROUND mit
    /// gleicher Quelle → 1 Achse mit bedingtem Filter; sonst je Beitrag eine Achse.</summary>
    private static List<AxisDesc> MergeGroup(List<Contribution> g)
    {
        // Groups from GroupBy are never empty, so g[0] is safe, and every member shares the same
        // key and channel.
        var air = g.Where(c => c.Band == Band.Air).ToList();
        var gnd = g.Where(c => c.Band == Band.Ground).ToList();
        var always = g.Where(c => c.Band == Band.Always).ToList();
        string name = g[0].Key;
        int ch = g[0].Channel;

        if (always.Count == 1 && air.Count == 0 && gnd.Count == 0)
        {
            var a = always[0];
            return new() { new AxisDesc(name, ch, a.RawForce, a.Enabled, a.Filter, a.Filter) };
        }
        // Merging needs no unbanded entry, at most one air and one ground entry, and the same
        // force when both exist. The missing band gets "GAIN(VALUE;0)", which silences the axis in
        // that state. Example: Air with force 3 and Ground with force 1 fail this check and become
        // two axes.
        if (always.Count == 0 && air.Count <= 1 && gnd.Count <= 1 &&
            (air.Count == 0 || gnd.Count == 0 || air[0].RawForce == gnd[0].RawForce))
        {
            var a = air.FirstOrDefault();
            var ground = gnd.FirstOrDefault();
            return new()
            {
                new AxisDesc(name, ch,
                    a?.RawForce ?? ground!.RawForce,
                    a?.Enabled == true || (ground?.Enabled ?? false),
                    a?.Filter ?? "GAIN(VALUE;0)",
                    ground?.Filter ?? "GAIN(VALUE;0)"),
            };
        }
        // Mischfall: Always läuft in beiden Bändern, zusätzliche Quellen je Band.
        return g.Select(c => new AxisDesc(name, ch, c.RawForce, c.Enabled,
            c.Band == Band.Ground ? "GAIN(VALUE;0)" : c.Filter,
            c.Band == Band.Air ? "GAIN(VALUE;0)" : c.Filter)).ToList();
    }

    /// <summary>FlyPT-Eingangs-Label → Force-ID.</summary>
    private static int MapForce(string label, int def, out bool known)
    {
        known = true;
        // Matching uses case-insensitive substrings, checked in order, so a label containing both
        // "lateral" and "yaw" maps as lateral.
        string l = (label ?? "").ToLowerInvariant();
        // For linear labels, gravity beats acceleration. Example: "Lateral acceleration with
        // gravity" gives 3, "lateral acc" gives 2, and plain "lateral" gives 1.
        bool grav = l.Contains("gravity") || l.Contains("with g");
        if (l.Contains("lateral")) return grav ? 3 : (l.Contains("acc") ? 2 : 1);
        if (l.Contains("longitudinal")) return grav ? 7 : (l.Contains("acc") ? 6 : 5);
        if (l.Contains("vertical")) return grav ? 11 : (l.Contains("acc") ? 10 : 9);
        // Rotations split only on "position"; anything else, including velocity labels, takes the
        // higher id.
        if (l.Contains("yaw")) return l.Contains("position") ? 13 : 14;
        if (l.Contains("roll")) return l.Contains("position") ? 16 : 17;
        if (l.Contains("pitch")) return l.Contains("position") ? 19 : 20;
        if (l.Contains("speed")) return 34;
        // Only reached when no keyword matched; the caller decides whether to warn.
        known = false;
        return def;
    }

    /// <summary>
    /// Invariant culture with up to three decimals, so 1.23456 becomes "1.235" on any system
    /// locale.
    /// </summary>
    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static JsonObject Lim(double min, double max, bool active) =>
        new() { ["min"] = min, ["max"] = max, ["active"] = active };
    private static JsonObject Inp(int rawForce, string filter) =>
        new() { ["rawForce"] = rawForce, ["inputFilter"] = filter };
    private static JsonObject Cf(int id, string name, JsonArray inputs, string combine) =>
        new() { ["id"] = id, ["name"] = name, ["inputs"] = inputs, ["combineFilter"] = combine };
    /// <summary>
    /// The mapping list always holds exactly one combined-force id here.
    /// </summary>
    private static JsonObject Ax(int id, string name, bool enabled, int cfId, string air, string ground) =>
        new()
        {
            ["id"] = id, ["name"] = name, ["enabled"] = enabled,
            ["mapping"] = new JsonArray { (JsonNode)cfId },
            ["poseFilter"] = new JsonObject { ["air"] = air, ["ground"] = ground },
        };
    private static JsonObject Rt(int axis, int channel) => new() { ["axis"] = axis, ["channel"] = channel };

    /// <summary>
    /// Only the tags are set, marking the profile as a FlyPT import; all other GUI settings keep
    /// their defaults.
    /// </summary>
    private static ProfileGuiSettings BuildGui() => new()
    {
        Tags = { "imported", "flypt" },
    };
}
