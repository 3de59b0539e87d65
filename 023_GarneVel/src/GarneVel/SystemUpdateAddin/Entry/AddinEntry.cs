/*
 * MEF finds AddinEntry through its IAddin export. It hands requests to a RequestDispatcher and
 * passes scheduler, session and power events to one shared SystemUpdateAgent. The agent and the
 * dispatcher are both Lazy, so neither is built until the first request or event that needs it.
 * The dispatcher is built around the same agent instance that the events use.
 */
using System;
using System.Linq;
using System.ComponentModel.Composition;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;

namespace GarneVel.SystemUpdateAddin.Entry
{
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        private readonly Lazy<SystemUpdateAgent> _agent = new Lazy<SystemUpdateAgent>(() => new SystemUpdateAgent());
        private readonly Lazy<RequestDispatcher> _dispatcher;

        public AddinEntry()
        {
            // Built in the constructor rather than in a field initializer because it reads the
            // instance field _agent, which a field initializer cannot reference.
            _dispatcher = new Lazy<RequestDispatcher>(() => new RequestDispatcher(_agent.Value));
        }

        public override string Name => "SystemUpdateAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return _dispatcher.Value.HandleRequest(req, progressCallback);
        }

        /// <summary>The weekly, defer, run-once and pending-update run-once tasks start a scheduled update.</summary>
        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            var taskName = eventArgs?.TaskName;
            // Task names match without regard to case; a null event, a null name or any other task
            // name is ignored.
            if (taskName != null && new[] { ConfigScheduleTaskSubscription.WeeklyTaskName, ConfigScheduleTaskSubscription.DeferTaskName,
                    ConfigScheduleTaskSubscription.OnceTaskName, ConfigScheduleTaskSubscription.PendingUpdateOnceTaskName }
                .Contains(taskName, StringComparer.OrdinalIgnoreCase))
            {
                // Blocks the host's callback until the asynchronous scheduled update has finished.
                _agent.Value.OnScheduleEvent(taskName).GetAwaiter().GetResult();
            }
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            // Only a logon reaches the agent; other session changes are ignored.
            if (eventArgs?.Trigger == SessionChangeTrigger.SessionLogon)
            {
                _agent.Value.OnUserLoginEvent();
            }
        }

        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            if (eventArgs != null)
            {
                // Only the trigger is passed on, to the agent's messagePumpManager.
                _agent.Value.messagePumpManager.OnPowerBroadcast(eventArgs.Trigger);
            }
        }
    }
}
