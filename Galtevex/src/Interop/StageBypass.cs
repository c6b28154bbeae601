namespace Galtevex.Interop;

/// <summary>One bit per bypassable safety stage.</summary>
public enum StageBypass : uint
{
    None = 0,
    InputCrop = 1u << 0,
    /// <summary>
    /// Each flag is a distinct bit, so flags combine with bitwise OR into the uint mask sent to the
    /// native core.
    /// </summary>
    AccGLimit = 1u << 1,
    SpeedLimit = 1u << 2,
    AccLimit = 1u << 3,
    Pose = 1u << 4,
    All = InputCrop | AccGLimit | SpeedLimit | AccLimit | Pose,
}
