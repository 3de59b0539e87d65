/*
 * Gathers one machine description for the Get-DeviceInfo request. BIOS, processor and OS details
 * come mostly from registry values read through Device.Registry. Device identity comes from the
 * SQM machine ID and the Windows product ID, and memory modules come from WMI. GetBiosInfo is also
 * called by the BIOS assistant handler. A memory failure is absorbed and gives a null list, while
 * a failure anywhere else fails the whole request with ErrorCode 498.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using GarneVel.CoreAddin.PayloadTypes.DeviceInfo;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace GarneVel.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers
{
    /// <summary>
    /// Describes the machine: BIOS (SMBIOS values that Windows keeps in the registry), processor,
    /// operating system, device identity and memory modules (WMI Win32_PhysicalMemory).
    /// </summary>
    public static class MachineInfoCommand
    {
        /// <summary>
        /// HKLM-prefixed paths passed to Device.Registry.QueryValue.
        /// </summary>
        private const string BiosKey = @"HKLM\HARDWARE\DESCRIPTION\System\BIOS";
        private const string CpuKey = @"HKLM\HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        private const string WindowsKey = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string SqmClientKey = @"HKLM\SOFTWARE\Microsoft\SQMClient";
        private const string CiPolicyKey = @"HKLM\SYSTEM\CurrentControlSet\Control\CI\Policy";

        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            try
            {
                // Read once and used for both DeviceId fields.
                var machineId = Device.Registry.QueryValue(SqmClientKey, "MachineId", true);
                var machineInfo = new MachineInfo
                {
                    DeviceId = machineId,
                    Bios = GetBiosInfo(),
                    Cpu = GetCpuInfo(),
                    Os = GetOsInfo(),
                    DeviceSpec = new DeviceSpecInfo
                    {
                        DeviceName = Environment.MachineName,
                        DeviceId = machineId,
                        ProductId = Device.Registry.QueryValue(WindowsKey, "ProductId", true)
                    },
                    Memories = GetMemories()
                };
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = machineInfo.ToJson() };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                return new Response { ErrorCode = 498, ErrorDesc = "Get-DeviceInfo exception:" + e.Message };
            }
        }

        internal static BiosInfo GetBiosInfo()
        {
            var registry = Device.Registry;
            // The EC version is built from two separate values; when the major release is missing,
            // the whole version is null. Example: major 1 and minor 25 give "1.25".
            var ecMajor = registry.QueryValue(BiosKey, "ECFirmwareMajorRelease", true);
            var ecMinor = registry.QueryValue(BiosKey, "ECFirmwareMinorRelease", true);
            // The machine type is the first four characters of the MTM, so "20XW0001US" gives
            // "20XW"; a shorter or null MTM is used unchanged.
            var mtm = Device.Smbios.Mtm;
            return new BiosInfo
            {
                Manufacturer = registry.QueryValue(BiosKey, "BIOSVendor", true),
                BiosVersion = registry.QueryValue(BiosKey, "BIOSVersion", true),
                BiosDate = registry.QueryValue(BiosKey, "BIOSReleaseDate", true),
                EcVersion = ecMajor == null ? null : $"{ecMajor}.{ecMinor}",
                Family = registry.QueryValue(BiosKey, "SystemFamily", true),
                Sku = registry.QueryValue(BiosKey, "SystemSKU", true),
                Mtm = mtm,
                Mt = mtm?.Length >= 4 ? mtm.Substring(0, 4) : mtm,
                Brand = registry.QueryValue(BiosKey, "SystemManufacturer", true),
                SubBrand = registry.QueryValue(BiosKey, "SystemVersion", true),
                SerialNumber = Device.Smbios.EvritraSerialNumber
            };
        }

        /// <summary>
        /// Type is the process's PROCESSOR_ARCHITECTURE variable while AddressWidth follows the OS
        /// bitness, so a 32-bit process on 64-bit Windows can report x86 with width 64.
        /// </summary>
        private static CpuInfo GetCpuInfo()
        {
            return new CpuInfo
            {
                Name = Device.Registry.QueryValue(CpuKey, "ProcessorNameString", true)?.Trim(),
                Vendor = Device.Registry.QueryValue(CpuKey, "VendorIdentifier", true),
                Type = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"),
                AddressWidth = Environment.Is64BitOperatingSystem ? "64" : "32"
            };
        }

        private static OperatingSystemInfo GetOsInfo()
        {
            // InstallDate holds seconds since the Unix epoch and is formatted as UTC with a
            // literal Z; a missing or non-numeric value gives a null FirstRunDate.
            var installDate = Device.Registry.QueryValue(WindowsKey, "InstallDate", true);
            // Geo and Locale describe the current region and UI culture of this process, and S
            // mode counts as on only when SkuPolicyRequired reads exactly "1".
            return new OperatingSystemInfo
            {
                Sku = Device.Registry.QueryValue(WindowsKey, "EditionID", true),
                Name = Device.Os.OsName,
                Version = Device.Os.OsFullVersion,
                Bitness = Environment.Is64BitOperatingSystem ? "64" : "32",
                FirstRunDate = long.TryParse(installDate, out var seconds)
                    ? DateTimeOffset.FromUnixTimeSeconds(seconds).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                    : null,
                Geo = RegionInfo.CurrentRegion.TwoLetterISORegionName,
                Locale = CultureInfo.CurrentUICulture.Name,
                IsSMode = Device.Registry.QueryValue(CiPolicyKey, "SkuPolicyRequired", true) == "1"
            };
        }

        /// <summary>
        /// Null when WMI cannot be queried.
        /// </summary>
        private static IList<MemoryInfo> GetMemories()
        {
            try
            {
                // Type is the raw SMBIOSMemoryType number as text, and a missing Capacity gives 0.
                using (var searcher = new ManagementObjectSearcher("SELECT SMBIOSMemoryType, Capacity, SerialNumber FROM Win32_PhysicalMemory"))
                {
                    return searcher.Get().Cast<ManagementObject>().Select(memory => new MemoryInfo
                    {
                        Type = memory["SMBIOSMemoryType"]?.ToString(),
                        SizeInBytes = Convert.ToInt64(memory["Capacity"] ?? 0L),
                        SerialNumber = memory["SerialNumber"]?.ToString()?.Trim()
                    }).ToList();
                }
            }
            catch (Exception e)
            {
                // Logged as a warning and answered as null, so the rest of the machine description
                // still goes out.
                LogUtil.Logger.Warn("Get memories failed: " + e.Message);
                return null;
            }
        }
    }
}
