/*
 * Shared storage keys, text formats, the default endpoint and queue identifiers used by the
 * metrics feature.
 */
namespace Features.Metrics.Models
{
    class Const
    {
        internal const string MetricsEnabled = "MetricsEnabled";
        internal const string ReportErrorEnabled = "ReportErrorEnabled";
        internal const string UserIdentifierKey = "UserIdentifier";
        internal const string MetricsStorage = "MetricsFeature";

        /// <summary>
        /// The zzz specifier writes the UTC offset with sign, hours and minutes, such as +08:00,
        /// directly after the seconds field.
        /// </summary>
        internal const string LudpDateTimeFormat = "yyyy-MM-ddTHH:mm:sszzz";
        internal const string DateFormat = "yyyy-MM-dd";
        internal const string TimeFormat = @"HH:mm:ss";

        internal const string DefaultHost = "https://metrics.example/PCJson";

        internal const int GTAMetricsQueueID = 1;

        internal const int ShellMetricsQueueID = 1;
    }
}
