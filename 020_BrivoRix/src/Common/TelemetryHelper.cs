/*
 * Sends feature telemetry as JSON through a single static TelemetryLogger created with the type,
 * and computes elapsed durations in ticks.
 */
using Evritra.VantageService.Utilities.TelemetryClient;
using System;
using System.Diagnostics;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace BrivoRix.Common
{
    public class TelemetryHelper
    {
        private static string AppName => nameof(BrivoRix);

        private static string AppKey => "YOUR_TELEMETRY_APP_KEY";

        /// <summary>
        /// The file version of this assembly, which can differ from the assembly version used
        /// elsewhere.
        /// </summary>
        private static string AppVersion => FileVersionInfo.GetVersionInfo(typeof(TelemetryHelper).Assembly.Location).FileVersion;

        private static TelemetryLogger TelemetryLogger { get; } = new TelemetryLogger(AppName, AppVersion, AppKey);

        public static void SendTelemetry(TelemetryModel payload)
        {
            try
            {
                TelemetryLogger.LogEvent("AmoFeature", payload.ToJson());
            }
            catch (Exception e)
            {
                // Send failures are logged at debug level and not rethrown.
                Logger.Log(Logger.Level.Debug, "Exception at sending telemetry," + e.Message);
            }
        }

        public static long GetDuration(long? prevDate)
        {
            // Elapsed ticks (100 ns each) since prevDate, where null or 0 gives 0. E.g. a start
            // 10,000,000 ticks ago gives 10,000,000, one second.
            return prevDate != null && prevDate != 0
                ? Convert.ToInt64(DateTime.UtcNow.Ticks - prevDate)
                : 0;
        }
    }

    public class TelemetryModel : Serialization<TelemetryModel>
    {
        /// <summary>
        /// Null properties are left out of the JSON.
        /// </summary>
        [JsonProperty("featureName", NullValueHandling = NullValueHandling.Ignore)]
        public string FeatureName { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; set; }

        [JsonProperty("duration", NullValueHandling = NullValueHandling.Ignore)]
        public long? Duration { get; set; }
    }
}
