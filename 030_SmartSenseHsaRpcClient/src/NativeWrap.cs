/*
 * Declares the P/Invoke entry points of one native RPC client library for two features, motion
 * alert and GPU overclock. Both features follow the same lifecycle: initialize with a callback to
 * get a client handle, start and stop callbacks, then close. Between those calls, getters and
 * setters take that handle. Every export uses the cdecl convention and Unicode strings and returns
 * an int status. The one callback type carries no arguments, so the native side only signals a
 * change and the managed wrapper must read the settings again.
 */
using System;
using System.Runtime.InteropServices;

namespace SmartSenseHsaRpcClient
{
    /// <summary>
    /// Binding of the smart sense service's native RPC client. Each extern binds to the export of the
    /// same name; the library is loaded on the first call, so a missing driver surfaces as
    /// DllNotFoundException from that call.
    /// </summary>
    internal static class NativeWrap
    {
        /// <summary>
        /// Gives the function pointer made from a delegate the cdecl convention, matching the
        /// exports; with a mismatched convention the stack is not cleaned up correctly when native
        /// code calls back on 32-bit processes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void SettingUpdatedCallback();

        internal static class ActualClient
        {
            /// <summary>
            /// Every import below names this constant, so changing it moves all entry points to
            /// another library at once.
            /// </summary>
            const string NativeDllName = "SmartSenseHsaRpcClient.dll";

            // motion alert
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SMARpcClientInitialize(out IntPtr client, SettingUpdatedCallback callback);
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SMARpcClientStartCallback(IntPtr client);
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SMARpcClientStopCallback(IntPtr client);
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SMARpcClientClose(IntPtr client);
            /// <summary>
            /// Each getter returns its value through an out parameter, leaving the int return for
            /// the call's status.
            /// </summary>
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetSMAVersion(IntPtr client, out uint version);
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetSMACapability(IntPtr client, out ulong capability);
            /// <summary>
            /// The out string is marshaled from a UTF-16 buffer under CharSet.Unicode, and the
            /// interop marshaler frees that buffer with CoTaskMemFree, so the native side must
            /// allocate it with CoTaskMemAlloc.
            /// </summary>
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetSMAAllSetting(IntPtr client, out uint capacity, out uint enabled, out uint cameraAllowed,
                out uint alarmDuration, out uint photoNumber, out string photoAddress);
            /// <summary>
            /// A bool parameter is marshaled by default as a 4-byte Win32 BOOL, 1 or 0, so the
            /// native export must take an int-sized value.
            /// </summary>
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SetSMAEnabled(IntPtr client, bool enabled);
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SetSMACameraAllowed(IntPtr client, bool allowed);
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SetSMAAlarmDuration(IntPtr client, uint seconds);
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SetSMAPhotoNumber(IntPtr client, uint photoNumber);
            /// <summary>
            /// Under CharSet.Unicode the address reaches native code as a null-terminated UTF-16
            /// string.
            /// </summary>
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SetSMAPhotoAddress(IntPtr client, string address);

            // GPU overclock
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GPUOCRpcClientInitialize(out IntPtr client, SettingUpdatedCallback callback);
            /// <summary>
            /// The GPU overclock client shares the callback delegate type with motion alert, so its
            /// callback also carries no data.
            /// </summary>
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GPUOCRpcClientStartCallback(IntPtr client);
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GPUOCRpcClientStopCallback(IntPtr client);
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GPUOCRpcClientClose(IntPtr client);
            /// <summary>
            /// The enabled flag comes back as a uint, not a bool; GPUOC turns any nonzero value
            /// into true.
            /// </summary>
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetGPUOCAllSetting(IntPtr client, out uint capacity, out uint enabled, out uint frequence);
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SetGPUOCEnabled(IntPtr client, bool enabled);
        }
    }
}
