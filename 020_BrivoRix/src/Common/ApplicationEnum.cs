/*
 * Enumerations shared across the add-in: mode identifiers, sensitivity and distance levels whose
 * values match their names, app type and service error codes.
 */
namespace BrivoRix.Common
{
    public enum AdaptiveMode
    {
        Eco,
        Focus,
        Meet,
        Shield,
        Wellness,
        All = int.MaxValue
    }

    public enum Sensitivity
    {
        Ten = 10,
        Thirty = 30,
        Sixty = 60,
        Ninty = 90
    }

    public enum Distance
    {
        Thirty = 30,
        Fifty = 50,
        Seventy = 70,
        Ninty = 90
    }


    public enum VantageType
    {
        Consumer=0,
        Commercial=1
    }

    public enum EvritraViewErrorType : long
    {
        Ok = 0,
        ServiceNotRunning = 1722,
        EvritraViewServiceBaseCode = 10000,
        /// <summary>
        /// Aware errors are this base plus a reported code, e.g. 50000 + 2 gives CapturedImageDark.
        /// </summary>
        AwareBaseCode = 50000,

        CameraShutterDetection = 50001,
        CapturedImageDark = 50002
    }
}
