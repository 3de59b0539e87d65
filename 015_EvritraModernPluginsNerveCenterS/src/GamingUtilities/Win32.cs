/*
 * Native structure layouts here follow the Win32 headers field for field, so reordering or
 * retyping a field shifts every later offset and breaks the reads that depend on them.
 */
using System;
using System.Runtime.InteropServices;

namespace Evritra.Modern.Plugins.GamingUtilities
{
    /// <summary>
    /// Win32 declarations of the gaming plug-in: suspend/resume notification (powrprof.dll), the
    /// hidden window that receives WM_POWERBROADCAST, WM_DEVICECHANGE and WM_WTSSESSION_CHANGE
    /// (user32.dll, wtsapi32.dll), the message structures and the GUIDs the plug-in reacts to.
    /// </summary>
    public static class Win32
    {
        /// <summary>
        /// These three power-setting GUIDs are the ones WindowsMessageWatcher registers its window
        /// for; a WM_POWERBROADCAST carrying a POWERBROADCAST_SETTING names one of them in
        /// PowerSetting.
        /// </summary>
        public static readonly Guid GUID_ACDC_POWER_SOURCE = new Guid("5D3E9A59-E9D5-4B00-A6BD-FF34FF516548");
        public static readonly Guid GUID_ACTIVE_POWERSCHEME = new Guid("31F9F286-5084-42FE-B720-2B0264993763");
        public static readonly Guid GUID_MONITOR_POWER_ON = new Guid("02731015-4510-4526-99E6-E5A17EBD1AEA");
        // The device-interface class of mice: WM_DEVICECHANGE carries interface classes, and the
        // host's Device event names the same class.
        public static readonly Guid GUID_DEVCLASS_MOUSE = new Guid("378DE44C-56EF-11D1-BC8C-00A0C91405DD");
        public static readonly Guid GUID_DEVINTERFACE_DISPLAY = new Guid("5B45201D-F2F2-4F3B-85BB-30FF1F953599");

        /// <summary>
        /// StdCall matches the native callback. The delegate stored in Callback must stay
        /// referenced by managed code until PowerUnregisterSuspendResumeNotification, because the
        /// native side keeps only a function pointer, and a collected delegate leaves it dangling.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int DeviceNotifyCallbackRoutine(IntPtr context, int type, IntPtr setting);

        [StructLayout(LayoutKind.Sequential)]
        public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            public DeviceNotifyCallbackRoutine Callback;
            public IntPtr Context;
        }

        /// <summary>
        /// Has no StructLayout because the Data array holds the native variable-length buffer, so
        /// this struct is filled by ConvertUnmanagedPtrtoPwrBroadcastSetting rather than by the
        /// marshaller.
        /// </summary>
        public struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public byte[] Data;
        }

        /// <summary>
        /// This is the common header of every WM_DEVICECHANGE lParam structure: read it first, and
        /// cast further only when dbch_DeviceType says the longer device-interface form follows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_HDR
        {
            public uint dbch_size;
            public uint dbch_DeviceType;
            public uint dbch_reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public uint dbcc_size;
            public uint dbcc_devicetype;
            public uint dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// First character of the null-terminated device name, which continues past the
            /// struct's end; the full name has to be read from the native pointer, not from this
            /// field.
            /// </summary>
            public char dbcc_name;
        }

        [DllImport("powrprof.dll")]
        public static extern uint PowerRegisterSuspendResumeNotification(uint flags, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient, ref IntPtr registrationHandle);

        [DllImport("powrprof.dll")]
        public static extern uint PowerUnregisterSuspendResumeNotification(IntPtr registrationHandle);

        /// <summary>Reads a native POWERBROADCAST_SETTING: the setting GUID, DataLength and Data.</summary>
        public static POWERBROADCAST_SETTING ConvertUnmanagedPtrtoPwrBroadcastSetting(IntPtr setting)
        {
            // Layout example: the 16-byte GUID fills offsets 0 to 15, DataLength is the int at 16,
            // and Data starts at 20, so a DataLength of 4 copies bytes 20 to 23 into a 4-byte
            // array.
            var result = new POWERBROADCAST_SETTING { PowerSetting = (Guid)Marshal.PtrToStructure(setting, typeof(Guid)) };
            result.Data = new byte[Marshal.ReadInt32(setting, 16)];
            Marshal.Copy(setting + 20, result.Data, 0, result.Data.Length);
            return result;
        }

        public delegate IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WNDCLASS
        {
            public uint style;
            /// <summary>
            /// Windows calls back into this delegate for the window's whole lifetime, so whoever
            /// fills it must keep the delegate alive, as WindowsMessageWatcher does with its
            /// _wndProc field.
            /// </summary>
            public WndProc lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            public string lpszMenuName;
            public string lpszClassName;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MSG
        {
            public IntPtr hwnd;
            public int message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_DEVICEINTERFACE_FILTER
        {
            public uint dbcc_size;
            public uint dbcc_devicetype;
            public uint dbcc_reserved;
            public Guid dbcc_classguid;
            /// <summary>
            /// The short occupies the name's first character, so the Marshal.SizeOf that
            /// WindowsMessageWatcher writes into dbcc_size covers the header, the class GUID and
            /// that character.
            /// </summary>
            public short dbcc_name;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern ushort RegisterClass(ref WNDCLASS wndClass);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        public static extern IntPtr DefWindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern int GetMessage(out MSG msg, IntPtr hWnd, uint filterMin, uint filterMax);

        [DllImport("user32.dll")]
        public static extern IntPtr DispatchMessage(ref MSG msg);

        [DllImport("user32.dll")]
        public static extern IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid powerSetting, int flags);

        [DllImport("user32.dll")]
        public static extern IntPtr RegisterDeviceNotification(IntPtr recipient, ref DEV_BROADCAST_DEVICEINTERFACE_FILTER filter, int flags);

        [DllImport("wtsapi32.dll")]
        public static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int flags);
    }
}
