/*
 * Immutable snapshot with value equality of link validity, connection, link type, COM port and
 * mode.
 */
namespace Galtevex.Interop
{
    public readonly record struct RigLinkStatus(bool Valid, bool Connected, RigLinkType Link, int ComPort, RigLinkMode Mode);
}
