/*
 * Watches one registry key through the Win32 change-notification call and signals a
 * caller-supplied AutoResetEvent when the key changes. The constructor turns a path such as
 * "HKCU\Software\X" into a hive and a subkey, placing per-user hives under HKEY_USERS with the
 * current SID. RegisterMonitor then opens the key and arms one notification. Each notification
 * fires once, so RegisterMonitor must be called again after every signal, as
 * RegMonitor.FireRegistryChangeEvents does. A session logon or unlock marks the path stale and
 * sets the same event, and the next RegisterMonitor call rebuilds the path.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using GarneVel.CoreAddin.Entry;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Impersonate;
using Microsoft.Win32.SafeHandles;
using Vanara.PInvoke;
using static Vanara.PInvoke.AdvApi32;
using static Vanara.PInvoke.Kernel32;

namespace GarneVel.CoreAddin.ContractHandlers.RegEventContract.Service
{
    public class AsyncRegistryMonitor : IDisposable
    {
        private const REGSAM ReadControl = (REGSAM)0x00020000;

        private readonly REGSAM _flags;
        private readonly AutoResetEvent _notifyEvent;

        public RegNotifyChangeFilter MonitorFlags { get; set; } = RegNotifyChangeFilter.REG_NOTIFY_CHANGE_NAME | RegNotifyChangeFilter.REG_NOTIFY_CHANGE_LAST_SET;

        /// <summary>
        /// Creates a registry monitor.
        /// Can be used to monitor a value or key for changes.
        /// </summary>
        /// <param name="name">Name of the path the registry key or value is located.</param>
        /// <param name="is32BitView">Indicates whether the registry is to be accessed via its 64-bit view or 32-bit view.</param>
        public AsyncRegistryMonitor(string name, AutoResetEvent notifyEvent, bool is32BitView = true)
        {
            Name = name;

            this._monitorKey = null;
            // Both results start as failures, so the first RegisterMonitor call always opens the
            // key.
            this._regNotifyChangeResult = Win32Error.ERROR_ACCESS_DENIED;
            this._openKeyResult = Win32Error.ERROR_ACCESS_DENIED;

            this._notifyEvent = notifyEvent;

            //check path
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            this._flags = REGSAM.KEY_QUERY_VALUE | REGSAM.KEY_NOTIFY | ReadControl;

            // RegMonitor passes the inverse of its own 64-bit flag, so true here selects the
            // 32-bit view.
            this._flags |= is32BitView ? REGSAM.KEY_WOW64_32KEY : REGSAM.KEY_WOW64_64KEY;

            InitRegistryKey(Name);
        }

        public bool MonitorEnabled { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Gets a value indicating whether the monitor is currently running.
        /// </summary>
        /// <value>
        /// <c>true</c> if the monitor is running; otherwise, <c>false</c>.
        /// </value>
        public bool IsMonitoring { get; private set; }

        public bool NeedRefreshRegPath { get; private set; }

        /// <summary>
        /// Read at each RegisterMonitor call. RegMonitor sets it once an empty value name is
        /// subscribed, and from then on changes anywhere below the key also signal.
        /// </summary>
        public bool WatchSubTree { get; set; }

        private SafeRegistryHandle _monitorKey;
        private Win32Error _openKeyResult;
        private HKEY _registryHive;
        private string _registrySubName;
        private Win32Error _regNotifyChangeResult;


        /// <summary>
        /// Starts listening for events that indicates a change in a registry key or registry value.
        /// </summary>
        public void RegisterMonitor()
        {
            // While disabled, nothing is re-armed, so no further notifications arrive after the
            // last unsubscribe.
            if (!MonitorEnabled)
            {
                return;
            }

            // Cleared first, so it is true only when this call armed a notification.
            IsMonitoring = false;

            if (NeedRefreshRegPath)
            {
                InitRegistryKey(Name);
                // A rebuilt path needs a fresh handle, so the open result is forced to a failure
                // to enter the reopen branch below.
                this._openKeyResult = Win32Error.ERROR_ACCESS_DENIED;
            }

            // Reopens after an earlier open failure or notify failure. While both calls succeeded,
            // the existing handle is reused.
            if (this._openKeyResult.Failed || this._regNotifyChangeResult.Failed)
            {
                if (this._monitorKey != null && !this._monitorKey.IsClosed && !this._monitorKey.IsInvalid)
                {
                    this._monitorKey.Dispose();
                    this._monitorKey = null;
                }

                this._openKeyResult = RegOpenKeyEx(this._registryHive, this._registrySubName, 0, this._flags, out this._monitorKey);
            }


            if (this._openKeyResult.Succeeded)
            {
                // The final true asks for asynchronous notification: the call returns at once, and
                // the event is set on the next change, one time only.
                this._regNotifyChangeResult =
                    RegNotifyChangeKeyValue(this._monitorKey, WatchSubTree, MonitorFlags, _notifyEvent, true);

                IsMonitoring = this._regNotifyChangeResult.Succeeded;
            }

            // A missing key is not logged, so repeatedly re-arming a path that does not exist yet
            // adds no warnings.
            if (!IsMonitoring && this._openKeyResult != Win32Error.ERROR_FILE_NOT_FOUND)
            {
                LogUtil.Logger.Warn($"Failed to start monitor, reason: RegOpen: {this._openKeyResult}, RegNotifyChange: {this._regNotifyChangeResult}");
            }
        }

        private void InitRegistryKey(string name)
        {
            // Example: "HKCU\Software\X" splits into {"HKCU","Software","X"}, so the root is
            // "HKCU" and subName is "Software\X". A bare "HKLM" gives an empty subName, which
            // addresses the hive itself.
            var nameArr = name.Split('\\');

            var subName = string.Join("\\", nameArr, 1, nameArr.Length - 1);

            var root = nameArr[0];

            switch (root)
            {
                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    using (var helper = new ImpersonateHelper())
                    {
                        //New SID means User Switching
                        using (WindowsIdentity currentWI = WindowsIdentity.GetCurrent())
                        {
                            // Removing before adding keeps exactly one handler when the path is
                            // rebuilt after a logon or unlock.
                            AddinEntry.SessionLogonUnlockEvent -= this.OnRefreshNeeded;
                            AddinEntry.SessionLogonUnlockEvent += this.OnRefreshNeeded;
                            var currentUserSid = currentWI.User?.Value;
                            // With no SID, the hive and subkey keep their previous values.
                            if (currentUserSid != null)
                            {
                                this._registryHive = HKEY.HKEY_USERS;
                                // Example: "HKCR\Software\X" becomes "<SID>_Classes\Software\X"
                                // under HKEY_USERS.
                                this._registrySubName = currentUserSid + "_Classes\\" + subName;
                            }
                        }
                    }

                    break;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    using (var helper = new ImpersonateHelper())
                    {
                        //New SID means User Switching
                        using (WindowsIdentity currentWI = WindowsIdentity.GetCurrent())
                        {
                            AddinEntry.SessionLogonUnlockEvent -= this.OnRefreshNeeded;
                            AddinEntry.SessionLogonUnlockEvent += this.OnRefreshNeeded;
                            var currentUserSid = currentWI.User?.Value;
                            if (currentUserSid != null)
                            {
                                this._registryHive = HKEY.HKEY_USERS;
                                // Example: "HKCU\Software\X" becomes "<SID>\Software\X" under
                                // HKEY_USERS.
                                this._registrySubName = currentUserSid + "\\" + subName;
                            }
                        }
                    }

                    break;
                case "HKUS":
                case "HKEY_USERS":
                    this._registryHive = HKEY.HKEY_USERS;
                    this._registrySubName = subName;
                    break;
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    this._registryHive = HKEY.HKEY_LOCAL_MACHINE;
                    this._registrySubName = subName;
                    break;
                default:
                    // The match is case-sensitive, so "hklm" or any unlisted hive name throws
                    // here, including from the constructor.
                    throw new ArgumentException($"The registry hive '{nameArr[0]}' is not supported", "value");
            }
        }

        private void OnRefreshNeeded(object sender, EventArgs e)
        {
            NeedRefreshRegPath = true;
            // Setting the event makes the session change look like a registry change to whoever
            // waits on it, and the following RegisterMonitor call rebuilds the path for the
            // current user.
            this._notifyEvent.Set();
        }

        /// <summary>
        /// Disposes af background monitor 
        /// </summary>
        public void Dispose()
        {
            // Unhooked first, so a later logon or unlock event cannot reach a disposed monitor.
            AddinEntry.SessionLogonUnlockEvent -= this.OnRefreshNeeded;
            this._notifyEvent?.Dispose();
            this._monitorKey?.Dispose();
        }

    }
}
