/*
 * Reads and turns back on Windows toast-notification permission for an app picked by a client id.
 * Each public method first maps the id to an AUMID through GetAppId. The read combines the toast
 * notifier's own setting with the per-app "Enabled" registry value under the current user's
 * notification settings. Enabling writes that value and then re-runs the same read.
 */
using System;
using System.Collections.Generic;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.VantageService.Utilities.RegistryUtil;
using Windows.UI.Notifications;

namespace GenericMessagingPlugin.Utilities
{
    public class NotificationSettingsHelper
    {
        /// <summary>
        /// Keys are client names and values are AUMIDs; GetAppId accepts either form.
        /// </summary>
        private static readonly Dictionary<string, string> ClientId2AumIdMap = new Dictionary<string, string>
        {
            { "Consumer", "E046963F.EvritraCompanion_k1h2ywk1493x8!App" },
            { "Commercial", "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8!App" },
            { "Baiying", "E046963F.EvritraBaiYing_k1h2ywk1493x8!App" }
        };

        private const string AppNotificationSettingsKeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Notifications\Settings";

        public static NotificationSetting GetSystemNotificationSettings(string clientId) 
        {
            NotificationSetting notificationSetting = NotificationSetting.DisabledForApplication;

            try
            {
                Logger.Log(Logger.LogSeverity.Information, "GetSystemNotificationSettings: " + clientId);

                string aumId = GetAppId(clientId);

                notificationSetting = ToastNotificationManager.CreateToastNotifier(aumId).Setting;

                Logger.Log(Logger.LogSeverity.Information, $"GetSystemNotificationSettings: System Notification settings: {notificationSetting}");

                // Only an Enabled result goes on to the registry check; any other setting is
                // returned unchanged.
                if (notificationSetting != NotificationSetting.Enabled)
                {
                    return notificationSetting;
                }

                RegistryHelper registryHelper = new RegistryHelper();
                string keyPath = $@"{AppNotificationSettingsKeyPath}\{aumId}";
                string keyValue = registryHelper.QueryValue(keyPath, "Enabled", true);
                // A missing or empty value counts as enabled, as does "1". Any other value, such
                // as "0", falls through to DisabledForApplication.
                if (string.IsNullOrEmpty(keyValue) || keyValue == "1")
                {
                    return NotificationSetting.Enabled;
                }
                Logger.Log(Logger.LogSeverity.Information, $"GetSystemNotificationSettings: DisabledForApplication. {keyValue}");

            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Exception while GetSystemNotificationSettings. ErrMsg: {ex.Message}");
            }

            // Also reached after any exception, so failures read as disabled rather than throwing.
            return NotificationSetting.DisabledForApplication;
        }

        /// <summary>
        /// Examples: "Commercial" gives its mapped AUMID, a listed AUMID is returned as is, and an
        /// unknown id such as "Foo" falls back to the Consumer AUMID.
        /// </summary>
        private static string GetAppId(string clientId)
        {
            // The toast agents pass the message's AUMID itself.
            if (ClientId2AumIdMap.ContainsValue(clientId))
            {
                return clientId;
            }

            if (ClientId2AumIdMap.ContainsKey(clientId))
            {
                return ClientId2AumIdMap[clientId];
            }

            return ClientId2AumIdMap["Consumer"];
        }

        /// <summary>
        /// Turns the app's own toast switch back on; returns whether the app's toasts are then
        /// enabled (the user's switch for all toasts stays as the user set it).
        /// </summary>
        public static bool EnableSystemNotification(string clientId)
        {
            try
            {
                // Registry.SetValue creates the per-app key if it is absent and stores 1 as a
                // DWORD.
                Microsoft.Win32.Registry.SetValue($@"{AppNotificationSettingsKeyPath}\{GetAppId(clientId)}", "Enabled", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Exception while EnableSystemNotification. ErrMsg: {ex.Message}");
                return false;
            }
            // Re-reads the setting, so this returns true only if the system-level toast setting is
            // also Enabled.
            return GetSystemNotificationSettings(clientId) == NotificationSetting.Enabled;
        }
    }
}
