/*
 * Handles the smart gesture settings contract. Get-AllSettings asks the singleton agent for
 * support flags and switch states and returns them as a list of key and value settings.
 * Set-Settings maps each recognised key to a feature type in SmartGestureWrapper and hands the
 * value to the agent. Both commands share one Complete response that starts as success and is
 * changed by the matching case, and unknown commands get a 404 error code.
 */
namespace SmartInteractAddin.ContractHandlers.SmartGesture
{
    using Evritra.VantageService.Utilities;
    using LogUtil = Evritra.VantageService.Utilities.LogUtil;
    using Evritra.VantageService.Utilities.Contract;
    using System;
    using Newtonsoft.Json;
    using Evritra.ImController.Contracts.SystemManagement.SmartGesture;

    /// <summary>
    /// smart gesture responder
    /// </summary>
    public class SmartGestureResponder
    {
        /// <summary>
        /// Handles the command.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="reportProgress">The report progress.</param>
        /// <returns>Response</returns>
        public static Response HandleCommand(Request request, Action<Response> reportProgress)
        {
            LogUtil.Logger.Info("SG handle command " + request.Command);
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Complete,
            };

            switch (request.Command)
            {
                case "Get-AllSettings":
                    response.Payload = GetAllSettings().ToJson();
                    // The description comes from the agent and replaces "Succeed", while the error
                    // code stays 0.
                    response.ErrorDesc = SmartGestureAgent.GetInstance().ErrorDescription;
                    break;
                case "Set-Settings":
                    response.Payload = SetSettings(request.Payload).ToJson();
                    break;

                default:
                    // The payload stays empty for unsupported commands.
                    response.ErrorCode = 404;
                    response.ErrorDesc = "CommandNotSupported";
                    break;
            }

            return response;
        }

        /// <summary>
        /// Gets all settings.
        /// </summary>
        /// <returns>SGSettingsResponse</returns>
        private static SGSettingsResponse GetAllSettings()
        {
            SGSettingsResponse sGResponse = new SGSettingsResponse();
            // These defaults are reported for any value the agent leaves untouched: support flags
            // 0, touchpad and touchscreen switches 1, air gesture switch 0.
            int touchpadsupport = 0, panelsupport = 0, tofsupport = 0, padswitch = 1, panelswitch = 1, fusionswitch = 0;
            SmartGestureAgent.GetInstance().GetFeatureStatus(ref touchpadsupport, ref panelsupport, ref tofsupport, ref padswitch, ref panelswitch, ref fusionswitch);
            // The ErrorCode entry in the list is always 0, whatever the agent reported.
            sGResponse.SettingList.Add(new Setting() { Key = "ErrorCode", Value = 0 });
            sGResponse.SettingList.Add(new Setting() { Key = "Touchpad", Value = padswitch });
            sGResponse.SettingList.Add(new Setting() { Key = "TouchpadSupported", Value = touchpadsupport });
            sGResponse.SettingList.Add(new Setting() { Key = "Touchscreen", Value = panelswitch });
            sGResponse.SettingList.Add(new Setting() { Key = "TouchscreenSupported", Value = panelsupport });
            sGResponse.SettingList.Add(new Setting() { Key = "AirGesture", Value = fusionswitch });
            sGResponse.SettingList.Add(new Setting() { Key = "AirGestureSupported", Value = tofsupport });
 
            return sGResponse;
        }

        /// <summary>
        /// Sets the settings.
        /// </summary>
        /// <param name="payload">The payload.</param>
        /// <returns>SGSettingsResponse</returns>
        private static SGSettingsResponse SetSettings(string payload)
        {
            SGSettingsResponse sGResponse = new SGSettingsResponse();
            // No exception from the parse is caught here, so a malformed payload propagates out of
            // HandleCommand instead of producing a response.
            SGSettingsRequest sGRequest = JsonConvert.DeserializeObject<SGSettingsRequest>(payload);
            for (int i = 0; i < sGRequest.SettingList.Count; i++)
            {
                // Unknown keys are skipped. Entries are applied in list order, so a repeated key
                // is sent again and its later value is applied last.
                switch (sGRequest.SettingList[i].Key)
                {
                    case "Touchpad":
                        SmartGestureAgent.GetInstance().SetFeatureStatus(SmartGestureWrapper.TouchPad, sGRequest.SettingList[i].Value);
                        break;
                    case "Touchscreen":
                        SmartGestureAgent.GetInstance().SetFeatureStatus(SmartGestureWrapper.TouchPanel, sGRequest.SettingList[i].Value);
                        break;
                    case "AirGesture":
                        SmartGestureAgent.GetInstance().SetFeatureStatus(SmartGestureWrapper.Tof, sGRequest.SettingList[i].Value);
                        break;
                    default:
                        continue;
                }
            }

            // The reply holds only ErrorCode 0 and carries no result for each individual setting.
            sGResponse.SettingList.Add(new Setting() { Key = "ErrorCode", Value = 0 });
            return sGResponse;
        }
    }
}
