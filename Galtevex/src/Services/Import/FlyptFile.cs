/*
 * Reads an XML file into a flat list of blocks, one per child of the root that has a Type element.
 * Each block keeps its element name as Kind, its Name, its UniqueName, its ordered input items,
 * and a case-insensitive map of its leaf control values. Load builds the list; OfKind and ByName
 * then filter it, and the S, D and B accessors read map values with defaults.
 */
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Galtevex.Services.Import;

/// <summary>Block aus einem Flypt-Mover ODER -Program.</summary>
public sealed class FlyptBlock
{
    public string Kind { get; init; } = "";   // "BLOC" / "FLYP" / "RAIL"
    public string Type { get; init; } = "";   // Flypt-Key, z.B. "MovNow"
    public string Name { get; init; } = "";   // vergebener Anzeigename
    public string UniqueName { get; init; } = "";
    /// <summary>
    /// Keys match case-insensitively, so a later control with the same name overwrites an earlier
    /// one.
    /// </summary>
    public Dictionary<string, string> C { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Inputs { get; } = new();

    public string S(string key, string def = "") => C.TryGetValue(key, out var v) ? v : def;
    /// <summary>
    /// A missing or unparseable value gives def; parsing is culture-invariant, so "1.5" gives 1.5.
    /// </summary>
    public double D(string key, double def = 0) =>
        C.TryGetValue(key, out var v) && double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : def;
    /// <summary>
    /// Only "True" in any casing gives true; a present value such as "1" gives false, not def.
    /// </summary>
    public bool B(string key, bool def = false) => C.TryGetValue(key, out var v)
        ? string.Equals(v, "True", StringComparison.OrdinalIgnoreCase) : def;
}

public sealed class FlyptMover
{
    public string Version { get; init; } = "";
    public List<FlyptBlock> Blocks { get; } = new();

    public IEnumerable<FlyptBlock> OfKind(string kind) =>
        Blocks.Where(b => string.Equals(b.Kind, kind, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The match is case-sensitive; if names repeat, the first block wins.
    /// </summary>
    public FlyptBlock? ByName(string name) =>
        Blocks.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.Ordinal));

    public static FlyptMover Load(string path)
    {
        var root = XDocument.Load(path).Root
            ?? throw new InvalidDataException("FLYPT_MOVER: kein Wurzelelement.");
        var m = new FlyptMover { Version = (string?)root.Attribute("Version") ?? "" };
        foreach (var blkEl in root.Elements())
        {
            var typeEl = blkEl.Element("Type");
            if (typeEl is null) continue;        // Systemblöcke ohne Type: uninteressant
            var ctrl = blkEl.Element("CONTROLS");
            var b = new FlyptBlock
            {
                Kind = blkEl.Name.LocalName,
                Type = (string?)typeEl ?? "",
                Name = (string?)blkEl.Element("Name") ?? "",
                UniqueName = ctrl?.Element("TXTUniqueName")?.Value ?? "",
            };
            if (ctrl is not null)
            {
                foreach (var e in ctrl.Elements())
                {
                    var key = e.Name.LocalName;
                    if (key.Equals("TVInputSelection", StringComparison.OrdinalIgnoreCase))
                    {   // nicht an den eigenen Kindern hängen!
                        foreach (var item in e.Elements("item")) b.Inputs.Add(item.Value);
                        continue;
                    }
                    // Only leaf controls are stored; other controls that have child elements are
                    // dropped.
                    if (!e.HasElements) b.C[key] = e.Value;
                }
            }
            m.Blocks.Add(b);
        }
        return m;
    }
}
