// Stand-in for the add-in SDK's event hub (Evritra.VantageService.Utilities.EventHub): the host
// events that the service raises on its add-ins, their trigger enums, and the custom events that an
// add-in fires through the service to every add-in (EventHelper.FireCustomEvent).
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub
{
    public enum KnownEvents
    {
        RegistryChangeEvent
    }

    public static class EventHelper
    {
        private static readonly List<EventSubscription> Subscriptions = new List<EventSubscription>();

        /// <summary>Raised for every custom event fired; the add-in host hands it to its add-ins.</summary>
        public static event Action<Event> CustomEventFired;

        public static int FireCustomEvent(Event e)
        {
            if (e == null || string.IsNullOrEmpty(e.Name))
            {
                return -1;
            }
            CustomEventFired?.Invoke(e);
            return 0;
        }

        /// <summary>The host stand-in schedules no task, so no task has a next run.</summary>
        public static DateTime GetNextRunTime(string taskName) => DateTime.MinValue;

        public static EventSubscription[] GetEventSubscription()
        {
            lock (Subscriptions)
            {
                return Subscriptions.ToArray();
            }
        }

        public static int RegisterCustomEvent(EventSubscription subscription)
        {
            if (subscription == null || string.IsNullOrEmpty(subscription.Name))
            {
                return -1;
            }
            lock (Subscriptions)
            {
                Subscriptions.RemoveAll(s => s.Name == subscription.Name);
                Subscriptions.Add(subscription);
            }
            return 0;
        }

        /// <summary>Subscribes the add-in to the undelayed session-change events of the given triggers.</summary>
        public static int RegisterEvent(UndelayedSessionChangeSubArgs subArgs)
        {
            return RegisterCustomEvent(new EventSubscription { Name = "OnUnDelayedSessionChangeEvent:" + string.Join(",", subArgs.Triggers ?? new SessionChangeTrigger[0]) });
        }

        public static int UnRegisterEvent(UndelayedSessionChangeSubArgs subArgs)
        {
            return UnRegisterCustomEvent(new EventSubscription { Name = "OnUnDelayedSessionChangeEvent:" + string.Join(",", subArgs.Triggers ?? new SessionChangeTrigger[0]) });
        }

        public static int UnRegisterCustomEvent(EventSubscription subscription)
        {
            lock (Subscriptions)
            {
                return Subscriptions.RemoveAll(s => s.Name == subscription?.Name) > 0 ? 0 : -1;
            }
        }

        /// <summary>Drops the subscriptions to the scheduled task of that name.</summary>
        public static int UnRegisterScheduleEvent(string taskName)
        {
            lock (Subscriptions)
            {
                return Subscriptions.RemoveAll(s => s.Name == "ScheduleEvent" && (s.SubscriptionArgsJson ?? "").Contains(taskName)) > 0 ? 0 : -1;
            }
        }
    }
}

namespace Evritra.VantageService.Utilities.EventHub.Subscription
{
    public class EventSubscription : Serialization<EventSubscription>
    {
        public string Name { get; set; }
        public string SubscriptionArgsJson { get; set; }
    }

    public class FullEventSubscrition : Serialization<FullEventSubscrition>
    {
        public EventSubscription[] EventSubscriptions { get; set; }
    }
}

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class Event : Serialization<Event>
    {
        public string Name { get; set; }
        public string EventArgs { get; set; }
    }

    public enum SessionChangeTrigger
    {
        Logon,
        SessionLogon = Logon,
        Logoff,
        Lock,
        Unlock,
        SessionUnlock = Unlock
    }

    public enum PowerTrigger
    {
        PowerStatusChange,
        Suspend,
        Resume,
        ResumeAutomatic,
        SessionConnect
    }

    public enum AppxDeploymentTrigger
    {
        Install,
        Uninstall,
        Finish
    }

    public enum ProcMonitorTrigger
    {
        ProcessStart,
        ProcessStop
    }

    public enum WlanEventTrigger
    {
        Connected,
        Disconnected
    }

    public class SessionChangeEventArgs : Serialization<SessionChangeEventArgs>
    {
        public SessionChangeTrigger Trigger { get; set; }
        public int SessionId { get; set; }
    }

    public class ScheduleEventArgs : Serialization<ScheduleEventArgs>
    {
        public string TaskName { get; set; }
    }

    public class PowerEventArgs : Serialization<PowerEventArgs>
    {
        public PowerTrigger Trigger { get; set; }
    }

    public class RegistryChangeEventArgs : Serialization<RegistryChangeEventArgs>
    {
        public string KeyPath { get; set; }
        public bool Is32BitView { get; set; }
        public string ValueName { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
    }

    public class AppxDeploymentEventArgs : Serialization<AppxDeploymentEventArgs>
    {
        public AppxDeploymentTrigger Trigger { get; set; }
        public string AppxPfn { get; set; }
    }

    public class ProcessMonitorEventArgs : Serialization<ProcessMonitorEventArgs>
    {
        public ProcMonitorTrigger Trigger { get; set; }
        public string ProcessName { get; set; }
        public string AppxPfn { get; set; }
    }

    public class DeviceChangeEventArgs : Serialization<DeviceChangeEventArgs>
    {
    }

    public class NetworkChangeEventArgs : Serialization<NetworkChangeEventArgs>
    {
    }

    public class WlanEventArgs : Serialization<WlanEventArgs>
    {
        public WlanEventTrigger Trigger { get; set; }
    }
}
