/*
 * Converts profiles from an older XML format into a MotionProfile whose MotionConfig is a JSON
 * tree of combined forces, axes, output channels and routes. ReadXml deserializes the profile
 * list, and Convert turns one profile at a time. Convert walks Specs to build one combined force,
 * one axis and one route per entry, then adds a belt entry. Along the way it records which of the
 * eight output channels get an enabled axis and which crop each main axis carries. Crops are
 * stripped from the pose filters and written into the channel output filters instead.
 */
using System.Xml.Serialization;
using System.Text.Json.Nodes;
using Galtevex.Models;

namespace Galtevex.Services.Import;

/// <summary>
/// Altformulärets profil → MotionJson + GUI.
/// </summary>
public sealed class OldProfileImporter
{
    /// <summary>
    /// Used both as the belt's id, right after the eleven Specs entries (ids 0–10), and as the raw
    /// force for the belt heave input, the same raw force Heave uses.
    /// </summary>
    private const int BeltN = 11;

    // Platt ingångs-cropp per råaxel (absorption) / neutralt.
    private const string InCapTrans = "CROP(GAIN(VALUE;1);-120;120)";
    /// <summary>
    /// These feed DefaultInputFilter, and the Out constants feed ChannelOutFilter, where Convert
    /// may replace their crop bounds.
    /// </summary>
    private const string InCapRot = "CROP(GAIN(VALUE;1);-30;30)";
    private const string InNeutral = "GAIN(VALUE;1)";
    private const string OutTrans = "ACCLIMIT(SPEEDLIMIT(CROP(VALUE;-180;180);800);49050)";
    private const string OutRot = "ACCLIMIT(SPEEDLIMIT(CROP(VALUE;-30;30);160);6000)";

    /// <summary>
    /// The position in this array is the old game index, so its 18 entries match the 0–17 range
    /// checked in OldGameName.
    /// </summary>
    private static readonly string[] OldGames =
    {
        "XPlane", "DCS", "MSFS2020", "AssettoCorsa", "RaceRoom",
        "DirtRally2", "Condor2", "F1_2023_2024", "Nolimits2", "Automobilista2",
        "iRacing", "WRC", "BeamNG", "LFS", "rFactor2",
        "MSFS2024", "AssettoCorsaEvo", "ETS2_AMTS"
    };

    /// <summary>
    /// Any index outside 0–17, for example -1 or 18, yields an empty string instead of throwing.
    /// </summary>
    public static string OldGameName(int oldIndex) =>
        oldIndex is >= 0 and < 18 ? OldGames[oldIndex] : "";

    /// <summary>
    /// Channel is an index into the used and chCrop arrays. ChannelMain marks the entry whose crop
    /// defines that channel's crop. AirOnly makes the ground pose reuse the air DOF.
    /// </summary>
    private sealed record AxSpec(string Name, string OldName,
        Func<OldColl, OldDof> Pick, int RawForce, int Channel, bool ChannelMain,
        bool AirOnly = false);

    /// <summary>
    /// Id indexes used and chCrop, while Slot is written to the JSON, so Wind is id 7 but slot 8.
    /// LimitDof is the lower-case key into the rig limits.
    /// </summary>
    private sealed record ChDef(int Id, string Name, int Slot, string LimitDof);

    /// <summary>
    /// An entry's position i becomes the id of its combined force, axis and route. The mixed
    /// entries share channels 4 and 5 with Roll and Pitch but never set their crop.
    /// </summary>
    private static readonly AxSpec[] Specs =
    {
        new("Sway", "sway", c => c.sway, 3, 0, true),
        new("Surge", "surge", c => c.surge, 7, 1, true),
        new("Heave", "heave", c => c.heave, 11, 2, true),
        new("Yaw", "yaw", c => c.yaw, 14, 3, true),
        new("Roll", "roll", c => c.roll, 17, 4, true),
        new("Pitch", "pitch", c => c.pitch, 20, 5, true),
        new("SwayInRoll", "swayinroll", c => c.swayinroll, 3, 4, false),
        new("SurgeInPitch", "surgeinpitch", c => c.surgeinpitch, 7, 5, false),
        new("BankInRoll", "bankinroll", c => c.bankinroll, 16, 4, false),
        new("PitchPosition", "pitchposition", c => c.pitchposition, 19, 5, false),
        new("Wind", "wind", c => c.wind, 34, 7, true, true),
    };

    private static readonly ChDef[] Channels =
    {
        new(0, "Sway", 0, "sway"),
        new(1, "Surge", 1, "surge"),
        new(2, "Heave", 2, "heave"),
        new(3, "Yaw", 3, "yaw"),
        new(4, "Roll", 4, "roll"),
        new(5, "Pitch", 5, "pitch"),
        new(6, "Belt", 6, "belt"),
        new(7, "Wind", 8, "wind"),
    };

    /// <summary>
    /// If Deserialize returns null, an empty list is returned. Errors from opening the file or
    /// reading the XML propagate to the caller.
    /// </summary>
    public static IReadOnlyList<OldProfile> ReadXml(string xmlPath)
    {
        var ser = new XmlSerializer(typeof(OldList));
        using var fs = File.OpenRead(xmlPath);
        var list = (OldList?)ser.Deserialize(fs);
        return list?.Profiles ?? new List<OldProfile>();
    }

    public MotionProfile Convert(OldProfile old, int gameId, bool asPreset)
    {
        var limits = ByName(old.rigLimits);

        var combined = new JsonArray();
        var axes = new JsonArray();
        var routes = new JsonArray();
        // Both arrays are indexed by channel id 0–7.
        var used = new bool[8];
        var chCrop = new (double Min, double Max)?[8];

        foreach (var (s, i) in Specs.Select((s, i) => (s, i)))
        {
            var dofA = s.Pick(old.airProfile);
            // Wind exists only in the air profile, so its ground pose uses the air DOF.
            var dofG = s.AirOnly ? dofA : s.Pick(old.groundProfile);
            bool airOn = dofA?.enabled == true;
            bool gndOn = dofG?.enabled == true;
            // A missing or disabled DOF gives a zero-gain pose, which silences that axis in that
            // state.
            string outA = airOn ? FilterScaler.ScaleFor(old, dofA!) : "GAIN(VALUE;0)";
            string outG = gndOn ? FilterScaler.ScaleFor(old, dofG!) : "GAIN(VALUE;0)";

            // The crop moves to the channel output filter, so it is removed here to keep it from
            // applying twice.
            outA = StripCrop(outA);
            outG = StripCrop(outG);

            combined.Add(Cf(i, s.Name + "-src", new JsonArray(
                Inp(s.RawForce, DefaultInputFilter(s.RawForce))), "VALUE"));
            axes.Add(Ax(i, s.Name, airOn || gndOn, i, outA, outG));
            routes.Add(Rt(i, s.Channel));
            // A channel counts as used if any axis routed to it is enabled in air or on ground.
            if (airOn || gndOn) used[s.Channel] = true;

            if (s.ChannelMain)
                chCrop[s.Channel] = CropOf(old, dofA) ?? CropOf(old, dofG);
        }

        // Belt: delprofiler inuti airProfile
        var belt = old.airProfile.belt;
        bool beltOn = belt?.enabled == true;
        // Raw forces 7, 11, 17 and 20 are the surge, heave, roll and pitch inputs. A missing or
        // blank sub-profile passes its input through as VALUE.
        var beltIn = new JsonArray(
            Inp(7, PartFilter(old, old.airProfile.beltsurge)),
            Inp(BeltN, PartFilter(old, old.airProfile.beltheave)),
            Inp(17, PartFilter(old, old.airProfile.beltroll)),
            Inp(20, PartFilter(old, old.airProfile.beltpitch)));
        string beltScale = belt != null ? FilterScaler.ScaleFor(old, belt) : "VALUE";
        combined.Add(Cf(BeltN, "BeltMixed", beltIn, beltScale));
        axes.Add(Ax(BeltN, "Belt", beltOn, BeltN, "VALUE", "VALUE"));
        routes.Add(Rt(BeltN, 6));
        if (beltOn) used[6] = true;

        var channels = new JsonArray();
        foreach (var c in Channels)
        {
            bool isUsed = used[c.Id];
            // With no matching limit, lim stays null and the channel gets 0/0 limits.
            limits.TryGetValue(c.LimitDof, out var lim);
            string cf = ChannelOutFilter(c.Id);
            // Only channels 0–5 get a crop, so Belt and Wind keep VALUE even though Wind also
            // records a crop.
            if (c.Id <= 5 && chCrop[c.Id] is { } crop)
                cf = FilterValues.SetCrop(cf, crop.Min, crop.Max);
            channels.Add(new JsonObject
            {
                ["id"] = c.Id,
                ["name"] = c.Name,
                ["sink"] = 0,
                ["slot"] = c.Slot,
                ["limits"] = Lim(lim?.Min ?? 0, lim?.Max ?? 0, false),
                ["outputFilter"] = cf,
                ["active"] = isUsed
            });
        }

        var motionJson = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["combinedForces"] = combined,
            ["axes"] = axes,
            ["outputChannels"] = channels,
            ["outputs"] = routes,
            ["transition"] = new JsonObject
            {
                ["airGroundSeconds"] = 2.0,
                ["guardSeconds"] = 1.0,
                ["lostRecenterSeconds"] = 4.0
            },
            ["manual"] = new JsonObject
            {
                ["directFilter"] = "EMALP(VALUE;100)",
                ["forceRange"] = 50.0,
                ["directTransRange"] = 180.0,
                ["directRotRange"] = 30.0
            }
        };

        // MasterGain rounds gain/10 to even and clamps to 1–10: 45 gives 4.5, then 4; 75 gives 8;
        // 0 gives 1; 250 gives 10.
        return new MotionProfile
        {
            GameId = gameId,
            Name = old.profilename,
            Notes = $"Importiert aus Alt-Format (rig {old.rig}, game {old.game}).",
            IsPreset = asPreset,
            IsReadOnly = asPreset,
            Gui = BuildGui(),
            MotionConfig = motionJson,
            Hardware = new HardwareConfig
            {
                MasterGain = Math.Clamp((int)Math.Round(old.jalnera_gain / 10.0), 1, 10),
                Emalp = old.jalnera_emalpfilter,
                SpikeStrength = old.jalnera_spikestrength,
                SpikeWindow = old.jalnera_spikewindow,
                SpikeSmooth = old.jalnera_spikesmooth,
                BeltRetreat = old.jalnera_beltretreat
            }
        };
    }

    /// <summary>
    /// A null DOF or a blank filter string gives pass-through VALUE. Unlike the axis loop, the
    /// enabled flag is not checked.
    /// </summary>
    private static string PartFilter(OldProfile p, OldDof? d) =>
        d == null || string.IsNullOrWhiteSpace(d.filterstring) ? "VALUE" : FilterScaler.ScaleFor(p, d);

    /// <summary>
    /// Entries with empty names are dropped. Names that differ only in case collapse to the first
    /// one.
    /// </summary>
    private static Dictionary<string, OldMinMax> ByName(OldLimits lim) =>
        lim.DOFMinMax.Where(m => !string.IsNullOrEmpty(m.AxisName))
            .GroupBy(m => m.AxisName.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First());

    /// <summary>
    /// Raw forces 3, 7 and 11 get the translation cap and 14, 17 and 20 the rotation cap. Others,
    /// such as 16, 19 and 34, stay neutral.
    /// </summary>
    private static string DefaultInputFilter(int rawForce) => rawForce switch
    {
        3 or 7 or 11 => InCapTrans,
        14 or 17 or 20 => InCapRot,
        _ => InNeutral
    };

    private static string ChannelOutFilter(int channelId) => channelId switch
    {
        >= 0 and <= 2 => OutTrans,
        >= 3 and <= 5 => OutRot,
        _ => "VALUE"
    };

    /// <summary>
    /// Returns null when there is no filter string, so the caller can fall back to the other DOF.
    /// </summary>
    private static (double Min, double Max)? CropOf(OldProfile p, OldDof? d)
    {
        if (d == null || string.IsNullOrWhiteSpace(d.filterstring))
            return null;
        return FilterValues.Crop(FilterScaler.ScaleFor(p, d));
    }

    /// <summary>
    /// Filters that FilterDsl cannot parse are returned unchanged.
    /// </summary>
    private static string StripCrop(string filter) =>
        FilterDsl.Parse(filter) != null ? FilterValues.SetCrop(filter, null, null) : filter;

    private static JsonObject Lim(double min, double max, bool active) => new()
    { ["min"] = min, ["max"] = max, ["active"] = active };

    private static JsonObject Inp(int rawForce, string filter) => new()
    { ["rawForce"] = rawForce, ["inputFilter"] = filter };

    private static JsonObject Cf(int id, string name, JsonArray inputs, string combine) => new()
    { ["id"] = id, ["name"] = name, ["inputs"] = inputs, ["combineFilter"] = combine };

    /// <summary>
    /// Each axis maps to exactly one combined force, whose id equals the axis id in Convert.
    /// </summary>
    private static JsonObject Ax(int id, string name, bool enabled, int cfId, string air, string ground) => new()
    { ["id"] = id, ["name"] = name, ["enabled"] = enabled, ["mapping"] = new JsonArray(cfId), ["poseFilter"] = new JsonObject { ["air"] = air, ["ground"] = ground } };

    private static JsonObject Rt(int axis, int channel) => new()
    { ["axis"] = axis, ["channel"] = channel };

    private static ProfileGuiSettings BuildGui() => new()
    {
        Tags = { "imported" }
    };
}

/// <summary>
/// The XML root element, with profiles nested as System items inside a Galtevex element.
/// </summary>
[XmlRoot("ListofGaltevex")]
public sealed class OldList
{
    [XmlArray("Galtevex")]
    [XmlArrayItem("System")]
    public List<OldProfile> Profiles { get; set; } = new();
}
