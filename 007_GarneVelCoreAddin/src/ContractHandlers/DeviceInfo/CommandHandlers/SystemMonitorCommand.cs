/*
 * Takes one sample of processor, memory, GPU-engine and network load and returns it as JSON.
 * Handle opens a PerformanceMonitor for four counter paths and lets Collect take two readings one
 * second apart. It shapes the per-instance rates into an anonymous object and serializes it. The
 * same JSON goes first to the progress callback and then back to the caller in a success Response.
 * An exception raised along the way is logged and turned into an error Response that carries no
 * payload.
 */
using System;
using System.Linq;
using GarneVel.CoreAddin.ContractHandlers.DeviceInfo.Monitor;
using GarneVel.CoreAddin.PayloadTypes.DeviceInfo;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers
{
    /// <summary>
    /// One sample of the system's load over one second: processor, memory, GPU engines and network
    /// adapters. The sample goes to the progress callback, then comes back as the result.
    /// </summary>
    public static class SystemMonitorCommand
    {
        private const string Cpu = @"\Processor(_Total)\% Processor Time";
        private const string GpuEngines = @"\GPU Engine(*)\Utilization Percentage";
        private const string Received = @"\Network Interface(*)\Bytes Received/sec";
        private const string Sent = @"\Network Interface(*)\Bytes Sent/sec";

        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            try
            {
                using (var monitor = new PerformanceMonitor(Cpu, GpuEngines, Received, Sent))
                {
                    // Zero values are kept here (skipZero is false), so every adapter in the
                    // received counter is listed even when idle. Only the GPU engines are filtered
                    // below, on Value > 0.
                    var samples = monitor.Collect(1000, false);
                    // The sent rates are looked up by adapter name below. An adapter with a
                    // received rate but no sent entry gets an upload of 0, and only adapters in
                    // the received counter appear at all. Both rates are divided by 1024, so 2048
                    // bytes per second becomes 2.
                    var sent = samples[Sent];
                    var sample = new
                    {
                        cpuUtilization = samples[Cpu].Values.FirstOrDefault(),
                        memoryUsage = MemoryInfoCommand.GetMemoryUsage(),
                        // Engine instances end in "_engtype_<type>"; the load of one engine type
                        // is the sum over its instances.
                        gpus = samples[GpuEngines].Where(engine => engine.Value > 0)
                            .GroupBy(engine => engine.Key.Substring(engine.Key.LastIndexOf("engtype_", StringComparison.Ordinal) + "engtype_".Length))
                            .Select(type => new Gpu { Name = type.Key, Utilization = type.Sum(engine => engine.Value) })
                            .ToList(),
                        networkAdapters = samples[Received].Select(adapter => new NetworkAdapterInfo
                        {
                            Name = adapter.Key,
                            DownloadSpeed = adapter.Value / 1024,
                            UploadSpeed = (sent.TryGetValue(adapter.Key, out var up) ? up : 0) / 1024
                        }).ToList()
                    }.ToJson();
                    progressCallback?.Invoke(new Response { Type = ResponseType.Progress, Payload = sample });
                    return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = sample };
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                return new Response { ErrorCode = 498, ErrorDesc = "Monitor-SystemPerformance exception:" + e.Message };
            }
        }
    }
}
