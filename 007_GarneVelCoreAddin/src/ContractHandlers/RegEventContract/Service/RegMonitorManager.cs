/*
 * Keeps one RegMonitor per normalised registry path and view, and runs one background thread that
 * waits on their notify events and has the signalled monitor fire its change events. GetInstance
 * creates a monitor on first request, maps its NotifyEvent back to it and sets StopEvent so the
 * thread rebuilds its wait list. Each pass retries registering enabled monitors that are not yet
 * monitoring, waits up to 10 seconds on StopEvent plus at most 63 notify events, and polls the
 * rest without blocking. Stop sets a flag read at the top of each pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.StringUtil;

namespace GarneVel.CoreAddin.ContractHandlers.RegEventContract.Service
{
    public static class RegMonitorManager
    {
        /// <summary>
        /// Keyed by full path and view flag, as "HKEY_CURRENT_USER\SOFTWARE\X:True".
        /// </summary>
        private static readonly ConcurrentDictionary<string, RegMonitor> RegistryMonitorMap;
        /// <summary>
        /// Maps a signalled notify handle back to the monitor that owns it.
        /// </summary>
        private static readonly ConcurrentDictionary<WaitHandle, RegMonitor> RegistryMonitorEventMap;
        /// <summary>
        /// Set when a monitor is added, waking WaitAny so the new handle joins the next wait.
        /// </summary>
        private static readonly AutoResetEvent StopEvent;
        /// <summary>
        /// Accepts short or full hive names and maps both to the full name; any other first segment
        /// is rejected.
        /// </summary>
        private static readonly Dictionary<string, string> RegistryKeyShortMaps;
        
        static RegMonitorManager()
        {
            RegistryMonitorMap = new ConcurrentDictionary<string, RegMonitor>();
            RegistryMonitorEventMap = new ConcurrentDictionary<WaitHandle, RegMonitor>();
            StopEvent = new AutoResetEvent(false);
            RegistryKeyShortMaps = new Dictionary<string, string>
            {
                {"HKCR", "HKEY_CLASSES_ROOT"},
                {"HKCU", "HKEY_CURRENT_USER"},
                {"HKLM", "HKEY_LOCAL_MACHINE"},
                {"HKUS", "HKEY_USERS"},
                {"HKEY_CLASSES_ROOT", "HKEY_CLASSES_ROOT"},
                {"HKEY_CURRENT_USER", "HKEY_CURRENT_USER"},
                {"HKEY_LOCAL_MACHINE", "HKEY_LOCAL_MACHINE"},
                {"HKEY_USERS", "HKEY_USERS"}
            };

            AddinEnvironment.RequestKeepAlive();
            // As a background thread it does not hold the process open at shutdown.
            var monitorThread = new Thread(MonitorThread)
                {Name = "RegistryBatchMonitor", IsBackground = true};
            monitorThread.Start();
        }

        /// <summary>
        /// A per-key lock makes the check-and-add atomic, so concurrent callers for one key share a
        /// monitor; the constructor receives the inverse of is32BitView.
        /// </summary>
        public static RegMonitor GetInstance(string regPath, bool is32BitView)
        {
            var fullRegPath = GetFullPath(regPath);
            var key = $"{fullRegPath}:{is32BitView}";
            lock (StringLocker.GetLockObject(key))
            {
                if (!RegistryMonitorMap.ContainsKey(key))
                {
                    var regMonitor = new RegMonitor(fullRegPath, !is32BitView);
                    RegistryMonitorMap[key] = regMonitor;
                    RegistryMonitorEventMap[regMonitor.NotifyEvent] = regMonitor;
                    StopEvent.Set();
                }

                return RegistryMonitorMap[key];
            }
        }


        internal static void Stop()
        {
            Exit = true;

        }


        /// <summary>
        /// Upper-cases, treats '|' and '/' as separators, drops empty segments and expands the
        /// hive, so "hkcu/Software//Foo" becomes "HKEY_CURRENT_USER\SOFTWARE\FOO"; an unknown hive
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        internal static string GetFullPath(string regPath)
        {
            var paths = regPath.ToUpperInvariant().Replace('|', '\\').Replace('/', '\\').Split('\\').Where(item => item != string.Empty).ToArray();
            if (!RegistryKeyShortMaps.TryGetValue(paths[0], out var fullKey))
            {
                throw new ArgumentOutOfRangeException(paths[0] + " is not supported! Supported keys are " +
                                                      string.Join(",", RegistryKeyShortMaps.Keys));
            }

            paths[0] = fullKey;
            return string.Join("\\", paths);
        }

        /// <summary>
        /// Read only at the top of each pass, so Stop takes effect once the current wait returns,
        /// within about 10 seconds.
        /// </summary>
        private static bool Exit = false;
        private static void MonitorThread()
        {
            // Reused and rebuilt each pass from the current map.
            var waitHandles = new List<WaitHandle>();

            while (!Exit)
            {

                MonitorNotMonitoringKeys(); // in case some milestone not occurred yet

                waitHandles.Clear();
                waitHandles.Add(StopEvent);
                // Snapshot of handles; monitors added later are picked up on the next pass.
                var notifyEvents = RegistryMonitorEventMap.Keys.ToArray();
                waitHandles.AddRange(notifyEvents.Take(63));

                // Index 0 is StopEvent, which only restarts the loop. WaitAny allows at most 64
                // handles, so at most 63 monitors can be waited on; the others are polled below
                // after each wait. The timeout makes sure unregistered keys are retried every 10
                // seconds.
                var nEvent = WaitHandle.WaitAny(waitHandles.ToArray(), TimeSpan.FromSeconds(10));
                // A timeout or StopEvent skips straight to polling and the next pass.
                if (nEvent != WaitHandle.WaitTimeout && nEvent != 0)
                {
                    var eventHandle = waitHandles[nEvent];
                    if (RegistryMonitorEventMap.TryGetValue(eventHandle, out var regMonitor))
                    {
                        regMonitor.FireRegistryChangeEvents();
                    }

                }

                // Handles beyond the first 63 are tested with a zero timeout, so they are noticed
                // only once per pass.
                foreach (var eventHandle in notifyEvents.Skip(63).Where(it => it.WaitOne(0)))
                {
                    RegistryMonitorEventMap[eventHandle].FireRegistryChangeEvents();
                }
            }
        }

        /// <summary>
        /// Registration is retried on every pass; after a successful one the change events fire at
        /// once. An exception is logged and the next monitor is still tried.
        /// </summary>
        private static void MonitorNotMonitoringKeys()
        {
            foreach (var regMonitor in RegistryMonitorEventMap.Values.Where(it =>
                it.RegistryMonitor.MonitorEnabled && !it.RegistryMonitor.IsMonitoring))
            {
                try
                {
                    regMonitor.RegistryMonitor.RegisterMonitor();
                    if (regMonitor.RegistryMonitor.IsMonitoring)
                    {
                        regMonitor.FireRegistryChangeEvents();
                    }
                }
                catch (Exception e)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Warn(
                        $"Exception while monitor not monitoring keys. error massage: {e}");
                }
            }
        }
    }
}
