/*
 * Holds one update-schedule configuration as nullable fields, where null means "not set". The
 * DaysOfWeek constructor and Default (Tuesday) produce a weekly, critical-package schedule with
 * both switches on and download-and-install-if-no-reboot. Equals and GetHashCode cover all ten
 * fields, comparing day-of-month lists in order. Merge overlays only the set fields of another
 * instance. Compare returns 0 for equal, 1 for a change in switch, frequency or day/month fields,
 * and -1 for any other difference. Clone is shallow, so the DaysOfMonth sequence is shared with
 * the copy.
 */
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using System.Collections.Generic;
using System.Linq;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML
{
    public class UpdateScheduleXMLData
    {
        /// <summary>
        /// Leaves every field null, so merging such an instance into another changes nothing.
        /// </summary>
        public UpdateScheduleXMLData()
        {

        }

        /// <summary>
        /// Month, weeks-of-month, days-of-month and UTCTimeToCheck stay null.
        /// </summary>
        public UpdateScheduleXMLData(DaysOfWeek dayOfWeek)
        {
            ScheduleFrequencyState = ScheduleFrequency.Weekly;
            SchedulePackageTypeState = SchedulePackageType.Critical;            
            DayOfWeekState = dayOfWeek;
            ScheduleSwitchState = ScheduleSwitch.ON;
            RecommendedSwitchState = RecommendedSwitch.ON;
            ScheduleActionState = ScheduleAction.DownloadAndInstallIfNoReboot;
        }

        public ScheduleFrequency? ScheduleFrequencyState { get; set; }

        public SchedulePackageType? SchedulePackageTypeState { get; set; }

        public DaysOfWeek? DayOfWeekState { get; set; }

        public MonthsOfYear? MonthOfYearState { get; set; }

        public WeeksOfMonth? WeeksOfMonthState { get; set; }

        public ScheduleSwitch? ScheduleSwitchState { get; set; }

        public RecommendedSwitch? RecommendedSwitchState { get; set; }

        public ScheduleAction? ScheduleActionState { get; set; }

        /// <summary>
        /// Compared with ordinal string equality, so "08:00" and "8:00" count as different.
        /// </summary>
        public string UTCTimeToCheck { get; set; }

        /// <summary>
        /// Order matters for equality: {1,15} and {15,1} are not equal.
        /// </summary>
        public IEnumerable<int> DaysOfMonth { get; set; }

        /// <summary>
        /// Builds a new instance on every access, so mutating one result never affects another.
        /// </summary>
        public static UpdateScheduleXMLData Default
        {
            get
            {
                return new UpdateScheduleXMLData(DaysOfWeek.Tuesday);
            }
        }

        /// <summary>
        /// Returns false for null or for any other type.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as UpdateScheduleXMLData;
            if (other != null)
            {
                if (other.DayOfWeekState == this.DayOfWeekState
                && SameDays(other.DaysOfMonth, this.DaysOfMonth)
                && other.MonthOfYearState == this.MonthOfYearState
                && other.RecommendedSwitchState == this.RecommendedSwitchState
                && other.ScheduleActionState == this.ScheduleActionState
                && other.ScheduleFrequencyState == this.ScheduleFrequencyState
                && other.SchedulePackageTypeState == this.SchedulePackageTypeState
                && other.ScheduleSwitchState == this.ScheduleSwitchState
                && other.UTCTimeToCheck == this.UTCTimeToCheck
                && other.WeeksOfMonthState == this.WeeksOfMonthState)
                {
                    return true;
                }
            }

            return false;
        }


        public override int GetHashCode()
        {
            // Equal instances hash alike because DaysOfMonth is folded in order. For {1,15}:
            // 17*31+1=528, then 528*31+15=16383. Null gives 0 and an empty list gives 17, matching
            // the fact that Equals treats them as different.
            var hashCode = 2011203398;
            hashCode = hashCode * -1521134295 + ScheduleFrequencyState.GetHashCode();
            hashCode = hashCode * -1521134295 + SchedulePackageTypeState.GetHashCode();
            hashCode = hashCode * -1521134295 + DayOfWeekState.GetHashCode();
            hashCode = hashCode * -1521134295 + MonthOfYearState.GetHashCode();
            hashCode = hashCode * -1521134295 + WeeksOfMonthState.GetHashCode();
            hashCode = hashCode * -1521134295 + ScheduleSwitchState.GetHashCode();
            hashCode = hashCode * -1521134295 + RecommendedSwitchState.GetHashCode();
            hashCode = hashCode * -1521134295 + ScheduleActionState.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(UTCTimeToCheck);
            hashCode = hashCode * -1521134295 + (DaysOfMonth == null ? 0 : DaysOfMonth.Aggregate(17, (h, d) => h * 31 + d));
            return hashCode;
        }

        /// <summary>
        /// Unset fields, null or empty DaysOfMonth and blank UTCTimeToCheck never overwrite, so
        /// Merge cannot clear a value. DaysOfMonth is taken by reference.
        /// </summary>
        public void Merge(UpdateScheduleXMLData otherXmlData)
        {
            if (otherXmlData == null)
            {
                return;
            }

            if (otherXmlData.ScheduleSwitchState.HasValue)
            {
                this.ScheduleSwitchState = otherXmlData.ScheduleSwitchState;
            }

            if (otherXmlData.ScheduleFrequencyState.HasValue)
            {
                this.ScheduleFrequencyState = otherXmlData.ScheduleFrequencyState;
            }

            if (otherXmlData.DayOfWeekState.HasValue)
            {
                this.DayOfWeekState = otherXmlData.DayOfWeekState;
            }

            // A null list makes the comparison false. Otherwise Count() enumerates the sequence.
            if (otherXmlData.DaysOfMonth?.Count() > 0)
            {
                this.DaysOfMonth = otherXmlData.DaysOfMonth;
            }

            if (otherXmlData.MonthOfYearState.HasValue)
            {
                this.MonthOfYearState = otherXmlData.MonthOfYearState;
            }

            if (otherXmlData.RecommendedSwitchState.HasValue)
            {
                this.RecommendedSwitchState = otherXmlData.RecommendedSwitchState;
            }

            if (otherXmlData.ScheduleActionState.HasValue)
            {
                this.ScheduleActionState = otherXmlData.ScheduleActionState;
            }

            if (otherXmlData.SchedulePackageTypeState.HasValue)
            {
                this.SchedulePackageTypeState = otherXmlData.SchedulePackageTypeState;
            }

            if (!string.IsNullOrWhiteSpace(otherXmlData.UTCTimeToCheck))
            {
                this.UTCTimeToCheck = otherXmlData.UTCTimeToCheck;
            }

            if (otherXmlData.WeeksOfMonthState.HasValue)
            {
                this.WeeksOfMonthState = otherXmlData.WeeksOfMonthState;
            }
        }

        /// <summary>
        /// otherXmlData must not be null: Equals(null) yields -1, and the next step then reads its
        /// properties.
        /// </summary>
        public int Compare(UpdateScheduleXMLData otherXmlData)
        {
            int mergedResult = Equals(otherXmlData) ? 0 : -1;
            if (mergedResult == -1)
            {
                var isChangedFrequency =
                    otherXmlData.ScheduleFrequencyState != this.ScheduleFrequencyState;

                // A day-of-week change counts only when the other schedule is weekly. For example,
                // Tuesday against Thursday on weekly schedules gives 1, while differing only in
                // package type or UTCTimeToCheck gives -1.
                var isChangedDayOfWeek =
                    otherXmlData.ScheduleFrequencyState == ScheduleFrequency.Weekly &&
                     otherXmlData.DayOfWeekState != this.DayOfWeekState;

                var isChangedScheduleSwitch =
                    otherXmlData.ScheduleSwitchState != this.ScheduleSwitchState;

                // For monthly schedules, a change to day of week, month or weeks-of-month counts
                // as significant.
                var isChangedMonthOfYear =
                    otherXmlData.ScheduleFrequencyState == ScheduleFrequency.Monthly &&
                    (otherXmlData.DayOfWeekState != this.DayOfWeekState ||
                     otherXmlData.MonthOfYearState != this.MonthOfYearState ||
                     otherXmlData.WeeksOfMonthState != this.WeeksOfMonthState);


                // Also for monthly schedules, a change to the ordered days-of-month list or to the
                // month counts.
                var isChangedDayOfMonth = otherXmlData.ScheduleFrequencyState == ScheduleFrequency.Monthly &&
                     (!SameDays(otherXmlData.DaysOfMonth, this.DaysOfMonth) ||
                     otherXmlData.MonthOfYearState != this.MonthOfYearState);

                if (isChangedScheduleSwitch || isChangedFrequency || isChangedDayOfWeek || isChangedMonthOfYear|| isChangedDayOfMonth)
                {
                    mergedResult = 1;
                }
            }

            return mergedResult;
        }

        /// <summary>
        /// Shallow copy: both instances share the same DaysOfMonth sequence.
        /// </summary>
        public UpdateScheduleXMLData Clone()
        {
            return (UpdateScheduleXMLData)MemberwiseClone();
        }

        /// <summary>
        /// Two nulls, or the same reference, match. A single null never matches. Otherwise the
        /// lists are compared element by element in order.
        /// </summary>
        private static bool SameDays(IEnumerable<int> first, IEnumerable<int> second)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }

            if (first == null || second == null)
            {
                return false;
            }

            return first.SequenceEqual(second);
        }

    }
}
