using System;
using System.Management;
using System.Security.Principal;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.GamingUtilities
{
    /// <summary>Watches one registry value through WMI's RegistryValueChangeEvent.</summary>
    public class RegistryMonitorHelper
    {
        private ManagementEventWatcher _watcher;

        /// <summary>keyPath has its backslashes doubled, as the WQL query needs.</summary>
        public bool SetRegValueMonitor(string hive, string keyPath, string valueName, EventArrivedEventHandler handler)
        {
            try
            {
                // WMI watches HKEY_CURRENT_USER only as the user's key under HKEY_USERS.
                if (hive == "HKEY_CURRENT_USER")
                {
                    hive = "HKEY_USERS";
                    keyPath = WindowsIdentity.GetCurrent().User.Value + "\\\\" + keyPath;
                }
                _watcher = new ManagementEventWatcher(new WqlEventQuery(
                    $"SELECT * FROM RegistryValueChangeEvent WHERE Hive='{hive}' AND KeyPath='{keyPath}' AND ValueName='{valueName}'"));
                _watcher.EventArrived += handler;
                _watcher.Start();
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "SetRegValueMonitor {0} failed: {1}", valueName, e.Message);
                return false;
            }
        }
    }
}
