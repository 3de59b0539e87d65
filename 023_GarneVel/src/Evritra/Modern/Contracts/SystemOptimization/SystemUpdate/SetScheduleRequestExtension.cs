/*
 * Converts an update schedule between a flat list of name/value items and a typed schedule object,
 * in both directions. ToUpdateScheduleXMLData builds a name-keyed dictionary from the request's
 * items and parses each known key into its enum. It then hands the day pattern to a weekly or a
 * monthly helper, chosen by frequency. ToScheduleItems goes the other way and emits items in a
 * fixed order through matching weekly and monthly writers. Both directions use the same key
 * constants, so changing a key's text here changes both reading and writing.
 */
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    public static class SetScheduleRequestExtension
    {
        /// <summary>
        /// These item names are used both when reading request items and when writing them back.
        /// Lookups compare them exactly and case-sensitively, because ToDictionary uses the default
        /// string comparer.
        /// </summary>
        private const string DAYS_OF_WEEK_XML_KEY = "DayOfWeek";
        private const string MONTHS_OF_YEAR_XML_KEY = "MonthsOfYear";
        private const string WEEKS_OF_MONTH_XML_KEY = "WeeksOfMonth";
        private const string DAYS_OF_MONTH_XML_KEY = "DaysOfMonth";
        private const string PACKAGE_TYPE_XML_KEY = "PackageType";
        private const string FREQUENCY_XML_KEY = "Frequency";
        private const string SCHEDULER_ABILITY_XML_KEY = "SchedulerAbility";
        private const string RECOMMENDED_AUTOUPDATES_XML_KEY = "RecommendedAutoUpdates";
        private const string NOTIFY_XML_KEY = "Notify";
        private const string UTC_TIME_TO_CHECK_XML_KEY = "UTCTimeToCheck";

        /// <summary>
        /// Returns null for a null request and throws when the item list is null. Duplicate item
        /// names make ToDictionary throw, so each name may appear only once. For every key except
        /// frequency, a missing key or an unparsable value leaves the new object's initial value
        /// untouched.
        /// </summary>
        public static UpdateScheduleXMLData ToUpdateScheduleXMLData(this SetScheduleRequest setScheduleRequest)
        {
            UpdateScheduleXMLData updateScheduleXMLData = null;
            if (setScheduleRequest != null)
            {
                var items = setScheduleRequest.ScheduleleItem?.ToDictionary(key => key.name, value => value.value);
                if (items == null)
                {
                    throw new Exception("ScheduleleItem is null");
                }
                updateScheduleXMLData = new UpdateScheduleXMLData();
                string scheduleFrequencyStateString;
                // A frequency that is present but unparsable is still assigned, because
                // Enum.TryParse sets its out value to the enum's default on failure. This overload
                // is also case-sensitive, so "monthly" does not match Monthly.
                if (items.TryGetValue(FREQUENCY_XML_KEY, out scheduleFrequencyStateString))
                {
                    Enum.TryParse(scheduleFrequencyStateString, out ScheduleFrequency scheduleFrequencyState);
                    updateScheduleXMLData.ScheduleFrequencyState = scheduleFrequencyState;
                }
                // Only Monthly takes the monthly path; an absent frequency or any other value
                // reads the day items as a weekly schedule.
                if (updateScheduleXMLData.ScheduleFrequencyState == ScheduleFrequency.Monthly)
                {
                    ConvertMonthlyXMLData(updateScheduleXMLData, items);
                }
                else
                {
                    ConvertWeeklyXMLData(updateScheduleXMLData, items);
                }
                string schedulePackageTypeStateString;
                if (items.TryGetValue(PACKAGE_TYPE_XML_KEY, out schedulePackageTypeStateString) &&
                    Enum.TryParse(schedulePackageTypeStateString, out SchedulePackageType schedulePackageTypeState))
                {
                    updateScheduleXMLData.SchedulePackageTypeState = schedulePackageTypeState;
                }

                string scheduleSwitchStateString;
                if (items.TryGetValue(SCHEDULER_ABILITY_XML_KEY, out scheduleSwitchStateString) &&
                    Enum.TryParse(scheduleSwitchStateString, out ScheduleSwitch scheduleSwitchState))
                {
                    updateScheduleXMLData.ScheduleSwitchState = scheduleSwitchState;
                }

                string recommendedSwitchStateString;
                if (items.TryGetValue(RECOMMENDED_AUTOUPDATES_XML_KEY, out recommendedSwitchStateString) &&
                    Enum.TryParse(recommendedSwitchStateString, out RecommendedSwitch recommendedSwitchState))
                {
                    updateScheduleXMLData.RecommendedSwitchState = recommendedSwitchState;
                }

                string scheduleActionStateString;
                if (items.TryGetValue(NOTIFY_XML_KEY, out scheduleActionStateString) &&
                    Enum.TryParse(scheduleActionStateString, out ScheduleAction scheduleActionState))
                {
                    updateScheduleXMLData.ScheduleActionState = scheduleActionState;
                }

                string utcTimeToCheckString;
                // The time text is copied as given, with no format check.
                if (items.TryGetValue(UTC_TIME_TO_CHECK_XML_KEY, out utcTimeToCheckString))
                {
                    updateScheduleXMLData.UTCTimeToCheck = utcTimeToCheckString;
                }
            }
            return updateScheduleXMLData;
        }
        /// <summary>
        /// A weekly schedule carries only a day of the week. An absent or unparsable value leaves
        /// DayOfWeekState as the new object set it.
        /// </summary>
        private static void ConvertWeeklyXMLData(UpdateScheduleXMLData updateScheduleXMLData, Dictionary<string, string> items)
        {
            string dayOfWeekStateString;
            if (items.TryGetValue(DAYS_OF_WEEK_XML_KEY, out dayOfWeekStateString) &&
                Enum.TryParse(dayOfWeekStateString, out DaysOfWeek dayOfWeekState))
            {
                updateScheduleXMLData.DayOfWeekState = dayOfWeekState;
            }
        }

        /// <summary>
        /// A monthly schedule uses either an explicit list of days or a week-of-month plus
        /// day-of-week pattern, never both. Each branch clears the other form's fields, so the
        /// object holds only one form.
        /// </summary>
        private static void ConvertMonthlyXMLData(UpdateScheduleXMLData updateScheduleXMLData, Dictionary<string, string> items)
        {
            string monthOfYearStateString;
            if (items.TryGetValue(MONTHS_OF_YEAR_XML_KEY, out monthOfYearStateString) &&
                Enum.TryParse(monthOfYearStateString, out MonthsOfYear monthOfYearState))
            {
                updateScheduleXMLData.MonthOfYearState = monthOfYearState;
            }

            string daysOfMonthString;
            int[] daysOfMonth;
            if (items.TryGetValue(DAYS_OF_MONTH_XML_KEY, out daysOfMonthString) &&
                TryParseDaysOfMonth(daysOfMonthString, out daysOfMonth))
            {
                // The day list is parsed here; a non-numeric entry makes the item count as
                // absent. "1, 15" yields 1 and 15.
                updateScheduleXMLData.DaysOfMonth = daysOfMonth;
                // Clearing the week fields means ToScheduleItems sees only the day-list form for
                // this schedule.
                updateScheduleXMLData.DayOfWeekState = null;
                updateScheduleXMLData.WeeksOfMonthState = null;
            }
            else
            {
                // Without a parsable DaysOfMonth item, any earlier day list is dropped and the
                // week/day pattern applies.
                updateScheduleXMLData.DaysOfMonth = null;

                // Each pattern part is set only if it is present and parsable, otherwise it keeps
                // its initial value. When such a value is null, the monthly writer later
                // substitutes All.
                string weeksOfMonthStateString;
                if (items.TryGetValue(WEEKS_OF_MONTH_XML_KEY, out weeksOfMonthStateString) &&
                    Enum.TryParse(weeksOfMonthStateString, out WeeksOfMonth weeksOfMonthState))
                {
                    updateScheduleXMLData.WeeksOfMonthState = weeksOfMonthState;
                }

                string dayOfWeekStateString;
                if (items.TryGetValue(DAYS_OF_WEEK_XML_KEY, out dayOfWeekStateString) &&
                    Enum.TryParse(dayOfWeekStateString, out DaysOfWeek dayOfWeekState))
                {
                    updateScheduleXMLData.DayOfWeekState = dayOfWeekState;
                }
            }
        }

        /// <summary>
        /// Splits on commas and parses each trimmed part as an int, failing as a whole at the first
        /// bad part. There is no range check, so "0, 40" succeeds. An empty string yields one empty
        /// part and fails, and so does a trailing comma: "3," splits into "3" and "".
        /// </summary>
        private static bool TryParseDaysOfMonth(string daysOfMonthString, out int[] daysOfMonth)
        {
            string[] parts = daysOfMonthString.Split(new[] { ',' });
            daysOfMonth = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i].Trim(), out daysOfMonth[i]))
                {
                    // The partly filled array is discarded so that a failure never returns only
                    // some of the days.
                    daysOfMonth = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Items are built in a fixed order: frequency, package type, the frequency-specific day
        /// items, then UTC time, scheduler ability, recommended updates and notify. Nullable states
        /// that are unset become items with a null value rather than being left out.
        /// </summary>
        public static IEnumerable<ScheduleItem> ToScheduleItems(this UpdateScheduleXMLData updateScheduleXMLData)
        {
            string scheduleFrequencyState = updateScheduleXMLData.ScheduleFrequencyState.ToString();
            string schedulePackageTypeState = updateScheduleXMLData.SchedulePackageTypeState?.ToString();
            string scheduleSwitchState = updateScheduleXMLData.ScheduleSwitchState.ToString();
            string recommendedSwitchState = updateScheduleXMLData.RecommendedSwitchState?.ToString();
            string scheduleActionState = updateScheduleXMLData.ScheduleActionState?.ToString();
            string utcTimeToCheck = updateScheduleXMLData.UTCTimeToCheck;
            var scheduleItems = new List<ScheduleItem>
            {
                new ScheduleItem { name = FREQUENCY_XML_KEY, value = scheduleFrequencyState },
                new ScheduleItem { name = PACKAGE_TYPE_XML_KEY, value = schedulePackageTypeState },
            };
            // Only Weekly takes the weekly writer; any other frequency, Monthly included, is
            // written in the monthly layout. Reading tests for Monthly instead, so a value that is
            // neither would be read as weekly but written as monthly.
            if (updateScheduleXMLData.ScheduleFrequencyState == ScheduleFrequency.Weekly)
            {
                scheduleItems.AddRange(GetWeeklyScheduleItems(updateScheduleXMLData));
            }
            else
            {
                scheduleItems.AddRange(GetMonthlyScheduleItems(updateScheduleXMLData));
            }
            scheduleItems.Add(new ScheduleItem { name = UTC_TIME_TO_CHECK_XML_KEY, value = utcTimeToCheck });
            scheduleItems.Add(new ScheduleItem { name = SCHEDULER_ABILITY_XML_KEY, value = scheduleSwitchState });
            scheduleItems.Add(new ScheduleItem { name = RECOMMENDED_AUTOUPDATES_XML_KEY, value = recommendedSwitchState });
            scheduleItems.Add(new ScheduleItem { name = NOTIFY_XML_KEY, value = scheduleActionState });
            // The list is never null here, so the caller always receives an array.
            return scheduleItems?.ToArray();
        }

        /// <summary>
        /// Writes MonthsOfYear, then either DaysOfMonth or the WeeksOfMonth and DayOfWeek pair.
        /// Unset states default to All, so an object read from a request that lacked these items
        /// still produces a full set.
        /// </summary>
        private static IList<ScheduleItem> GetMonthlyScheduleItems(UpdateScheduleXMLData updateScheduleXMLData)
        {
            List<ScheduleItem> scheduleItemList = new List<ScheduleItem>();
            // If MonthsOfYearState is not populated by default it will be All
            string monthsOfYear = MonthsOfYear.All.ToString();
            if (updateScheduleXMLData.MonthOfYearState.HasValue)
            {
                monthsOfYear = updateScheduleXMLData.MonthOfYearState.ToString();
            }
            scheduleItemList.Add(new ScheduleItem { name = MONTHS_OF_YEAR_XML_KEY, value = monthsOfYear });
            // Count() enumerates DaysOfMonth.
            if ((updateScheduleXMLData.DaysOfMonth != null) && (updateScheduleXMLData.DaysOfMonth.Count() > 0))
            {
                // Days are joined with a comma and a space, so 1 and 15 become "1, 15", which
                // TryParseDaysOfMonth reads back after trimming each part. An empty array falls
                // through to the week pattern instead.
                var daysOfMonth = string.Join(", ", updateScheduleXMLData.DaysOfMonth);
                scheduleItemList.Add(new ScheduleItem { name = DAYS_OF_MONTH_XML_KEY, value = daysOfMonth });
            }
            else
            {
                string weeksOfMonth = WeeksOfMonth.All.ToString();
                if (updateScheduleXMLData.WeeksOfMonthState.HasValue)
                {
                    weeksOfMonth = updateScheduleXMLData.WeeksOfMonthState.ToString();
                }
                scheduleItemList.Add(new ScheduleItem { name = WEEKS_OF_MONTH_XML_KEY, value = weeksOfMonth });

                string dayOfWeek = DaysOfWeek.All.ToString();
                if (updateScheduleXMLData.DayOfWeekState.HasValue)
                {
                    dayOfWeek = updateScheduleXMLData.DayOfWeekState.Value.ToString();
                }
                scheduleItemList.Add(new ScheduleItem { name = DAYS_OF_WEEK_XML_KEY, value = dayOfWeek });
            }
            return scheduleItemList;
        }

        /// <summary>
        /// A weekly schedule writes exactly one day. All becomes Monday, and a value whose text
        /// lists several comma-separated names keeps only the first. A null DayOfWeekState prints
        /// as empty text, so the item's value is then an empty string.
        /// </summary>
        private static IList<ScheduleItem> GetWeeklyScheduleItems(UpdateScheduleXMLData updateScheduleXMLData)
        {
            List<ScheduleItem> scheduleItemList = new List<ScheduleItem>();
            string dayOfWeek;
            if (updateScheduleXMLData.DayOfWeekState == DaysOfWeek.All)
            {
                dayOfWeek = DaysOfWeek.Monday.ToString();
            }
            else
            {
                dayOfWeek = updateScheduleXMLData.DayOfWeekState.ToString().Split(new[] { ',' })?.FirstOrDefault();
            }
            scheduleItemList.Add(new ScheduleItem { name = DAYS_OF_WEEK_XML_KEY, value = dayOfWeek });
            return scheduleItemList;
        }
    }
}
