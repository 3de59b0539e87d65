/*
 * Answers Get-MemoryUsage with the total and available physical memory from one
 * GlobalMemoryStatusEx call. GetMemoryUsage is internal and returns the figures without the
 * Response wrapper.
 */
using System;
using GarneVel.CoreAddin.PayloadTypes.DeviceInfo;
using Evritra.VantageService.Utilities.Contract;
using Vanara.PInvoke;

namespace GarneVel.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers
{
    /// <summary>
    /// Total and available physical memory, from GlobalMemoryStatusEx.
    /// </summary>
    public static class MemoryInfoCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            try
            {
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = GetMemoryUsage().ToJson() };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                return new Response { ErrorCode = 498, ErrorDesc = "Get-MemoryUsage exception:" + e.Message };
            }
        }

        internal static MemoryUsageInfo GetMemoryUsage()
        {
            // GlobalMemoryStatusEx requires dwLength to hold the struct size before the call.
            var status = Kernel32.MEMORYSTATUSEX.Default;
            if (!Kernel32.GlobalMemoryStatusEx(ref status))
            {
                // On failure the Win32 error is thrown, and Handle turns it into ErrorCode 498.
                Kernel32.GetLastError().ThrowIfFailed();
            }

            // The unsigned byte counts are cast to long for the payload.
            return new MemoryUsageInfo
            {
                TotalSizeInBytes = (long)status.ullTotalPhys,
                AvaliableSize = (long)status.ullAvailPhys
            };
        }
    }
}
