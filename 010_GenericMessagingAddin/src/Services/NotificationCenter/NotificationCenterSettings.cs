/*
 * Holds the notification center settings, read once from cloud settings when the singleton is
 * created: a filter (blocked message ids, allowed initiatives, an applicability payload), whether
 * daily statistics metrics are sent, and their batch size. The agent calls IsAllowAddNotification
 * before storing a notification and IsNotificationCenterApplicable in its daily job. Applicability
 * is worked out on every call through an RPC to a device-filter "calc" command. A local-machine
 * setting records that the first get-notifications request has arrived, and until then no
 * notification is allowed.
 */
using GenericMessagingAddin.Model;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Linq;

namespace GenericMessagingAddin.Services.NotificationCenter
{
    public class NotificationCenterSettings
    {
        private const string EnableNotificationCenter = "EnableNotificationCenter";
        /// <summary>
        /// The static initializer runs the constructor once. Initialize is called only from there,
        /// so the values read from cloud settings stay fixed afterwards.
        /// </summary>
        public static NotificationCenterSettings Instance { get; } = new NotificationCenterSettings();

        public bool IsSendDailyStatisticsMetricsEnabled { get; private set; }
        public int DailyStatisticsMetricsBatchSize { get; private set; }

        /// <summary>
        /// Stays null when the cloud settings have no NotificationCenterFilter entry.
        /// </summary>
        private NotificationCenterFilter _filter;
        private readonly GarneVel.RpcClient _rpcClient = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

        private NotificationCenterSettings()
        {
            // These defaults remain when the cloud settings lack a value or the value doesn't
            // parse.
            IsSendDailyStatisticsMetricsEnabled = false;
            DailyStatisticsMetricsBatchSize = 20;
            Initialize();
        }

        /// <summary>
        /// The flag is stored under the EnableNotificationCenter key. A missing or whitespace value
        /// reads as false, and text that bool.Parse can't read throws.
        /// </summary>
        public bool GotFirstGetNotificationRequest
        {
            get
            {
                string gotFirstGetNotificationRequest = AddinSetting.LocalMachine.Read(EnableNotificationCenter);
                return !string.IsNullOrWhiteSpace(gotFirstGetNotificationRequest) && bool.Parse(gotFirstGetNotificationRequest);
            }
        }

        //Call this method when received first get-notifications request
        public void SetFirstGetNotificationRequest()
        {
            // Writes "true" only once, and later calls find the flag already set.
            if (!GotFirstGetNotificationRequest)
            {
                AddinSetting.LocalMachine.Write(EnableNotificationCenter, "true");
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure returns false: null input,
        /// applicability, the first-request flag, the blocked message ids, then the allowed
        /// initiatives.
        /// </summary>
        public bool IsAllowAddNotification(WebAppNotification webAppNotification)
        {
            if (webAppNotification == null)
            {
                LogUtil.Logger.Info("NotificationCenterFilter: Not allowed to add notification, web app notification null.");
                return false;
            }

            if (!IsNotificationCenterApplicable())
            {
                LogUtil.Logger.Info("NotificationCenterFilter: Not allowed to add notification. The system is not applicable for notification center.");
                return false;
            }

            if (!GotFirstGetNotificationRequest)
            {
                LogUtil.Logger.Info("NotificationCenterFilter: Not allowed to add notification, Vantage didn't call get-notifications yet.");
                return false;
            }

            // A missing id list blocks every message. Each entry is parsed with new Guid, so a
            // malformed entry throws instead of being skipped.
            if (_filter.MessageIdsNotAllowed == null || _filter.MessageIdsNotAllowed.Any(x => new Guid(x) == webAppNotification.MessageId))
            {
                LogUtil.Logger.Info("NotificationCenterFilter: Not allowed to add notification, message id is invalid or not allowed");
                return false;
            }


            // The initiative must equal an allowed entry exactly, using case-sensitive string
            // comparison. For example, "promo" is refused when only "Promo" is listed, and a
            // missing list refuses everything.
            if (_filter.InitivativeAllowed == null || _filter.InitivativeAllowed.All(x => x != webAppNotification.Initiative))
            {
                LogUtil.Logger.Info("NotificationCenterFilter: Not allowed to add notification, initiative is invalid or not allowed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the calc result only when the RPC reports error code 0. A non-zero code or any
        /// exception gives false.
        /// </summary>
        public bool IsNotificationCenterApplicable()
        {
            try
            {
                Request request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = _filter.Applicability
                };

                var response = Response.FromJson(_rpcClient.MakeRequest(request.ToJson(), null, null));

                if (response.ErrorCode != 0)
                {
                    return false;
                }

                return ApplicabilityCalcResponse.FromJson(response.Payload).Result;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while IsNotificationCenterApplicable.ErrMsg: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Sets up the add-in environment if cloud settings aren't loaded yet, then reads three
        /// keys in turn. An exception stops the reading, and the keys after it keep their defaults.
        /// </summary>
        private void Initialize()
        {
            try
            {
                if (AddinEnvironment.CloudSettings == null)
                {
                    AddinEnvironment.Setup("GenericMessagingAddin");
                }

                if (AddinEnvironment.CloudSettings != null)
                {
                    string filterJson = AddinEnvironment.CloudSettings["NotificationCenterFilter"];
                    if (!string.IsNullOrWhiteSpace(filterJson))
                    {
                        _filter = NotificationCenterFilter.FromJson(filterJson);
                        LogUtil.Logger.Info("NotificationCenterFilter: filter created: " + _filter.ToIntentedJson());
                    }

                    filterJson = AddinEnvironment.CloudSettings["NotificationCenter.SendDailyStatisticsMetrics"];
                    if (!string.IsNullOrWhiteSpace(filterJson) && bool.TryParse(filterJson, out var value))
                    {
                        this.IsSendDailyStatisticsMetricsEnabled = value;
                    }

                    filterJson = AddinEnvironment.CloudSettings["MetricsBatchSize"];
                    // For example, "50" sets a batch size of 50, while "abc" keeps the default of
                    // 20.
                    if (!string.IsNullOrWhiteSpace(filterJson) && int.TryParse(filterJson, out var size))
                    {
                        DailyStatisticsMetricsBatchSize = size;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("NotificationCenterFilter: GetSettingInAddinManifest for key NotificationCenter failed for exception: " + e.Message);
            }
        }

        /// <summary>
        /// JSON shape of the NotificationCenterFilter cloud setting, and each property is bound to
        /// the key of the same name.
        /// </summary>
        private class NotificationCenterFilter : Serialization<NotificationCenterFilter>
        {
            [Newtonsoft.Json.JsonProperty("MessageIdsNotAllowed")]
            public string[] MessageIdsNotAllowed { get; private set; }

            [Newtonsoft.Json.JsonProperty("InitivativeAllowed")]
            public string[] InitivativeAllowed { get; private set; }

            [Newtonsoft.Json.JsonProperty("Applicability")]
            public string Applicability { get; private set; }
        }

        /// <summary>
        /// Payload of the device-filter calc response, and only its boolean Result is read.
        /// </summary>
        private class ApplicabilityCalcResponse : Serialization<ApplicabilityCalcResponse>
        {
            public bool Result { get; set; }
        }
    }
}
