using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Linq;

namespace GenericMessagingPlugin.Utilities
{
    /// <summary>
    /// Class to read messaging controller configs from the manifest file
    /// </summary>
    public class DailyScheduleSettings
    {
        /// <summary>
        /// Lazy loaded singleton instance of the DailyScheduleSettings class
        /// </summary>
        private static readonly Lazy<DailyScheduleSettings> Instance = new Lazy<DailyScheduleSettings>(() => new DailyScheduleSettings());

        /// <summary>
        /// Get the singleton DailyScheduleSettings instance
        /// </summary>
        /// <returns></returns>
        public static DailyScheduleSettings GetInstance()
        {
            // Settings are read once, on first access. Later manifest changes are not picked up in
            // this process.
            return Instance.Value;
        }

        private DailyScheduleSettings()
        {
            try
            {
                //init default value
                IsSendDailyNoRequestedMessageStatisticsMetrics = false;
                // Defaults are set first so the properties hold false and 10 if reading throws. 10
                // matches the fallback in GetMetricsBatchSize.
                MetricsBatchSize = 10;

                //get setting
                IsSendDailyNoRequestedMessageStatisticsMetrics = GetIsSendDailyNoRequestedMessageStatisticsMetrics();
                MetricsBatchSize = GetMetricsBatchSize();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "DailyScheduleSettings: GetSetting In AddinManifest for key failed for exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Indicates if GMA SendDailyNoRequestedMessageStatisticsMetrics logic is enabled
        /// </summary>
        public bool IsSendDailyNoRequestedMessageStatisticsMetrics { get; private set; }

        /// <summary>
        /// Get metrics batch size
        /// </summary>
        public int MetricsBatchSize { get; private set; }

        #region private methods to read manifest
        /// <summary>
        /// read if GMA SendDailyNoRequestedMessageStatisticsMetrics logic is enabled from the manifest.
        /// </summary>
        /// <returns></returns>
        public bool GetIsSendDailyNoRequestedMessageStatisticsMetrics()
        {
            try
            {
                // Only the first matching setting is used, and the key matches regardless of case.
                // A missing or unparsable value gives false.
                var settings = ManifestSettingsHelper.GetInstance().GetAppSettings("DailySchedule.SendDailyNoRequestedMessageStatisticsMetrics");
                if (settings.Any() && bool.TryParse(settings.First().Value, out var logicEnabled))
                {
                    return logicEnabled;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "DailyScheduleSettings: GetSetting IsSendDailyNoRequestedMessageStatisticsMetrics In AddinManifest for key failed for exception: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// get metrics batch size
        /// </summary>
        public int GetMetricsBatchSize()
        {
            try
            {
                var settings = ManifestSettingsHelper.GetInstance().GetAppSettings("MetricsBatchSize");
                // Any value that parses as an int is returned as is, including zero or negative
                // numbers. A missing or unparsable value gives 10.
                if (settings.Any() && int.TryParse(settings.First().Value, out var size))
                {
                    return size;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "DailyScheduleSettings: GetSetting MetricsBatchSize In AddinManifest for key failed for exception: " + ex.Message);
            }

            return 10;
        }

        #endregion
    }
}
