/*
 * Watches the Windows System event log for Kernel-Power events with either of two resume IDs. For
 * each match it waits a minute on a new thread and then invokes the supplied callback. Init sets
 * up two EventLogWatcher instances, one per ID, and both feed the same handler. Stop cancels the
 * shared token, so any pending wait ends without calling back. The host invoker is used only for
 * logging.
 */
using System;
using System.Threading;
using System.Diagnostics.Eventing.Reader;
using System.Threading.Tasks;
using Evritra.PluginUtilities;

namespace PluginUtilities
{
    public class EventLogMonitor
    {
        private  readonly PluginHostInvokerV1 _pluginHost;
        /// <summary>
        /// One token source is shared by every waiting thread, so a single Stop call cancels all
        /// pending callbacks at once.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly int ModernResumeEventID = 507;
        private readonly int TraditionalResumeEventID = 107;
        private readonly Action _callback;

        public EventLogMonitor(PluginHostInvokerV1 pluginHost, Action callback)
        {
            _pluginHost = pluginHost;
            _callback = callback;
        }

        private EventLogWatcher _elWatcher;
        private EventLogWatcher _elWatcher1;
        private static bool _callBackExecuted;

        public void Init()
        {
                AddELWatcher("Microsoft-Windows-Kernel-Power", "System");
                _pluginHost.LogMessage(4, "Start monitoring");
        }

        private void AddELWatcher(string source, string log)
        {
            // Returns early only when source and log are both null.
            if (source == log && log == null)
            {
                return;
            }
            // If either watcher is already set, setup has run before, so calling Init again adds
            // no second pair of watchers.
            if (_elWatcher != null)
            {
                _pluginHost.LogMessage(4,
                    "AddELWatcher: Returning since EventLog watcher is already started");
                return;
            }

            if (_elWatcher1 != null)
            {
                _pluginHost.LogMessage(4,
                    "AddELWatcher: Returning since EventLog watcher is already started");
                return;
            }
            try
            {
                // Each query is an XPath filter on the System node that matches both the provider
                // name and one event ID; the two queries differ only in the ID.
                string queryString = "<QueryList>" + "<Query Id='0' Path='" + log + "'>" + "<Select Path='" + log + "'>*[System[Provider[@Name='" +
                                           source + "']]] and *[System[EventID=" + TraditionalResumeEventID.ToString() + "]]</Select>"
                                           + "</Query>" +
                                           "</QueryList>";

                string queryString1 = "<QueryList>" + "<Query Id='0' Path='" + log + "'>" + "<Select Path='" + log + "'>*[System[Provider[@Name='" +
                                          source + "']]] and *[System[EventID=" + ModernResumeEventID.ToString() + "]]</Select>"
                                          + "</Query>" +
                                          "</QueryList>";

                _pluginHost.LogMessage(4, "AddELWatcher: Adding Event Log Watcher with query:" + queryString);

                var eqNquery = new EventLogQuery(log, PathType.LogName, queryString);
                _elWatcher = new EventLogWatcher(eqNquery);
                _elWatcher.EventRecordWritten +=
               new EventHandler<EventRecordWrittenEventArgs>(
                    OnEventRecordWritten);
                // The watcher delivers events only after Enabled is set to true.
                _elWatcher.Enabled = true;

                _pluginHost.LogMessage(4, "AddELWatcher: Adding Event Log Watcher with query:" + queryString);
                var eqNquery1 = new EventLogQuery(log, PathType.LogName, queryString1);
                _elWatcher1 = new EventLogWatcher(eqNquery1);
                _elWatcher1.EventRecordWritten +=
               new EventHandler<EventRecordWrittenEventArgs>(
                    OnEventRecordWritten);
                _elWatcher1.Enabled = true;
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown. If the first watcher was already assigned
                // before the failure, later Init calls return early and do not retry.
                _pluginHost.LogMessage(4, "Exception occured while watching event logs" + ex);
            }
        }


        private void OnEventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            try
            {
                if (e != null && e.EventRecord != null)
                {
                    if (e.EventRecord.Id == TraditionalResumeEventID || e.EventRecord.Id == ModernResumeEventID) //traditional or modern resume
                    {
                        Thread newThread = new Thread(() => //new thread to avoid causing issues to SendToTarget
                        {
                            {
                                _pluginHost.LogMessage(4, "System resumed from  hibernate. Waiting for one minute for task to execute on its own");
                                try
                                {
                                    // Blocks this worker thread for 60000 ms. When Stop cancels
                                    // the token, Wait throws, and the catch returns without
                                    // invoking the callback.
                                    Task.Delay(60000, cts.Token).Wait();
                                }
                                catch
                                {
                                    return;
                                }
                                _callback.Invoke();

                            }
                        //Wait a minute so the task can run on its own; if it has not, the callback triggers it.
                        });
                        try
                        {
                            // A thread is started for each matching event, so two resume events
                            // close together each schedule their own callback.
                            newThread.Start();
                        }
                        catch (Exception ex)
                        {
                            _pluginHost.LogMessage(4, "Exception occured while calling callback " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                _pluginHost.LogMessage(4, "Exception occured while checking event logs" + ex);
            }
        }

        public void Stop()
        {
            // Cancel must run before Dispose so that waiting threads see the cancellation. Stop
            // must be called at most once, because Cancel on a disposed source throws
            // ObjectDisposedException.
            cts.Cancel();
            cts.Dispose();
        }
    }
}
