using System;
using GarneVel.CoreAddin.ContractHandlers.DeviceInfo.Monitor;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers
{
    /// <summary>
    /// One sample over one second of each busy processor and disk: the busy share, in percent, per
    /// instance. The sample goes to the progress callback, then comes back as the result.
    /// </summary>
    public static class PerformanceInfoCommand
    {
        private const string Processors = @"\Processor(*)\% Processor Time";
        private const string Disks = @"\PhysicalDisk(*)\% Disk Time";

        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            try
            {
                using (var monitor = new PerformanceMonitor(Processors, Disks))
                {
                    var samples = monitor.Collect(1000, true);
                    var sample = new { processors = samples[Processors], disks = samples[Disks] }.ToJson();
                    progressCallback?.Invoke(new Response { Type = ResponseType.Progress, Payload = sample });
                    return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = sample };
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                return new Response { ErrorCode = 498, ErrorDesc = "Monitor-PerformanceInfo exception:" + e.Message };
            }
        }
    }
}
