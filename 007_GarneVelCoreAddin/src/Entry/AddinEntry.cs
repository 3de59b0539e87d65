/*
 * Exported to the host as an add-in. The constructor brings up local settings, custom events and
 * device monitoring, and starts web app folder validation in the background. Requests are logged
 * on a pool thread and passed to RequestDispatcher. Host callbacks for session, scheduler and
 * power changes are turned into calls on the counting agent, the update scheduler and the device
 * manager. OnExiting stops those components and disposes the settings store last.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using GarneVel.CoreAddin.ContractHandlers.AddinSettingContract.LocalSettings;
using GarneVel.CoreAddin.ContractHandlers.RegEventContract.Service;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using GarneVel.CoreAddin.CustomEvents;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.CoreAddin.ContractHandlers.OOBEContract;
using GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent;

namespace GarneVel.CoreAddin.Entry
{
    /// <summary>
    /// MEF finds this class through the IAddin export, so removing the attribute hides the add-in
    /// from the host.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        /// <summary>
        /// Static event, so subscribers need no reference to the instance. Handlers run
        /// synchronously on the thread that calls OnSessionChange.
        /// </summary>
        public static event EventHandler SessionLogonUnlockEvent;

        public AddinEntry()
        {
            // The settings store is set up before any other component starts, and OnExiting
            // disposes it only after the others have stopped.
            LocalSettingsDb.Setup(null);
            
            CustomEvents.CustomEvents.Instance.Start();
            
            // Fire-and-forget. The constructor does not wait for validation, and exceptions thrown
            // inside the task are not observed here.
            Task.Run(WebAppValidator.ValidateAllFoldersForInstalledClients);

            BleDevicesManager.Instance.Subscribe();
        }

        public override string Name => "VantageCoreAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            // Serializing the request for the trace log runs on the thread pool so it does not
            // delay dispatch. The log line may therefore appear after the handler has finished.
            Task.Run(() => { Logger.Trace("Handle contract:" + req.ToIntentedJson()); });
            // The call runs synchronously. RequestDispatcher turns handler exceptions into error
            // responses, so none reach the host from here.
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            Logger.Info($"OnSessionChange: Trigger: {eventArgs?.Trigger}");
            base.OnSessionChange(eventArgs);

            // A null eventArgs makes both comparisons false, so nothing starts. Any trigger other
            // than logon or unlock is only logged.
            if (eventArgs?.Trigger == SessionChangeTrigger.SessionLogon ||
                eventArgs?.Trigger == SessionChangeTrigger.SessionUnlock)
            {
                OOBETimeCountAgent.StartCounting();
                // Subscribers are notified only after counting has started.
                SessionLogonUnlockEvent?.Invoke(this, System.EventArgs.Empty);
            }
        }
        
        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            Logger.Info($"OnSchedulerEvent: Trigger: {eventArgs?.TaskName}");
            // Equals is called on the literal, so a null TaskName yields false instead of
            // throwing. Every other task name is ignored.
            if ("VantageCoreAddinWeekScheduleTask".Equals(eventArgs?.TaskName))
            {
                UpdateScheduler.Trigger();
            }
        }

        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            Logger.Info($"OnPowerEvent: Trigger: {eventArgs?.Trigger}");

            // The switch is on a nullable trigger. Null, or any trigger without a case, does
            // nothing.
            switch (eventArgs?.Trigger)
            {
                case PowerTrigger.PowerStatusChange:
                {
                    // The event carries only its name. Listeners must match the exact string
                    // "PowerStatusChangeEvent".
                    EventHelper.FireCustomEvent(new Evritra.VantageService.Utilities.EventHub.EventArgs.Event
                    {
                        Name = "PowerStatusChangeEvent"
                    });
                    break;
                }
                case PowerTrigger.ResumeAutomatic:
                {
                    // Paired with Freeze on Suspend below: the device manager is frozen before
                    // sleep and kicked off again on automatic resume.
                    BleDevicesManager.Instance.KickOff();
                    break;
                }
                case PowerTrigger.Suspend:
                {
                    BleDevicesManager.Instance.Freeze();
                    break;
                }
            }            
        }

        public override void OnExiting()
        {
            // Shutdown order: custom events, then the registry monitor, then device
            // unsubscription, and finally the settings store, which stays available until
            // everything else has stopped.
            CustomEvents.CustomEvents.Instance.Stop();
            RegMonitorManager.Stop();
            BleDevicesManager.Instance.UnSubscribe();
            LocalSettingsDb.Dispose();
        }
    }
}
