/*
 * Builds the MetricEvent objects the shell reports, each pairing a fixed event name with an
 * anonymous object of fields. Launch, navigation, reload and exit events carry the URL along with
 * their reason or state. Views and button clicks on the shell's pages and dialogs share two small
 * helpers. Contract performance events read the page's request to name the contract and command,
 * and mark the outcome from the error message.
 */
using System;
using Features.Metrics.Models;
using GarneVel.InjectionObject;
using Newtonsoft.Json.Linq;

namespace GarneVel.Features.Metrics.MetricEventCreator
{
    public static class AppLaunchMetricsCreator
    {
        /// <summary>
        /// The launch type and parameters are read from the startup info when the call is made, and
        /// the anonymous members take those property names.
        /// </summary>
        public static MetricEvent CreateAppLaunchEvent() =>
            new MetricEvent("AppLaunch", new
            {
                VantageAPI.Instance.StartUpInfo.LaunchType,
                VantageAPI.Instance.StartUpInfo.LaunchParms
            });

        public static MetricEvent CreateNavigationStartEvent(string url, bool isOffline, string offlineReason) =>
            new MetricEvent("NavigationStart", new { Url = url, IsOffline = isOffline, OfflineReason = offlineReason });

        public static MetricEvent CreatePageReloadEvent(string url, string reloadReason) =>
            new MetricEvent("PageReload", new { Url = url, Reason = reloadReason });

        public static MetricEvent CreateShellExitEvent(string url, string memoryUsageInMB) =>
            new MetricEvent("ShellExit", new { Url = url, MemoryUsageInMB = memoryUsageInMB });
    }

    public static class FeatureStatusMetricsCreator
    {
        public static MetricEvent CreateFeatureStatusEvent(string featureName, string status) =>
            new MetricEvent("FeatureStatus", new { FeatureName = featureName, Status = status });
    }

    /// <summary>Views of the shell's own pages and dialogs, and clicks on their buttons.</summary>
    public static class VantageShellMetricsCreator
    {
        public static MetricEvent CreatePinToTaskbarPromotionItemViewMetrics() => ItemView("PinToTaskbarPromotion");
        public static MetricEvent CreatePinToTaskbarPromotionSureFeatureClickMetrics() => FeatureClick("PinToTaskbarPromotion", "Sure");
        public static MetricEvent CreatePinToTaskbarPromotionLaterFeatureClickMetrics() => FeatureClick("PinToTaskbarPromotion", "Later");
        public static MetricEvent CreatePinToTaskbarPromotionCloseFeatureClickMetrics() => FeatureClick("PinToTaskbarPromotion", "Close");
        public static MetricEvent CreateWebView2ExceptionItemViewMetrics() => ItemView("WebView2ExceptionDialog");
        /// <summary>
        /// Pages are reported as PageView with a PageName, while dialogs go through ItemView with
        /// an ItemName.
        /// </summary>
        public static MetricEvent CreateWebView2ExceptionPageViewMetrics() => new MetricEvent("PageView", new { PageName = "WebView2ExceptionPage" });
        public static MetricEvent CreateWebView2ExceptionCodeIntegrityItemViewMetrics() => ItemView("WebView2CodeIntegrityDialog");
        public static MetricEvent CreateWebView2ExceptionCodeIntegrityPageViewMetrics() => new MetricEvent("PageView", new { PageName = "WebView2CodeIntegrityPage" });
        /// <summary>
        /// The button text passes through unchanged as the ItemName under the dialog's name.
        /// </summary>
        public static MetricEvent CreateWV2CommonErrorFeatureClickMetrics(string button) => FeatureClick("WebView2ExceptionDialog", button);
        public static MetricEvent CreateCodeIntegrityFeatureClickMetrics(string button) => FeatureClick("WebView2CodeIntegrityDialog", button);

        private static MetricEvent ItemView(string itemName) => new MetricEvent("ItemView", new { ItemName = itemName });

        /// <summary>
        /// ItemParent names the page or dialog and ItemName the button; for example, "Sure" under
        /// "PinToTaskbarPromotion".
        /// </summary>
        private static MetricEvent FeatureClick(string itemParent, string itemName) =>
            new MetricEvent("FeatureClick", new { ItemParent = itemParent, ItemName = itemName });
    }

    /// <summary>How long a request of the page to the service took, and how it ended.</summary>
    public static class ContractPerformanceMetricsCreator
    {
        public static MetricEvent CreateEvent(string request, long elapsedMilliseconds, string response, string errorMessage)
        {
            string contract = null, command = null;
            try
            {
                // Any failure while reading the request leaves contract and command null, but the
                // event is still created. This covers a null request, text that is not a JSON
                // object, and a value that cannot be cast to string.
                var requestObject = JObject.Parse(request);
                contract = (string)requestObject["contract"];
                command = (string)requestObject["command"];
            }
            catch (Exception)
            {
            }

            // Result is "Success" only when errorMessage is null or empty; "timeout" gives
            // "Failed". Duration is the elapsed milliseconds exactly as given.
            return new MetricEvent("ContractPerformance", new
            {
                Contract = contract,
                Command = command,
                Duration = elapsedMilliseconds,
                Result = string.IsNullOrEmpty(errorMessage) ? "Success" : "Failed",
                ErrorMessage = errorMessage
            });
        }
    }

    public static class DiagnosticsMetricsCreator
    {
        public static MetricEvent ConstructWv2ProcessFailedMetrics(string kind, int exitCode, string reason) =>
            new MetricEvent("WebView2ProcessFailed", new { Kind = kind, ExitCode = exitCode, Reason = reason });
    }
}
