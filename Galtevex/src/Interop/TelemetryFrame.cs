/*
 * Immutable record pairing an unsigned sequence number with a time in seconds.
 */
namespace Galtevex.Interop
{
    public readonly record struct TelemetryFrame(ulong Seq, double TimeSec);
}
