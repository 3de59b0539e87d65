// Stand-in for the add-in SDK's AddinBase (Evritra.VantageService.Utilities.Addin): the base class
// of every add-in; the host events default to doing nothing.
using System;
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.Utilities.Addin
{
    public abstract class AddinBase : IAddin
    {
        public abstract string Name { get; }
        public abstract Response HandleRequest(Request req, Action<Response> progressCallback);
        public virtual void OnSessionChange(SessionChangeEventArgs eventArgs) { }
        public virtual void OnUnDelayedSessionChangeEvent(SessionChangeEventArgs eventArgs) { }
        public virtual void OnSchedulerEvent(ScheduleEventArgs eventArgs) { }
        public virtual void OnPowerEvent(PowerEventArgs eventArgs) { }
        public virtual void OnRegistryChange(RegistryChangeEventArgs eventArgs) { }
        public virtual void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs) { }
        public virtual void OnProcMonEvent(ProcessMonitorEventArgs eventArgs) { }
        public virtual void OnCustomEvents(Event e) { }
        public virtual void OnDeviceChange(DeviceChangeEventArgs eventArgs) { }
        public virtual void OnNetworkChange(NetworkChangeEventArgs eventArgs) { }
        public virtual void OnWlanEvent(WlanEventArgs eventArgs) { }
        public virtual void OnExiting() { }
    }
}
