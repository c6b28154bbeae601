/*
 * Immutable firmware version record that derives a legacy check from Major.
 */
namespace Galtevex.Interop
{
    public readonly record struct RigFwVersion(bool Known, int Major, int Minor)
    {
        /// <summary>
        /// True only for Major 1 through 4; Major 0, including default, is never legacy.
        /// </summary>
        public bool Legacy => Major > 0 && Major < 5;
    }
}
