namespace Galtevex.Interop;

/// <summary>
/// Phase of the output guard as the native core reports it in GetTransitionStatus.
/// </summary>
public enum GuardPhase : int { Pass = 0, Arm = 1, Resume = 2 }
