/*
 * Launches HotkeyMonitor.exe from the gaming plug-in folder and reports its process id.
 */
using System;
using System.Diagnostics;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.NerveCenterSPlugin
{
    /// <summary>Starts the hotkey monitor program of the gaming plug-in folder.</summary>
    class HokeyMonitorResponder
    {
        private const string HotkeyMonitorFile = "HotkeyMonitor.exe";

        public bool LaunchHotkeyMonitorSyn(out int pid)
        {
            pid = 0;
            try
            {
                // Disposing the Process frees only the managed handle; the started program keeps
                // running. Any start failure is logged and returns false, with pid left at 0.
                using (Process process = Process.Start(PathConstants.Get.GamingPluginFolder + HotkeyMonitorFile))
                {
                    pid = process.Id;
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "LaunchHotkeyMonitorSyn failed: " + e.Message);
                return false;
            }
        }
    }
}
