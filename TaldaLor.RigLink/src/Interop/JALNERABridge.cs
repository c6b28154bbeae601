using System.Runtime.InteropServices;

namespace TaldaLor.RigLink.Interop;

// DLL entry points of mmftoserial.dll.
internal static class JALNERABridge
{
    /// <summary>
    /// Resolved by the platform's native library search at the first call, not at load time, so a
    /// missing DLL surfaces as DllNotFoundException on whichever entry point runs first.
    /// </summary>
    private const string Dll = "mmftoserial.dll";

    /// <summary>
    /// Cdecl has the caller clean the stack, matching how every entry point here is exported.
    /// </summary>
    [DllImport(Dll, EntryPoint = "JALNERA_GetOutputTimeFrame", CallingConvention = CallingConvention.Cdecl)] public static extern double GetOutputTimeFrame();
    [DllImport(Dll, EntryPoint = "JALNERA_StopLink", CallingConvention = CallingConvention.Cdecl)] public static extern void StopSerialLink();
    [DllImport(Dll, EntryPoint = "JALNERA_StartSerialLink", CallingConvention = CallingConvention.Cdecl)] public static extern void StartSerialLink();

    /// <summary>
    /// CharSet.Ansi converts the managed name to a single-byte, null-terminated copy for the call;
    /// characters outside the system code page do not survive that conversion.
    /// </summary>
    [DllImport(Dll, EntryPoint = "JALNERA_StartSharedLink", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern void StartSharedLink(string name);

    [DllImport(Dll, EntryPoint = "JALNERA_StopSharedLink", CallingConvention = CallingConvention.Cdecl)] public static extern void StopSharedLink();

    /// <summary>
    /// The array is marshalled as a pointer to its first byte; len must not exceed message.Length,
    /// since the native side sees only the pointer and this count.
    /// </summary>
    [DllImport(Dll, EntryPoint = "JALNERA_SendMessage", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SendMessage(
        [MarshalAs(UnmanagedType.LPArray)] byte[] message,
        int len);

    /// <summary>
    /// No length crosses the boundary here, so data must already be at least as large as any
    /// message the library can write into it.
    /// </summary>
    [DllImport(Dll, EntryPoint = "JALNERA_ReadMessage", CallingConvention = CallingConvention.Cdecl)] public static extern int ReadMessage(byte[] data);
    [DllImport(Dll, EntryPoint = "JALNERA_HasNewMessage", CallingConvention = CallingConvention.Cdecl)] public static extern int HasNewMessage();
    [DllImport(Dll, EntryPoint = "JALNERA_IsConnected", CallingConvention = CallingConvention.Cdecl)] public static extern int IsConnected();
    [DllImport(Dll, EntryPoint = "JALNERA_IsInterfaceRunning", CallingConvention = CallingConvention.Cdecl)] public static extern int IsInterfaceRunning();
    [DllImport(Dll, EntryPoint = "JALNERA_GetLinkType", CallingConvention = CallingConvention.Cdecl)] public static extern int GetLinkType();
    [DllImport(Dll, EntryPoint = "JALNERA_HasLogMessage", CallingConvention = CallingConvention.Cdecl)] public static extern int HasLogMessage();

    /// <summary>
    /// Ansi text arrives as raw bytes in a caller-owned buffer; bufferSize bounds the native write
    /// and the caller decodes the returned bytes itself.
    /// </summary>
    [DllImport(Dll, EntryPoint = "JALNERA_ReadLogMessage", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ReadLogMessage(byte[] buffer, int bufferSize);

    [DllImport(Dll, EntryPoint = "JALNERA_PauseInterface", CallingConvention = CallingConvention.Cdecl)] public static extern int PauseInterface();
    [DllImport(Dll, EntryPoint = "JALNERA_ResumeInterface", CallingConvention = CallingConvention.Cdecl)] public static extern int ResumeInterface();
    [DllImport(Dll, EntryPoint = "JALNERA_EnableAutoconnect", CallingConvention = CallingConvention.Cdecl)] public static extern int EnableAutoconnect();
    [DllImport(Dll, EntryPoint = "JALNERA_DisableAutoconnect", CallingConvention = CallingConvention.Cdecl)] public static extern int DisableAutoconnect();

    [DllImport(Dll, EntryPoint = "JALNERA_SetStandardPort", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetStandardPort(string port);

    [DllImport(Dll, EntryPoint = "JALNERA_GetConnectedComPort", CallingConvention = CallingConvention.Cdecl)]
    public static extern void GetConnectedComPort(byte[] buffer, int bufferSize);

    [DllImport(Dll, EntryPoint = "JALNERA_SetTimerPrecision", CallingConvention = CallingConvention.Cdecl)] public static extern void SetTimerPrecision(int state);
    [DllImport(Dll, EntryPoint = "JALNERA_StartUdpSender", CallingConvention = CallingConvention.Cdecl)] public static extern void StartUdpSender();
    [DllImport(Dll, EntryPoint = "JALNERA_StartUdpReceiver", CallingConvention = CallingConvention.Cdecl)] public static extern void StartUdpReceiver();

    /// <summary>
    /// Ports are ushort, so the range 0 to 65535 is enforced on the managed side before the call.
    /// </summary>
    [DllImport(Dll, EntryPoint = "JALNERA_SetMulticastAddr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetMulticastAddr(string mcastIp, ushort mcastPort);

    [DllImport(Dll, EntryPoint = "JALNERA_SetUdpPort", CallingConvention = CallingConvention.Cdecl)] public static extern void SetUdpPort(ushort udpPort);

    [DllImport(Dll, EntryPoint = "JALNERA_SetUdpTarget", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetUdpTarget(int mode, string ip, ushort port);

    [DllImport(Dll, EntryPoint = "JALNERA_GetUdpLocalIp", CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetUdpLocalIp(byte[] buffer, int bufferSize);
}
