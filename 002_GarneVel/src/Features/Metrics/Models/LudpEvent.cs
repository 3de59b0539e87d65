/*
 * Top-level payload combining the device, user, app and event sections, serializable through the
 * shared Serialization base. IsValid is a gate to call before sending: it checks each section in
 * order and returns false at the first failure after logging a warning that names it, so only the
 * first problem is reported.
 */
using System.Collections.Generic;
using System.Linq;

using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;

using Newtonsoft.Json;

namespace Features.Metrics.Models
{
    internal class LudpEvent : Serialization<LudpEvent>
    {
        [JsonProperty(PropertyName = "sdk_ver", Required = Required.Always)]
        public string SDKVersion { get; set; }

        [JsonProperty(PropertyName = "device_info", Required = Required.Always)]
        public DeviceInfo DInfo { get; set; }

        [JsonProperty(PropertyName = "user_info")]
        public UserInfo UInfo { get; set; }

        [JsonProperty(PropertyName = "app_info", Required = Required.Always)]
        public AppInfo AInfo { get; set; }

        [JsonProperty(PropertyName = "events", Required = Required.Always)]
        public IEnumerable<EventData> Events { get; set; }

        /// <summary>
        /// Stricter than the JSON attributes: user_info is optional to Json.NET, but here a missing
        /// UInfo or blank UserID rejects the event. Whitespace-only IDs, names and event names also
        /// fail.
        /// </summary>
        public static bool IsValid(LudpEvent e)
        {
            if (e == null)
            {
                LogUtil.Logger.Warn("LUDP Event: event itself is null");
                return false;
            }

            if (e.DInfo == null)
            {
                LogUtil.Logger.Warn("LUDP Event: Device Info was null");
                return false;
            }

            if (e.AInfo == null || string.IsNullOrWhiteSpace(e.AInfo.AppID) || string.IsNullOrWhiteSpace(e.AInfo.AppName))
            {
                LogUtil.Logger.Warn($"LUDP Event: App Info was null ({e.AInfo == null}) or AppID ({e.AInfo?.AppID ?? "<NULL>"}) was empty/null or AppName ({e.AInfo?.AppName ?? "<NULL>"}) was empty/null");
                return false;
            }

            if (e.UInfo == null || string.IsNullOrWhiteSpace(e.UInfo.UserID))
            {
                LogUtil.Logger.Warn("LUDP Event: User Info was null or User ID was null/empty");
                return false;
            }

            // Any() on an empty list is false, so an event with zero entries is rejected before
            // the per-name check below.
            if (e.Events == null || !e.Events.Any())
            {
                LogUtil.Logger.Warn("LUDP Event: Events were null or there were none");
                return false;
            }

            // A single blank name among many events rejects the whole payload.
            if (e.Events.Any(x => string.IsNullOrWhiteSpace(x.EventName)))
            {
                LogUtil.Logger.Warn("LUDP Event: One of the events had a null/empty event name");
                return false;
            }

            return true;
        }
    }
}
