/*
 * These are XmlSerializer models for legacy profile files. OldProfile is the root and holds
 * overall values, tuning integers, an air and a ground OldColl of per-axis OldDof settings, and
 * two OldLimits lists of named min/max pairs. XmlSerializer fills only the elements that are
 * present, so the initializers act as defaults for missing ones.
 */
using System.Xml.Serialization;

namespace Galtevex.Services.Import;

// Legacy profile XML model; the property names are the serialized element names.
public sealed class OldProfile
{
    public string profilename { get; set; } = "";
    public bool active { get; set; } = false;
    public int rig { get; set; } = 0;
    public int game { get; set; } = 0;
    /// <summary>
    /// A profile without these elements reads as 500 for each overall value.
    /// </summary>
    public double overall_boost { get; set; } = 500;
    public double overall_smooth { get; set; } = 500;
    public double overall_washout { get; set; } = 500;
    /// <summary>
    /// A missing airProfile or groundProfile becomes an empty OldColl, whose axis entries are all
    /// null.
    /// </summary>
    public OldColl airProfile { get; set; } = new();
    public OldColl groundProfile { get; set; } = new();
    public int jalnera_emalpfilter { get; set; } = 50;
    public int jalnera_spikewindow { get; set; } = 18;
    public int jalnera_spikesmooth { get; set; } = 10;
    public int jalnera_spikestrength { get; set; } = 25;
    public int jalnera_gain { get; set; } = 100;
    public int jalnera_beltretreat { get; set; } = 3000;
    /// <summary>
    /// The element is named RigLimits in XML while the property stays rigLimits.
    /// </summary>
    [XmlElement("RigLimits")] public OldLimits rigLimits { get; set; } = new();
    [XmlElement("InputLimits")] public OldLimits inputLimits { get; set; } = new();
}

public sealed class OldDof
{
    public double gain { get; set; } = 20;
    public double filter { get; set; } = 20;
    public double washout { get; set; } = 20;
    public double limit { get; set; } = 20;
    public string filterstring { get; set; } = "VALUE";
    public bool enabled { get; set; } = true;
}

public sealed class OldColl
{
    /// <summary>
    /// Unlike the other models, these start as null, so an axis element absent from the XML stays
    /// null after deserializing.
    /// </summary>
    public OldDof surge { get; set; } = null!;
    public OldDof sway { get; set; } = null!;
    public OldDof heave { get; set; } = null!;
    public OldDof yaw { get; set; } = null!;
    public OldDof roll { get; set; } = null!;
    public OldDof pitch { get; set; } = null!;
    public OldDof swayinroll { get; set; } = null!;
    public OldDof surgeinpitch { get; set; } = null!;
    public OldDof bankinroll { get; set; } = null!;
    public OldDof pitchposition { get; set; } = null!;
    public OldDof belt { get; set; } = null!;
    public OldDof beltsurge { get; set; } = null!;
    public OldDof beltheave { get; set; } = null!;
    public OldDof beltroll { get; set; } = null!;
    public OldDof beltpitch { get; set; } = null!;
    public OldDof wind { get; set; } = null!;
}

public sealed class OldLimits
{
    /// <summary>
    /// Each list is read from a DOFMinMax element holding one AxisLimits child per OldMinMax.
    /// </summary>
    [XmlArray("DOFMinMax")]
    [XmlArrayItem("AxisLimits")]
    public List<OldMinMax> DOFMinMax { get; set; } = new();
}

public sealed class OldMinMax
{
    public string AxisName { get; set; } = "";
    public double Min { get; set; }
    public double Max { get; set; }
}
