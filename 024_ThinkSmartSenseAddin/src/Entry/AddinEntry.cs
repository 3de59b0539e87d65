/*
 * Plugs the add-in into its host through a MEF export of IAddin. Requests are forwarded to
 * RequestDispatcher, and three host event callbacks adjust settings or queue a notification. The
 * deployment and registry callbacks swallow every exception, so a failure there never reaches the
 * host.
 */
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceModel;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.Logger;
using Evritra.VantageService.Utilities.Messaging;
using Evritra.VantageService.Utilities.PowerShellEngine;
using System;
using System.ComponentModel.Composition;
using ThinkSmartSenseAddin.ContractHandlers;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin.Entry
{
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        private const string ITS_UP_TOAST_MESSAGE_ID = "7eeb56d2-b1e0-48ab-9eca-0cc4235319e4";
        public override string Name => "ThinkSmartSenseAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        /// <summary>
        /// Capability is checked before the trigger, so every deployment event pays for the check.
        /// Only a Finish trigger on a capable machine writes the setting.
        /// </summary>
        public override void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            try
            {
                if (eventArgs == null) return;

                GetHPDSettings getSettings = new GetHPDSettings();
                // Anything Convert.ToBoolean cannot convert throws and ends in the empty catch,
                // leaving the setting untouched.
                if (!Convert.ToBoolean(getSettings.getEllipticCapability().Value)) return;

                if (eventArgs.Trigger == AppxDeploymentTrigger.Finish)
                {
                    SetHPDSetting setSettings = new SetHPDSetting();
                    setSettings.SetElipticHPDSetting("true");
                }
            }
            catch { }
        }

        public override void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            try
            {
                if (eventArgs == null) return;
                GetITSSettings getSettings = new GetITSSettings();
                // Every registry-change event that reaches this add-in re-evaluates the toast
                // condition. The event's contents are not inspected beyond the null check.
                if (!getSettings.getCapablityUltraPerformanceToast()) return;
                MessagingHelper.QueueMessage(ITS_UP_TOAST_MESSAGE_ID, null, "E046963F.EvritraCompanion_k1h2ywk1493x8");
                
            }
            catch { }
        }

        public override void OnCustomEvents(Event e)
        {
            // Exact, case-sensitive name match; other custom events are ignored. The toast is
            // turned off through the registry flag that disableUltraPerformanceToast writes.
            if(e.Name == "ThinkSmartSensePlugin_MessagingNotification")
            {
                SetITSSetting setSettings = new SetITSSetting();
                setSettings.disableUltraPerformanceToast();
            }
        }
    }
}
