/*
 * Static metrics helpers. FormatLudpDateTime renders a timestamp in a fixed invariant format.
 * SendToGTADirectAsync wraps a metric event in a contract/command request with a JSON-string
 * payload and sends it through an RpcClient on a background task.
 */
using GarneVel;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.Features.Metrics.Helper;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Features.Metrics.Models;

namespace GarneVel.Features.Metrics.Utilities
{
    public sealed class Utils
    {
        public static string LastLaunchUrl { get; set; }

        public static string FormatLudpDateTime(DateTimeOffset date)
        {
            try
            {
                // Year-month-day, a literal T, 24-hour time to seconds and a +hh:mm offset,
                // independent of the current culture.
                return date.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("failed to format datetime info:" + e.Message);
                // The fallback formats the current time, not the date that was passed in.
                return DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            }
        }

        internal static Task SendToGTADirectAsync(MetricEvent metricEvent)
        {
            // An event without a command name or data is logged and yields null instead of a task,
            // so callers have to handle a null result.
            if (string.IsNullOrEmpty(metricEvent.CommandName) || metricEvent.EventData == null)
            {
                LogUtil.Logger.Error("SendToTelemetryAddin error: invalid data " + metricEvent.ToJson());
                return null;
            }

            // The payload is serialized to a JSON string first and nested as a string value; the
            // outer object is serialized again when sent.
            var request = new
            {
                contract = "Vantage.Telemetry",
                command = metricEvent.CommandName,
                payload = new
                {
                    AppId = string.IsNullOrEmpty(metricEvent.AppID) ? MetricPacker.GetAppId("<TELEMETRY_APP_ID>") : metricEvent.AppID,
                    CommandId = "vantage3",
                    Version = MetricPacker.GetVersionString(),
                    AppGeography = string.Empty,
                    EventName = metricEvent.EventName,
                    Data = metricEvent.EventData?.ToJson(),
                    EventDate = FormatLudpDateTime(DateTimeOffset.Now)
                }.ToJson()
            };

            return Task.Run(() =>
            {
                // A new client is created per event. Request failures are only logged as warnings,
                // so the returned task completes normally.
                RpcClient gtaClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                try
                {
                    gtaClient.MakeRequest(request.ToJson());
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn("metric warning: " + e.Message);
                }
            });
        }
    }
}
