// The host's part after a host event: an add-in that goes on working in the background asks the
// host to keep it loaded (AddinEnvironment.RequestKeepAlive); the host waits while it asks.
using System.Diagnostics;
using System.Threading;
using Evritra.VantageService.Utilities.Addin;

namespace Example
{
    public static class KeepAlive
    {
        /// <summary>Gives the add-ins a moment to ask, then waits (at most two minutes) while any asks.</summary>
        public static void Wait()
        {
            var watch = Stopwatch.StartNew();
            Thread.Sleep(1000);
            while (AddinEnvironment.KeepAlive && watch.Elapsed.TotalMinutes < 2)
            {
                Thread.Sleep(200);
            }
        }
    }
}
