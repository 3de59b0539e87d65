/*
 * Reports hybrid and discrete GPU switching support and forwards GPU events to the shared
 * GSyncAgent instance. The static getSupport runs inside the base constructor call and queries the
 * agent once. It stores both capability flags in static fields, which HandleEvent and
 * GetDataCollectionString read afterward. Those fields therefore hold whatever the most recently
 * constructed instance found. Status is fixed at Open, and setStatus changes nothing.
 */
using Evritra.Modern.Contracts.Gaming.Enums;
using Evritra.Modern.Plugins.GamingUtilities;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Threading.Tasks;
using Microsoft.Win32;
namespace Evritra.Modern.Plugins.NerveCenterSPlugin.PluginControl
{
    class GSyncControl : BaseControl
    {
        /// <summary>
        /// Set by getSupport when the agent's capabilities contain the IsSupportGSync bit; static,
        /// so all instances share it.
        /// </summary>
        private static bool isSupportGync = false;
        /// <summary>
        /// True when the discrete-GPU plug capability list has at least one entry. It gates resume
        /// and plug handling and takes priority in data collection.
        /// </summary>
        private static bool isSupportDGPU = false;
        public GSyncControl(bool gameModeSupport)
            : base(getSupport(),gameModeSupport)
        {
            Logger.Log(Logger.LogSeverity.Info,"{0} bsupport={1} gameModeSupport={2}",getName(),isSupport(),getGameModeSupport());
        }
        public static bool getSupport()
        {
            try
            {
                var  isSupportCap = GSyncAgent.GetInstance().IsSupportGSync();
                isSupportGync = (isSupportCap.Capabilities & Capabilities.IsSupportGSync) == Capabilities.IsSupportGSync;
                isSupportDGPU = GSyncAgent.GetInstance().GetDGPUPlugCapability().capabilityList.Count > 0;
                bool bSupport = isSupportGync || isSupportDGPU;
                Logger.Log(Logger.LogSeverity.Info, "isSupportGync={0} isSupportDGPU={1} isSupport={2}",
                    isSupportGync, isSupportDGPU, bSupport);
                // The applicability tag is written or deleted on a background task. The return
                // below does not wait for it, and a registry failure inside the task does not
                // reach this catch block.
                Task.Run(() =>
                {
                    if(bSupport)
                    {
                        GamingUtilities.RegistryHelper.GetInstance().SetRegistryData(Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Evritra\\ImController\\Applicability\\Tags", "System.Profile.Gaming.HybridMode", "true");
                    }
                    else
                    {
                        GamingUtilities.RegistryHelper.GetInstance().DeleteRegValue(Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Evritra\\ImController\\Applicability\\Tags", "System.Profile.Gaming.HybridMode", true);
                    }
                   
                
                });
                return bSupport;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, ex.Message);
            }
            // Reached only when a query throws; the static flags keep any values assigned before
            // the exception.
            return false;

        }
        public override string getName()
        {
            return "GSyncControl";
        }
        public override OP_TYPE getStatus()
        {
            return OP_TYPE.Open;
        }
        public override bool HandleEvent(EventType evtype)
        {
            switch (evtype)
            {
                case EventType.SystemResume:
                    if (isSupportDGPU)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "GSycn HandleEvent SystemResume");
                        // LongRunning gives the delay its own thread, so the five-second wait
                        // after resume does not hold a pool thread before the agent re-reports the
                        // discrete GPU state.
                        Task.Factory.StartNew(()=>{
                            System.Threading.Thread.Sleep(5000);
                             GSyncAgent.GetInstance().NotifyDGPUStatus();
                        }, System.Threading.CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    }
                    break;
                case EventType.IGPUPlugEvt:
                case EventType.DGPUPlugEvt:
                    if (isSupportDGPU)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "GSycn GSyncControl, GPU event, event={0}, supportDGPU={1}", evtype, isSupportDGPU);
                        // Plug events are forwarded at once, without the resume delay.
                        GSyncAgent.GetInstance().TriggerDGPUStatusEvent();
                    }
                    break;
            }
            return true;
        }
        public override bool setStatus(OP_TYPE optype)
        {
            return true;
        }
        public override void GetDataCollectionString(ref System.Collections.Generic.List<string> statusList)
        {
            if (isSupportDGPU)
			{
                string status;
                // An "off" status is reported as DGPUMode; any other status lets the IGPU mode
                // string choose the hybrid variant.
                if("off" == GSyncAgent.GetInstance().GetGSyncStatus().GSyncStatusSetting.Status)
                {
                    status = string.Format("\"name\":\"DGPUStatus\", \"value\":\"DGPUMode\"");
                }
                else
                {
                    string igpuMode = GSyncAgent.GetInstance().getIGPUModeStatus();
                    // The checks run in order. A mode string with both digits, such as "10",
                    // matches "0" first and gives HybridMode, while one with neither, such as "2",
                    // gives HybridAutoMode.
                    status = string.Format("\"name\":\"DGPUStatus\", \"value\":\"{0}\"",  igpuMode.Contains("0") ? "HybridMode": igpuMode.Contains("1")? "HybridIGPUMode": "HybridAutoMode");
                }
                
                statusList.Add(status);
			}
            else if (isSupportGync)
            {
                // Without discrete GPU support, the raw status text is reported under HybridMode.
                string status = string.Format("\"name\":\"HybridMode\", \"value\":\"{0}\"", GSyncAgent.GetInstance().GetGSyncStatus().GSyncStatusSetting.Status);
                statusList.Add(status);
            }
        }
    }
}
