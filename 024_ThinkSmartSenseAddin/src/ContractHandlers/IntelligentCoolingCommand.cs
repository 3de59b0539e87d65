/*
 * Handles the intelligent cooling get and set commands. The get reads seven ITS values through
 * GetITSSettings into a settings response. The set routes each requested setting by key to a
 * SetITSSetting call. Both go through SettingsCommand for parsing and exception handling.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using ThinkSmartSenseAddin.Entry;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin.ContractHandlers
{
    /// <summary>
    /// Get-IntelligentCoolingSetting reads the ITS keys through GetITSSettings;
    /// Set-IntelligentCoolingSetting sends "Auto" (the CQL/TIO toggle) and "MMC" (Cool, Optimized or
    /// Performance) to the ITS service through SetITSSetting. Any other key answers 2, the code
    /// SetMMCSetting gives an unknown mode.
    /// </summary>
    public static class IntelligentCoolingCommand
    {
        public static readonly RequestDispatcher.CommandHandler GetCommand =
         new RequestDispatcher.CommandHandler(GetHandler);

        public static readonly RequestDispatcher.CommandHandler SetCommand =
         new RequestDispatcher.CommandHandler(SetHandler);

        public static Response GetHandler(string payload, Action<Response> progressCallback = null)
        {
            return SettingsCommand.Answer(() =>
            {
                GetITSSettings getSettings = new GetITSSettings();
                return new[]
                {
                    getSettings.getToggleStateForCQLorTIO(),
                    getSettings.getFHPState(),
                    getSettings.getMMCState(),
                    getSettings.getPSCState(),
                    getSettings.getToastState(),
                    getSettings.getAMTValue(),
                    getSettings.getITSVantageDescriptionType()
                };
            });
        }

        public static Response SetHandler(string payload, Action<Response> progressCallback = null)
        {
            // One SetITSSetting is shared by all settings in the request and is built outside
            // Apply's try, so a failure in its constructor is not turned into ErrorCode 3.
            SetITSSetting setSettings = new SetITSSetting();
            return SettingsCommand.Apply(payload, setting =>
            {
                // Keys are matched with ordinal, case-sensitive string equality; a null key
                // matches neither branch and reaches the fallback without throwing.
                if (setting.Key == SmartSenseContractConstants.Get.szAutomatic)
                {
                    return setSettings.SetCQLTIOToggleSetting(setting.Value);
                }
                if (setting.Key == SmartSenseContractConstants.Get.szMMC)
                {
                    return setSettings.SetMMCSetting(setting.Value);
                }
                // Any non-zero result, this fallback included, makes Apply stop: with settings
                // [MMC, Auto], an MMC call returning non-zero means the toggle is never sent.
                return 2;
            });
        }
    }
}
