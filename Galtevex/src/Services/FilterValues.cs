using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galtevex.Services;

// Reads and edits stage parameters of a filter chain through the FilterDsl
// parse tree. Unparsable text degrades to the fallback rather than crashing.
public static class FilterValues
{
    // Invariant culture, up to six decimals.
    private static string Fmt(double v) =>
        v.ToString("0.######", CultureInfo.InvariantCulture);

    // First `stage` node's param[idx] as double, else fallback.
    public static double Param(string filter, string stage, int idx = 0, double fallback = 1.0)
    {
        // Only the first matching stage is read; duplicates further out are ignored.
        FilterStage node = FilterDsl.Parse(filter)?
            .FirstOrDefault(s => s.Name.Equals(stage, StringComparison.OrdinalIgnoreCase));
        // A negative idx is not guarded and would throw here.
        if (node == null || idx >= node.Params.Count) return fallback;
        return double.TryParse(node.Params[idx], NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d) ? d : fallback;
    }

    /// <summary>
    /// An unparsable filter reports false rather than throwing.
    /// </summary>
    public static bool Has(string filter, string stage)
        => FilterDsl.Parse(filter)?.Any(s =>
            s.Name.Equals(stage, StringComparison.OrdinalIgnoreCase)) == true;

    // CROP(min;max) -> (min, max); null when absent or unparsable.
    public static (double Min, double Max)? Crop(string filter)
    {
        var node = FilterDsl.Parse(filter)?.FirstOrDefault(
            s => s.Name.Equals("CROP", StringComparison.OrdinalIgnoreCase));
        if (node == null || node.Params.Count < 2) return null;
        // Both bounds must parse, otherwise the whole pair is null.
        return double.TryParse(node.Params[0], NumberStyles.Float,
                   CultureInfo.InvariantCulture, out var a) &&
               double.TryParse(node.Params[1], NumberStyles.Float,
                   CultureInfo.InvariantCulture, out var b)
            ? (a, b)
            : null;
    }

    // BITSCALE(range) -> range; null when absent or unparsable.
    public static double? BitScale(string filter)
    {
        var node = FilterDsl.Parse(filter)?.FirstOrDefault(
            s => s.Name.Equals("BITSCALE", StringComparison.OrdinalIgnoreCase));
        if (node == null || node.Params.Count < 1) return null;
        return double.TryParse(node.Params[0], NumberStyles.Float,
            CultureInfo.InvariantCulture, out var r) ? r : null;
    }

    // --- canonical stage order used by InsertOrdered; unknown stages go last ---
    private static readonly Dictionary<string, int> Order =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["GAIN"] = 0, ["SPIKELP"] = 1, ["EMAHP"] = 2, ["EMALP"] = 3,
            ["CROP"] = 4, ["SPEEDLIMIT"] = 5, ["ACCLIMIT"] = 6, ["ACCGLIMIT"] = 7,
            ["BRAKECROP"] = 8, ["SOFTCROP"] = 9,
        };

    // Set one positional parameter of the first matching stage, padding with
    // zeros; a missing stage stays missing. Other parameters of that stage survive.
    public static string SetParam(string filter, string stage, int idx, double value)
    {
        // An unparsable filter is treated as having no stages, so the result is plain VALUE and
        // the original text is lost.
        var stages = FilterDsl.Parse(filter) ?? new List<FilterStage>();
        var node = stages.FirstOrDefault(
            s => s.Name.Equals(stage, StringComparison.OrdinalIgnoreCase));
        if (node != null)
        {
            while (node.Params.Count <= idx) node.Params.Add(Fmt(0));
            node.Params[idx] = Fmt(value);
        }
        return FilterDsl.Serialize(stages);
    }

    // Sets the first BITSCALE parameter.
    public static string SetBitScale(string filter, double range) =>
        SetParam(filter, "BITSCALE", 0, range);

    // Multi-parameter stage present: (re)inserted at its canonical position
    // with the given parameters, overriding any existing instance; not present removes it.
    public static string SetMulti(string filter, string stage, bool present,
                                  params double[] pars)
    {
        var stages = FilterDsl.Parse(filter) ?? new List<FilterStage>();
        // Removes every instance of the stage, not only the first, before re-inserting one.
        stages.RemoveAll(s => s.Name.Equals(stage, StringComparison.OrdinalIgnoreCase));
        if (present)
            InsertOrdered(stages, new FilterStage(stage.ToUpperInvariant(),
                pars.Select(Fmt).ToList()));
        return FilterDsl.Serialize(stages);
    }

    // Single-parameter stage present; null removes it.
    public static string SetScalar(string filter, string stage, double? value) =>
        SetMulti(filter, stage, value.HasValue, value ?? 0.0);

    // Symmetric cap = max absolute excursion over the effective limits.
    public static double SymCap(double min, double max) =>
        Math.Ceiling(Math.Max(Math.Abs(min), Math.Abs(max)));

    // CROP(min;max) present: (re)inserted at its canonical place; null-pair
    // removes it.
    public static string SetCrop(string filter, double? min, double? max)
    {
        var stages = FilterDsl.Parse(filter) ?? new List<FilterStage>();
        stages.RemoveAll(s => s.Name.Equals("CROP", StringComparison.OrdinalIgnoreCase));
        // Only a complete pair inserts a stage; one null bound removes CROP entirely.
        if (min.HasValue && max.HasValue)
            InsertOrdered(stages, new FilterStage("CROP",
                new List<string> { Fmt(min.Value), Fmt(max.Value) }));
        return FilterDsl.Serialize(stages);
    }

    // Replace the first parameter of every matching stage; insert one at its
    // canonical place when none exists.
    public static string SetAll(string filter, string stage, double value)
    {
        var stages = FilterDsl.Parse(filter) ?? new List<FilterStage>();
        bool found = false;
        foreach (var node in stages)
            if (node.Name.Equals(stage, StringComparison.OrdinalIgnoreCase))
            {
                // A parameterless stage gets the value appended; other stages and extra parameters
                // stay unchanged.
                if (node.Params.Count == 0) node.Params.Add(Fmt(value));
                else node.Params[0] = Fmt(value);
                found = true;
            }
        if (!found)
            InsertOrdered(stages,
                new FilterStage(stage.ToUpperInvariant(), new List<string> { Fmt(value) }));
        return FilterDsl.Serialize(stages);
    }

    private static void InsertOrdered(List<FilterStage> stages, FilterStage st)
    {
        // Unknown stages rank 99 and go to the end.
        int rank = Order.GetValueOrDefault(st.Name, 99);
        int i = 0;
        while (i < stages.Count && Order.GetValueOrDefault(stages[i].Name, 99) <= rank) i++;
        stages.Insert(i, st);
    }
}
