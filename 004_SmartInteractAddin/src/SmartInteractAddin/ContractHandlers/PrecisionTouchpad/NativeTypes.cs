namespace SmartInteractAddin.ContractHandlers.PrecisionTouchpad
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The notify filter of RegNotifyChangeKeyValue.
    /// </summary>
    [Flags]
    public enum RegNotifyChange : uint
    {
        Name = 0x1,
        Attributes = 0x2,
        LastSet = 0x4,
        Security = 0x8
    }

    /// <summary>
    /// One input event of SendInput. The union is sized by its largest member, the mouse input, so
    /// Marshal.SizeOf gives the size that SendInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public int type;
        public InputUnion ui;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)]
        public MOUSEINPUT mi;
        [FieldOffset(0)]
        public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }
}
