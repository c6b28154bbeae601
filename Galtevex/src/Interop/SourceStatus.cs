/*
 * Immutable snapshot with value equality of binding, game id and online, ground, stale and lost
 * flags.
 */
namespace Galtevex.Interop
{
    public readonly record struct SourceStatus(bool Bound, int GameId, bool Online, bool OnGround, bool Stale, bool Lost);
}
