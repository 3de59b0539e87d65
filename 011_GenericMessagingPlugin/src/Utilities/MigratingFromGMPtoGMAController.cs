using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Linq;

namespace GenericMessagingPlugin.Utilities
{
    /// <summary>
    /// migrate from GMP to GMA controller
    /// </summary>
    internal class MigratingFromGMPtoGMAController
    {
        /// <summary>
        /// The controller is built once, so the routing decision is made once per process.
        /// </summary>
        private static readonly Lazy<MigratingFromGMPtoGMAController> Instance = new Lazy<MigratingFromGMPtoGMAController>(() => new MigratingFromGMPtoGMAController());

        /// <summary>
        /// Get the singleton MigratingFromGMPtoGMAController instance
        /// </summary>
        /// <returns></returns>
        public static MigratingFromGMPtoGMAController GetInstance()
        {
            return Instance.Value;
        }

        private MigratingFromGMPtoGMAController()
        {
            // GMP stays the handler unless the filter matches and the group is anything but "GMP".
            // A failed filter, an empty filter or an exception keeps GMP.
            NeedGMPHandleScheduleTask = true;//gmp handle as default
            try
            {
                //build the helper
                IDeviceFilterHelper deviceFilterHelper = new DeviceFilterHelper();
                //need to calc the filter for the new group, otherwise waiting to GMP handle
                if (!deviceFilterHelper.CalcFilter(GetSupportedGMAFilter()))
                {
                    return;
                }
                //the device should be handled by GMA, get the hypo group.
                var groupName = deviceFilterHelper.GetHypothesisGroup("MessagingDailySchedulerHandler");
                //hypo group is GMP, let GMP handle this
                if (!string.IsNullOrEmpty(groupName) && groupName.Equals("GMP"))
                {
                    // Only the exact, case-sensitive "GMP" keeps GMP here. A null or empty group
                    // hands the task to GMA.
                    return;
                }
                //OK, let GMA launch the processor
                NeedGMPHandleScheduleTask = false;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "calc controller error: " + ex.Message);
            }
        }

        public string GetSupportedGMAFilter()
        {
            try
            {
                // A missing or empty setting gives an empty filter, which CalcFilter treats as out
                // of scope.
                var appSettings = ManifestSettingsHelper.GetInstance().GetAppSettings("Migration.SupportedGMAFilter");
                
                if (appSettings.Any() && !string.IsNullOrEmpty(appSettings.First().Value))
                    return appSettings.First().Value;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "GetSetting GMAMinSupportedVersion In AddinManifest failed. exception: " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Indicate if Need GMP Handle ScheduleTask
        /// </summary>
        public bool NeedGMPHandleScheduleTask { get; private set; }
    }
}
