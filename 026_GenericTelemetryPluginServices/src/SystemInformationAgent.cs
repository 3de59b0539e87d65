/*
 * Builds the machine details in one synchronous pass and hands them back as an already completed
 * task. Region and UI language come from the current culture; serial number, OS version, family
 * and model come from the device utilities; brand and sub-brand come from the BIOS registry
 * values. A single shared instance is handed out.
 */
using System.Globalization;
using System.Threading.Tasks;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.VantageService.Utilities.DeviceInformation;
using Microsoft.Win32;

namespace GenericTelemetryPlugin.Services
{
    /// <summary>The machine's region, language, model and operating system, as the telemetry details read them.</summary>
    internal class SystemInformationAgent
    {
        /// <summary>
        /// The hive is part of the name because Registry.GetValue needs it. A missing key or value,
        /// or a value that is not a string, leaves Brand or SubBrand null.
        /// </summary>
        private const string BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
        private static readonly SystemInformationAgent Instance = new SystemInformationAgent();

        public static SystemInformationAgent GetInstance() => Instance;

        public Task<MachineInformation> GetSystemInformationAsync()
        {
            return Task.FromResult(new MachineInformation
            {
                CountryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName,
                Locale = CultureInfo.CurrentUICulture.Name,
                SerialNumber = Device.Smbios.EvritraSerialNumber,
                OperatingSystemVerion = Device.Os.OsFullVersion,
                Brand = Registry.GetValue(BiosKey, "SystemManufacturer", null) as string,
                SubBrand = Registry.GetValue(BiosKey, "SystemVersion", null) as string,
                Family = Device.Smbios.Family,
                MTM = Device.Smbios.Mtm
            });
        }
    }
}
