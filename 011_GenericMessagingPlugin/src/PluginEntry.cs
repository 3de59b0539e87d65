using GenericMessagingPlugin.Utilities;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2;
using Evritra.Modern.CoreTypes.Events.SystemEvent;
using Evritra.Modern.CoreTypes.Events.TimeBased;
using Evritra.Modern.CoreTypes.Events.WindowMessage;
using Evritra.Modern.ImController.ImClient.Plugin;
using System;
using System.Threading;

namespace GenericMessagingPlugin
{

    /// <summary>
    /// Plugin entry point for the broker. The constructor registers every event and request handler
    /// on one CommandMapper, and both entry methods hand their input to the wrapper built on that
    /// same mapper.
    /// </summary>
    public class PluginEntry : IPlugin
    {
        private readonly RequestResponder _requestResponder;
        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;
     
        /// <summary>
        /// Plugin Entry point
        /// All client requests will be dispatched to this plugin model
        /// </summary>
        public PluginEntry()
        {

            // Redirect binding for external library confuration management
            BindingRedirector.Redirect();

            // New ImClient plugin interface for the message broker
            // This class handles both client event and request messages
            _requestResponder = RequestResponder.GetInstance();
            _commandMapper = new CommandMapper();
            // The wrapper gets the mapper before any handler is registered. The registrations
            // below go into that same mapper instance.
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);

            // Register Generic messaging plugin client event handlers
            var eventConstants = TimeBasedEventConstants.Get;
            // All time-based events land in one handler, which tells the daily run from the hourly
            // run by the event parameter.
            _commandMapper.RegisterEventHandler(
                eventConstants.TimeBasedEventMonitorName,
                eventConstants.TimeBasedEventTriggerName,
                _requestResponder.RespondToEventAsync);

            // Register Generic messaging plugin client request handlers
            var contractConstants = ContractConstants.Get;
            _commandMapper.RegisterRequestCommandHandler(
            contractConstants.ContractName,
            contractConstants.CommandNameGetMessagingPreference,
                _requestResponder.GetMessagingPreferenceAsync);
            _commandMapper.RegisterRequestCommandHandler(
            contractConstants.ContractName,
            contractConstants.CommandNameSetMessagingPreference,
                _requestResponder.SetMessagingPreferenceAsync);
            _commandMapper.RegisterRequestCommandHandler(
            contractConstants.ContractName,
            contractConstants.CommandNameForwardMessageInvocation,
                _requestResponder.NotificationInvokedAsync);
            // Routes the literal command name "ForwardMessageInvocation" to the same click handler
            // as the constant-based registration above, so a request under either name reaches
            // NotificationInvokedAsync.
            _commandMapper.RegisterRequestCommandHandler(
           contractConstants.ContractName,
           "ForwardMessageInvocation",
               _requestResponder.NotificationInvokedAsync);
            _commandMapper.RegisterRequestCommandHandler(
                contractConstants.ContractName,
                contractConstants.CommandNameQueueMessageAction,
                    _requestResponder.QueueMessageAsync);

            // To GenericMessagingPlugin
            // Register SystemEvent request
            // login
            _commandMapper.RegisterEventHandler(
                SystemEventConstants.Get.SystemEventMonitorName,
                SystemEventConstants.Get.UserLoginTriggerName,
                _requestResponder.RespondToUserLoginEventAsync);

            // To GenericMessagingPlugin
            // Register WindowMessage request
            // SessionChange
            _commandMapper.RegisterEventHandler(
                WindowMessageEventConstants.Get.WindowMessageEventMonitorName,
                WindowMessageEventConstants.Get.WindowMessageSessionTriggerName,
                _requestResponder.RespondToUserSessionChangeEventAsync);

            // To GenericMessagingPlugin
            // Register WindowMessage request
            // Power
            _commandMapper.RegisterEventHandler(
                WindowMessageEventConstants.Get.WindowMessageEventMonitorName,
                WindowMessageEventConstants.Get.WindowMessagePowerTriggerName,
                _requestResponder.RespondToPowerChangeEventAsync);
        }
        
        /// <summary>
        /// Process Client Request From ImController
        /// </summary>
        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction,
            WaitHandle cancelEvent)
        {
            // No dispatch happens here; the wrapper picks the registered request handler.
            return _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
        }

        /// <summary>
        /// Process service event
        /// </summary>
        public string HandleEvent(string eventReaction)
        {
            return _pluginEntryWrapper.HandleEvent(eventReaction);
        }

    }
}
