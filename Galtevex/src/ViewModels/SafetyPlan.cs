/*
 * Plain result holder for a bulk hardness switch: its kind, the target and current levels, counts
 * of affected values per category, and text details.
 */
namespace Galtevex.ViewModels;

/// <summary>일괄 전환 전 시뮬레이션 결과 — 바뀔 값의 수와 세부 내역</summary>
public sealed class SafetyPlan
{
    public SafetyPlanKind Kind { get; set; }
    public HardnessLevel Target { get; set; }
    public HardnessLevel Current { get; set; }
    public int TotalCount { get; set; }
    public int ChangeCount { get; set; }
    public int AccLimitCount { get; set; }
    public int BrakeCropCount { get; set; }
    public int SoftCropCount { get; set; }
    public int SpikeLpCount { get; set; }
    public List<string> Details { get; } = new();
}
