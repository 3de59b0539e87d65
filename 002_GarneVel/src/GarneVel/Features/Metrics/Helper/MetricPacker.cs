/*
 * Turns one or more metric events into the text the metrics queue takes: the shell's queue id as
 * five digits, followed directly by a LUDP event's JSON. Pack fills the device, user and app parts
 * from the OS, SMBIOS, region and app settings. It gives every event one shared timestamp. The
 * user id is created on first use and stored in settings, so every later pack carries the same id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.DeviceInformation;
using Features.Metrics.Models;
using GarneVel.Features.Metrics.Utilities;
using GarneVel.Features.Storage;
using GarneVel.InjectionObject;

namespace GarneVel.Features.Metrics.Helper
{
    /// <summary>
    /// Packs shell metrics for the metrics endpoint: a 5-digit queue code (the shell's queue id) and a
    /// LUDP event with the device, user and app information.
    /// </summary>
    public static class MetricPacker
    {
        public static string CreateMetricsEvent(MetricEvent metricEvent) => Pack(new[] { metricEvent });

        public static string CreateMergedMetricsEvent(this MetricEvent[] metricEvents) => Pack(metricEvents);

        /// <summary>
        /// A null or empty configured app id falls back to the default the caller passes in.
        /// </summary>
        public static string GetAppId(string defaultAppId) =>
            string.IsNullOrEmpty(AppConfiguration.Instance.AppId) ? defaultAppId : AppConfiguration.Instance.AppId;

        public static string GetVersionString()
        {
            try
            {
                // If reading the shell's version throws, the assembly's own version is returned
                // instead.
                var version = VantageAPI.Instance.Shell.ShellVersion;
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch (Exception)
            {
                return typeof(MetricPacker).Assembly.GetName().Version.ToString();
            }
        }

        private static string Pack(IEnumerable<MetricEvent> metricEvents)
        {
            // A single timestamp is taken so that the transmission date and every event's
            // occurrence date match.
            var now = Utils.FormatLudpDateTime(DateTimeOffset.Now);
            // Null entries in the input are dropped and each remaining event gets a count of 1.
            // DeviceID and UserInfo both carry the stored user id.
            var ludpEvent = new LudpEvent
            {
                SDKVersion = "1.0",
                DInfo = new DeviceInfo
                {
                    OperatingSystem = Device.Os.OsName,
                    OSVersion = Device.Os.OsFullVersion,
                    Language = Device.Os.CurrentLocale,
                    Geography = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName,
                    Brand = GarneVel.Utilities.AppIdentify.GetCurrentVantageApp()?.Brand,
                    SubBrand = string.Empty,
                    Family = Device.Smbios.Family,
                    MTM = Device.Smbios.Mtm,
                    DeviceID = GetUserId(),
                    TransmissionDate = now
                },
                UInfo = new UserInfo(GetUserId()),
                AInfo = new AppInfo
                {
                    AppID = GetAppId("<TELEMETRY_APP_ID>"),
                    AppVersion = GetVersionString(),
                    AppName = GarneVel.Utilities.AppIdentify.GetProductName()
                },
                Events = metricEvents.Where(e => e != null).Select(e => new EventData
                {
                    EventName = e.EventName,
                    Count = 1,
                    OccuranceDate = now,
                    Data = e.EventData
                }).ToList()
            };

            // D5 pads the queue id with leading zeros (for example, 42 becomes "00042"), and the
            // JSON follows with no separator.
            return Const.ShellMetricsQueueID.ToString("D5") + ludpEvent.ToJson();
        }

        /// <summary>An id made once for this user and kept in the app's settings.</summary>
        private static string GetUserId()
        {
            // A missing or empty stored value gets a new GUID, which is saved right away so later
            // packs reuse it.
            var id = SettingsAgent.GetValue(Const.MetricsStorage, Const.UserIdentifierKey) as string;
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                SettingsAgent.SetValue(Const.MetricsStorage, Const.UserIdentifierKey, id);
            }
            return id;
        }
    }
}
