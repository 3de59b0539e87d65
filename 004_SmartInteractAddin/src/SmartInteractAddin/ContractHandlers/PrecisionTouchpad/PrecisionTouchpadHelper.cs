/*
 * Static Win32 helpers for the touchpad. They read the Enabled value under the current user's
 * PrecisionTouchPad Status key, open that key and arm change notifications on its native handle,
 * and synthesize keyboard input with SendInput.
 */
namespace SmartInteractAddin.ContractHandlers.PrecisionTouchpad
{
    using Evritra.VantageService.Utilities;
    using Microsoft.Win32;
    using System;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Threading;

    class PrecisionTouchpadHelper
    {
        private const string keyPrecisionTouchPad = @"SOFTWARE\Microsoft\Windows\CurrentVersion\PrecisionTouchPad\Status";

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint SendInput(uint cInputs, INPUT[] pInputs, int cbSize);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, RegNotifyChange notifyFilter, IntPtr hEvent, bool asynchronous);

        /// <summary>
        /// Builds six keyboard inputs (type 1 is INPUT_KEYBOARD). Three keys are pressed, then
        /// released in reverse order, with flag 0x0002 (KEYEVENTF_KEYUP) marking each release.
        /// SendInput needs cbSize to equal the size of one INPUT, which is why the marshalled size
        /// is passed.
        /// </summary>
        public static void SendCtrlWinF24()
        {
            int iSize = Marshal.SizeOf(default(INPUT));
            INPUT[] pInputs = new INPUT[6];
            pInputs[0].type = 0x01;
            pInputs[0].ui.ki.wVk = (ushort)0x11;
            pInputs[1].type = 0x01;
            pInputs[1].ui.ki.wVk = (ushort)0x5b;
            pInputs[2].type = 0x01;
            pInputs[2].ui.ki.wVk = (ushort)0x87;
            pInputs[3].type = 0x01;
            pInputs[3].ui.ki.wVk = (ushort)0x87;
            pInputs[3].ui.ki.dwFlags = (uint)0x0002;
            pInputs[4].type = 0x01;
            pInputs[4].ui.ki.wVk = (ushort)0x5b;
            pInputs[4].ui.ki.dwFlags = (uint)0x0002;
            pInputs[5].type = 0x01;
            pInputs[5].ui.ki.wVk = (ushort)0x11;
            pInputs[5].ui.ki.dwFlags = (uint)0x0002;
            SendInput((uint)6, pInputs, iSize);
        }
        /// <summary>
        /// Returns 0 both when the key or the Enabled value is missing and when the value is 0, so
        /// callers cannot tell those cases apart. Otherwise the stored value is converted, for
        /// example a DWORD of 1 becomes 1.
        /// </summary>
        public static int TouchPadStatus()
        {
            RegistryKey cu = Registry.CurrentUser;
            RegistryKey touchpadKey = cu.OpenSubKey(keyPrecisionTouchPad);
            if (touchpadKey == null)
            {
                cu.Close();
                return 0;
            }
            string valueName = "Enabled";
            object valueObject = touchpadKey.GetValue(valueName);
            if (valueObject == null)
            {
                touchpadKey.Close();
                cu.Close();
                return 0;
            }
            touchpadKey.Close();
            cu.Close();
            return Convert.ToInt32(valueObject);
        }

        /// <summary>
        /// Reads the non-public hkey field of RegistryKey by reflection to get the native handle.
        /// If the field is absent or not a SafeHandle, or reflection throws, the result is
        /// IntPtr.Zero. The handle is only valid while the key stays open.
        /// </summary>
        public static IntPtr GetRegistryKeyHandle(RegistryKey pRegistryKey)
        {
            try
            {
                var registryKeyType = Type.GetType("Microsoft.Win32.RegistryKey");
                var hkeyFieldInfo = registryKeyType?.GetField("hkey",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (hkeyFieldInfo?.GetValue(pRegistryKey) is SafeHandle safeHandle)
                {
                    return safeHandle.DangerousGetHandle();
                }

                return IntPtr.Zero;
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }
        /// <summary>
        /// Returns null when the subkey is missing. Otherwise the caller owns the returned key and
        /// must close it.
        /// </summary>
        public static RegistryKey RegOpenTouchPadKey()
        {
            RegistryKey cu = Registry.CurrentUser;
            RegistryKey touchpadKey = cu.OpenSubKey(keyPrecisionTouchPad);
            cu.Close();
            return touchpadKey;
        }
        /// <summary>
        /// Watches the whole subtree for name, attribute, value and security changes. With
        /// asynchronous set to true the call returns at once and later signals ewh a single time.
        /// The Win32 status code is returned, with 0 meaning success.
        /// </summary>
        public static int RegNotifyTouchPadChangeKeyValue(RegistryKey regKeyTouchPad, EventWaitHandle ewh)
        {
            return RegNotifyChangeKeyValue(GetRegistryKeyHandle(regKeyTouchPad), true,
                          RegNotifyChange.Name | RegNotifyChange.Attributes | RegNotifyChange.LastSet | RegNotifyChange.Security,
                          ewh.SafeWaitHandle.DangerousGetHandle(), true);
        }
    }
}
