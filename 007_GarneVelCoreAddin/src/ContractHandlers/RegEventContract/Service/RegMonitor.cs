using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.RegEventContract.Service
{

    /// <summary>
    /// One instance per key path and view. It counts subscribers per value name, remembers the last
    /// value read for each name, and on each notification publishes the values that differ.
    /// </summary>
    public class RegMonitor : IDisposable
    {
        public event EventHandler<string> RegistryChangeEvent;

        public string RegPath { get; }

        public bool Is64BitView { get; }

        public AsyncRegistryMonitor RegistryMonitor { get; }

        /// <summary>
        /// Maps value name to the last value read. The empty name stands for a whole-key
        /// subscription.
        /// </summary>
        private readonly Dictionary<string, string> _previousValues = new Dictionary<string, string>();
        public AutoResetEvent NotifyEvent { get; }

        private int _referenceCount;
        private readonly Dictionary<string, int> _referenceDictionary = new Dictionary<string, int>();
        /// <summary>
        /// Static, so every monitor shares one registry reader. Replacing it affects all instances.
        /// </summary>
        public static IRegistryQuery Registry { get; set; } = Device.Registry;
        private readonly object _locker = new object();

        public RegMonitor(string regPath, bool is64BitView)
        {
            this.RegPath = regPath;
            this.Is64BitView = is64BitView;
            NotifyEvent = new AutoResetEvent(false);
            // AsyncRegistryMonitor takes a 32-bit flag, hence the negation.
            this.RegistryMonitor = new AsyncRegistryMonitor(regPath, NotifyEvent, !is64BitView);
        }
        public int Subscribe(string valueName)
        {
            lock (_locker)
            {
                // The baseline is re-read on every Subscribe, so later comparisons start from the
                // value at the most recent subscription.
                _previousValues[valueName] = Registry.QueryValue(this.RegPath, valueName, this.Is64BitView);
                if (!_referenceDictionary.ContainsKey(valueName))
                {
                    _referenceDictionary[valueName] = 0;
                }
                _referenceDictionary[valueName]++;

                // Unsubscribe leaves subtree watching switched on.
                if (valueName == string.Empty)
                {
                    RegistryMonitor.WatchSubTree = true;
                }

                // The first subscriber enables the monitor and sets the event. That wakes the
                // waiter, which arms the first notification.
                if (!RegistryMonitor.MonitorEnabled)
                {
                    RegistryMonitor.MonitorEnabled = true;
                    NotifyEvent.Set();
                }

                // Returns the total across all names. For example, two subscriptions to "A" and
                // one to "" give 3.
                return ++_referenceCount;
            }
        }

        public int Unsubscribe(string valueName)
        {
            lock (_locker)
            {
                // Decremented even for a name that is not tracked. The count is clamped to 0
                // below.
                _referenceCount--;
                if (_referenceDictionary.ContainsKey(valueName))
                {

                    //the rest are all reg value, only record the reference count
                    if (--_referenceDictionary[valueName] <= 0)
                    {
                        _referenceDictionary.Remove(valueName);
                        _previousValues.Remove(valueName);
                    }
                }

                //stop monitor only when I am the last one
                if (_referenceCount <= 0)
                {
                    _referenceCount = 0;
                    RegistryMonitor.MonitorEnabled = false;
                }

                return _referenceCount;
            }
        }

        public void Dispose()
        {
            RegistryMonitor?.Dispose();
            NotifyEvent?.Dispose();
        }

        internal void FireRegistryChangeEvents()
        {
            try
            {
                lock (_locker)
                {
                    try
                    {
                        // Iterates over a snapshot because the loop writes new values back into the
                        // dictionary.
                        foreach (var pair in _previousValues.ToArray())
                        {
                            var newValue = Registry.QueryValue(this.RegPath, pair.Key, this.Is64BitView);

                            /*
                             * RegMonitorManager will fire when any subkeys in the subtree have been changed.
                             * But it can't provide the exact value which have been changed.
                             * Deal with it in following way to over it:
                             * Set subtree valuename to be an empty string. empty string means default value.
                             * Ignore any subtree value change notification.
                             */

                            ///It's possible to send multiple valuechange events for one path because of 2 reasons.
                            ///1. Someother tasks change a watched reg more than one time.
                            ///2. WatchSubKey is set to true, if there are some changes in subkeys, those events also will be received here.
                            if (newValue != pair.Value || pair.Key == string.Empty)
                            {
                                //all subscription value will be updated to send value change event. 
                                //No matter RawData is same or not. this will make vanty and wcp send RegChange event to UI 
                                //when some reg key rewrite with same value. 
                                var arg = new RegistryChangeEventArgs
                                {
                                    Is32BitView = !this.Is64BitView,
                                    KeyPath = this.RegPath,
                                    ValueName = pair.Key,
                                    OldValue = pair.Value,
                                    NewValue = newValue
                                };
                                EventHelper.FireCustomEvent(new Event { Name = KnownEvents.RegistryChangeEvent.ToString(), EventArgs = arg.ToJson() });

                                // The new value becomes the baseline for the next notification.
                                _previousValues[pair.Key] = newValue;
                                RegistryChangeEvent?.Invoke(this, this.RegPath);
                            }
                        }
                    }
                    finally
                    {
                        // Rearms the one-shot notification after all values have been compared. An
                        // exception earlier in the loop still reaches this call.
                        RegistryMonitor.RegisterMonitor();
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }
    }
}
