/*
 * Command names a MetricEvent can carry; DeliveryHelper.SendWithGTA lets the two enforced names
 * bypass the metrics opt-out.
 */
namespace Features.Metrics.Models
{
    internal class GTACommand
    {
        public const string LogEvent = "LogEvent";
        public const string LogEnforcedEvent = "LogEnforcedEvent";
        public const string LogEnforcedFullPackageEvent = "LogEnforcedFullPackageEvent";
        public const string LogPrioritizedEvent = "LogPrioritizedEvent";
    }
}
