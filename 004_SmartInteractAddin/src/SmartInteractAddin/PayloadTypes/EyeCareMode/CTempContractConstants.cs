/*
 * Supplies the eye-care contract's name, version, command names, data-type names and setting key
 * names as string properties of one shared object. Get builds that object on first use. Because
 * the setters are private, only the object initializer inside this class can set the values.
 * RequestDispatcher reads ContractName and the get/set command names from it to register the
 * eye-care handlers.
 */
using Newtonsoft.Json;

namespace SmartInteractAddin.PayloadTypes.EyeCareMode
{
    public class CTempContractConstants
    {
        /// <summary>
        /// Null until the first read of Get.
        /// </summary>
        private static CTempContractConstants _contractConstants = null;
        public static CTempContractConstants Get
        {
            get
            {
                // The check and the assignment are not locked. Threads that read Get before the
                // first assignment can each build an object, and every such object holds the same
                // strings.
                if (_contractConstants == null)
                {
                    // The initializer lists values in a different order from the property
                    // declarations. Each value is matched to its property by name, so the order
                    // has no effect.
                    _contractConstants = new CTempContractConstants
                    {
                        ContractName = "SystemManagement.VisionProtection",
                        ContractVersion = "2.0.0.0",
                        CommandNameGetCapability = "Get-Capability",
                        CommandNameGetSettings = "Get-CTempSettings",
                        CommandNameSetSettings = "Set-CTempSettings",
                        CommandNameGetSettingsOnSystemChange = "Get-CTempSettingsOnSystemChange",
                        DataTypeCapabilityResponse = "CapabilityResponse",
                        DataTypeCTempRequest = "CTempSettingsRequest",
                        DataTypeCTempResponse = "CTempSettingsResponse",
                        VarEyeModeState = "EyeModeState",
                        VarMyScheduleState = "MyScheduleState",
                        VarInSchedule = "InSchedule",
                        VarSunriseTime = "SunriseTime",
                        VarSunsetTime = "SunsetTime",
                        VarColorTemperature = "ColorTemperature",
                        VarIsReset = "IsReset",
                        VarOsVersion = "OsVersion",
                        CommandNameGetCallBack = "Get-CallBack",
                        VarIsScheduled = "IsScheduled",
                        VarIsOneTime = "IsOneTime",
                        VarStartTime = "StartTime",
                        VarEndTime = "EndTime",
                        VarNighttimeKelvin = "NighttimeKelvin",
                        VarFeatureSupported = "FeatureSupported",
                        VarErrorCode = "ErrorCode",
                        VarInitialRGB = "InitialRGB",
                        VarInitialCT = "InitialCT",
                        VarToastNum = "ToastNum",
                        VarEnabledDay = "EnabledDay",
                        VarMetricsDay = "MetricsDay",
                        VarMetricsNight = "MetricsNight",
                        VarDuration = "Duration",
                        VarUserActionforOneTime = "UserActionforOneTime",
                        VardtEnd = "dtEnd",
                        VardtStart = "dtStart",
                        VardtInit = "dtInit",
                        VarTotalNum = "TotalNum"
                    };
                }
                return _contractConstants;
            }
        }

        /// <summary>
        /// Used by RequestDispatcher as the eye-care contract key.
        /// </summary>
        public string ContractName { get; private set; }

        /// <summary>
        /// RequestDispatcher matches only contract and command names, so the version plays no part
        /// in routing there.
        /// </summary>
        public string ContractVersion { get; private set; }

        /// <summary>
        /// Only CommandNameGetSettings and CommandNameSetSettings are registered in
        /// RequestDispatcher. A request using this or the other command names gets the dispatcher's
        /// 404 reply.
        /// </summary>
        public string CommandNameGetCapability { get; private set; }

        public string CommandNameGetSettings { get; private set; }

        public string CommandNameSetSettings { get; private set; }

        public string CommandNameGetSettingsOnSystemChange { get; private set; }

        public string CommandNameGetCallBack { get; private set; }

        /// <summary>
        /// These are data-type names, not keys. They differ from the CTempSettingsRequest and
        /// CTempSettingsResponse class names only where those types are spelled differently.
        /// </summary>
        public string DataTypeCapabilityResponse { get; private set; }

        public string DataTypeCTempRequest { get; private set; }

        public string DataTypeCTempResponse { get; private set; }

        /// <summary>
        /// Each Var string equals its property name without the "Var" prefix. For example, VardtEnd
        /// holds "dtEnd" and VarUserActionforOneTime holds "UserActionforOneTime".
        /// </summary>
        public string VarEyeModeState { get; private set; }

        public string VarMyScheduleState { get; private set; }

        public string VarInSchedule { get; private set; }

        public string VarSunsetTime { get; private set; }

        public string VarSunriseTime { get; private set; }

        public string VarColorTemperature { get; private set; }

        public string VarIsReset { get; private set; }

        public string VarOsVersion { get; private set; }


        public string VarIsScheduled { get; private set; }

        public string VarIsOneTime { get; private set; }

        public string VarStartTime { get; private set; }

        public string VarEndTime { get; private set; }

        public string VarNighttimeKelvin { get; private set; }

        public string VarFeatureSupported { get; private set; }

        public string VarErrorCode { get; private set; }

        public string VarInitialRGB { get; private set; }
        public string VarInitialCT { get; private set; }
        public string VarToastNum { get; private set; }
        public string VarEnabledDay { get; private set; }
        public string VarMetricsDay { get; private set; }
        public string VarMetricsNight { get; private set; }

        public string VarDuration { get; private set; }
        public string VarUserActionforOneTime { get; private set; }
        public string VardtEnd { get; private set; }
        public string VardtStart { get; private set; }
        public string VardtInit { get; private set; }
        public string VarTotalNum { get; private set; }
    }
}
