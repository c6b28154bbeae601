/*
 * Turns a MotionProfile into a self-describing JsonObject for sharing, and rebuilds a profile from
 * one, using defaults for any missing key. Server identity lives in the profile's Extra["share"]
 * entry: FromPayload writes it, ApplyUpdate carries it over, and SourceServerId and SourceRev read
 * it. The Derive helpers compute listing metadata from tags or from a MotionConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galtevex.Models;

namespace Galtevex.Services.Community
{
    /// <summary>
    /// Converts between a local <see cref="MotionProfile"/> (which also embeds the
    /// simulator's MotionConfig) and the shareable <c>payload</c> JSON stored by the
    /// community server.
    ///
    /// payload.motionConfig is the profile's MotionConfig verbatim; the hardware
    /// configuration and the GUI tuning (input limits, curve factors, tags) come
    /// along as sibling keys.
    /// </summary>
    public static class SharedProfilePayload
    {
        public const string Format = "jalnera-shared-profile";
        public const int PayloadVersion = 1;

        /// <summary>
        /// Lowercase, because DeriveCategory lowers each tag before comparing.
        /// </summary>
        public static readonly string[] Categories =
            { "racing", "flight", "other" };

        /// <summary>
        /// Web defaults write camelCase names and read names case-insensitively, for HardwareConfig
        /// in both directions.
        /// </summary>
        static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

        // profile → payload.

        public static JsonObject ToPayload(MotionProfile p)
        {
            // A null tag becomes a JSON null element, and FromPayload drops such entries on the
            // way back.
            var tuning = new JsonObject
            {
                ["inputLimits"] = new JsonObject
                {
                    ["accel"] = p.Gui.InputLimits.Accel,
                    ["velocity"] = p.Gui.InputLimits.Velocity,
                    ["angle"] = p.Gui.InputLimits.Angle,
                    ["rate"] = p.Gui.InputLimits.Rate,
                },
                ["tuningCurveFactor"] = p.Gui.TuningCurveFactor,
                ["washoutCurveFactor"] = p.Gui.WashoutCurveFactor,
                ["tags"] = new JsonArray(
                    p.Gui.Tags.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()),
            };

            // MotionConfig is deep-cloned because a JsonNode can have only one parent; attaching
            // the profile's own node would throw, and edits to the payload would reach the
            // profile.
            var payload = new JsonObject
            {
                ["format"] = Format,
                ["payloadVersion"] = PayloadVersion,
                ["profileSchemaVersion"] = p.SchemaVersion,
                ["name"] = p.Name,
                ["notes"] = p.Notes,
                ["openXrEnabled"] = p.OpenXrEnabled,
                ["tuning"] = tuning,
                ["motionConfig"] = p.MotionConfig.DeepClone(),
            };
            if (p.Hardware != null)
                payload["hardware"] = JsonSerializer.SerializeToNode(p.Hardware, Web);
            return payload;
        }

        // payload → profile.

        /// <param name="gameId">Local profile slot to apply onto.</param>
        /// <param name="serverId">Server profile id, when the profile came from the server.</param>
        public static MotionProfile FromPayload(JsonObject payload, int gameId,
            int? serverId = null, int rev = 0)
        {
            // An absent or JSON-null key falls back to a default, e.g. no "name" gives "Imported
            // profile". A present value of the wrong JSON type makes GetValue throw. Imported
            // profiles are never presets or read-only.
            var p = new MotionProfile
            {
                GameId = gameId,
                SchemaVersion = payload["profileSchemaVersion"]?.GetValue<int>() ?? 1,
                Name = payload["name"]?.GetValue<string>() ?? "Imported profile",
                Notes = payload["notes"]?.GetValue<string>() ?? "",
                OpenXrEnabled = payload["openXrEnabled"]?.GetValue<bool>() ?? false,
                IsPreset = false,
                IsReadOnly = false,
            };

            // Cloned so the returned profile shares no nodes with the caller's payload; without
            // this key the new profile keeps its own MotionConfig.
            if (payload["motionConfig"] is JsonObject mc)
                p.MotionConfig = (JsonObject)mc.DeepClone();

            if (payload["hardware"] is JsonObject hw)
                p.Hardware = JsonSerializer.Deserialize<HardwareConfig>(hw, Web);

            if (payload["tuning"] is JsonObject tuning)
            {
                if (tuning["inputLimits"] is JsonObject limits)
                {
                    // A missing limit keeps the value from a fresh MotionProfile, so a partial
                    // tuning block is merged onto defaults.
                    p.Gui.InputLimits.Accel = limits["accel"]?.GetValue<double>() ?? p.Gui.InputLimits.Accel;
                    p.Gui.InputLimits.Velocity = limits["velocity"]?.GetValue<double>() ?? p.Gui.InputLimits.Velocity;
                    p.Gui.InputLimits.Angle = limits["angle"]?.GetValue<double>() ?? p.Gui.InputLimits.Angle;
                    p.Gui.InputLimits.Rate = limits["rate"]?.GetValue<double>() ?? p.Gui.InputLimits.Rate;
                }
                p.Gui.TuningCurveFactor = tuning["tuningCurveFactor"]?.GetValue<double>() ?? p.Gui.TuningCurveFactor;
                p.Gui.WashoutCurveFactor = tuning["washoutCurveFactor"]?.GetValue<double>() ?? p.Gui.WashoutCurveFactor;
                // Null elements and empty strings are dropped, so ["racing", null, ""] yields
                // ["racing"].
                if (tuning["tags"] is JsonArray tags)
                    p.Gui.Tags = tags.Where(t => t != null).Select(t => t!.GetValue<string>())
                        .Where(s => !string.IsNullOrEmpty(s)).ToList();
            }

            // Only a profile with a server id gets a share entry, and rev is stored even when it
            // is 0.
            if (serverId.HasValue)
            {
                var share = new JsonObject { ["serverId"] = serverId.Value, ["rev"] = rev };
                // Extra holds JsonElement values, so the object is serialized and parsed into an
                // element.
                p.Extra["share"] = JsonSerializer.Deserialize<JsonElement>(share.ToJsonString());
            }
            return p;
        }

        /// <summary>
        /// Replace the mutable parts of an existing local profile (MotionConfig,
        /// hardware, openXr, tuning, notes) from a fresher revision of the same
        /// shared profile, keeping the local name and slot.
        /// </summary>
        public static void ApplyUpdate(MotionProfile target, JsonObject payload, int rev)
        {
            // Builds a scratch profile and passes the target's own server id, so the new share
            // entry keeps that id with the new rev. A target without a server id gets no new entry
            // and keeps any old one.
            var tmp = FromPayload(payload, target.GameId, SourceServerId(target), rev);
            target.MotionConfig = tmp.MotionConfig;
            target.Hardware = tmp.Hardware;
            target.OpenXrEnabled = tmp.OpenXrEnabled;
            target.Notes = tmp.Notes;
            target.SchemaVersion = tmp.SchemaVersion;
            // InputLimits and Tags are taken by reference from the scratch profile. Name, GameId
            // and the preset and read-only flags stay untouched.
            target.Gui.InputLimits = tmp.Gui.InputLimits;
            target.Gui.TuningCurveFactor = tmp.Gui.TuningCurveFactor;
            target.Gui.WashoutCurveFactor = tmp.Gui.WashoutCurveFactor;
            target.Gui.Tags = tmp.Gui.Tags;
            if (tmp.Extra.TryGetValue("share", out var share))
                target.Extra["share"] = share;
            target.ModifiedUtc = DateTime.UtcNow;
        }

        public static int? SourceServerId(MotionProfile p) => ShareInt(p, "serverId");
        public static int SourceRev(MotionProfile p) => ShareInt(p, "rev") ?? 0;

        static int? ShareInt(MotionProfile p, string key)
        {
            // Returns null unless Extra["share"] is a JSON object holding a numeric key; GetInt32
            // still throws for a number such as 1.5.
            if (p.Extra.TryGetValue("share", out var el) && el.ValueKind == JsonValueKind.Object &&
                el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number)
                return v.GetInt32();
            return null;
        }

        /// <summary>Category from the profile's tags, first match wins.</summary>
        public static string DeriveCategory(MotionProfile p)
        {
            // Matching ignores case and skips null tags, so ["VR", "Flight"] gives "flight". With
            // no match, or no tags, the result is "other".
            foreach (var t in p.Gui.Tags)
            {
                var lower = t?.ToLowerInvariant();
                if (lower != null && Categories.Contains(lower))
                    return lower;
            }
            return "other";
        }

        public static int DeriveDofCount(JsonObject motionConfig)
        {
            // outputChannels wins whenever it is an array, even an empty one: {outputChannels: [],
            // axes: [a, b]} gives 0.
            if (motionConfig["outputChannels"] is JsonArray oc) return oc.Count;
            if (motionConfig["axes"] is JsonArray ax) return ax.Count;
            return 0;
        }

        /// <summary>
        /// Union of numeric rawForce ids across MotionConfig.combinedForces inputs.
        /// </summary>
        public static List<int> DeriveForcesUsed(JsonObject motionConfig)
        {
            // SortedSet removes duplicates and orders the ids, so inputs 5, 2, 5 give [2, 5].
            var ids = new SortedSet<int>();
            if (motionConfig["combinedForces"] is JsonArray forces)
                foreach (var f in forces)
                {
                    if (f?["inputs"] is not JsonArray inputs) continue;
                    foreach (var inp in inputs)
                    {
                        var raw = inp?["rawForce"];
                        // Input values that don't read as an int, such as strings, are skipped
                        // rather than failing.
                        if (raw is JsonValue jv && jv.TryGetValue<int>(out var v))
                            ids.Add(v);
                    }
                }
            return ids.ToList();
        }
    }
}
