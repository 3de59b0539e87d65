/*
 * Carries a chosen weekday, its trigger time and two flags that CreateTaskSchedule reads to decide
 * how to rebuild the weekly task.
 */
using System;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    public class AutoUpdateScheduleDayOfWeekWrapper
    {
        public bool IsAutoUpdateScheduleDayOfWeek = false;
        public bool IsMonthOrDayPolicyWasRunned = false;
        public DayOfWeek DayOfWeek;
        public DateTime AutoUpdateTriggerTime;

    }
}
