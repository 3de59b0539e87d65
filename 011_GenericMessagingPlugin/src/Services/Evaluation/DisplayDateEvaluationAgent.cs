/*
 * Checks whether the current local date falls within a message's display window, given as two
 * MM/dd/yyyy strings. A window with neither end set passes, a window with only one end set fails,
 * and parse errors fail with reason Unknown. Each outcome is returned as a DisplayDateResult with
 * a reason code and, for some failures, extra text.
 */
using System;
using System.Globalization;
using Evritra.Modern.Utilities.Services.Logging;

namespace GenericMessagingPlugin.Services.Evaluation
{
    /// <summary>
    /// This class provides the functionality to check eligibility of a message per its DisplayDate
    /// </summary>
    public static class DisplayDateEvaluationAgent
    {
        /// <summary>
        /// Verdict plus reason code. ExtraInfo is empty unless a failure supplies detail text.
        /// </summary>
        public struct DisplayDateResult
        {
            public DisplayDateResult(EvaluationResult result, ReasonType reason, string extraInfo = "")
            {
                OverallResult = result;
                Reason = reason;
                ExtraInfo = extraInfo;
            }

            public EvaluationResult OverallResult { get; }
            public ReasonType Reason { get; }
            public string ExtraInfo { get; }
        }
        /// <summary>
        /// TimeInDisplayRange and DisplayDateNotSpecified accompany Pass; all other codes accompany
        /// Fail.
        /// </summary>
        public enum ReasonType
        {
            Unknown = 0,
            DisplayDateNotSpecified = 1,
            InvalidDisplayStartDate = 2,
            InvalidDisplayEndDate = 3,
            TimeInDisplayRange = 4,
            TimeNotInDisplayRange = 5
        }

        /// <summary>
        /// Evaluates message against given display date range to validate whether the current time is between the display date range or not
        /// </summary>
        /// <returns></returns>
        public static DisplayDateResult Evaluate(string displayStartDate, string displayEndDate)
        {
            if (string.IsNullOrEmpty(displayStartDate) && string.IsNullOrEmpty(displayEndDate))
            {
                //no dislaydate specified so return Pass
                Logger.Log(Logger.LogSeverity.Warning, "Both displayStartDate and displayEndDate are null/empty");
                return new DisplayDateResult(EvaluationResult.Pass, ReasonType.DisplayDateNotSpecified);
            }

            // Reached only when exactly one of the two dates is missing, which is treated as a
            // broken window rather than an open-ended one.
            if (string.IsNullOrEmpty(displayStartDate))
            {
                Logger.Log(Logger.LogSeverity.Info, "displayStartDate is null/empty");
                return new DisplayDateResult(EvaluationResult.Fail, ReasonType.InvalidDisplayStartDate, "displayStartDate is null/empty");
            }

            if (string.IsNullOrEmpty(displayEndDate))
            {
                Logger.Log(Logger.LogSeverity.Info, "displayEndDate is null/empty");
                return new DisplayDateResult(EvaluationResult.Fail, ReasonType.InvalidDisplayEndDate, "displayEndDate is null/empty");
            }

            // Text not matching MM/dd/yyyy exactly, for example text with a time part, throws a
            // FormatException. The catch turns it into Fail with reason Unknown.
            try
            {
                // The comparison uses local time, so the window opens and closes at local
                // midnight.
                var currentTime = DateTime.Now;
                var startDate = DateTime.ParseExact(displayStartDate, "MM/dd/yyyy", CultureInfo.InvariantCulture);
                var endDate = DateTime.ParseExact(displayEndDate, "MM/dd/yyyy", CultureInfo.InvariantCulture);

                // Both dates parse to midnight; the end day is compared by date, so the whole end
                // day is still in range.
                if (currentTime >= startDate && currentTime.Date <= endDate)
                {
                    // A start date later than the end date can never satisfy both tests, so such a
                    // window always fails.
                    return new DisplayDateResult(EvaluationResult.Pass, ReasonType.TimeInDisplayRange);
                }
                Logger.Log(Logger.LogSeverity.Warning, $"Current time is not in display date range. displayStartDate: {displayStartDate}, displayEndDate: {displayEndDate}");
                // Unlike the log line above it, the extra info also records the current time.
                return new DisplayDateResult(EvaluationResult.Fail, ReasonType.TimeNotInDisplayRange, $"Current time is not in display date range.current time:{currentTime} displayStartDate: {displayStartDate}, displayEndDate: {displayEndDate}");
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Critical, "Exception while Evaluate DisplayDate. ErrMsg: " + ex.Message);
                return new DisplayDateResult(EvaluationResult.Fail, ReasonType.Unknown);
            }
        }
    }
}
