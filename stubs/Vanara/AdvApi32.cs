// Stand-in for the Vanara.PInvoke.AdvApi32 package (not served): the registry key and change
// notification functions of advapi32.dll, declared as Windows defines them.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Vanara.PInvoke
{
    public static class AdvApi32
    {
        [Flags]
        public enum REGSAM : uint
        {
            KEY_QUERY_VALUE = 0x0001,
            KEY_SET_VALUE = 0x0002,
            KEY_CREATE_SUB_KEY = 0x0004,
            KEY_ENUMERATE_SUB_KEYS = 0x0008,
            KEY_NOTIFY = 0x0010,
            KEY_WOW64_64KEY = 0x0100,
            KEY_WOW64_32KEY = 0x0200,
            KEY_READ = 0x20019
        }

        [Flags]
        public enum RegNotifyChangeFilter : uint
        {
            REG_NOTIFY_CHANGE_NAME = 0x1,
            REG_NOTIFY_CHANGE_ATTRIBUTES = 0x2,
            REG_NOTIFY_CHANGE_LAST_SET = 0x4,
            REG_NOTIFY_CHANGE_SECURITY = 0x8,
            REG_NOTIFY_THREAD_AGNOSTIC = 0x10000000
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyExW")]
        public static extern Win32Error RegOpenKeyEx(HKEY hKey, string lpSubKey, uint ulOptions, REGSAM samDesired, out SafeRegistryHandle phkResult);

        [DllImport("advapi32.dll", EntryPoint = "RegNotifyChangeKeyValue")]
        private static extern Win32Error RegNotifyChangeKeyValueNative(SafeRegistryHandle hKey, [MarshalAs(UnmanagedType.Bool)] bool bWatchSubtree,
            RegNotifyChangeFilter dwNotifyFilter, SafeWaitHandle hEvent, [MarshalAs(UnmanagedType.Bool)] bool fAsynchronous);

        public static Win32Error RegNotifyChangeKeyValue(SafeRegistryHandle hKey, bool bWatchSubtree, RegNotifyChangeFilter dwNotifyFilter,
            WaitHandle hEvent, bool fAsynchronous)
        {
            return RegNotifyChangeKeyValueNative(hKey, bWatchSubtree, dwNotifyFilter, hEvent?.SafeWaitHandle, fAsynchronous);
        }
    }
}
