/*
 * Declares user32 entry points for reading and writing a window's style values and for
 * repositioning a window, plus the matching Win32 constants.
 */
using System;
using System.Runtime.InteropServices;

namespace GarneVel.Utilities.COM
{
    class NativeMethod
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        public static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        public static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width,
            int height, uint flags);

        /// <summary>
        /// Index for GetWindowLong and SetWindowLong that selects the extended style. The SWP
        /// values below are flags for SetWindowPos and are combined with bitwise OR.
        /// </summary>
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_DLGMODALFRAME = 0x00000001;
        public const int SWP_NOSIZE = 0x0001;
        public const int SWP_NOMOVE = 0x0002;
        public const int SWP_NOZORDER = 0x0004;
        public const int SWP_FRAMECHANGED = 0x0020;
    }
}
