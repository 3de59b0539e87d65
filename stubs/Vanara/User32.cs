// Stand-in for the Vanara.PInvoke.User32 package (not served): the called user32.dll functions of the
// window's system menu, declared as Windows defines them.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class User32
    {
        [Flags]
        public enum TrackPopupMenuFlags : uint
        {
            TPM_RIGHTBUTTON = 0x0002,
            TPM_RETURNCMD = 0x0100
        }

        [DllImport("user32.dll")]
        public static extern HMENU GetSystemMenu(HWND hWnd, [MarshalAs(UnmanagedType.Bool)] bool bRevert);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ClientToScreen(HWND hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        public static extern int TrackPopupMenuEx(HMENU hMenu, TrackPopupMenuFlags uFlags, int x, int y, HWND hwnd, IntPtr lptpm = default);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(HWND hWnd, uint msg, IntPtr wParam = default, IntPtr lParam = default);
    }
}
