/*
 * Gathers the machine's details into one MachineInformation synchronously, from the current UI
 * culture and region, the BIOS registry key and the SMBIOS data; the async method only wraps that
 * result in a completed task.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.VantageService.Utilities.DeviceInformation;
using Microsoft.Win32;

namespace GenericMessagingPlugin.Shared
{
    public interface IMachineInformationAgent
    {
        MachineInformation GetSystemInformation();

        Task<MachineInformation> GetSystemInformationAsync();
    }

    /// <summary>The machine's language, region and model, as the messages' rules read them.</summary>
    public class MachineInformationAgent : IMachineInformationAgent
    {
        private const string BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
        private static readonly MachineInformationAgent Instance = new MachineInformationAgent();

        public static MachineInformationAgent GetInstance() => Instance;

        /// <summary>
        /// A missing or unparseable FirstRunDate becomes DateTime.MinValue; a parsed one is read as
        /// UTC and, because AdjustToUniversal is not given, returned in local time.
        /// </summary>
        public MachineInformation GetSystemInformation()
        {
            // Locale and CountryCode are two-letter codes such as en and US; a registry value that
            // is absent, or is not a string, leaves Brand or Manufacturer null.
            return new MachineInformation
            {
                Locale = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                CountryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName,
                Brand = Registry.GetValue(BiosKey, "SystemVersion", null) as string,
                Family = Device.Smbios.Family,
                MTM = Device.Smbios.Mtm,
                Manufacturer = Registry.GetValue(BiosKey, "SystemManufacturer", null) as string,
                Enclosure = Registry.GetValue(BiosKey, "EnclosureType", null)?.ToString(),
                SerialNumber = Device.Smbios.EvritraSerialNumber,
                FirstRunDate = DateTime.TryParse(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\VantageService", "FirstRunDate", null) as string,
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var firstRun) ? firstRun : DateTime.MinValue
            };
        }

        public Task<MachineInformation> GetSystemInformationAsync() => Task.FromResult(GetSystemInformation());
    }
}
