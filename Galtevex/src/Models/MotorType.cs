/*
 * Six motor layouts, numbered 0 to 5 in declaration order.
 */
namespace Galtevex.Models;

public enum MotorType
{
    TransversalInline,
    TransversalV,
    TransversalBoxer,
    LongitudinalInline,
    LongitudinalV,
    LongitudinalBoxer
}
