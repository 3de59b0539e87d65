using System;
using System.Runtime.InteropServices;

namespace PlatformInterface
{
    /// <summary>Called back by the native platform interface when the system time changes.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CallbackDelegate();

    /// <summary>Called back by the native platform interface when a display device changes.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CallbackDelegate2();

    /// <summary>
    /// The registry notifications of Windows (advapi32) and the time and device change monitor of
    /// the native PlatformInterface.dll beside the add-in.
    /// </summary>
    public static class PInvokeHelper
    {
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegOpenKeyEx(uint hKey, string lpSubKey, RegOption dwOptions, RegSAM samDesired, ref IntPtr phkResult);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("advapi32.dll")]
        public static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, int notifyFilter, IntPtr hEvent, bool asynchronous);

        /// <summary>Runs the monitor's message loop on the calling thread until the process ends.</summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("PlatformInterface.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int TimeChangedMonitorInterfaces(IntPtr hInstance, IntPtr hPrevInstance, string lpCmdLine, int nCmdShow);

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("PlatformInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CallbackRegistryInterfaces(CallbackDelegate timeChanged, CallbackDelegate2 deviceChanged);

        [Flags]
        public enum RegOption
        {
            NonVolatile = 0x00000000,
            Volatile = 0x00000001,
            CreateLink = 0x00000002,
            BackupRestore = 0x00000004,
            OpenLink = 0x00000008,
        }

        [Flags]
        public enum RegSAM
        {
            QueryValue = 0x00000001,
            Notify = 0x00000010,
            WOW64_64Key = 0x00000100,
            WOW64_32Key = 0x00000200,
            Read = 0x00020019,
        }
    }
}
