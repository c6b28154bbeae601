/*
 * Hardness levels, plus a safety-stage contract that classifies its current setting and applies a
 * chosen level.
 */
namespace Galtevex.ViewModels;

public enum HardnessLevel
{
    None,
    Comfort,
    Balanced,
    Sport,
    Custom,
}

public interface ISafetyStage
{
    bool Present { get; }

    HardnessLevel Classify();

    void ApplyLevel(HardnessLevel level);

    string CurrentText { get; }
}
