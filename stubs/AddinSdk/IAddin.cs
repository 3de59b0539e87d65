// Stand-in for the service host's add-in contract (GarneVel.Addin.IAddin): what the host calls on
// every add-in it loads through MEF.
using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace GarneVel.Addin
{
    public interface IAddin
    {
        string Name { get; }
        Response HandleRequest(Request req, Action<Response> progressCallback);
        void OnSessionChange(SessionChangeEventArgs eventArgs);
        void OnUnDelayedSessionChangeEvent(SessionChangeEventArgs eventArgs);
        void OnSchedulerEvent(ScheduleEventArgs eventArgs);
        void OnPowerEvent(PowerEventArgs eventArgs);
        void OnRegistryChange(RegistryChangeEventArgs eventArgs);
        void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs);
        void OnProcMonEvent(ProcessMonitorEventArgs eventArgs);
        void OnCustomEvents(Event e);
        void OnDeviceChange(DeviceChangeEventArgs eventArgs);
        void OnNetworkChange(NetworkChangeEventArgs eventArgs);
        void OnWlanEvent(WlanEventArgs eventArgs);
        void OnExiting();
    }
}
