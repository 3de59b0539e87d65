using System;
using System.Threading;
using System.IO;
using Evritra.Modern.CoreTypes.Events.SystemEvent;
using Evritra.Modern.CoreTypes.Events.WindowMessage;
using Logger = Evritra.Modern.Utilities.Services.Logging.Logger;
using Evritra.Modern.ImController.ImClient.Plugin;

namespace Evritra.Modern.Plugins.MelneVan
{
    /// <summary>
    /// Plugin entry method
    /// </summary>
    public class PluginEntry : IPlugin
    {
        private readonly RequestResponder _requestResponder;
        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;

        /// <summary>
        /// Plugin constructor.
        /// Plugin registration- mapping of contract or event received through app request to a particular plugin function
        /// </summary>
        public PluginEntry()
        {
            // LOAD_LIBRARY_SEARCH_SYSTEM32
            PririZa.SafeNativeMethods.SetDefaultDllDirectories(0x00000800u);
            // The DLL search path applies to the whole process, so it is set first, before any
            // native DLL this plugin imports is loaded.
            PririZa.SafeNativeMethods.AddDllDirectory(Directory.GetCurrentDirectory());

            // Logging is set up before the first Log call so that the constructor's own line and
            // every handler write under this identifier.
            Logger.IsLoggingEnabled = true;
            Logger.Setup(new Logger.Configuration()
            {
                IsEnabled = true,
                LogIdentifier = "Plugins.MelneVan"
            });

            Logger.Log(Logger.LogSeverity.Info, "Plugins.MelneVan PluginEntry(012)...");

            _requestResponder = new RequestResponder();
            _commandMapper = new CommandMapper();
            // The wrapper keeps this same mapper instance, so it still sees the handlers
            // registered after this line.
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);

            // For OOBE Handling
            _commandMapper.RegisterRequestCommandHandler(ContractConstants.Get.ContractName,
                ContractConstants.Get.GetCapability, _requestResponder.GetCapabilityAsync);
            _commandMapper.RegisterRequestCommandHandler(ContractConstants.Get.ContractName,
                ContractConstants.Get.GetRegistrationStatus, _requestResponder.GetSystemRegistrationAsync);
            _commandMapper.RegisterRequestCommandHandler(ContractConstants.Get.ContractName,
                ContractConstants.Get.GetOOBEStatus, _requestResponder.GetOOBEDataAsync);
            _commandMapper.RegisterRequestCommandHandler(ContractConstants.Get.ContractName,
                ContractConstants.Get.DoRegistration, _requestResponder.DoSystemRegistrationRequest);

            // Login and wake from sleep both reach RunOOBEPluginAgent on this one
            // RequestResponder, so its in-progress check spans both triggers.
            _commandMapper.RegisterEventHandler(SystemEventConstants.Get.SystemEventMonitorName,
                                                        SystemEventConstants.Get.UserLoginTriggerName,
                                                        _requestResponder.RespondToEventAsync);

            _commandMapper.RegisterEventHandler(WindowMessageEventConstants.Get.WindowMessageEventMonitorName,
                                                        WindowMessageEventConstants.Get.WindowMessagePowerTriggerName,
                                                        _requestResponder.HandlePowerChange);
        }

        /// <summary>
        /// Handles the event inside a plugin.
        /// Example: UserLogin event - plugin should figure out what to do with the event and call the respective methods.
        /// </summary>
        /// <param name="eventXml">Message Parameter</param>
        /// <returns>result of operation</returns>
        public string HandleEvent(string eventXml)
        {
            Logger.Log(Logger.LogSeverity.Info, "HandleEvent received event with parameter:\n{0}", eventXml);
            string returnValue = null;
            returnValue = _pluginEntryWrapper.HandleEvent(eventXml);
            Logger.Log(Logger.LogSeverity.Info, "HandleEvent return value::\n{0}", returnValue);
            return returnValue;
        }

        /// <summary>
        /// Handles app request sent to plugin
        /// </summary>
        /// <param name="contractRequestXml">contract request coming as input from app to plugin</param>
        /// <param name="responseFunction">intermediate response after processing request that DPA sends to app</param>
        /// <param name="cancelEvent">cancellation event that app can invoke</param>
        /// <returns>final response to be sent to app after processing</returns>
        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            Logger.Log(Logger.LogSeverity.Info, "HandleRequest received xml:\n{0}", contractRequestXml);
            string returnValue = null;
            returnValue = _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
            // The final result is also passed to the app's callback before it is returned, so the
            // app gets it both ways. A null callback or a null result skips the callback.
            if (responseFunction != null)
            {
                if (returnValue != null)
                {
                    responseFunction(returnValue);
                }
            }

            Logger.Log(Logger.LogSeverity.Info, "HandleRequest return value::\n{0}", returnValue);
            return returnValue;
        }
    }
}
