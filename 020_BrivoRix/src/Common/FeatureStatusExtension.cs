/*
 * Helpers for FeatureStatus. Default builds a fresh status with empty sub-statuses on every
 * access, and CheckingAwareError fills in the service and Aware error fields once.
 */
using BrivoRix.PayloadTypes;
using ObmeRio;

namespace BrivoRix.Common
{
    public static class FeatureStatusExtension
    {
        public static FeatureStatus Default =>
            new FeatureStatus
            {
                Shield = new ShieldStatus(),
                Meet = new MeetStatus(),
                Wellness = new WellnessStatus()
            };


        public static void CheckingAwareError(this FeatureStatus status, IAwareService awareService)
        {
            // Skips the service query when an error value is already set.
            if (status.EvritraViewError == null)
            {
                var state = 0;
                var data = 0;
                status.EvritraViewError = (EvritraViewErrorType)awareService.GetAwareState(ref state, ref data);

                Evritra.VantageService.Utilities.LogUtil.Logger.Trace($"lvf service status is {status.EvritraViewError}, awareState is {state}, data is {data}");

                if (status.EvritraViewError == EvritraViewErrorType.Ok && state == 3)
                {
                    // With state 3, the data code is offset by AwareBaseCode, e.g. data 1 gives
                    // 50001, CameraShutterDetection.
                    status.AwareError = (EvritraViewErrorType)((long)EvritraViewErrorType.AwareBaseCode + data);
                }
            }
           
        }

    }
}
