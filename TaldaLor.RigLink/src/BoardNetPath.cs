namespace TaldaLor.RigLink;

/// <summary>Network stack a board answers discovery from (reply byte 24).</summary>
public enum BoardNetPath : byte { Unknown = 0, Lwip = 1, W5500 = 2 }
