namespace Galtevex.Interop;

/// <summary>
/// What feeds the pipeline; the value is passed to the native core as an int.
/// </summary>
public enum InputMode : int { Game = 0, Manual = 1, ManualDirect = 2 }
