/*
 * Builds a set of named decimal parameters for a motor drive and wraps each one in an observable
 * field that records whether it is supported. The constructor adds the motor names and then the
 * gain names, in that order, to both the ordered Fields collection and a lookup by name. It then
 * writes the Defaults table through Set. Get and Set find fields by name. CopyFrom matches fields
 * by position, so it depends on both instances having been built from the same name arrays.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Dashboard.Localization;

namespace Dashboard.ViewModels.Config;

public partial class EcParamField : ObservableObject
{
    [ObservableProperty] private decimal _value;
    public EcParamField(string name, bool isSupported)
    {
        Name = name;
        IsSupported = isSupported;
    }
    public string Name { get; }
    public bool IsSupported { get; }
    /// <summary>
    /// Null for a supported field; otherwise the localized text under the Ec_NotUsedTip key, so
    /// bindings can show a tip only where it applies.
    /// </summary>
    public string? UnsupportedHint => IsSupported ? null : Localizer.Instance["Ec_NotUsedTip"];
}

public sealed class EcMotorParamsVm
{
    public ObservableCollection<EcParamField> Fields { get; } = new();
    /// <summary>
    /// Points at the same EcParamField objects as Fields, so a Set by name changes the item that
    /// the collection exposes. If a name were added twice, the indexer would keep the later field
    /// here while both would stay in Fields.
    /// </summary>
    private readonly Dictionary<string, EcParamField> _byName = new();

    public EcMotorParamsVm()
    {
        foreach (var f in MotorFieldNames) Add(f);
        foreach (var f in GainFieldNames) Add(f);
        // Defaults are applied only after every field exists, because Set ignores names it cannot
        // find. Fields with no entry, such as "direction" or "follErrTimeout", keep 0.
        foreach (var kv in Defaults) Set(kv.Key, kv.Value);
    }

    private void Add(string name)
    {
        var field = new EcParamField(name, IsSupportedField(name));
        Fields.Add(field);
        _byName[name] = field;
    }

    /// <summary>
    /// An unknown name returns 0m, which looks the same as a field that really holds zero.
    /// </summary>
    public decimal Get(string name) => _byName.TryGetValue(name, out var f) ? f.Value : 0m;
    /// <summary>
    /// Does nothing for an unknown name instead of adding a new field.
    /// </summary>
    public void Set(string name, decimal value) { if (_byName.TryGetValue(name, out var f)) f.Value = value; }
    public void CopyFrom(EcMotorParamsVm other)
    {
        // Copies by index up to the shorter count; any extra fields in this instance keep their
        // current values.
        for (int i = 0; i < Fields.Count && i < other.Fields.Count; i++)
            Fields[i].Value = other.Fields[i].Value;
    }

    /// <summary>
    /// Only an explicit false marks a field unsupported, and names missing from the table count as
    /// supported. For example, "maxTorque" gives false, "direction" gives true, and a name not in
    /// the table also gives true.
    /// </summary>
    public static bool IsSupportedField(string name) => !Supported.TryGetValue(name, out var s) || s;

    /// <summary>
    /// Together with GainFieldNames, this array fixes the order of Fields, which CopyFrom relies
    /// on.
    /// </summary>
    public static readonly string[] MotorFieldNames = {
        "maxTorque","posTorqueLimit","negTorqueLimit","excessivePosDev","follErrTimeout",
        "minPosLimit","maxPosLimit","maxSpeed","autoTuneMode","stiffnessLevel","inertiaLoad","direction","homeTorque"
    };

    public static readonly string[] GainFieldNames = {
        "posLoopGain_1","speedLoopGain_1","speedLoopIntegral_1","torqueRefFilterCut_1",
        "posLoopGain_2","speedLoopGain_2","speedLoopIntegral_2","torqueRefFilterCut_2","speedFeedbackFilter","speedFdbLPFCutoff","speedFdbAvgFilter",
        "speedFFSource","speedFFPercent","speedFFCutoff","torqueFFSource","torqueFFPercent","torqueFFCutoff",
        "pdffCoeff","dampingCoeff","posRefAvgFilterA","posRefAvgFilterB","posRefLPF_A","posRefLPF_B",
        "posRefNotch1Freq","posRefNotch1Width","posRefNotch1Depth","posRefNotch2Freq","posRefNotch2Width","posRefNotch2Depth","posRefPrecharge",
        "adaptiveNotchMode","adaptiveNotchTestCnt","gainSwitchMode",
        "gainSwitchTime","gainSwitchThreshold","gainSwitchWidth",
        "notch1Freq","notch1Width","notch1Depth","notch2Freq","notch2Width","notch2Depth","notch3Freq","notch3Width","notch3Depth",
        "notch4Freq","notch4Width","notch4Depth","notch5Freq","notch5Width","notch5Depth"
    };

    /// <summary>
    /// Looked up only through IsSupportedField; its keys are not checked against the name arrays.
    /// </summary>
    private static readonly Dictionary<string,bool> Supported = new()
    {
        ["maxTorque"]=false,["posTorqueLimit"]=false,["negTorqueLimit"]=false,["excessivePosDev"]=false,["follErrTimeout"]=false,
        ["minPosLimit"]=false,["maxPosLimit"]=false,["maxSpeed"]=false,
        ["autoTuneMode"]=true,["stiffnessLevel"]=true,["inertiaLoad"]=true,["direction"]=true,["homeTorque"]=true,
        ["posLoopGain_1"]=false,["speedLoopGain_1"]=false,["speedLoopIntegral_1"]=false,["torqueRefFilterCut_1"]=false,
        ["posLoopGain_2"]=false,["speedLoopGain_2"]=false,["speedLoopIntegral_2"]=false,["torqueRefFilterCut_2"]=false,
        ["speedFeedbackFilter"]=false,["speedFdbLPFCutoff"]=false,["speedFdbAvgFilter"]=false,
        ["speedFFSource"]=true,["speedFFPercent"]=true,["speedFFCutoff"]=true,
        ["torqueFFSource"]=true,["torqueFFPercent"]=true,["torqueFFCutoff"]=true,
        ["pdffCoeff"]=false,["dampingCoeff"]=false,["posRefAvgFilterA"]=false,["posRefAvgFilterB"]=false,["posRefLPF_A"]=false,["posRefLPF_B"]=false,
        ["posRefNotch1Freq"]=false,["posRefNotch1Width"]=false,["posRefNotch1Depth"]=false,["posRefNotch2Freq"]=false,["posRefNotch2Width"]=false,["posRefNotch2Depth"]=false,["posRefPrecharge"]=false,
        ["adaptiveNotchMode"]=false,["adaptiveNotchTestCnt"]=false,["gainSwitchMode"]=false,
        ["gainSwitchTime"]=false,["gainSwitchThreshold"]=false,["gainSwitchWidth"]=false,
        ["notch1Freq"]=false,["notch1Width"]=false,["notch1Depth"]=false,["notch2Freq"]=false,["notch2Width"]=false,["notch2Depth"]=false,["notch3Freq"]=false,["notch3Width"]=false,["notch3Depth"]=false,
        ["notch4Freq"]=false,["notch4Width"]=false,["notch4Depth"]=false,["notch5Freq"]=false,["notch5Width"]=false,["notch5Depth"]=false,
    };

    /// <summary>
    /// Start values written by the constructor. Whole-number literals without the m suffix, such as
    /// 1 and 12, convert implicitly to decimal.
    /// </summary>
    private static readonly Dictionary<string,decimal> Defaults = new()
    {
        ["maxTorque"]=4000m,["posTorqueLimit"]=4000m,["negTorqueLimit"]=4000m,["excessivePosDev"]=262144m,
        ["minPosLimit"]=-655360m,["maxPosLimit"]=655360m,["maxSpeed"]=6000m,
        ["autoTuneMode"]=1,["stiffnessLevel"]=12,["inertiaLoad"]=1,["homeTorque"]=800,
        ["posLoopGain_1"]=400m,["speedLoopGain_1"]=250m,["speedLoopIntegral_1"]=3184m,["torqueRefFilterCut_1"]=200m,
        ["posLoopGain_2"]=560m,["speedLoopGain_2"]=350m,["speedLoopIntegral_2"]=2274m,["torqueRefFilterCut_2"]=280m,
        ["speedFdbLPFCutoff"]=8000m,
        ["speedFFSource"]=1,["speedFFPercent"]=100m,["speedFFCutoff"]=318m,
        ["torqueFFSource"]=1,["torqueFFPercent"]=100m,["torqueFFCutoff"]=318m,
        ["pdffCoeff"]=1000m,["posRefNotch1Depth"]=1000m,["posRefNotch2Depth"]=1000m,
        ["gainSwitchTime"]=50m,["gainSwitchThreshold"]=10m,["gainSwitchWidth"]=10m,
        ["notch1Freq"]=8000m,["notch1Depth"]=1000m,["notch2Freq"]=8000m,["notch2Depth"]=1000m,["notch3Freq"]=8000m,["notch3Depth"]=1000m,
        ["notch4Freq"]=8000m,["notch4Depth"]=1000m,["notch5Freq"]=8000m,["notch5Depth"]=1000m,
    };
}
