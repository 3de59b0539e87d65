/*
 * Publishes custom events through EventHelper. The three update methods share one event name, and
 * each serializes a ModeStates with only one field set: a single mode's flag, the power mode or
 * the dispatcher mode. Their payloads therefore differ only in which field is present. ErrorEvent
 * sends a serialized feature status under a separate error event name.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.LogUtil;
using BrivoRix.Common;
using BrivoRix.ContractHandlers.Eco;
using BrivoRix.PayloadTypes;
using EventArgs = Evritra.VantageService.Utilities.EventHub.EventArgs.Event;

namespace BrivoRix.Entry.Events
{
    public static class CustomEventUtil
    {
        private const string UpdateModesStateEventName = "Evritra.AdaptiveModes.UpdateModesStateEvent";
        private const string ErrorEventName = "Evritra.AdaptiveModes.ErrorEvent";

        public static void UpdateModesStateEvent(AdaptiveMode mode, bool enable)
        {
            var e = new EventArgs
            {
                Name = UpdateModesStateEventName,
                EventArgs = new ModeStates
                {
                    States = new Dictionary<string, bool> {{mode.ToString().ToLowerInvariant(), enable}}
                }.ToJson()
            };
            EventHelper.FireCustomEvent(e);
        }

        public static void UpdatePowerModeEvent(PowerMode mode)
        {
            var e = new EventArgs
            {
                Name = UpdateModesStateEventName,
                EventArgs = new ModeStates
                {
                    PowerMode = mode
                }.ToJson()
            };
            EventHelper.FireCustomEvent(e);
        }

        public static void UpdateDispatcherModeEvent(PowerMode mode)
        {
            var e = new EventArgs
            {
                Name = UpdateModesStateEventName,
                EventArgs = new ModeStates
                {
                    DispatcherMode = mode
                }.ToJson()
            };
            EventHelper.FireCustomEvent(e);
        }

        /// <summary>
        /// Extension method. The JSON is logged at trace level and then sent unchanged as the event
        /// arguments.
        /// </summary>
        public static void ErrorEvent(this FeatureStatus featureStatus)
        {
            var message = featureStatus.ToJson();
            Logger.Trace($"Error Message is {message}");
            var e = new EventArgs
            {
                Name = ErrorEventName,
                EventArgs = message
            };
            EventHelper.FireCustomEvent(e);
        }
    }
}
