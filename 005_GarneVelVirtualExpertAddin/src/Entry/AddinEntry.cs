/*
 * Exposes the add-in to the host through a MEF export of IAddin. Requests pass straight to
 * RequestDispatcher. Most event callbacks only log their argument as indented JSON, which
 * tolerates null. The scheduler callback is the exception: it starts a data collection when the
 * scan task fires and the machine-level userAgreement setting allows it.
 */
using System;
using System.ComponentModel.Composition;
using GarneVel.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.VirtualExpertAddin.Entry
{
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        public override string Name => "VirtualExpertAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnAppxDeploymentEvent(VantageService.Utilities.EventHub.EventArgs.AppxDeploymentEventArgs eventArgs)
        {
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());
        }

        public override void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());
        }

        public override void OnProcMonEvent(VantageService.Utilities.EventHub.EventArgs.ProcessMonitorEventArgs eventArgs)
        {
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());
            // Unlike the other event handlers, this one also calls the base implementation after
            // logging.
            base.OnProcMonEvent(eventArgs);
        }

        public override void OnCustomEvents(VantageService.Utilities.EventHub.EventArgs.Event e)
        {
            LogUtil.Logger.Info(e?.ToIntentedJson());
        }

        public override void OnDeviceChange(DeviceChangeEventArgs eventArgs)
        {
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());
        }

        public override void OnNetworkChange(NetworkChangeEventArgs eventArgs)
        {
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());
        }

        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());
            try
            {
                // The null check sits inside the try because the log line above already tolerates
                // null. A null TaskName would throw on the next line and be caught and logged
                // below.
                if(eventArgs == null) return;
                if (eventArgs.TaskName.Equals("GarneVel.VirtualExpert.VppScan"))
                {
                    // check for user agreement presence before performing scan.
                    var userAgreement = AddinSetting.LocalMachine.Read("userAgreement");
                    // Only the exact string True enables the scan. A missing setting, False, or a
                    // different case such as true skips it.
                    if (userAgreement != null && userAgreement == "True")
                    {
                        LogUtil.Logger.Info("Start VPP Scan");
                        // Runs synchronously on the event thread with an empty payload and no
                        // progress callback. The returned Response, including any failure code, is
                        // discarded, so only the collector's own log lines record the outcome.
                        ContractHandlers.VPPContract.CollectDataCommand.Handle("");
                    }
                    else
                    {
                        LogUtil.Logger.Info("User agreement for VPP scan is not present");
                    }
                }
            }
            catch(Exception e)
            {
                // Logs only the exception message and swallows the exception, so it never reaches
                // the host.
                LogUtil.Logger.Error("Exception while invoking onScheduleEvent, " + e.Message);
            }
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());
        }

        public override void OnWlanEvent(WlanEventArgs eventArgs)
        {
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());
        }
    }
}
