/*
 * Receives host requests and system events for the messaging addin; the host finds it through the
 * MEF export. Requests go straight to RequestDispatcher. Power resume, the scheduler tick, and
 * session logon or unlock each start background tasks, and all but the scheduler tick refresh
 * badges first. Those tasks share the static popup flags on AddinLifetimeManager. They raise its
 * manual count before awaiting SLRecsRequestResponder and lower it afterwards only when neither
 * flag is set. Promotional schedule-table work is skipped whenever
 * MessagingPluginDetector.NeedGMPHandleScheduleTask returns true.
 */
using System;
using System.ComponentModel.Composition;
using GenericMessagingAddin.PayloadTypes;
using GenericMessagingAddin.Services.Badge;
using GenericMessagingAddin.Services.NotificationCenter;
using GenericMessagingAddin.Services.Repositories.SQLite;
using SLRecs;
using GenericMessagingAddin.Utilities;
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using GenericMessagingAddin.Services;
using GenericMessagingAddin.Shared;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Entry
{
    /// <summary>
    /// The MEF export contract is IAddin, so composition finds this class by that interface and
    /// creates it through the parameterless constructor.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        public AddinEntry()
        {
            // Both calls run in the constructor, so they finish before HandleRequest or any event
            // handler can be called on this instance.
            BindingRedirector.Redirect();
            AddinConfiguration.EnsureConfigured();
        }

        public override string Name => @"GenericMessagingAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            // All request routing, including any use of progressCallback, is left to
            // RequestDispatcher; this method adds no checks of its own.
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        #region Events Handling:
        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            Logger.Info(eventArgs?.ToIntentedJson());
            // Only a Resume trigger does any work. A null argument or any other power trigger just
            // logs, and a null eventArgs logs a null value.
            if (eventArgs != null &&
                eventArgs.Trigger == PowerTrigger.Resume)
            {
                // Badges are refreshed synchronously, before either background task is queued.
                BadgeService.GetInstance().UpdateBadges();
                Task.Factory.StartNew(async () =>
                {
                    Logger.Info("RespondToPowerChangeEventAsync");
                    // When an SLRecs popup is already queued, the increment, the responder call
                    // and the decrement are all skipped.
                    if (!AddinLifetimeManager.HasSLRecsPopupInQueue)
                    {
                        // Raises the manual count that DecrementManual lowers below. If a popup is
                        // still queued after the responder finishes, this code leaves the count
                        // raised.
                        AddinLifetimeManager.GetInstance().IncrementManualAsync();

                        await SLRecsRequestResponder.GetInstance().RespondToPowerChangeEventAsync();

                        //Close only if no critical popup in message center:
                        if (!AddinLifetimeManager.HasDesktopPopupInQueue && !AddinLifetimeManager.HasSLRecsPopupInQueue)
                        {
                            Logger.Info("No critical popup in queue. No need to wait user response so decrement AddinLifetimeManager's semaphore");
                            AddinLifetimeManager.GetInstance().DecrementManual();
                        }
                    }
                });

                // Handle the scheduled messages in MessagingPlugin
                if (MessagingPluginDetector.NeedGMPHandleScheduleTask())
                {
                    Logger.Info("Skip OnPowerEvent since MessagingPlugin will handle schedule task.");
                    // This return only skips the schedule-table task. The SLRecs task above has
                    // already been started and runs either way.
                    return;
                }

                // Runs independently of the SLRecs task, with no ordering between the two.
                Task.Factory.StartNew(async () =>
                {
                    await MessagingEngine.GetInstance().HandleMessageInPromotionalScheduleTable();
                });
            }
        }

        /// <summary>
        /// Starts two independent tasks on each scheduler event: daily notification-center
        /// management, and the SLRecs daily response followed by display of no-request messages.
        /// </summary>
        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            Logger.Info(eventArgs?.ToIntentedJson());
            Task.Factory.StartNew(async () =>
            {
                await NotificationCenterAgent.GetInstance().ManageDailyEvent();
            });

            // Unlike the power and session paths, there is no HasSLRecsPopupInQueue check here, so
            // the count is raised on every scheduler event. The decrement below still depends on
            // both popup flags.
            Task.Factory.StartNew(async () =>
            {
                Logger.Info("In RespondToEventAsync");
                AddinLifetimeManager.GetInstance().IncrementManualAsync();

                await SLRecsRequestResponder.GetInstance().RespondToDailyEventAsync();

                // Skip handle scheduled message since it will handle by MessagingPlugin:
                if (!MessagingPluginDetector.NeedGMPHandleScheduleTask())
                {
                    // Messages that need no request are collected and shown only after the SLRecs
                    // daily response has been awaited.
                    await RequestResponder.GetInstance().CollectAndDisplayNoRequestedMessagesAsync();
                }
                else
                {
                    Logger.Info("Skip OnSchedulerEvent since MessagingPlugin will handle schedule task.");
                }

                Logger.Info($@"HasDesktopPopupInQueue : {AddinLifetimeManager.HasDesktopPopupInQueue} and HasSLRecsPopupInQueue : {AddinLifetimeManager.HasSLRecsPopupInQueue}");
                //Close if no critical popup in message center:
                if (!AddinLifetimeManager.HasDesktopPopupInQueue && !AddinLifetimeManager.HasSLRecsPopupInQueue)
                {
                    Logger.Info("No critical popup in queue. No need to wait user response so decrement AddinLifetimeManager's semaphore");
                    AddinLifetimeManager.GetInstance().DecrementManual();
                }
            }, TaskCreationOptions.LongRunning);
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            Logger.Info(eventArgs?.ToIntentedJson());
            // A null eventArgs makes the switch value null, which falls to default and returns
            // with no work done.
            switch (eventArgs?.Trigger)
            {
                case SessionChangeTrigger.Logon:
                    BadgeService.GetInstance().UpdateBadges();
                    RespondToSessionLogonEvent();
                    break;
                case SessionChangeTrigger.Unlock:
                    BadgeService.GetInstance().UpdateBadges();
                    RespondToSessionUnlockEvent();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Same shape as the resume path in OnPowerEvent, but calls RespondToUserLoginEventAsync.
        /// </summary>
        private void RespondToSessionLogonEvent()
        {
            Task.Factory.StartNew(async () =>
            {
                Logger.Info("RespondToSessionLogonEvent");

                if (!AddinLifetimeManager.HasSLRecsPopupInQueue)
                {
                    AddinLifetimeManager.GetInstance().IncrementManualAsync();

                    await SLRecsRequestResponder.GetInstance().RespondToUserLoginEventAsync();

                    //Close only if no critical popup in message center:
                    if (!AddinLifetimeManager.HasDesktopPopupInQueue && !AddinLifetimeManager.HasSLRecsPopupInQueue)
                    {
                        Logger.Info("No critical popup in queue. No need to wait user response so decrement AddinLifetimeManager's semaphore");
                        AddinLifetimeManager.GetInstance().DecrementManual();
                    }
                }
            });

            // Handle the scheduled messages in MessagingPlugin
            if (MessagingPluginDetector.NeedGMPHandleScheduleTask())
            {
                Logger.Info("Skip RespondToSessionLogonEvent since MessagingPlugin will handle schedule task.");
                return;
            }

            Task.Factory.StartNew(async () =>
            {
                await MessagingEngine.GetInstance().HandleMessageInPromotionalScheduleTable();
            });
        }

        /// <summary>
        /// Same shape as RespondToSessionLogonEvent, but calls RespondToSessionChangeEventAsync.
        /// </summary>
        private void RespondToSessionUnlockEvent()
        {
            Task.Factory.StartNew(async () =>
            {
                Logger.Info("RespondToSessionUnlockEvent");
                if (!AddinLifetimeManager.HasSLRecsPopupInQueue)
                {
                    AddinLifetimeManager.GetInstance().IncrementManualAsync();

                    await SLRecsRequestResponder.GetInstance().RespondToSessionChangeEventAsync();

                    //Close only if no critical popup in message center:
                    if (!AddinLifetimeManager.HasDesktopPopupInQueue && !AddinLifetimeManager.HasSLRecsPopupInQueue)
                    {
                        Logger.Info("No critical popup in queue. No need to wait user response so decrement AddinLifetimeManager's semaphore");
                        AddinLifetimeManager.GetInstance().DecrementManual();
                    }
                }
            });

            // Handle the scheduled messages in MessagingPlugin
            if (MessagingPluginDetector.NeedGMPHandleScheduleTask())
            {
                Logger.Info("Skip RespondToSessionUnlockEvent since MessagingPlugin will handle schedule task.");
                return;
            }

            Task.Factory.StartNew(async () =>
            {
                await MessagingEngine.GetInstance().HandleMessageInPromotionalScheduleTable();
            });
        }
        #endregion
    }
}
