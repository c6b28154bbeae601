/*
 * Immutable snapshot with value equality of an active flag, a GuardPhase value and a double
 * progress.
 */
using System;

namespace Galtevex.Interop
{
    public readonly record struct TransitionStatus(bool Active, GuardPhase Phase, double Progress);
}
