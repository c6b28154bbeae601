/*
 * Four safety-plan outcomes, numbered 0 to 3 in declaration order.
 */
namespace Galtevex.ViewModels;

public enum SafetyPlanKind
{
    NoStages,

    AlreadyTarget,

    UniformOther,

    Custom,
}
