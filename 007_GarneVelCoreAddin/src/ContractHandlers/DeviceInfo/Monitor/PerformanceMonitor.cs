using System.Collections.Generic;
using System.Threading;
using Vanara.PInvoke;

namespace GarneVel.CoreAddin.ContractHandlers.DeviceInfo.Monitor
{
    /// <summary>
    /// Samples per-instance rates of the given PDH counter paths (English names). Rates need two
    /// collections, so Collect waits one interval between them.
    /// </summary>
    internal sealed class PerformanceMonitor : CollectionMonitor
    {
        private readonly Dictionary<string, Pdh.SafePDH_HCOUNTER> _counters = new Dictionary<string, Pdh.SafePDH_HCOUNTER>();

        public PerformanceMonitor(params string[] counterPaths)
        {
            foreach (var path in counterPaths)
            {
                Pdh.PdhAddEnglishCounter(Query, path, System.IntPtr.Zero, out var counter).ThrowIfFailed();
                _counters[path] = counter;
            }
        }

        /// <summary>
        /// Counter path to instance name to value; with skipZero, idle instances are left out.
        /// </summary>
        public Dictionary<string, Dictionary<string, double>> Collect(int intervalMilliseconds, bool skipZero)
        {
            Pdh.PdhCollectQueryData(Query).ThrowIfFailed();
            Thread.Sleep(intervalMilliseconds);
            Pdh.PdhCollectQueryData(Query).ThrowIfFailed();

            var samples = new Dictionary<string, Dictionary<string, double>>();
            foreach (var counter in _counters)
            {
                samples[counter.Key] = skipZero ? SampleSkipZero(counter.Value) : Sample(counter.Value);
            }

            return samples;
        }
    }
}
