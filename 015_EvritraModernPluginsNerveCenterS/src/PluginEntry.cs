/*
 * Builds the plug-in's dispatch table once, in the constructor: each request command or event
 * trigger is registered on one CommandMapper, and the two host entry points forward to a
 * PluginEntryWrapper built over that mapper. System-capability requests get a new GroupResponder
 * each time, and game-detect requests share one responder. Install/uninstall requests and the
 * events share the EventControlResponder singleton. All five GSync commands pass through one local
 * handler, which wraps its string result in a completed response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.CoreTypes.Events.AppMonitor;
using Evritra.Modern.CoreTypes.Events.SystemEvent;
using Evritra.Modern.CoreTypes.Events.WindowMessage;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Plugin;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using GameCommon = Evritra.Modern.Contracts.GameCommon;
using GameDetect = Evritra.Modern.Contracts.GameDetect;
using GSync = Evritra.Modern.Contracts.GSync;

namespace Evritra.Modern.Plugins.NerveCenterSPlugin
{
    /// <summary>
    /// The gaming plug-in's entry: registers the system capability, game detect and GSync requests,
    /// the app install/uninstall requests and the system, app-monitor and window-message events.
    /// </summary>
    public class PluginEntry : IPlugin
    {
        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;
        private readonly GameDetectRequestResponder _gameDetectResponder;
        private readonly EventControlResponder _eventResponder;

        public PluginEntry()
        {
            // Logger setup comes ahead of every object the constructor creates; a
            // FileSizeRollOverKb of 4096 makes a log file roll over at 4 MB.
            Logger.Setup(new Logger.Configuration
            {
                LogIdentifier = "Plugins.NerveCenterS",
                FileSizeRollOverKb = 4096,
                IsEnabled = true
            });
            _commandMapper = new CommandMapper();
            // The wrapper receives the mapper before any handler is registered, and the
            // registrations below go into that same instance.
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);
            _gameDetectResponder = new GameDetectRequestResponder();
            // Because this is the shared singleton, install/uninstall requests and the login,
            // app-monitor and window-message events all reach one object.
            _eventResponder = EventControlResponder.Instance;

            // GroupResponder binds every agent (GSync's through GraphicsCardSetting.dll) when it is
            // created, so it is created for each request.
            _commandMapper.RegisterRequestCommandHandler(GameCommon.ContractConstants.Get.ContractName, GameCommon.ContractConstants.Get.GetAllSystemCapability,
                (request, intermediate, token) => new GroupResponder().GetAllSystemCapabilityAsync(request, intermediate, token));
            _commandMapper.RegisterRequestCommandHandler(GameCommon.ContractConstants.Get.ContractName, GameCommon.ContractConstants.Get.InstallApp, _eventResponder.HandleInstallAppAsync);
            _commandMapper.RegisterRequestCommandHandler(GameCommon.ContractConstants.Get.ContractName, GameCommon.ContractConstants.Get.UninstallApp, _eventResponder.HandleUninstallAppAsync);

            // One GameDetectRequestResponder, created in the constructor, serves all three
            // game-detect commands.
            _commandMapper.RegisterRequestCommandHandler(GameDetect.ContractConstants.Get.ContractName, GameDetect.ContractConstants.Get.GetCapability, _gameDetectResponder.GameDetectGetCapabilityAsync);
            _commandMapper.RegisterRequestCommandHandler(GameDetect.ContractConstants.Get.ContractName, GameDetect.ContractConstants.Get.GetRunningGamelist, _gameDetectResponder.GameDetectGetRunningGamelistAsync);
            _commandMapper.RegisterRequestCommandHandler(GameDetect.ContractConstants.Get.ContractName, GameDetect.ContractConstants.Get.SetGameDetectState, _gameDetectResponder.GameDetectSetGameDetectStateAsync);

            // All five GSync commands route to HandleGSyncRequestAsync, which tells them apart by
            // request.Command.Name.
            foreach (var command in new[] { GSync.ContractConstants.Get.GetGSyncStatus, GSync.ContractConstants.Get.SetGSyncStatus, GSync.ContractConstants.Get.GetIGPUModeStatus,
                GSync.ContractConstants.Get.SetIGPUModeStatus, GSync.ContractConstants.Get.NotifyDGPUStatus })
            {
                _commandMapper.RegisterRequestCommandHandler(GSync.ContractConstants.Get.ContractName, command, HandleGSyncRequestAsync);
            }

            // Events are keyed by monitor name and trigger name; the three window-message triggers
            // (power, device and session) share one monitor name.
            _commandMapper.RegisterEventHandler(SystemEventConstants.Get.SystemEventMonitorName, SystemEventConstants.Get.UserLoginTriggerName, _eventResponder.OnUserLoginOrLogoff);
            _commandMapper.RegisterEventHandler(AppMonitorEventConstants.Get.AppMonitorEventMonitorName, AppMonitorEventConstants.Get.AppMonitorInstallUninstallTrigger, _eventResponder.OnVantageUAPInstallUninstall);
            _commandMapper.RegisterEventHandler(WindowMessageEventConstants.Get.WindowMessageEventMonitorName, WindowMessageEventConstants.Get.WindowMessagePowerTriggerName, _eventResponder.OnPowerChangeEvent);
            _commandMapper.RegisterEventHandler(WindowMessageEventConstants.Get.WindowMessageEventMonitorName, WindowMessageEventConstants.Get.WindowMessageDeviceTriggerName, _eventResponder.OnDeviceChanged);
            _commandMapper.RegisterEventHandler(WindowMessageEventConstants.Get.WindowMessageEventMonitorName, WindowMessageEventConstants.Get.WindowMessageSessionTriggerName, _eventResponder.OnSessionChanged);
        }

        /// <summary>
        /// Worked cases: GetGSyncStatus serializes the agent's current status, and SetGSyncStatus
        /// deserializes Command.Parameter as a GSyncStatus, applies it and serializes the result.
        /// GetIGPUModeStatus, SetIGPUModeStatus and NotifyDGPUStatus return HandleRequest's string
        /// unchanged. Nothing in this method catches an exception from deserialization or from the
        /// agent.
        /// </summary>
        private Task<BrokerResponseTask> HandleGSyncRequestAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            // Get-/Set-GSyncStatus have their own driver exports; the other commands pass through.
            string result = request.Command.Name == GSync.ContractConstants.Get.GetGSyncStatus ? Serializer.Serialize(GSyncAgent.GetInstance().GetGSyncStatus())
                : request.Command.Name == GSync.ContractConstants.Get.SetGSyncStatus ? Serializer.Serialize(GSyncAgent.GetInstance().SetGSyncStatus(Serializer.Deserialize<GSync.GSyncStatus>(request.Command.Parameter)))
                : GSyncAgent.GetInstance().HandleRequest(request);
            // The work is already done synchronously, so the response goes back as a completed
            // task, marked complete at 100 percent, with the GSync contract version and response
            // data type.
            return Task.FromResult(new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                KeepAliveMinutes = int.MaxValue,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = GSync.ContractConstants.Get.ContractVersion,
                    Response = new ResponseData { Data = result, DataType = GSync.ContractConstants.Get.DataTypeGSyncResponse }
                }
            });
        }

        /// <summary>
        /// Forwards the raw event text to the wrapper unchanged.
        /// </summary>
        public string HandleEvent(string eventReaction)
        {
            return _pluginEntryWrapper.HandleEvent(eventReaction);
        }

        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            return _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
        }
    }
}
