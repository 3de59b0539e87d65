using System;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Tvsu.Environment;

namespace GarneVel.SystemUpdateAddin
{
    public interface IConfigScheduleTaskSubscription
    {
        void CreateAutoUpdateTaskSchedule(ScheduleTrigger trigger, bool enabled);
        void EnableAutoUpdateTaskSchedule(bool enabled);
    }

    /// <summary>
    /// Creates, enables and deletes the add-in's scheduled tasks in the Task Scheduler folder
    /// \Evritra\Vantage\Schedule: the weekly update task, the defer task, the run-once task and
    /// the pending-update run-once task. The service raises OnSchedulerEvent with the task's name.
    /// </summary>
    public class ConfigScheduleTaskSubscription : IConfigScheduleTaskSubscription
    {
        public static string WeeklyTaskName => ScheduleUpdateBaseAgent.ScheduleWeeklyTaskName;
        public static string DeferTaskName => "ZenviDex_DeferTask";
        public static string OnceTaskName => "ZenviDex_OnceTask";
        public static string PendingUpdateOnceTaskName => "ZenviDex_PendingUpdateOnceTask";
        public static string PendingUpdateOnceTaskPath => ScheduleUpdateBaseAgent.ScheduleTaskPath + @"\" + PendingUpdateOnceTaskName;

        private static global::TaskScheduler.ITaskFolder Folder()
        {
            var service = new global::TaskScheduler.TaskSchedulerClass();
            service.Connect();
            return service.GetFolder(ScheduleUpdateBaseAgent.ScheduleTaskPath);
        }

        public static string GetAppDataFolder() => EnvironmentManager.GetAppDataFolder();

        /// <summary>
        /// Verbs: "CREATEONCE time", "DELETEONCE", "DELETEDEFER", "CREATEDEFER time",
        /// "CREATE_PENDING_ONCE time", "DELETE_PENDING_ONCE" (time: sortable date and time).
        /// </summary>
        public static void Execute(string[] args)
        {
            switch (args[0])
            {
                case "CREATEONCE":
                    Folder().RegisterTask(OnceTaskName, DateTime.Parse(args[1]), true);
                    break;
                case "CREATEDEFER":
                    Folder().RegisterTask(DeferTaskName, DateTime.Parse(args[1]), true);
                    break;
                case "CREATE_PENDING_ONCE":
                    Folder().RegisterTask(PendingUpdateOnceTaskName, DateTime.Parse(args[1]), true);
                    break;
                case "DELETEONCE":
                    Delete(OnceTaskName);
                    break;
                case "DELETEDEFER":
                    Delete(DeferTaskName);
                    break;
                case "DELETE_PENDING_ONCE":
                    Delete(PendingUpdateOnceTaskName);
                    break;
                default:
                    throw new ArgumentException("Unknown scheduled task verb " + args[0]);
            }
        }

        private static void Delete(string name)
        {
            if (ConfigScheduledTask.Tool_Schedule.IsExists(name, ScheduleUpdateBaseAgent.ScheduleTaskPath))
            {
                Folder().DeleteTask(name, 0);
            }
        }

        /// <summary>The run-once task has run: it is deleted so that it does not run again.</summary>
        public static void UpdateRunOnceScheduledTaskStatus() => Delete(OnceTaskName);

        public void CreateAutoUpdateTaskSchedule(ScheduleTrigger trigger, bool enabled) =>
            Folder().RegisterTask(WeeklyTaskName, NextRunTime(trigger), enabled);

        public void EnableAutoUpdateTaskSchedule(bool enabled)
        {
            var task = Folder().GetTask(WeeklyTaskName);
            Folder().RegisterTask(WeeklyTaskName, task.NextRunTime, enabled);
        }

        /// <summary>The next time of the trigger's time of day on one of its days.</summary>
        private static DateTime NextRunTime(ScheduleTrigger trigger)
        {
            var days = trigger.DaysOfWeek ?? DaysOfWeek.All;
            var next = DateTime.Today + trigger.TriggerTime.TimeOfDay;
            for (int i = 0; i <= 7; i++, next = next.AddDays(1))
            {
                if (next > DateTime.Now && days.HasFlag(next.DayOfWeek.ToDaysOfWeek()))
                {
                    return next;
                }
            }
            return next;
        }
    }
}

namespace ConfigScheduledTask
{
    /// <summary>The scheduled tasks of a Task Scheduler folder.</summary>
    public static class Tool_Schedule
    {
        public static global::TaskScheduler.IRegisteredTaskCollection GetAllTasks(string path)
        {
            var service = new global::TaskScheduler.TaskSchedulerClass();
            service.Connect();
            return service.GetFolder(path).GetTasks(0);
        }

        public static bool IsExists(string name, string path)
        {
            var tasks = GetAllTasks(path);
            return Enumerable.Range(1, tasks.Count).Any(i => tasks[i].Name == name);
        }
    }

    public static class ConfigScheduledTask
    {
        /// <summary>Whether the task (folder path and name) exists and has not run yet.</summary>
        public static bool PluginRunOnceTaskExistsAndNeverRan(string taskPath)
        {
            var i = taskPath.LastIndexOf('\\');
            var tasks = Tool_Schedule.GetAllTasks(@"\" + taskPath.Substring(0, i));
            var name = taskPath.Substring(i + 1);
            return Enumerable.Range(1, tasks.Count).Select(n => tasks[n]).Any(t => t.Name == name && t.LastRunTime == DateTime.MinValue);
        }
    }
}
