// Stand-in for the Vanara.PInvoke.SetupAPI package (not served): the device-information functions
// of setupapi.dll and the device setup classes, declared as Windows defines them.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class SetupAPI
    {
        public static readonly Guid GUID_DEVCLASS_USB = new Guid("36fc9e60-c465-11cf-8056-444553540000");
        public static readonly Guid GUID_DEVCLASS_BLUETOOTH = new Guid("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");

        [Flags]
        public enum DIGCF : uint
        {
            DIGCF_DEFAULT = 0x1,
            DIGCF_PRESENT = 0x2,
            DIGCF_ALLCLASSES = 0x4,
            DIGCF_PROFILE = 0x8,
            DIGCF_DEVICEINTERFACE = 0x10
        }

        public enum SPDRP : uint
        {
            SPDRP_DEVICEDESC = 0x0,
            SPDRP_HARDWAREID = 0x1,
            SPDRP_ENUMERATOR_NAME = 0x16,
            SPDRP_BASE_CONTAINERID = 0x24
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetClassDevsW")]
        public static extern IntPtr SetupDiGetClassDevs(in Guid ClassGuid, string Enumerator, HWND hwndParent, DIGCF Flags);

        [DllImport("setupapi.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, SPDRP Property,
            out uint PropertyRegDataType, SafeHandle PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize);
    }
}
