/*
 * Wraps SetDefaultDllDirectories and AddDllDirectory so that a kernel32 lacking either export
 * yields the call's own failure value instead of an exception. The private imports bind the native
 * entry points under other names, which lets the wrappers carry the real names.
 */
using System;
using System.Runtime.InteropServices;

namespace PririZa
{
    /// <summary>
    /// kernel32 DLL search path calls. Where kernel32 is not there to call, each reports failure
    /// as the call itself does (FALSE, a null cookie).
    /// </summary>
    internal static class SafeNativeMethods
    {
        [DllImport("kernel32.dll", EntryPoint = "SetDefaultDllDirectories", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeSetDefaultDllDirectories(uint directoryFlags);

        [DllImport("kernel32.dll", EntryPoint = "AddDllDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr NativeAddDllDirectory(string newDirectory);

        internal static bool SetDefaultDllDirectories(uint directoryFlags)
        {
            try
            {
                // Only DllNotFoundException and EntryPointNotFoundException become false; any
                // other exception propagates. SetLastError lets callers read the Win32 error after
                // a false return.
                return NativeSetDefaultDllDirectories(directoryFlags);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return false;
            }
        }

        internal static IntPtr AddDllDirectory(string newDirectory)
        {
            try
            {
                return NativeAddDllDirectory(newDirectory);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return IntPtr.Zero;
            }
        }
    }
}
