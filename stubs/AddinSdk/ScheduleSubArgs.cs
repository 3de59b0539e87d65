// Stand-in for the add-in SDK's schedule subscription arguments
// (Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs): the trigger of a scheduled task
// that an add-in asks the service to create (weekly or monthly, start time, days).
using System;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    [Flags]
    public enum DaysOfWeek
    {
        Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64, All = 127
    }

    [Flags]
    public enum MonthsOfYear
    {
        January = 1, February = 2, March = 4, April = 8, May = 16, June = 32, July = 64, August = 128,
        September = 256, October = 512, November = 1024, December = 2048, All = 4095
    }

    [Flags]
    public enum WeeksOfMonth
    {
        FirstWeek = 1, SecondWeek = 2, ThirdWeek = 4, FourthWeek = 8, LastWeek = 16, All = 31
    }

    public enum ScheduleTriggerType { Weekly, Monthly, MonthlyDayOfWeek }

    public class ScheduleTrigger : Serialization<ScheduleTrigger>
    {
        public ScheduleTriggerType TriggerType { get; set; }
        public DateTime TriggerTime { get; set; }
        public string RandomDelay { get; set; }
        public DaysOfWeek? DaysOfWeek { get; set; }
        public MonthsOfYear? MonthsOfYear { get; set; }
        public WeeksOfMonth? WeeksOfMonth { get; set; }
        public int[] DaysOfMonth { get; set; }

        /// <summary>A weekly trigger from a sortable start time ("s"), a random delay and the days.</summary>
        public static ScheduleTrigger CreateWeeklyTrigger(string startTime, string randomDelay, DaysOfWeek daysOfWeek) =>
            new ScheduleTrigger { TriggerType = ScheduleTriggerType.Weekly, TriggerTime = DateTime.Parse(startTime), RandomDelay = randomDelay, DaysOfWeek = daysOfWeek };
    }
}
