namespace Tvsu.Util
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Tvsu.Environment;

    /// <summary>
    /// Fire-and-forget entry points for usage metrics. Every method follows the same shape. It
    /// checks EnvironmentManager.IsMetricsEnabled on the caller's thread. Only when that returns
    /// true, it hands all arguments to the matching MetricCollectionSub method on a new thread and
    /// returns without waiting. Each call gets its own independent thread, so reports may finish in
    /// any order.
    /// </summary>
    public class NewMetricCollection
    {
        /// <summary>
        /// Checks for updates.
        /// </summary>
        /// <param name="launchMode">The launch mode.</param>
        /// <param name="taskParams">The task parameters.</param>
        public static void CheckForUpdates(string launchMode, int updateCount, MetricEventFactory.CheckForUpdatesEventTaskParams taskParams, string taskDuration, string checkResult, List<MetricEventFactory.CheckForUpdatesEventUpdateDescrption> resultDescList)
        {
            // The try covers only the enablement check and starting the thread. Anything the
            // report itself throws happens later on the new thread and is outside this handler, so
            // the MetricCollectionSub methods must contain their own failures.
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    // The lambda captures the arguments, so resultDescList is the caller's own
                    // list, shared with the new thread. It should not be changed after this call
                    // returns.
                    Thread metricsThread = new Thread(() => MetricCollectionSub.CheckForUpdates(launchMode, updateCount, taskParams, taskDuration, checkResult, resultDescList));
                    // The thread is started with default settings, so it is a foreground thread
                    // and the process does not exit until the report finishes. No reference is
                    // kept, so it cannot be joined or cancelled.
                    metricsThread.Start(); 
                }
            }
            catch
            {
                // Lets not have exceptions interfere with normal operation of the system
            }
        }


        /// <summary>
        /// Evaluates the updates.
        /// </summary>
        /// <param name="launchMode">The launch mode.</param>
        /// <param name="evaluateCount">Evaluate count.</param>
        /// <param name="taskParams">Evaluate updates params.</param>
        /// <param name="totalDuration">Total duration.</param>
        /// <param name="evaluateResult">Evaluate result.</param>
        /// <param name="resultDescList">Result desc list.</param>
        public static void EvaluateUpdates(string launchMode, int evaluateCount, MetricEventFactory.CheckForUpdatesEventTaskParams taskParams, string totalDuration, string evaluateResult, List<MetricEventFactory.EvaluateUpdatesEventDescription> resultDescList)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    Thread metricsThread = new Thread(() => MetricCollectionSub.EvaluateUpdates(launchMode, evaluateCount, taskParams, totalDuration, evaluateResult,resultDescList));
                    metricsThread.Start();
                }
            }
            catch
            {
                // Lets not have exceptions interfere with normal operation of the system
            }
        }

        /// <summary>
        /// Downloads the XML.
        /// </summary>
        /// <param name="launchMode">The launch mode.</param>
        /// <param name="taskCount">The task count.</param>
        /// <param name="taskParams">The task parameters.</param>
        /// <param name="duration">The duration.</param>
        /// <param name="downloadResult">The download result.</param>
        /// <param name="resultDesc">The result desc.</param>
        public static void DownloadXml(string launchMode, int taskCount, MetricEventFactory.CheckForUpdatesEventTaskParams taskParams, string duration, string downloadResult, string resultDesc)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    Thread metricThread = new Thread(() => MetricCollectionSub.DownloadXml(launchMode, taskCount, taskParams, duration, downloadResult, resultDesc));
                    metricThread.Start();
                }
            }
            catch
            {
                // Lets not have exceptions interfere with normal operation of the system
            }
        }
        /// <summary>
        /// Installs the update.
        /// </summary>
        /// <param name="launchMode">The launch mode.</param>
        /// <param name="taskParams">The task parameters.</param>
        public static void InstallUpdate(string launchMode, MetricEventFactory.InstallUpdateEventTaskParams taskParams, string taskDuration, string installResult, string resultDesc)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    Thread metricThread = new Thread(() => MetricCollectionSub.InstallUpdate(launchMode, taskParams, taskDuration, installResult,resultDesc));
                    metricThread.Start();
                }
            }
            catch
            {
                // Lets not have exceptions interfere with normal operation of the system
            }
        }

       /// <summary>
       /// Changes the schedule.
       /// </summary>
       /// <param name="taskParams">The task parameters.</param>
        public static void ChangeSchedule(MetricEventFactory.ChangeScheduleEventTaskParams taskParams)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    Thread t = new Thread(() => MetricCollectionSub.ChangeSchedule(taskParams));
                    t.Start();
                }
            }
            catch
            {
                // Lets not have exceptions interfere with normal operation of the system
            }
        }
         /// <summary>
         /// Exceptions the specified task parameters.
         /// </summary>
         /// <param name="taskParams">The task parameters.</param>
         /// <param name="launchMode">The launch mode.</param>
        public static void Exception(MetricEventFactory.ExceptionEventTaskParams taskParams, string launchMode = "")
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    // When the caller omits launchMode, the empty default is passed through
                    // unchanged.
                    Thread t = new Thread(() => MetricCollectionSub.Exception(taskParams, launchMode));
                    t.Start();
                }
            }
            catch
            {
                // Lets not have exceptions interfere with normal operation of the system
            }
        }

        /// <summary>
        /// Applicabilities the exception.
        /// </summary>
        /// <param name="taskParams">The task parameters.</param>
        public static void ApplicabilityException(MetricEventFactory.ApplicabilityExceptionTaskParams taskParams)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    Thread t = new Thread(() => MetricCollectionSub.ApplicabilityException(taskParams));
                    t.Start();
                }
            }
            catch
            {
                // Lets not have exceptions interfere with normal operation of the system
            }
        }

        /// <summary>
        /// Metrics log for downloaded application and installation result
        /// </summary>
        /// <param name="taskParams">The task parameters.</param>
        public static void DownloadAndInstallApplication(MetricEventFactory.DownloadAndInstallApplicationParams taskParams)
        {
            try
            {
                if (EnvironmentManager.IsMetricsEnabled())
                {
                    Thread t = new Thread(() => MetricCollectionSub.DownloadAndInstallApplication(taskParams));
                    t.Start();
                }
            }
            catch (System.Exception)
            {
                // Lets not have exceptions interfere with normal operation of the system
                // ignored
            }
        }
    }
}
