/*
 * Watches one registry value through WMI and, whenever it changes, calls a callback with the last
 * segment of the key path. The constructor first makes sure every key along the path exists under
 * HKEY_LOCAL_MACHINE or HKEY_USERS and adds a LastDate value. It then stores the path with doubled
 * backslashes for WQL. Start builds a RegistryValueChangeEvent query and subscribes to it; Stop
 * halts the watcher and Dispose releases it.
 */
using Microsoft.Win32;
using System;
using System.Management;
using Evritra.PluginUtilities;

namespace PluginUtilities
{
    public class RegistryMonitorClass : IDisposable
    {
        private readonly PluginHostInvokerV1 _pluginHost;
        public struct RegMonitorParams
        {
            public string hive;
            public string valueName;
            public string keyPath;
            public Action<string> callbackMethod;
        }
        private string _hive;
        private string _keyPath;
        private string _valueName;
        private readonly PluginHostInvokerV1 _host;
        private readonly Action<string> _callback; 
        private ManagementEventWatcher watcher;

        public RegistryMonitorClass(RegMonitorParams regMonitorParams, PluginHostInvokerV1 hostInvokerV1)
        {
            _pluginHost = hostInvokerV1;
            CreateRegIfDoesNotExists(regMonitorParams.hive, regMonitorParams.keyPath);
            _hive = regMonitorParams.hive;
            // WQL string literals treat a backslash as an escape, so each separator is doubled;
            // the doubled path is used only for the query and TaskName.
            _keyPath = regMonitorParams.keyPath.Replace("\\", "\\\\");
            _valueName = regMonitorParams.valueName;
            _callback = regMonitorParams.callbackMethod;
            _host = hostInvokerV1;
        }

        public void Start()
        {
            try
            {   //both local and user session support
                // The hive must be a name WMI accepts for this event; an invalid query fails here
                // and is logged, not thrown.
                string queryString = $"SELECT * FROM RegistryValueChangeEvent WHERE Hive='{EscapeWql(_hive)}' AND KeyPath='{EscapeWql(_keyPath)}' AND ValueName='{EscapeWql(_valueName)}'";
                watcher = new ManagementEventWatcher(queryString);
                watcher.EventArrived += new EventArrivedEventHandler(RegistryEventHandler);
                watcher.Start();
            }
            catch (Exception ex)
            {
                _host.LogMessage(4, "Exception occured while reg monitor start" + ex.Message);
            }
        }

        private static string EscapeWql(string value)
        {
            // Puts a backslash before each single quote so the value cannot close the quoted
            // literal; null passes through as null.
            return value?.Replace("'", "\\'");
        }

        public void Stop()
        {
            watcher?.Stop();
        }
        public void Dispose()
        {
            watcher?.Dispose();
        }
        private void RegistryEventHandler(object sender, EventArrivedEventArgs e)
        {
            _callback.Invoke(TaskName(_keyPath));
        }
        private string TaskName(string keyPath)
        {
            // Splitting the doubled path leaves empty pieces between separators, but the last
            // piece is still the key name. For example, SOFTWARE\Foo\Task1 is stored as
            // SOFTWARE\\Foo\\Task1, splits into SOFTWARE, empty, Foo, empty, Task1, and returns
            // Task1.
            string[] str = _keyPath.Split('\\');
            return str[str.Length - 1];
        }

        private void CreateRegIfDoesNotExists(string hive, string keyPath)
        {
            _pluginHost.LogMessage(4, "hive :" + hive + " keypath " +  keyPath);
            // The first segment is only opened, never created; each later segment is created under
            // the path built so far. For SOFTWARE\Foo\Task1, step one opens SOFTWARE and creates
            // Foo, and step two opens SOFTWARE\Foo and creates Task1.
            string[] arr = keyPath.Split('\\');
            string key = arr[0];
            RegistryKey regKey = null;
            for (int i = 1; i < arr.Length; i++)
            {
                try
                {
                    // The hive is matched by substring; any other hive opens nothing, so no keys
                    // are created.
                    if (hive.Contains("HKEY_LOCAL_MACHINE"))
                    {
                        regKey = Registry.LocalMachine.OpenSubKey(key, true);
                    }
                    else if (hive.Contains("HKEY_USERS"))
                    {
                        regKey = Registry.Users.OpenSubKey(key, true);
                    }
                    // If the parent cannot be opened, the path is not extended, so the path passed
                    // to AddLastDateValueIfDoesNotExist ends at the last key reached.
                    if (regKey != null)
                    {
                        if (regKey.OpenSubKey(arr[i], true) == null)
                        {
                            regKey.CreateSubKey(arr[i]);
                        }
                        key = key + "\\" + arr[i];
                    }
                }
                catch(Exception ex) 
                {
                    _pluginHost.LogMessage(4, "exception while creating folder:" + ex.Message);
                }
            }
            regKey?.Close();
            AddLastDateValueIfDoesNotExist(hive, key);
        }

        private void AddLastDateValueIfDoesNotExist(string hive, string path)
        {
            RegistryKey regKey = null;
            //set last  date to initial value if not set
            try
            {
                if (hive.Contains("HKEY_LOCAL_MACHINE"))
                {
                    regKey = Registry.LocalMachine.OpenSubKey(path, true);
                }
                else if (hive.Contains("HKEY_USERS"))
                {
                    regKey = Registry.Users.OpenSubKey(path, true);
                }
                if (regKey != null && regKey.GetValue("LastDate") == null)
                {
                    // The value written is the default DateTime, its minimum value, as text in the
                    // current culture's format; an existing LastDate is left as it is.
                    regKey.SetValue("LastDate", new DateTime().ToString(), RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(4, "Exception while creating Datetime :" + ex.Message);

            }
            finally
            {
                if (regKey != null)
                {
                    regKey.Close();
                }
            }
        }
        
    }
}
