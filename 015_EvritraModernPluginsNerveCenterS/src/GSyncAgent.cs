/*
 * Wraps a native graphics-card settings library behind a lazily created process-wide singleton and
 * turns its integer and string results into contract response objects. Construction calls
 * LoadRequest once, so the native calls made by this instance's methods follow that load.
 * Capability queries map native support values into capability keys or flag bits. The GSync getter
 * and setter translate between the texts on and off and the native integers 0 and 1. Mode-changing
 * requests also report a metric on a background long-running task, and the public DGPU event list
 * is signalled by this class.
 */
using System;
using System.Linq;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.ImController.EventLogging;
using System.Runtime.InteropServices;
using System.Threading;
using Evritra.Modern.Plugins.GamingUtilities;
using Evritra.Modern.Contracts.GameCommon;
using Evritra.Modern.Contracts.GSync;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.PseudoNetworking;
using Evritra.Modern.ImController.ImClient;
using System.Threading.Tasks;
using System.Management;
namespace Evritra.Modern.Plugins.NerveCenterSPlugin
{
    internal class GSyncAgent
    {

		#region DllImport
		/// <summary>
		/// Returns a bit set; GetDGPUPlugCapability tests only its two lowest bits.
		/// </summary>
		[DllImport("GraphicsCardSetting.dll", EntryPoint = "is_support_igpu_mode", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Ex_IsSupportIGPU();

		/// <summary>
		/// Generic command channel that takes text and returns text. Unlike the other imports it
		/// uses StdCall and Unicode strings, so both must match the native export for the arguments
		/// and the result to marshal correctly.
		/// </summary>
		[DllImport("GraphicsCardSetting.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, EntryPoint = "HandleRequest")]
		public static extern string Ex_HandleRequest([In] string command, [In] string param);

		[DllImport("GraphicsCardSetting.dll", EntryPoint = "LoadRequest", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool Ex_LoadRequest();

		[DllImport("GraphicsCardSetting.dll", EntryPoint = "is_support_gsync", CallingConvention = CallingConvention.Cdecl)]
		public static extern int Ex_IsSupportGSync();

		/// <summary>
		/// GetGSyncStatus reports a native result of 1 as off and any other value as on.
		/// </summary>
		[DllImport("GraphicsCardSetting.dll", EntryPoint = "GetGSyncStatus", CallingConvention = CallingConvention.Cdecl)]
		public static extern int EX_GetGSyncStatus();

		/// <summary>
		/// Takes 0 for hybrid mode (on) and 1 for DGPU mode (off), as SetGSyncStatus maps them; the
		/// bool result decides whether the reply says Success or Failed.
		/// </summary>
		[DllImport("GraphicsCardSetting.dll", EntryPoint = "SetGSyncStatus", CallingConvention = CallingConvention.Cdecl)]
		public static extern bool EX_SetGSyncStatus(int nModule);

		#endregion

		/// <summary>
		/// Event list for DGPU status changes; TriggerDGPUStatusEvent signals it only when it holds
		/// at least one event.
		/// </summary>
		public readonly EventResponseList _DGPUPluginEvent = new EventResponseList("DGPUPluginEvent", Evritra.Modern.Contracts.GSync.ContractConstants.Get.DataTypeDGPUEvent, Evritra.Modern.Contracts.GSync.ContractConstants.Get.ContractVersion);
		private static GSyncAgent g_gsyncagent = null;
        private static object g_lockObj = new object();

        /// <summary>
        /// Double-checked locking: the unlocked null test skips the lock once the instance exists,
        /// and the second test inside the lock stops two racing first callers from both
        /// constructing it and loading the native library twice.
        /// </summary>
        public static GSyncAgent GetInstance()
        {
            if (g_gsyncagent == null)
            {
                lock (g_lockObj)
                {
                    if (g_gsyncagent == null)
                    {
                        g_gsyncagent = new GSyncAgent();
                    }
                }
            }
            return g_gsyncagent;
        }

        private GSyncAgent()
        {
			// The result is ignored, so construction succeeds even when the native load reports
			// false.
			Ex_LoadRequest();
		}

		public void TriggerDGPUStatusEvent()
		{
			if (_DGPUPluginEvent.GetEventCount() > 0)
			{
				_DGPUPluginEvent.SetEvent();
			}
		}

		public CapabilityResponse GetDGPUPlugCapability()
        {
            CapabilityResponse response = new CapabilityResponse();
            int ret = Ex_IsSupportIGPU();
			// The feature key is added when either of the two low bits is set, with the raw value
			// as text. For example, 2 gives 2 & 3 = 2 and adds "2", while 4 gives 4 & 3 = 0 and
			// adds nothing.
			if ((ret & 3) > 0)
                response.capabilityList.Add(new Capability { Key = "dGPUHotPlugFeature", Value = ret.ToString() });

            return response;
        }

        public String HandleRequest(ContractRequest request)
        {
            // This is a substring match on the command name, so any name containing this text
            // triggers the metric. Every command, matched or not, is still forwarded to the native
            // handler below.
            if (request.Command.Name.Contains("Set-IGPUModeStatus"))
            {
                // Any parameter containing the character 1 counts as IGPU mode, for example "1" or
                // "10". Anything else, including an empty string, becomes auto mode.
                String status = request.Command.Parameter.Contains("1") ? "HybridIGPUMode" : "HybridAutoMode";
                Logger.Log(Logger.LogSeverity.Info, "HandleRequest gpu status={0}", status);
				// The metric runs on its own long-running task before the native call. It is
				// recorded whether or not the native request then succeeds, and it does not delay
				// the reply.
				Task.Factory.StartNew(() => { MetricCollection.GetInstance().DGPUDataEvent(status); }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			}
            return Ex_HandleRequest(request.Command.Name, request.Command.Parameter);
        }

        public String getIGPUModeStatus()
        {
            return Ex_HandleRequest(@"Get-IGPUModeStatus", "");
        }

        public String NotifyDGPUStatus()
		{
			return Ex_HandleRequest(@"Notify-DGPUStatus", "");
        }

        public CapabilityResponse IsSupportGSync()
        {
            CapabilityResponse cResponse = new CapabilityResponse();
			CapabilityType capability = CapabilityType.None;

			// Any positive native result sets the GSync flag; zero or a negative result leaves
			// Capabilities as None.
			if (Ex_IsSupportGSync() > 0)
            {
				capability = capability | CapabilityType.GSyncTechFeatureMask;
            }
            cResponse.Capabilities = capability;

            return cResponse;
        }

        public GSyncStatus GetGSyncStatus()
        {
            GSyncStatus gsync = new GSyncStatus() { GSyncStatusSetting = new GSyncStatusSetting() };
            gsync.GSyncStatusSetting.Status = EX_GetGSyncStatus() == 1 ? @"off" : @"on";
            return gsync;
        }

        public GamingZoneCommonResponse SetGSyncStatus(GSyncStatus setting)
        {
            GamingZoneCommonResponse responseCommon = new GamingZoneCommonResponse();

            // Defaults to 1 (off). Only a case-insensitive "on" selects 0, so null, empty or any
            // other text turns GSync off.
            int iStatus = 1;
            if (string.Equals(setting.GSyncStatusSetting.Status, "on", StringComparison.CurrentCultureIgnoreCase))
            {
                iStatus = 0;
            }

			if (EX_SetGSyncStatus(iStatus))
            {
				Logger.Log(Logger.LogSeverity.Info, "SetGSyncStatus dgpu status={0}", iStatus == 0 ? "HybridMode" : "DGPUMode");
				// The metric is sent only after the native setter reports success, whereas
				// HandleRequest sends its metric before the native call.
				Task.Factory.StartNew(() => { MetricCollection.GetInstance().DGPUDataEvent(iStatus == 0 ? "HybridMode" : "DGPUMode"); }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
				responseCommon.Didsuccess = @"Success";
            }
            else
            {
                responseCommon.Didsuccess = @"Failed";
            }

            return responseCommon;
        }       
    }
}
