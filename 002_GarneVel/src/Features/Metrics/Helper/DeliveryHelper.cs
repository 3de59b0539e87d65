/*
 * Extension methods filter metric events before handing them to a delivery path. Each one checks
 * the global MetricsSupported switch and rejects null or empty input. It then drops the event
 * unless it is enforced or the delivery service reports metrics enabled. Single events and arrays
 * are packed by MetricPacker, with an array merged into one payload, and queued on
 * MetricsDeliveryService with a "forcedly" tag when enforced. SendWithGTA skips the packer and
 * passes the raw event to Utils.SendToGTADirectAsync.
 */
using Features.Metrics.Models;

using GarneVel;

using GarneVel.Features.Metrics.Helper;
using GarneVel.Features.Metrics.Services;
using GarneVel.Features.Metrics.Utilities;

namespace Features.Metrics.Helper
{
    public static class DeliveryHelper
    {
        /// <summary>
        /// Uses the Vantage Shell's Metric Delivery Service.
        /// </summary>
        public static void SendWithShell(this MetricEvent metricEvent)
        {
            if (!AppConfiguration.Instance.MetricsSupported)
            {
                return;
            }

            if (metricEvent == null)
            {
                return;
            }

            // Enforced events skip the user's opt-out, but the MetricsSupported check above still
            // applies, so a build with metrics unsupported sends nothing, enforced or not.
            if (!metricEvent.IsEnforced && !MetricsDeliveryService.Instance.MetricsEnabled)
            {
                return;
            }

            MetricsDeliveryService.Instance.SendAsync(
                MetricPacker.CreateMetricsEvent(metricEvent),
                metricEvent.IsEnforced ? "forcedly" : null);
        }

        /// <summary>
        /// Sends multiple <see cref="MetricEvent"/> merged into one delivery.
        /// </summary>
        public static void SendWithShell(this MetricEvent[] metricEventArray, bool enforced = false)
        {
            if (!AppConfiguration.Instance.MetricsSupported)
            {
                return;
            }

            if (metricEventArray == null || metricEventArray.Length == 0)
            {
                return;
            }

            // The override comes only from the caller's flag, so an array holding IsEnforced
            // events is still dropped when metrics are off unless enforced is passed.
            if (!enforced && !MetricsDeliveryService.Instance.MetricsEnabled)
            {
                return;
            }

            MetricsDeliveryService.Instance.SendAsync(
                metricEventArray.CreateMergedMetricsEvent(),
                enforced ? "forcedly" : null);
        }



        /// <summary>
        /// Sends the event directly to GTA. Enforced commands are sent even when metrics are disabled.
        /// </summary>
        public static void SendWithGTA(this MetricEvent metricEvent)
        {
            if (!AppConfiguration.Instance.MetricsSupported)
            {
                return;
            }

            if (metricEvent == null)
            {
                return;
            }

            // IsEnforced is not read on this path; only the two enforced command names bypass the
            // opt-out.
            if (metricEvent.CommandName != GTACommand.LogEnforcedEvent && metricEvent.CommandName != GTACommand.LogEnforcedFullPackageEvent)
            {
                if (!MetricsDeliveryService.Instance.MetricsEnabled)
                {
                    return;
                }
            }

            Utils.SendToGTADirectAsync(metricEvent);
        }
    }
}
