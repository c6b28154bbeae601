/*
 * Maps integer rig type codes to display names and builds a selection list from them. The value -1
 * stands for no rig and is never in the table.
 */
using System.Collections.Generic;
using System.Linq;

namespace Galtevex.Models;

public readonly record struct RigTypeOption(int Code, string Display)
{
    public override string ToString() => Display;
}

/// <summary>Known rig type codes and their display names.</summary>
public static class RigTypeNames
{
    public const int Unknown = -1;

    /// <summary>
    /// Codes are sparse: 0 to 18, then 24 and 99, for 21 entries in all.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [0] = "6dof Rotating Actuator",
        [1] = "6dof Linear Actuator",
        [2] = "SFX 100",
        [3] = "SFX 150",
        [4] = "PT100 4 Act",
        [5] = "PT100 4 Act TL",
        [6] = "PT100 4 Act TL SR",
        [7] = "PT100 4 Act TL TL SR",
        [8] = "PT150 4 Act",
        [9] = "PT150 4 Act TL",
        [10] = "PT150 4 Act TL SR",
        [11] = "PT150 4 Act TL TL SR",
        [12] = "SFX 150 3 Act 2 front 1 back",
        [13] = "SFX 150 3 Act 2 back 1 front",
        [14] = "TaldaLor MK3",
        [15] = "TaldaLor MK3+EC",
        [16] = "MXP-Prime",
        [17] = "MXP-Bumble",
        [18] = "VN-Motion 6dof",
        [24] = "TaldaLor MK4",
        [99] = "Custom",
    };

    /// <summary>
    /// Unknown codes, -1 included, return an empty string rather than throwing.
    /// </summary>
    public static string Name(int code) => Names.TryGetValue(code, out var name) ? name : "";

    public static bool IsKnown(int code) => Names.ContainsKey(code);

    /// <summary>Selectable options: the "no rig" entry first, then every known type by
    /// code, plus the current code when it is not a known one.</summary>
    public static IReadOnlyList<RigTypeOption> Options(int currentCode, string noRigDisplay)
    {
        var options = new List<RigTypeOption> { new(Unknown, noRigDisplay) };
        // Sorted explicitly because Dictionary enumeration order is not guaranteed to follow the
        // keys.
        options.AddRange(Names.OrderBy(kv => kv.Key).Select(kv => new RigTypeOption(kv.Key, kv.Value)));
        // Keeps an unlisted saved code selectable. For example, currentCode 30 yields the no-rig
        // entry, the 21 known types, then "(30)" last; a known code adds nothing.
        if (currentCode != Unknown && !Names.ContainsKey(currentCode))
            options.Add(new RigTypeOption(currentCode, $"({currentCode})"));
        return options;
    }
}
