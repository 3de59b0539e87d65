/*
 * Immutable description of one metric to send; its get-only properties are fixed by the
 * constructor, which defaults to the plain LogEvent command with no enforcement. DeliveryHelper
 * reads IsEnforced for shell delivery and CommandName for direct GTA delivery.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Features.Metrics.Models
{
    public class MetricEvent : Serialization<MetricEvent>
    {
        public MetricEvent(string eventName, object eventData, string commandName = GTACommand.LogEvent, bool isEnforced = false,
            string appId = null)
        {
            this.AppID = appId;
            this.EventName = eventName;
            this.EventData = eventData;
            this.CommandName = commandName;
            this.IsEnforced = isEnforced;
        }

        public string CommandName { get; }
        public string EventName { get; }
        public string AppID { get; }
        public bool IsEnforced { get; }
        public object EventData { get; }
    }
}
