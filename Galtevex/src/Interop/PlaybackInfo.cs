/*
 * Immutable snapshot with value equality, holding a loaded flag, total seconds, sample count, a
 * 64-bit mask and head position.
 */
namespace Galtevex.Interop
{
    public readonly record struct PlaybackInfo(bool Loaded, double TotalSec, int SampleCount, ulong ForceMask, double Head);
}
