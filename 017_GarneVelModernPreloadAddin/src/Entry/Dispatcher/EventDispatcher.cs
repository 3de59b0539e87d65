/*
 * Cancels any running entitled-app install when the machine resumes, suspends, connects a session
 * or logs off, by calling ModernPreloadHandlers.CancelInstallApp. That call both flags the polling
 * loop and asks the plugin to cancel its download. Other power and session triggers are ignored.
 */
using GarneVel.ModernPreloadAddin.ContractHandlers;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.ModernPreloadAddin.Entry.Dispatcher
{
    using Utils;

    /// <summary>
    /// Dispatches power and session events.
    /// </summary>
    public static class EventDispatcher
    {
        private static IUdcHandler udcHandler = new UdcHandler();


        /// <summary>
        /// Handle the PowerEventArgs.
        /// </summary>
        /// <param name="eventArgs"></param>
        public static void OnPowerEvent(PowerEventArgs eventArgs)
        {
            // The call is made even when no install is running, so CancelDownload is sent
            // regardless; the flag it sets is cleared when the next install starts.
            if (eventArgs.Trigger == PowerTrigger.Resume || eventArgs.Trigger == PowerTrigger.SessionConnect || eventArgs.Trigger == PowerTrigger.Suspend)
            {
                Logger.Debug($"[ON_POWER_EVENT] {eventArgs.Trigger}");
                ModernPreloadHandlers.CancelInstallApp();
            }
        }

        /// <summary>
        /// Handle the SessionChangeEventArgs.
        /// </summary>
        /// <param name="eventArgs"></param>
        public static void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            if (eventArgs.Trigger == SessionChangeTrigger.Logoff)
            {
                Logger.Debug($"[ON_SESSION_CHANGE] {eventArgs.Trigger}");
                ModernPreloadHandlers.CancelInstallApp();
            }
        }
    }
}
