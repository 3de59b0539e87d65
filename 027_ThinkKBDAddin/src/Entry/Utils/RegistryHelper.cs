/*
 * Collects Win32 registry and event imports with their flag values, plus one managed check,
 * IsRegPathExist, which reports whether a subkey exists in the 64-bit view of HKEY_CURRENT_USER or
 * HKEY_LOCAL_MACHINE. Together the imports allow watching a key for changes. Create an event, then
 * pass it with a key handle and a notify filter to RegNotifyChangeKeyValue with asynchronous set
 * to true. Finally, wait on the event with WaitForSingleObject or WaitForMultipleObjects, using
 * INFINITE for no timeout.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Win32;
using Evritra.VantageService.Utilities;


namespace ThinkKBDAddin.Entry.Utils
{
    public static class RegistryHelper
    {
        /// <summary>
        /// Returns the event handle, or IntPtr.Zero on failure; a null lpName makes an unnamed
        /// event.
        /// </summary>
        [DllImport("kernel32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr SetEvent(IntPtr lpEventAttributes);

        /// <summary>
        /// notifyFilter combines the REG_NOTIFY_CHANGE values below, and 0 means success. Each call
        /// arms a single notification, so a watcher must call it again after every signal.
        /// </summary>
        [DllImport("Advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, int notifyFilter, IntPtr hEvent, bool asynchronous);

        [DllImport("Advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int RegCreateKey(uint hKey, string lpSubKey, ref IntPtr phkResult);

        /// <summary>
        /// hKey takes a predefined root such as HKEY_LOCAL_MACHINE as a uint, and samDesired
        /// combines RegSAM flags, for example Read | WOW64_64Key for the 64-bit view.
        /// </summary>
        [DllImport("advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int RegOpenKeyEx(uint hKey, string lpSubKey, RegOption dwOptions,
                                    RegSAM samDesired, ref IntPtr phkResult);

        /// <summary>
        /// Returns 0 when the handle is signaled, 0x102 on timeout and 0xFFFFFFFF on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern uint WaitForMultipleObjects(uint nCount, IntPtr[] lpHandles, bool bWaitAll, uint dwMilliseconds);

        /// <summary>
        /// Pass this as dwMilliseconds to wait with no timeout.
        /// </summary>
        public const uint INFINITE = 0xFFFFFFFF;

        [Flags]
        public enum RegOption
        {
            NonVolatile = 0,
            Volatile = 0x0001,
            CreateLink = 0x0002,
            BackupRestore = 0x0004,
            OpenLink = 0x0008
        }
        [Flags]
        public enum RegSAM
        {
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            /// <summary>
            /// WOW64_64Key and WOW64_32Key select the registry view; WOW64_Res is the mask of both,
            /// not a right to request.
            /// </summary>
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,
            /// <summary>
            /// Read and Execute share one value, as the Win32 KEY_READ and KEY_EXECUTE masks do.
            /// </summary>
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003F
        }

        /// <summary>
        /// Predefined root handle value, passed as the uint hKey of RegCreateKey and RegOpenKeyEx.
        /// </summary>
        public static uint HKEY_LOCAL_MACHINE = 0x80000002;

        /// <summary>
        /// Notify filter bits, combined with OR; for example, NAME | LAST_SET = 0x5 watches for
        /// subkeys being added or deleted and for values being changed.
        /// </summary>
        public static int REG_NOTIFY_CHANGE_NAME = 0x00000001;

        public static int REG_NOTIFY_CHANGE_ATTRIBUTES = 0x00000002;

        public static int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;

        public static int REG_NOTIFY_CHANGE_SECURITY = 0x00000008;

        /// <summary>
        /// Selects the hive for IsRegPathExist; a value outside these two falls back to
        /// CurrentUser.
        /// </summary>
        public enum RegistryKeyType
        {
            CurrentUser = 0,
            LocalMachine,
        }

        /// Check the existence of specific registry path
        /// The checked registry path
        /// The checked registry hkey type
        /// The check result, if the path exists then return true,otherwise return false
        public static bool IsRegPathExist(string path, RegistryKeyType registryType)
        {
            bool bRet = false;

            try
            {
                RegistryKey localKey;

                if (RegistryKeyType.CurrentUser == registryType)
                {
                    // Both hives are opened in the 64-bit view, so on 64-bit Windows a 32-bit
                    // process is not redirected to the WOW6432Node keys.
                    localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                }
                else if (RegistryKeyType.LocalMachine == registryType)
                {
                    localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                }

                // Only existence is tested: the subkey is opened read-only and disposed at once.
                // Any exception is logged at Info level and gives false, so false can also mean
                // the check could not be made.
                using (RegistryKey test = localKey.OpenSubKey(path))
                {
                    if (test != null)
                    {
                        bRet = true;
                    }
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("IsRegPathExist Error: " + ex.Message);
            }

            return bRet;
        }
    }

}
