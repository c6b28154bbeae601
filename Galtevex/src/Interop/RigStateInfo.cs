/*
 * Immutable snapshot with value equality, pairing a validity flag with an integer state and an
 * alive flag.
 */
namespace Galtevex.Interop
{
    public readonly record struct RigStateInfo(bool Valid, int State, bool Alive);
}
