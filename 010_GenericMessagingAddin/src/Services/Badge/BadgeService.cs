using System.Threading.Tasks;
using GenericMessagingAddin.Services.Repositories.NotificationCenter;
using GenericMessagingAddin.Utilities;
using Evritra.VantageService.Utilities.Addin;

namespace GenericMessagingAddin.Services.Badge
{
    /// <summary>
    /// The notification center's badge: the number of unread notifications, shown while the badge
    /// state is on (the user's choice, kept in the add-in's settings). Each change of the badge is
    /// told to the web app by the custom event "NotificationCenter_Badge".
    /// </summary>
    public class BadgeService
    {
        private const string BadgeStateKey = "NotificationCenterBadgeState";
        private static readonly BadgeService Instance = new BadgeService();

        public static BadgeService GetInstance() => Instance;

        public bool GetBadgeState()
        {
            return !bool.TryParse(AddinSetting.LocalMachine.Read(BadgeStateKey), out var state) || state;
        }

        public Task SetBadgeState(bool state)
        {
            AddinSetting.LocalMachine.Write(BadgeStateKey, state.ToString());
            UpdateBadges();
            return Task.CompletedTask;
        }

        public void UpdateBadges()
        {
            var count = GetBadgeState() ? new WebAppNotificationRepository().GetNotificationCount(false) : 0;
            CustomEventHelper.FireCustomEvent("NotificationCenter_Badge", count.ToString());
        }

        public Task ClearBadges()
        {
            CustomEventHelper.FireCustomEvent("NotificationCenter_Badge", "0");
            return Task.CompletedTask;
        }
    }
}
