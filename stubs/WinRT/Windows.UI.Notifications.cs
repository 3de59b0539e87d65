// Stand-in for the WinRT toast notifier (Windows.UI.Notifications): the toast setting of an app as
// Windows keeps it in the user's registry (toasts off for the user, or off for the app).
using Microsoft.Win32;

namespace Windows.UI.Notifications
{
    public enum NotificationSetting
    {
        Enabled,
        DisabledForApplication,
        DisabledForUser,
        DisabledByGroupPolicy,
        DisabledByManifest
    }

    public class ToastNotifier
    {
        private readonly string _appId;

        internal ToastNotifier(string appId)
        {
            _appId = appId;
        }

        public NotificationSetting Setting
        {
            get
            {
                if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\PushNotifications", "ToastEnabled", null)?.ToString() == "0")
                {
                    return NotificationSetting.DisabledForUser;
                }
                return Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\" + _appId, "Enabled", null)?.ToString() == "0"
                    ? NotificationSetting.DisabledForApplication
                    : NotificationSetting.Enabled;
            }
        }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId) => new ToastNotifier(applicationId);
    }
}
