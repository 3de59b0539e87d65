// Stand-in for the add-in SDK's device information (Evritra.VantageService.Utilities.DeviceInformation.Device):
// SMBIOS values from the BIOS key that Windows fills in (HKLM\HARDWARE\DESCRIPTION\System\BIOS) and
// the operating system's name and version.
using System;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    public static class Device
    {
        private const string BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
        private const string WindowsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public static RegistryUtil.IRegistryQuery Registry { get; } = new RegistryUtil.RegistryHelper();

        public static class Smbios
        {
            public static string Family => Microsoft.Win32.Registry.GetValue(BiosKey, "SystemFamily", null) as string;
            public static string Mtm => Microsoft.Win32.Registry.GetValue(BiosKey, "SystemSKU", null) as string;
            public static string EvritraSerialNumber => Microsoft.Win32.Registry.GetValue(BiosKey, "SystemSerialNumber", null) as string;
        }

        public static class Os
        {
            public static string OsName => Microsoft.Win32.Registry.GetValue(WindowsKey, "ProductName", null) as string ?? Environment.OSVersion.Platform.ToString();
            public static string OsFullVersion => Environment.OSVersion.Version.ToString();
            public static string CurrentLocale => System.Globalization.CultureInfo.CurrentUICulture.Name;
        }
    }
}
