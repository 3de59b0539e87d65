/*
 * Creates, refreshes and retimes the weekly auto-update scheduled task and keeps the schedule XML
 * file in step with it. CreateTaskSchedule runs under a static lock. It either reconciles an
 * existing task's enabled state with the XML, or deletes the old XML and builds a new task. It
 * then asks the subclass hooks whether an old policy requires another rebuild on a chosen weekday.
 * Trigger times use a fixed 2000-01-01 date with a random or carried-over time of day, shifted out
 * of Windows active hours through IScheduleUpdateActiveHours, and are registered via
 * IConfigScheduleTaskSubscription. Create chooses the commercial or consumer subclass from an
 * environment check.
 */
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Linq;
using Tvsu.Util.Log;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    public abstract class ScheduleUpdateBaseAgent
    {
        protected readonly ITool_ScheduleWrapper _Tool_Schedule;
        protected readonly IFileWrapper _File;
        protected readonly IScheduleUpdateXMLReader _ScheduleUpdateXMLReader;
        protected readonly IConfigScheduleTaskSubscription _ConfigScheduleTaskSubscription;
        protected readonly IScheduleUpdateActiveHours _ScheduleUpdateActiveHours;

        protected readonly ITvsuLogger _Logger;

        public const string ScheduleWeeklyTaskName = "ZenviDex_WeeklyTask";
        public const string ScheduleTaskPath = @"\Evritra\Vantage\Schedule";
        /// <summary>
        /// Joins the folder and task name, giving \Evritra\Vantage\Schedule\ZenviDex_WeeklyTask.
        /// </summary>
        public static string ScheduleTaskFullPath
        {
            get { return ScheduleTaskPath + @"\" + ScheduleWeeklyTaskName; }
        }

        /// <summary>
        /// The four abstract hooks are consulted only by CreateTaskSchedule. Subclasses decide the
        /// weekday wrapper, forced recreation, old-policy handling and whether a month-or-day
        /// policy exists.
        /// </summary>
        protected abstract AutoUpdateScheduleDayOfWeekWrapper AutoUpdateScheduleDayOfWeekTask();

        protected abstract bool NeedRecreate();

        /// <summary>
        /// The other policy menu is when updating the policy and executing the update logic 
        /// need to judge whether to update the schedule task update logic
        /// </summary>
        /// <returns></returns>
        protected abstract bool UpdateTaskScheduleForOldPolicy();

        protected abstract bool IsExistsMonthOrDayPolicy();

        public ScheduleUpdateBaseAgent(
        ITool_ScheduleWrapper tool_Schedule,
        IFileWrapper file,
        IScheduleUpdateXMLReader scheduleUpdateXMLReader,
        IConfigScheduleTaskSubscription configScheduleTaskSubscription,
        IScheduleUpdateActiveHours scheduleUpdateActiveHours,
        ITvsuLogger logger)
        {
            _Tool_Schedule = tool_Schedule;
            _File = file;
            _ScheduleUpdateXMLReader = scheduleUpdateXMLReader;
            _ConfigScheduleTaskSubscription = configScheduleTaskSubscription;
            _ScheduleUpdateActiveHours = scheduleUpdateActiveHours;
            _Logger = logger;
        }

        /// <summary>
        /// The weekday and start time come from DefaultGetSchedulerTriggerTime. The start is
        /// written in the sortable "s" format, for example "2000-01-01T22:05:30".
        /// </summary>
        protected virtual ScheduleTrigger GetSchedulerTriggerTime(string triggerTime = null)
        {
            DateTime startTimeDate;
            DayOfWeek dayOfWeek;
            DefaultGetSchedulerTriggerTime(out dayOfWeek, out startTimeDate);

            ScheduleTrigger sche = ScheduleTrigger.CreateWeeklyTrigger(startTimeDate.ToString("s"), "00:00:00", dayOfWeek.ToDaysOfWeek());
            return sche;
        }

        protected virtual ScheduleTrigger GetSchedulerTriggerTimeForAutoUpdateScheduleDayOfWeek(AutoUpdateScheduleDayOfWeekWrapper autoUpdateScheduleDayOfWeek)
        {           
            DateTime startTimeDate = autoUpdateScheduleDayOfWeek.AutoUpdateTriggerTime;
            // DateTime.MinValue means the wrapper carries no time yet. A random hour from 9 to 17
            // is used, keeping the current minute and second. Only the time of day matters,
            // because the date is fixed to 2000-01-01.
            if (startTimeDate == DateTime.MinValue)
            {
                // CreateScheduleUpdate
                Random r = new Random();
                DateTime now = DateTime.Now;
                startTimeDate = new DateTime(2000, 1, 1, r.Next(9, 18), now.Minute, now.Second); ;
            }
            DaysOfWeek dayOfWeek = autoUpdateScheduleDayOfWeek.DayOfWeek.ToDaysOfWeek();
            
            ScheduleTrigger sche = ScheduleTrigger.CreateWeeklyTrigger(startTimeDate.ToString("s"), "00:00:00", dayOfWeek);
            return sche;
        }

        /// <summary>
        /// Get schedule task enabled status. It's better to defer the logic in the addin than plguin.xml 
        /// Because the database will be lost when the computer has ultra mode installed
        /// </summary>
        /// <param name="oldXMLData"></param>
        /// <param name="xmlData"></param>
        /// <returns></returns>
        protected virtual bool IsTaskEnabled(UpdateScheduleXMLData oldXMLData, UpdateScheduleXMLData xmlData)
        {
            // Copies the schedule and recommended switch states from the old XML onto the new
            // data. A schedule switch that is OFF forces the recommended switch OFF too. The
            // method changes xmlData in place, so callers must write that object afterwards. If
            // either argument is null, the task defaults to enabled and xmlData is left as it was.
            bool isEnable = true;
            if (xmlData != null && oldXMLData != null)
            {
                xmlData.ScheduleSwitchState = oldXMLData.ScheduleSwitchState;
                if (xmlData.ScheduleSwitchState == ScheduleSwitch.OFF)
                {
                    xmlData.RecommendedSwitchState = RecommendedSwitch.OFF;
                }
                else
                {
                    xmlData.RecommendedSwitchState = oldXMLData.RecommendedSwitchState;
                }

                isEnable = (xmlData.ScheduleSwitchState == ScheduleSwitch.ON);
            }

            return isEnable;
        }

        /// <summary>
        /// Get schedule update active hours info which is the info of current time
        /// </summary>
        /// <returns></returns>
        protected virtual ScheduleUpdateActiveHoursResult GetScheduleUpdateActiveHours()
        {
            return _ScheduleUpdateActiveHours.GetChangeSchedulerTime();
        }

        #region public methods
        /// <summary>
        /// Matches the first ScheduleEvent subscription whose argument JSON contains the weekly
        /// task name. This is a substring test, not a JSON parse.
        /// </summary>
        public bool ScheduleEventRegisted()
        {
            bool registed = false;
            EventSubscription[] events = EventHelper.GetEventSubscription();
            if (events != null)
            {
                foreach (EventSubscription e in events)
                {
                    if (e != null && e.Name != null && e.Name.Equals("ScheduleEvent"))
                    {
                        if (e.SubscriptionArgsJson != null && e.SubscriptionArgsJson.Contains(ScheduleWeeklyTaskName))
                        {
                            registed = true;
                            break;
                        }
                    }
                }
            }
            return registed;
        }

        /// <summary>
        /// Static, so it serializes CreateTaskSchedule across all agent instances. Two instances
        /// running at once cannot interleave deleting the XML with creating the task.
        /// </summary>
        private static object CreateTaskScheduleLock = new object();

        /// <summary>
        /// CreateScheduleTask at plugin installed
        /// </summary>
        public void CreateTaskSchedule()
        {
            lock (CreateTaskScheduleLock)
            {
                bool exists = _Tool_Schedule.IsExists(ScheduleWeeklyTaskName, ScheduleTaskPath);
                // Before the sheduled task is created or after the standby status is 
                // not executing the update logic, you need to replace the schedule task time
                bool needRecreate = NeedRecreate();
                // An existing task is kept, and only its enabled state and XML are refreshed.
                // Recreation happens when the task is missing or the subclass forces it.
                if (exists && !needRecreate)
                {
                    UpdateTask();
                }
                else
                {
                    CreateNewTaskSchedule();
                }

                // This second check can replace a task that was just created or updated. When the
                // month-or-day policy has not run, the old-policy hook agrees, and no such policy
                // exists, the task is rebuilt. It uses either the wrapper's weekday or fresh
                // defaults.
                AutoUpdateScheduleDayOfWeekWrapper autoUpdateScheduleDayOfWeekWrapper = AutoUpdateScheduleDayOfWeekTask();
                // When create and update schedule task, check if monthOrday has never been executed or donnt't exist, then change the schdule task 
                if (!autoUpdateScheduleDayOfWeekWrapper.IsMonthOrDayPolicyWasRunned && UpdateTaskScheduleForOldPolicy() &&
                    !IsExistsMonthOrDayPolicy())
                {
                    if (autoUpdateScheduleDayOfWeekWrapper.IsAutoUpdateScheduleDayOfWeek)
                    {
                        CreateNewTaskScheduleForAutoUpdateScheduleDayOfWeek(autoUpdateScheduleDayOfWeekWrapper);
                    }
                    else
                    {
                        CreateNewTaskSchedule();
                    }
                }
            }
        }

        /// <summary>
        /// Unregisters the schedule events of the weekly and defer tasks when those tasks exist
        /// </summary>
        public void DeleteScheduleTaskForLDM()
        {
            bool existWeeklyTask = _Tool_Schedule.IsExists(ConfigScheduleTaskSubscription.WeeklyTaskName, ScheduleTaskPath);
            bool existDeferTask = _Tool_Schedule.IsExists(ConfigScheduleTaskSubscription.DeferTaskName, ScheduleTaskPath);
            if (existWeeklyTask)
            {
                EventHelper.UnRegisterScheduleEvent(ConfigScheduleTaskSubscription.WeeklyTaskName);
            }

            if (existDeferTask)
            {
                EventHelper.UnRegisterScheduleEvent(ConfigScheduleTaskSubscription.DeferTaskName);
            }
        }

        /// <summary>
        /// startHour must not exceed endHour unless the two are equal, because Random.Next throws
        /// otherwise. Example: (21, 24, false) picks hour 21 to 23, with a random minute and second
        /// on 2000-01-01.
        /// </summary>
        public void ChangeScheduleTime(int startHour, int endHour, bool addDay)
        {
            Random rg = new Random();
            int hour = startHour;
            if (startHour != endHour)
            {
                hour = rg.Next(startHour, endHour);
            }
            int minute = rg.Next(0, 60);
            int second = rg.Next(0, 60);
            DateTime adjustedDateTime = new DateTime(2000, 1, 1, hour, minute, second);
            string triggerTime = adjustedDateTime.ToString("s");

            // With the XML present, a weekly schedule keeps its stored days. When addDay is set,
            // only the first stored day is shifted through AddDayOfWeek. Missing stored days fall
            // back to Monday.
            if (_File.Exists(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath))
            {
                ScheduleTrigger subArgs = GetSchedulerTriggerTime(triggerTime);
                // Overwrites the time that GetSchedulerTriggerTime computed, so the randomly
                // adjusted time is the one registered.
                subArgs.TriggerTime = adjustedDateTime;

                UpdateScheduleXMLData xmlData = _ScheduleUpdateXMLReader.ReadXMLOrDefault(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath);
                if (xmlData.ScheduleFrequencyState == ScheduleFrequency.Weekly)
                {
                    subArgs.DaysOfWeek = xmlData.DayOfWeekState;
                    if (addDay)
                    {
                        DaysOfWeek newDays = DaysOfWeek.Monday;
                        if (xmlData.DayOfWeekState != null)
                        {
                            var orignalDay = xmlData.DayOfWeekState.Value.ToDayOfWeek().FirstOrDefault();
                            newDays = AddDayOfWeek(orignalDay).ToDaysOfWeek();
                        }
                        xmlData.DayOfWeekState = newDays;
                        subArgs.DaysOfWeek = xmlData.DayOfWeekState;
                    }
                }

                _Logger.Info("Reset schedule task time to " + adjustedDateTime.ToString("s"));
                _ConfigScheduleTaskSubscription.CreateAutoUpdateTaskSchedule(subArgs, true);

                // Stored as HH:mm:ss, for example "21:07:45", taken from the same adjusted time as
                // the trigger, so the file and the task agree.
                xmlData.UTCTimeToCheck = adjustedDateTime.Hour.ToString("00") + ":" + adjustedDateTime.Minute.ToString("00") + ":" + adjustedDateTime.Second.ToString("00");
                _ScheduleUpdateXMLReader.UpdateXml(xmlData);
            }
            else
            {
                // Without the XML file, the days come from the defaults, addDay is not applied,
                // and no XML is written.
                ScheduleTrigger subArgs = GetSchedulerTriggerTime();
                subArgs.TriggerTime = adjustedDateTime;
                _ConfigScheduleTaskSubscription.CreateAutoUpdateTaskSchedule(subArgs, true);
            }
        }

        #endregion

        #region private methods
        /// <summary>
        /// The weekday is the next weekday after today. The time is either a random hour from 9 to
        /// 17 with the current minute and second, or the existing task's next-run time. The
        /// active-hours check then replaces only the hour. Example: a task at 14:20:10 with active
        /// hours [9, 21] becomes 21, 22 or 23 at :20:10.
        /// </summary>
        protected void DefaultGetSchedulerTriggerTime(out DayOfWeek dayOfWeek, out DateTime startTimeDate)
        {
            // create weekly schedule
            TaskWrapper task = _Tool_Schedule.GetAutoUpdateTask();
            DateTime now = DateTime.Now;
            DayOfWeek dw = now.DayOfWeek;
            dayOfWeek = AddDayOfWeek(dw);

            // create time schedul
            Random r = new Random();
            int hour = r.Next(9, 18);
            int minute = now.Minute;
            int second = now.Second;
            if (task != null && task.NextRunTime != DateTime.MinValue)
            {
                hour = task.NextRunTime.Hour;
                minute = task.NextRunTime.Minute;
                second = task.NextRunTime.Second;
            }

            // need change scheduler time
            ScheduleUpdateActiveHoursResult scheduleUpdateActiveHours = GetScheduleUpdateActiveHours();
            if (scheduleUpdateActiveHours.NeedChangeSchedulerTime)
            {
                _Logger.Info(string.Format("Compared with Windows active hour setting. Need to skip current schedule task and reset schedule task time, new time between {0} and {1}, change day is {2}", scheduleUpdateActiveHours.ModifiedHourStart, scheduleUpdateActiveHours.ModifiedHourEnd, scheduleUpdateActiveHours.AddDay));

                // Equal bounds take that hour directly. Otherwise the hour is drawn from start up
                // to end, excluding end.
                if (scheduleUpdateActiveHours.ModifiedHourStart == scheduleUpdateActiveHours.ModifiedHourEnd)
                {
                    hour = scheduleUpdateActiveHours.ModifiedHourStart;
                }
                else
                {
                    hour = r.Next(scheduleUpdateActiveHours.ModifiedHourStart, scheduleUpdateActiveHours.ModifiedHourEnd);
                }
            }

            startTimeDate = new DateTime(2000, 1, 1, hour, minute, second);
        }

        /// <summary>
        /// Reads the previous settings from the current XML path, or from the plugin path when the
        /// current file is missing. updatedXMLData stays null when the task is missing or has a
        /// different name, and it is still passed to UpdateXml.
        /// </summary>
        private void UpdateTask()
        {
            string plugInXMLPath = string.Empty;
            string oldUpdateScheduleXMLPath = _ScheduleUpdateXMLReader.GetUpdateScheduleXMLPluginPath();
            if (_File.Exists(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath))
            {
                plugInXMLPath = _ScheduleUpdateXMLReader.UpdateScheduleXmlPath;
            }
            else if (_File.Exists(oldUpdateScheduleXMLPath))
            {
                plugInXMLPath = oldUpdateScheduleXMLPath;
            }
            UpdateScheduleXMLData oldXMLData = _ScheduleUpdateXMLReader.ReadXMLOrDefault(plugInXMLPath);
            UpdateScheduleXMLData updatedXMLData = null;

            TaskWrapper task = _Tool_Schedule.GetAutoUpdateTask();
            if (task != null && task.Name.Equals(ScheduleWeeklyTaskName))
            {
                updatedXMLData = task.ToUpdateScheduleXMLData();
                bool enabled = IsTaskEnabled(oldXMLData, updatedXMLData);
                // The task is changed only when the stored switch disagrees with its current
                // enabled state.
                if (enabled != task.Enabled)
                {
                    _ConfigScheduleTaskSubscription.EnableAutoUpdateTaskSchedule(enabled);
                }
            }
            _ScheduleUpdateXMLReader.UpdateXml(updatedXMLData);
        }

        /// <summary>
        /// The old XML is read and deleted before the new task is built, so its switch states carry
        /// over through IsTaskEnabled. The new file is written last, holding those reconciled
        /// states.
        /// </summary>
        private void CreateNewTaskSchedule()
        {
            UpdateScheduleXMLData oldXMLData = CheckAndDeleteUpdateScheduleXML();
            ScheduleTrigger subArgs = GetSchedulerTriggerTime();
            UpdateScheduleXMLData xmlData = subArgs.ToXMLData();
            bool enabled = IsTaskEnabled(oldXMLData, xmlData);

            _ConfigScheduleTaskSubscription.CreateAutoUpdateTaskSchedule(subArgs, enabled);
            _ScheduleUpdateXMLReader.CreateXML(xmlData);
        }

        private void CreateNewTaskScheduleForAutoUpdateScheduleDayOfWeek(AutoUpdateScheduleDayOfWeekWrapper autoUpdateScheduleDayOfWeek)
        {
            UpdateScheduleXMLData oldXMLData = CheckAndDeleteUpdateScheduleXML();
            ScheduleTrigger subArgs = GetSchedulerTriggerTimeForAutoUpdateScheduleDayOfWeek(autoUpdateScheduleDayOfWeek);
            UpdateScheduleXMLData xmlData = subArgs.ToXMLData();
            bool enabled = IsTaskEnabled(oldXMLData, xmlData);

            _ConfigScheduleTaskSubscription.CreateAutoUpdateTaskSchedule(subArgs, enabled);
            _ScheduleUpdateXMLReader.CreateXML(xmlData);
        }

        /// <summary>
        /// Friday, Saturday and Sunday all map to Monday, because Sunday + 1 is Monday. Monday to
        /// Thursday move one day ahead, so the result always falls between Monday and Friday.
        /// </summary>
        private DayOfWeek AddDayOfWeek(DayOfWeek dw)
        {
            DayOfWeek newDayOfWeek;
            if (dw == DayOfWeek.Friday)
            {
                newDayOfWeek = DayOfWeek.Monday;
            }
            else if (dw == DayOfWeek.Saturday)
            {
                newDayOfWeek = DayOfWeek.Monday;
            }
            else
            {
                newDayOfWeek = dw + 1;
            }

            return newDayOfWeek;
        }

        /// <summary>
        /// Returns the previous XML data, or null when no file exists. Read and delete errors are
        /// swallowed. A failed read returns null, and a failed delete still returns the data that
        /// was read.
        /// </summary>
        private UpdateScheduleXMLData CheckAndDeleteUpdateScheduleXML()
        {
            UpdateScheduleXMLData oldXMLData = null;
            if (_File.Exists(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath))
            {
                _Logger.Info("ScheduleFile does exist, ScheduleTask doesn't exist, Use ScheduleFile create ScheduleTask");
                try
                {
                    oldXMLData = _ScheduleUpdateXMLReader.ReadXMLOrDefault(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath);
                    _File.Delete(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath);
                }
                catch (Exception)
                {

                }
            }
            else
            {
                _Logger.Info("ScheduleFile doesn't exists, ScheduleTask doesn't exists, Random create ScheduleTask  and ScheduleFile");
            }
            return oldXMLData;
        }

        #endregion

        #region public static method
        /// <summary>
        /// Builds one shared set of concrete dependencies for the reader, the active-hours checker
        /// and the agent. It returns the commercial agent when the environment check succeeds, and
        /// otherwise the consumer agent.
        /// </summary>
        public static ScheduleUpdateBaseAgent Create(Common.tvt_util.IEnvironmentUtilitiesWrapper environmentUtilitiesWrapper)
        {
            ScheduleUpdateBaseAgent scheduleAgent;

            Tool_ScheduleWrapper tool_Schedule = new Tool_ScheduleWrapper();
            FileWrapper file = new FileWrapper();
            Tvsu.Environment.EnvironmentManager environmentManager = Tvsu.Environment.EnvironmentManager.Instance;
            TvsuLogger logger = TvsuLogger.Instance;
            ConfigScheduleTaskSubscription configScheduleTaskSubscription = new ConfigScheduleTaskSubscription();

            Evritra.VantageService.Utilities.RegistryUtil.RegistryHelper registry = new Evritra.VantageService.Utilities.RegistryUtil.RegistryHelper();
            ScheduleUpdateXMLReader scheduleUpdateXMLReader = new ScheduleUpdateXMLReader(file, environmentManager, configScheduleTaskSubscription, logger);

            ScheduleUpdateActiveHours scheduleUpdateActiveHours = new ScheduleUpdateActiveHours(registry, tool_Schedule, logger);

            // create vantage com version schedule update agent
            if (Tvt.Util.EnvironmentUtilities.IsVantageLEInstalled())
            {
                ADPolicyAgentWrapper adPolicyAgentWrapper = new ADPolicyAgentWrapper(registry);
                scheduleAgent = new ScheduleUpdateCommercialAgent(tool_Schedule, file, scheduleUpdateXMLReader, configScheduleTaskSubscription, scheduleUpdateActiveHours, logger, registry, adPolicyAgentWrapper);
            }
            // create vantage cons version schedule update agent
            else
            {
                scheduleAgent = new ScheduleUpdateConsumerAgent(tool_Schedule, file, scheduleUpdateXMLReader, configScheduleTaskSubscription, scheduleUpdateActiveHours, logger);
            }

            return scheduleAgent;
        }
        #endregion
    }
}
