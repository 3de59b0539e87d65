/*
 * Builds a disk report by walking WMI associations: each Win32_DiskDrive, then its partitions
 * through Win32_DiskDriveToDiskPartition, then each partition's logical disks through
 * Win32_LogicalDiskToPartition. Drive sizes come from WMI, while the sizes of lettered volumes
 * come from DriveInfo. Any exception during the walk ends in ErrorCode 498 with no partial result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using GarneVel.CoreAddin.PayloadTypes.DeviceInfo;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers
{
    /// <summary>
    /// Lists the physical drives (WMI Win32_DiskDrive) with their lettered partitions and the size
    /// and free space of each.
    /// </summary>
    public static class DiskInfoCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            try
            {
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = GetDiskInfo().ToJson() };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                return new Response { ErrorCode = 498, ErrorDesc = "Get-DiskInfo exception:" + e.Message };
            }
        }

        private static DiskInfo GetDiskInfo()
        {
            var disks = new List<PhysicalDisk>();
            using (var drives = new ManagementObjectSearcher("SELECT DeviceID, Model, MediaType, Size FROM Win32_DiskDrive"))
            {
                foreach (ManagementObject drive in drives.Get())
                {
                    // A drive without a Size value reports 0, and a missing DeviceID passes null
                    // to GetPartitions.
                    disks.Add(new PhysicalDisk
                    {
                        Model = drive["Model"]?.ToString(),
                        MediaType = drive["MediaType"]?.ToString(),
                        SizeInBytes = Convert.ToInt64(drive["Size"] ?? 0L),
                        Partitions = GetPartitions(drive["DeviceID"]?.ToString())
                    });
                }
            }

            return new DiskInfo { Disks = disks };
        }

        private static IList<Partition> GetPartitions(string driveDeviceId)
        {
            var partitions = new List<Partition>();
            // WQL ASSOCIATORS OF query; the doubled braces are C# escapes that produce the single
            // braces WQL needs around the object path.
            var drivePartitions = $"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{driveDeviceId}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition";
            using (var partitionSearcher = new ManagementObjectSearcher(drivePartitions))
            {
                foreach (ManagementObject partition in partitionSearcher.Get())
                {
                    // A partition with no drive letter has no associated logical disk, so it adds
                    // nothing to the list.
                    var logicalDisks = $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_LogicalDiskToPartition";
                    using (var logicalSearcher = new ManagementObjectSearcher(logicalDisks))
                    {
                        // Volumes that are not ready, such as a card reader with no media, are
                        // skipped because DriveInfo.TotalSize throws for them. Example: DeviceID
                        // "C:" gives a DriveInfo named "C:\", which is trimmed back to "C:".
                        partitions.AddRange(logicalSearcher.Get().Cast<ManagementObject>()
                            .Select(logical => new DriveInfo(logical["DeviceID"].ToString()))
                            .Where(drive => drive.IsReady)
                            .Select(drive => new Partition
                            {
                                DriveLetter = drive.Name.TrimEnd('\\'),
                                SizeInBytes = drive.TotalSize,
                                AvaliableSize = drive.AvailableFreeSpace
                            }));
                    }
                }
            }

            return partitions;
        }
    }
}
