namespace Galtevex.Interop;

/// <summary>
/// Guided IMU calibration the native core runs; passed as an int.
/// </summary>
public enum ImuCalibMode : int { None = 0, AccelTumble = 1, GyroZero = 2 }
