/*
 * Names the integer codes for rig link mode, rig state and link type.
 */
namespace Galtevex.Interop;

public enum RigLinkMode : int { Off = 0, Bus = 1, Direct = 2 }
public enum RigStateCategory : int { Unknown = -1, NoRig = 0, Offline = 1, Transitioning = 2, Online = 3, Emergency = 4, Service = 5 }
public enum RigLinkType : int { None = 0, Serial = 1, Udp = 2 }
