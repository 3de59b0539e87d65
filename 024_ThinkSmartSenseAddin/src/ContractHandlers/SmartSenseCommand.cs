/*
 * Answers the SmartSense get command with seven settings read one key at a time through
 * SmartSenseResponseAgent. Set requests send the enable key to SmartSenseEnableDisable. Every
 * other key goes to SmartSenseModeSetting, renamed through ModeOfKey where listed. Both paths go
 * through SettingsCommand, which gives ErrorCode 3 on an exception and stops a set at the first
 * non-zero result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using ThinkSmartSenseAddin.Entry;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin.ContractHandlers
{
    /// <summary>
    /// Get-SmartSenseSetting and Get-NeverMode answer the same list of SmartSense settings;
    /// Set-SmartSenseSetting sends each setting to the sensing service through SetSmartSenseSetting.
    /// </summary>
    public static class SmartSenseCommand
    {
        public static readonly RequestDispatcher.CommandHandler GetCommand =
         new RequestDispatcher.CommandHandler(GetHandler);

        public static readonly RequestDispatcher.CommandHandler SetCommand =
         new RequestDispatcher.CommandHandler(SetHandler);

        /// <summary>
        /// The mode names SmartSenseModeSetting takes, by setting key. A key not listed here goes to
        /// SmartSenseModeSetting as it is, which answers -2 for it.
        /// </summary>
        private static readonly Dictionary<string, string> ModeOfKey = new Dictionary<string, string>
        {
            { SmartSenseContractConstants.Get.szBrowsingMode, "Browsing" },
            { SmartSenseContractConstants.Get.szBrowsingModeTime, "BrowsingTime" },
            { SmartSenseContractConstants.Get.szFacedownMode, "Facedown" },
            { SmartSenseContractConstants.Get.szWalkingMode, "Walking" },
            { SmartSenseContractConstants.Get.szHPD, "HPD" }
        };

        public static Response GetHandler(string payload, Action<Response> progressCallback = null)
        {
            // The agent is created outside Answer's try, so an exception from its constructor is
            // not caught there; the reads themselves happen inside.
            SmartSenseResponseAgent agent = new SmartSenseResponseAgent();
            string[] keys =
            {
                SmartSenseContractConstants.Get.szIsSmartSenseEnabled,
                SmartSenseContractConstants.Get.szWalkingMode,
                SmartSenseContractConstants.Get.szBrowsingMode,
                SmartSenseContractConstants.Get.szBrowsingModeTime,
                SmartSenseContractConstants.Get.szFacedownMode,
                SmartSenseContractConstants.Get.szNeverMode,
                SmartSenseContractConstants.Get.szHPD
            };
            // Select is lazy, so the seven GetSmartSenseSetting calls run only when Answer's
            // AddRange enumerates the sequence inside its try. A failing read therefore still
            // yields ErrorCode 3, and the settings come back in the order of keys.
            return SettingsCommand.Answer(() => keys.Select(agent.GetSmartSenseSetting));
        }

        public static Response SetHandler(string payload, Action<Response> progressCallback = null)
        {
            SetSmartSenseSetting setSettings = new SetSmartSenseSetting();
            return SettingsCommand.Apply(payload, setting =>
            {
                if (setting.Key == SmartSenseContractConstants.Get.szIsSmartSenseEnabled)
                {
                    return setSettings.SmartSenseEnableDisable(setting.Value);
                }
                string mode;
                // The lookup substitutes an empty string for a null key because TryGetValue throws
                // on null, but the fallback passes setting.Key itself, so a null key reaches
                // SmartSenseModeSetting as null; the NeverMode key is not in ModeOfKey and is
                // passed as its raw key.
                return setSettings.SmartSenseModeSetting(ModeOfKey.TryGetValue(setting.Key ?? "", out mode) ? mode : setting.Key, setting.Value);
            });
        }
    }
}
