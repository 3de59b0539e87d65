/*
 * Interfaces with thin wrappers over files and the Task Scheduler, plus the two agents that set up
 * the weekly update task in different ways. FileWrapper and Tool_ScheduleWrapper pass straight
 * through to File and the Task Scheduler helpers. TaskWrapper turns the registered weekly task
 * back into schedule XML data. The consumer agent answers every policy question with false or
 * defaults, while the commercial agent reads the group policy through ADPolicyAgentWrapper. The
 * extensions in the second namespace convert between DayOfWeek and the DaysOfWeek flags, and
 * between schedule XML data and a ScheduleTrigger.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.RegistryUtil;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Tvsu.Util.Log;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    public enum ScheduleUpdateStatus
    {
        Stopped,
        Started,
        DownloadAndInstallInProgress,
        DownloadAndInstallCanceled
    }

    public interface IScheduleUpdateXMLReader
    {
        string UpdateScheduleXmlPath { get; }
        string GetUpdateScheduleXMLPluginPath();
        UpdateScheduleXMLData ReadXMLOrDefault(string xmlFile);
        bool UpdateXml(UpdateScheduleXMLData updateScheduleXMLData);
        void CreateXML(UpdateScheduleXMLData xmlData);
    }

    public interface IScheduleUpdateActiveHours
    {
        ScheduleUpdateActiveHoursResult GetChangeSchedulerTime();
    }

    public interface IFileWrapper
    {
        bool Exists(string path);
        void Delete(string path);
        void Copy(string source, string destination, bool overwrite);
        Stream Open(string path, FileMode mode, FileAccess access, FileShare share);
    }

    public class FileWrapper : IFileWrapper
    {
        public bool Exists(string path) => File.Exists(path);
        public void Delete(string path) => File.Delete(path);
        public void Copy(string source, string destination, bool overwrite) => File.Copy(source, destination, overwrite);
        public Stream Open(string path, FileMode mode, FileAccess access, FileShare share) => File.Open(path, mode, access, share);
    }

    /// <summary>The weekly update task as the schedule XML sees it.</summary>
    public class TaskWrapper
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public DateTime NextRunTime { get; set; }

        /// <summary>The saved schedule (or the default one) on the day and at the time of the task's next run.</summary>
        public UpdateScheduleXMLData ToUpdateScheduleXMLData()
        {
            // Builds its own reader on every call from the real file wrapper, environment, task
            // subscription and logger, so this method always works with the real file system and
            // Task Scheduler.
            var reader = new ScheduleUpdateXMLReader(new FileWrapper(), Tvsu.Environment.EnvironmentManager.Instance, new ConfigScheduleTaskSubscription(), TvsuLogger.Instance);
            var data = reader.ReadXMLOrDefault(reader.UpdateScheduleXmlPath);
            // Only the frequency, day, time and switch are replaced, and all other fields keep
            // their saved values. For example, a next run on a Wednesday at 15:20:00 gives the
            // single Wednesday flag and "15:20:00", since HH is the 24-hour clock.
            data.ScheduleFrequencyState = ScheduleFrequency.Weekly;
            data.DayOfWeekState = NextRunTime.DayOfWeek.ToDaysOfWeek();
            data.UTCTimeToCheck = NextRunTime.ToString("HH:mm:ss");
            data.ScheduleSwitchState = Enabled ? ScheduleSwitch.ON : ScheduleSwitch.OFF;
            return data;
        }
    }

    public interface ITool_ScheduleWrapper
    {
        bool IsExists(string name, string path);
        TaskWrapper GetAutoUpdateTask();
        global::TaskScheduler.IRegisteredTask GetAutoUpdateTaskSchedule();
    }

    public class Tool_ScheduleWrapper : ITool_ScheduleWrapper
    {
        public bool IsExists(string name, string path) => ConfigScheduledTask.Tool_Schedule.IsExists(name, path);

        public global::TaskScheduler.IRegisteredTask GetAutoUpdateTaskSchedule()
        {
            var tasks = ConfigScheduledTask.Tool_Schedule.GetAllTasks(ScheduleUpdateBaseAgent.ScheduleTaskPath);
            // Task Scheduler collections are indexed from 1, hence Range(1, Count); the first task
            // with the weekly task's name is returned, or null when there is none.
            return Enumerable.Range(1, tasks.Count).Select(i => tasks[i]).FirstOrDefault(t => t.Name == ScheduleUpdateBaseAgent.ScheduleWeeklyTaskName);
        }

        public TaskWrapper GetAutoUpdateTask()
        {
            var task = GetAutoUpdateTaskSchedule();
            // Copies the name, enabled state and next run time into a plain TaskWrapper; a missing
            // task gives null.
            return task == null ? null : new TaskWrapper { Name = task.Name, Enabled = task.Enabled, NextRunTime = task.NextRunTime };
        }
    }

    /// <summary>
    /// The commercial app's group policy for updates, under
    /// HKLM\SOFTWARE\Policies\Evritra\SystemUpdate: MonthlyUpdate (1 = on), AutoUpdateTriggerTime
    /// (time of day), AutoUpdateScheduleDayOfWeek (day name), DisableRunOnce (1 = on).
    /// </summary>
    public static class ADPolicyAgent
    {
        public const string PolicyKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Evritra\SystemUpdate";

        /// <summary>
        /// Compares the raw registry text, so only the exact string 1 turns it on, and a missing
        /// value or 0 reads as false; it builds its own RegistryHelper rather than using an
        /// injected query.
        /// </summary>
        public static bool RunOnceDisabled => new RegistryHelper().QueryValue(PolicyKey, "DisableRunOnce", false) == "1";
    }

    public class ADPolicyAgentWrapper
    {
        private readonly IRegistryQuery _Registry;

        public ADPolicyAgentWrapper(IRegistryQuery registry)
        {
            _Registry = registry;
        }

        public bool MonthlyUpdateEnabled => _Registry.QueryValue(ADPolicyAgent.PolicyKey, "MonthlyUpdate", false) == "1";

        /// <summary>
        /// DateTime.MinValue stands for no usable policy time, both when the value is absent and
        /// when it does not parse; callers below test against MinValue, and NeedRecreate uses only
        /// the time of day.
        /// </summary>
        public DateTime AutoUpdateTriggerTime =>
            DateTime.TryParse(_Registry.QueryValue(ADPolicyAgent.PolicyKey, "AutoUpdateTriggerTime", false), out var time) ? time : DateTime.MinValue;

        /// <summary>
        /// Returned as raw text, or null when not set; the commercial agent parses it into a
        /// DayOfWeek without regard to case.
        /// </summary>
        public string AutoUpdateScheduleDayOfWeek => _Registry.QueryValue(ADPolicyAgent.PolicyKey, "AutoUpdateScheduleDayOfWeek", false);
    }

    /// <summary>The weekly task of the consumer app: a random time, no policy.</summary>
    public class ScheduleUpdateConsumerAgent : ScheduleUpdateBaseAgent
    {
        public ScheduleUpdateConsumerAgent(ITool_ScheduleWrapper tool_Schedule, IFileWrapper file, IScheduleUpdateXMLReader scheduleUpdateXMLReader,
            IConfigScheduleTaskSubscription configScheduleTaskSubscription, IScheduleUpdateActiveHours scheduleUpdateActiveHours, ITvsuLogger logger)
            : base(tool_Schedule, file, scheduleUpdateXMLReader, configScheduleTaskSubscription, scheduleUpdateActiveHours, logger)
        {
        }

        /// <summary>
        /// An empty wrapper with default fields, so no policy day or time applies, and the three
        /// overrides below all answer false.
        /// </summary>
        protected override AutoUpdateScheduleDayOfWeekWrapper AutoUpdateScheduleDayOfWeekTask() => new AutoUpdateScheduleDayOfWeekWrapper();
        protected override bool NeedRecreate() => false;
        protected override bool UpdateTaskScheduleForOldPolicy() => false;
        protected override bool IsExistsMonthOrDayPolicy() => false;
    }

    /// <summary>The weekly task of the commercial app, following the group policy's day and time.</summary>
    public class ScheduleUpdateCommercialAgent : ScheduleUpdateBaseAgent
    {
        private readonly IRegistryQuery _Registry;
        private readonly ADPolicyAgentWrapper _ADPolicy;

        public ScheduleUpdateCommercialAgent(ITool_ScheduleWrapper tool_Schedule, IFileWrapper file, IScheduleUpdateXMLReader scheduleUpdateXMLReader,
            IConfigScheduleTaskSubscription configScheduleTaskSubscription, IScheduleUpdateActiveHours scheduleUpdateActiveHours, ITvsuLogger logger,
            IRegistryQuery registry, ADPolicyAgentWrapper adPolicy)
            : base(tool_Schedule, file, scheduleUpdateXMLReader, configScheduleTaskSubscription, scheduleUpdateActiveHours, logger)
        {
            _Registry = registry;
            _ADPolicy = adPolicy;
        }

        protected override AutoUpdateScheduleDayOfWeekWrapper AutoUpdateScheduleDayOfWeekTask()
        {
            // The trigger time is always copied, as MinValue when the policy has none. The day is
            // set only when the text parses: "friday" or "Friday" gives Friday with
            // IsAutoUpdateScheduleDayOfWeek true, while an empty or unknown name leaves the
            // defaults.
            var wrapper = new AutoUpdateScheduleDayOfWeekWrapper { AutoUpdateTriggerTime = _ADPolicy.AutoUpdateTriggerTime };
            if (Enum.TryParse(_ADPolicy.AutoUpdateScheduleDayOfWeek, true, out DayOfWeek day))
            {
                wrapper.IsAutoUpdateScheduleDayOfWeek = true;
                wrapper.DayOfWeek = day;
            }
            return wrapper;
        }

        /// <summary>The task is made anew when the policy's trigger time is not the task's time.</summary>
        protected override bool NeedRecreate()
        {
            // Recreates the task only when the policy gives a time and either no weekly task
            // exists or its next run is at another time of day. For example, a policy of 03:00
            // against a task next running at 10:00 gives true. The day is not compared.
            var task = _Tool_Schedule.GetAutoUpdateTask();
            return _ADPolicy.AutoUpdateTriggerTime != DateTime.MinValue && (task == null || task.NextRunTime.TimeOfDay != _ADPolicy.AutoUpdateTriggerTime.TimeOfDay);
        }

        /// <summary>
        /// True when the policy sets a trigger time or any day text at all; an unparseable day name
        /// still counts, because only null means unset.
        /// </summary>
        protected override bool UpdateTaskScheduleForOldPolicy() => _ADPolicy.AutoUpdateTriggerTime != DateTime.MinValue || _ADPolicy.AutoUpdateScheduleDayOfWeek != null;

        /// <summary>
        /// Answers from the MonthlyUpdate policy alone.
        /// </summary>
        protected override bool IsExistsMonthOrDayPolicy() => _ADPolicy.MonthlyUpdateEnabled;
    }
}

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML
{
    using System.Collections.Generic;
    using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

    public enum ScheduleFrequency { Weekly, Monthly }

    public enum SchedulePackageType { Critical, CriticalAndRecommended }

    public enum ScheduleSwitch { ON, OFF }

    public enum RecommendedSwitch { ON, OFF }

    public enum ScheduleAction { DownloadAndInstallIfNoReboot, DownloadAndInstall, DownloadOnly, NotifyOnly }

    public static class ScheduleUpdateXMLExtensions
    {
        /// <summary>
        /// Shifts 1 left by the DayOfWeek number, where Sunday is 0, so Sunday gives 1, Monday 2
        /// and Saturday 64.
        /// </summary>
        public static DaysOfWeek ToDaysOfWeek(this DayOfWeek day) => (DaysOfWeek)(1 << (int)day);

        /// <summary>
        /// Tests each of the seven days against the flags in enum order from Sunday; for example,
        /// the values 2 and 8 together give Monday and Wednesday.
        /// </summary>
        public static IEnumerable<DayOfWeek> ToDayOfWeek(this DaysOfWeek days) =>
            Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().Where(d => days.HasFlag(d.ToDaysOfWeek()));

        /// <summary>The weekly trigger of the schedule: its day and its check time.</summary>
        public static ScheduleTrigger ToScheduleTrigger(this UpdateScheduleXMLData data)
        {
            // A missing or unparseable time falls back to 10:00 today. Only the hour, minute and
            // second are kept, on the fixed date 2000-01-01, so 14:30:00 becomes
            // 2000-01-01T14:30:00. A missing day state becomes Tuesday.
            var time = DateTime.TryParse(data.UTCTimeToCheck, out var t) ? t : DateTime.Today.AddHours(10);
            var trigger = ScheduleTrigger.CreateWeeklyTrigger(new DateTime(2000, 1, 1, time.Hour, time.Minute, time.Second).ToString("s"), "00:00:00", data.DayOfWeekState ?? DaysOfWeek.Tuesday);
            if (data.ScheduleFrequencyState == ScheduleFrequency.Monthly)
            {
                // A monthly schedule becomes Monthly when DaysOfMonth is given and
                // MonthlyDayOfWeek otherwise; months and weeks of month are copied in both cases,
                // and DaysOfMonth is copied as an array or as null.
                trigger.TriggerType = data.DaysOfMonth != null ? ScheduleTriggerType.Monthly : ScheduleTriggerType.MonthlyDayOfWeek;
                trigger.MonthsOfYear = data.MonthOfYearState;
                trigger.WeeksOfMonth = data.WeeksOfMonthState;
                trigger.DaysOfMonth = data.DaysOfMonth?.ToArray();
            }
            return trigger;
        }

        /// <summary>A weekly schedule on the trigger's days at its time.</summary>
        public static UpdateScheduleXMLData ToXMLData(this ScheduleTrigger trigger) => new UpdateScheduleXMLData(trigger.DaysOfWeek ?? DaysOfWeek.Tuesday)
        {
            UTCTimeToCheck = trigger.TriggerTime.ToString("HH:mm:ss")
        };
    }
}
