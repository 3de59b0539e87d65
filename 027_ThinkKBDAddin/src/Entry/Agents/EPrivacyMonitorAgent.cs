/*
 * Exposes three stdcall entry points of the native eprivacymonitor library, resolved from the
 * assembly's own directory, through a lazily created process-wide singleton. The instance methods
 * forward to the static imports and return their bool unchanged, so starting, ending and the
 * running check all reflect state kept on the native side, not in this object.
 */
using System;
using System.Runtime.InteropServices;
namespace ThinkKBDAddin.Entry.Agents
{
    class EPrivacyMonitorAgent
    {
        private static volatile EPrivacyMonitorAgent instance;
        private static object syncRoot = new Object();

        [DllImport("eprivacymonitor", CallingConvention = CallingConvention.StdCall)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern bool StartEPrivacyMonitor();

        [DllImport("eprivacymonitor", CallingConvention = CallingConvention.StdCall)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern bool EndEPrivacyMonitor();

        [DllImport("eprivacymonitor", CallingConvention = CallingConvention.StdCall)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern bool IsEPrivacyMonitorRunning();

        public bool StartMonitor()
        {
            return StartEPrivacyMonitor();
        }

        public bool EndMonitor()
        {
            return EndEPrivacyMonitor();
        }

        public bool IsMonitorRunning()
        {
            return IsEPrivacyMonitorRunning();
        }

        /// <summary>
        /// Double-checked locking: the volatile field lets the unlocked null test skip the lock
        /// once the instance is set, and the second test inside the lock stops two racing threads
        /// from each creating one.
        /// </summary>
        public static EPrivacyMonitorAgent Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new EPrivacyMonitorAgent();
                    }
                }

                return instance;
            }
        }
    }
}
