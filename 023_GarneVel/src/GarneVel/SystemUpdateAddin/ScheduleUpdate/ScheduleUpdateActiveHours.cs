/*
 * Reads the Windows Update active hours from the registry and compares them with the hour of the
 * auto-update task's next run. It tells callers whether the task falls inside those hours and
 * which hour range to move it to. GetChangeSchedulerTime first calls GetActiveHourSetting, which
 * tries the 64-bit registry view and then the 32-bit one. It then calls GetScheduleTaskHour and
 * branches on whether the active window is plain, wraps past midnight, or has equal ends. Any
 * exception is logged, and the result then reports that no change is needed.
 */
using Evritra.VantageService.Utilities.RegistryUtil;
using System;
using System.Threading.Tasks;
using Tvsu.Util.Log;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    /// <summary>
    /// When NeedChangeSchedulerTime is true, callers pick a new hour from ModifiedHourStart up to,
    /// but not including, ModifiedHourEnd. AddDay asks for the task to move one weekday later.
    /// </summary>
    public struct ScheduleUpdateActiveHoursResult
    {
        /// <summary>
        /// Is schedule task time conflict
        /// </summary>
        public bool NeedChangeSchedulerTime { get; set; }

        public int ModifiedHourStart { get; }

        public int ModifiedHourEnd { get; }

        public bool AddDay { get; }

        public ScheduleUpdateActiveHoursResult(bool needChangeSchedulerTime, int modifiedHourStart, int modifiedHourEnd, bool addDay)
        {
            NeedChangeSchedulerTime = needChangeSchedulerTime;
            ModifiedHourStart = modifiedHourStart;
            ModifiedHourEnd = modifiedHourEnd;
            AddDay = addDay;
        }

        /// <summary>
        /// Use default value
        /// </summary>
        /// <param name="needChangeSchedulerTime"></param>
        public ScheduleUpdateActiveHoursResult(bool needChangeSchedulerTime = false)
        {
            NeedChangeSchedulerTime = needChangeSchedulerTime;
            // -1 marks that no replacement range was computed. A struct created with new and no
            // arguments skips this constructor and zero-fills every member, so both hours are 0
            // rather than -1.
            ModifiedHourStart = -1;
            ModifiedHourEnd = -1;
            AddDay = false;
        }
    }
    public class ScheduleUpdateActiveHours : IScheduleUpdateActiveHours
    {
        #region Registry
        /// <summary>
        /// Both values are stored here as strings and are parsed as whole hours in
        /// GetWindowsActiveHourSetting.
        /// </summary>
        public const string ACTIVE_HOURS_REG_PATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
        public const string ACTIVE_HOURS_START_REG_KEY = "ActiveHoursStart";
        public const string ACTIVE_HOURS_END_REG_KEY = "ActiveHoursEnd";
        #endregion

        private readonly IRegistryQuery _RegistryQuery;

        private readonly ITool_ScheduleWrapper _Tool_Schedule;
        private readonly ITvsuLogger _Logger;

        public ScheduleUpdateActiveHours(
            IRegistryQuery registryQuery,
            ITool_ScheduleWrapper tool_ScheduleWrapper,
            ITvsuLogger logger)
        {
            _RegistryQuery = registryQuery;
            _Tool_Schedule = tool_ScheduleWrapper;

            _Logger = logger;
        }

        #region public methods
        /// <summary>
        /// The locals keep their defaults (no change, -1, -1, no added day) unless a readable
        /// active-hours setting shows a conflict. A failed registry read therefore produces a
        /// no-change result.
        /// </summary>
        public ScheduleUpdateActiveHoursResult GetChangeSchedulerTime()
        {
            bool needChangeSchedulerTime = false;
            bool addDayOfWeek = false;
            int modifiedHourStart = -1;
            int modifiedHourEnd = -1;
            try
            {
                GetWindowsActiveHourSettingResult getActiveHourSettingResult = GetActiveHourSetting();

                if (getActiveHourSettingResult.Success)
                {
                    int activeHourStart = getActiveHourSettingResult.ActiveHourStart;
                    int activeHourEnd = getActiveHourSettingResult.ActiveHourEnd;

                    // int.MinValue means no auto-update task was found. Every branch below treats
                    // that as a conflict, so a new time is always proposed.
                    int scheduleTaskTime = GetScheduleTaskHour();

                    //windows active hour setting is between 0 and 24, eg.[9, 21], [10, 18]
                    if (activeHourStart < activeHourEnd)
                    {
                        // Example: with active hours [9, 21] and a task at hour 14, the range
                        // becomes 21..24. A caller using Random.Next then gets hour 21, 22 or 23,
                        // after active hours end on the same day.
                        if (scheduleTaskTime == int.MinValue ||
                            ((scheduleTaskTime >= 0) && (scheduleTaskTime >= activeHourStart) && (scheduleTaskTime < activeHourEnd)))
                        {
                            needChangeSchedulerTime = true;
                            modifiedHourStart = activeHourEnd;
                            modifiedHourEnd = 24;
                        }
                    }
                    //windows active hour setting is among 21 and 9, eg.[22, 7], [1, 3]
                    else if (activeHourStart > activeHourEnd)
                    {
                        // Example: with active hours [22, 7], a task at hour 23 is at or after the
                        // start, so it is moved to the next day. A task at hour 3 stays on its
                        // day. Both get the range 7..22, which lies between the end and the next
                        // start.
                        if (scheduleTaskTime == int.MinValue ||
                            ((scheduleTaskTime >= 0) && (scheduleTaskTime >= activeHourStart || scheduleTaskTime < activeHourEnd)))
                        {
                            if (scheduleTaskTime >= activeHourStart)
                            {
                                addDayOfWeek = true;
                            }

                            needChangeSchedulerTime = true;
                            modifiedHourStart = activeHourEnd;
                            modifiedHourEnd = activeHourStart;
                        }
                    }
                    //windows active hour setting ActiveHourStart = ActiveHourEnd
                    else
                    {
                        // With equal ends, for example [8, 8], a task at hour 8 or later (or a
                        // missing task) gives the range 8..7 and a day shift. Tasks before the
                        // start hour are left alone.
                        if (scheduleTaskTime == int.MinValue ||
                            ((scheduleTaskTime >= 0) && (scheduleTaskTime >= activeHourStart)))
                        {
                            needChangeSchedulerTime = true;
                            addDayOfWeek = true;
                            modifiedHourStart = activeHourEnd;
                            modifiedHourEnd = activeHourStart - 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The assignments above come after every call that can throw, so an exception
                // leaves all the defaults in place.
                _Logger.Info("NeedChangeSchedulerTime got exception:" + ex.Message);
            }

            return new ScheduleUpdateActiveHoursResult(needChangeSchedulerTime, modifiedHourStart, modifiedHourEnd, addDayOfWeek);
        }
        #endregion

        #region private methods
        /// <summary>
        /// The 32-bit view is read only when the 64-bit view lacks either value or holds a negative
        /// one. Parse errors are caught here and leave Success false.
        /// </summary>
        private GetWindowsActiveHourSettingResult GetActiveHourSetting()
        {
            GetWindowsActiveHourSettingResult result = new GetWindowsActiveHourSettingResult();
            try
            {
                result = GetWindowsActiveHourSetting(true);
                if (!result.Success)
                {
                    result = GetWindowsActiveHourSetting(false);
                }
            }
            catch (Exception e)
            {
                _Logger.Info("Get windows active hour setting got exception:" + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Success needs both values present and both at least 0. int.Parse throws on non-numeric
        /// text, and GetActiveHourSetting catches it. The values are logged before they are
        /// checked.
        /// </summary>
        private GetWindowsActiveHourSettingResult GetWindowsActiveHourSetting(bool view64)
        {
            GetWindowsActiveHourSettingResult result = new GetWindowsActiveHourSettingResult();

            string activeHourStartStr = _RegistryQuery.QueryValue(ACTIVE_HOURS_REG_PATH, ACTIVE_HOURS_START_REG_KEY, view64);
            string ActiveHourEndSt = _RegistryQuery.QueryValue(ACTIVE_HOURS_REG_PATH, ACTIVE_HOURS_END_REG_KEY, view64);
            if (!string.IsNullOrEmpty(activeHourStartStr) && !string.IsNullOrEmpty(ActiveHourEndSt))
            {
                result.ActiveHourStart = int.Parse(activeHourStartStr);
                result.ActiveHourEnd = int.Parse(ActiveHourEndSt);
                _Logger.Info(string.Format("Get windows active hour setting. Between {0} and {1}", result.ActiveHourStart, result.ActiveHourEnd));
                if (result.ActiveHourStart >= 0 && result.ActiveHourEnd >= 0)
                {
                    result.Success = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the hour (0 to 23) of the task's next run time, or int.MinValue when no task
        /// exists. DateTime.Hour is never negative, so a found task always yields its real hour.
        /// </summary>
        private int GetScheduleTaskHour()
        {
            TaskScheduler.IRegisteredTask scheduleTask = _Tool_Schedule.GetAutoUpdateTaskSchedule();
            int scheduleTaskTimeHour = int.MinValue;
            if (scheduleTask != null)
            {
                DateTime nextRunTime = scheduleTask.NextRunTime;
                scheduleTaskTimeHour = nextRunTime.Hour >= 0 ? nextRunTime.Hour : int.MinValue;
            }
            return scheduleTaskTimeHour;
        }

        /// <summary>
        /// A new instance starts at 0, 0 and false, so it counts as failed until
        /// GetWindowsActiveHourSetting sets Success.
        /// </summary>
        private class GetWindowsActiveHourSettingResult
        {
            public int ActiveHourStart { get; internal set; }
            public int ActiveHourEnd { get; internal set; }
            public bool Success { get; internal set; }
        }
        #endregion
    }
}
