/*
 * Handles the human presence detection get, set and reset commands. The get handlers read settings
 * into a settings response through SettingsCommand.Answer. The two set handlers share one Set
 * method that looks each requested key up in a table of SetHPDSetting calls and runs it through
 * SettingsCommand.Apply. The table decides which keys each handler accepts. Reset bypasses
 * SettingsCommand and calls SetHPDSetting directly.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using ThinkSmartSenseAddin.Entry;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin.ContractHandlers
{
    /// <summary>
    /// The human presence detection commands. The gets read through GetHPDSettings and
    /// GetAdvancedHPDSettings; the sets and the reset go through SetHPDSetting, one setter per
    /// setting key. A key the command does not know answers -2.
    /// </summary>
    public static class HPDCommand
    {
        /// <summary>
        /// These five fields wrap the handler methods below as RequestDispatcher.CommandHandler
        /// delegates; being static readonly, each is built once when the class initializes and
        /// reused for every dispatch.
        /// </summary>
        public static readonly RequestDispatcher.CommandHandler GetCommand =
         new RequestDispatcher.CommandHandler(GetHandler);

        public static readonly RequestDispatcher.CommandHandler SetCommand =
         new RequestDispatcher.CommandHandler(SetHandler);

        public static readonly RequestDispatcher.CommandHandler GetAdvancedCommand =
         new RequestDispatcher.CommandHandler(GetAdvancedHandler);

        public static readonly RequestDispatcher.CommandHandler SetAdvancedCommand =
         new RequestDispatcher.CommandHandler(SetAdvancedHandler);

        public static readonly RequestDispatcher.CommandHandler ResetHPDCommand =
         new RequestDispatcher.CommandHandler(ResetHandler);

        /// <summary>
        /// The settings Get-HPDSettings reads back.
        /// </summary>
        private static readonly Dictionary<string, Func<SetHPDSetting, string, int>> Setters =
            new Dictionary<string, Func<SetHPDSetting, string, int>>
            {
                { SmartSenseContractConstants.Get.szGlobal, (s, v) => s.SetHPDGlobalSetting(v) },
                { SmartSenseContractConstants.Get.szApproach, (s, v) => s.SetApproachSetting(v) },
                { SmartSenseContractConstants.Get.szApproachDistance, (s, v) => s.SetApproachDistanceSetting(v) },
                { SmartSenseContractConstants.Get.szPresentLeave, (s, v) => s.SetPresentLeaveSetting(v) },
                { SmartSenseContractConstants.Get.szLeaveWait, (s, v) => s.SetLeaveWaitSetting(v) },
                { SmartSenseContractConstants.Get.szLeaveDistance, (s, v) => s.SetHPDLeaveDistanceSetting(v) },
                { SmartSenseContractConstants.Get.szLeave, (s, v) => s.SetHPDLeaveEnableSetting(v) },
                { SmartSenseContractConstants.Get.szLeaveTimer, (s, v) => s.SetHPDLeaveTimerSetting(v) },
                { SmartSenseContractConstants.Get.szEllipticHPDSetting, (s, v) => s.SetElipticHPDSetting(v) }
            };

        /// <summary>
        /// Same shape as Setters, but passed to Set by SetAdvancedHandler; it accepts thirteen
        /// keys, while GetAdvancedHandler reads back only three values.
        /// </summary>
        private static readonly Dictionary<string, Func<SetHPDSetting, string, int>> AdvancedSetters =
            new Dictionary<string, Func<SetHPDSetting, string, int>>
            {
                { SmartSenseContractConstants.Get.szVideoPause, (s, v) => s.SetVideoPauseSetting(v) },
                { SmartSenseContractConstants.Get.szAutoAdjustDistance, (s, v) => s.SetAutoAdjustDistanceSetting(v) },
                { SmartSenseContractConstants.Get.szCameraDetectAssist, (s, v) => s.SetCameraDetectAssistSetting(v) },
                { SmartSenseContractConstants.Get.szCameraAssist, (s, v) => s.SetHPDCameraAssistSetting(v) },
                { SmartSenseContractConstants.Get.szOverrideWindowsTimer, (s, v) => s.SetHPDOverrideOSTimerSetting(v) },
                { SmartSenseContractConstants.Get.szAttentionTracking, (s, v) => s.SetHPDAttentionTrackingSetting(v) },
                { SmartSenseContractConstants.Get.szAttentionTrackingTimer, (s, v) => s.SetHPDAttentionTrackingTimerSetting(v) },
                { SmartSenseContractConstants.Get.szAttentionTrackingAC, (s, v) => s.SetHPDAttentionTrackingAcSetting(v) },
                { SmartSenseContractConstants.Get.szAttentionTrackingDim, (s, v) => s.SetHPDAttentionTrackingDimSetting(v) },
                { SmartSenseContractConstants.Get.szFaceSensing, (s, v) => s.SetHPDFaceSensingSetting(v) },
                { SmartSenseContractConstants.Get.szApproachWithExtDisp, (s, v) => s.SetHPDApproachWithExternalDisplay(v) },
                { SmartSenseContractConstants.Get.szLeaveWithExtDisp, (s, v) => s.SetHPDLeaveWithExternalDisplay(v) },
                { SmartSenseContractConstants.Get.szADWithExtDisp, (s, v) => s.SetHPDAdaptiveDimmingWithExternalDisplay(v) }
            };

        public static Response GetHandler(string payload, Action<Response> progressCallback = null)
        {
            // GetHPDSettings is constructed inside the lambda, so an exception from its
            // constructor or from the read is caught by Answer and becomes ErrorCode 3 with no
            // payload.
            return SettingsCommand.Answer(() => new GetHPDSettings().getHPDSettings());
        }

        public static Response SetHandler(string payload, Action<Response> progressCallback = null)
        {
            // Regular and advanced sets differ only in the table passed, so a key is accepted only
            // by the handler whose table lists it.
            return Set(payload, Setters);
        }

        public static Response GetAdvancedHandler(string payload, Action<Response> progressCallback = null)
        {
            return SettingsCommand.Answer(() =>
            {
                GetAdvancedHPDSettings getSettings = new GetAdvancedHPDSettings();
                return new[]
                {
                    getSettings.getVideoSetting(),
                    getSettings.getCameraDetectAssistCapability(),
                    getSettings.getCameraDetectAssistSetting()
                };
            });
        }

        public static Response SetAdvancedHandler(string payload, Action<Response> progressCallback = null)
        {
            return Set(payload, AdvancedSetters);
        }

        /// <summary>
        /// Takes no payload.
        /// </summary>
        public static Response ResetHandler(string payload, Action<Response> progressCallback = null)
        {
            // This handler has no try block, so an exception from the reset call reaches the
            // dispatcher instead of becoming ErrorCode 3; the payload is never read.
            Response serviceResponse = new Response();
            serviceResponse.Payload = new CommonResponse { Value = new SetHPDSetting().SendHPDResetCommandToSSSvc().ToString() }.ToJson();
            // ErrorDesc is Success whenever the reset call returns, whatever it returned; its int
            // result travels only as the CommonResponse Value string.
            serviceResponse.ErrorDesc = "Success";
            return serviceResponse;
        }

        private static Response Set(string payload, Dictionary<string, Func<SetHPDSetting, string, int>> setters)
        {
            // One SetHPDSetting serves every setting in the request, and it is built before
            // Apply's try, so an exception from its constructor escapes rather than giving
            // ErrorCode 3.
            SetHPDSetting setSettings = new SetHPDSetting();
            return SettingsCommand.Apply(payload, setting =>
            {
                Func<SetHPDSetting, string, int> set;
                // A null key becomes an empty string because Dictionary.TryGetValue throws on a
                // null key. An unlisted key returns -2, which Apply treats as a failure and stops
                // on: for settings [Global, X, Approach] with X unknown, Global runs, and if it
                // returned 0, X answers -2, Approach is never sent and the answered Value is "-2".
                return setters.TryGetValue(setting.Key ?? "", out set) ? set(setSettings, setting.Value) : -2;
            });
        }
    }
}
