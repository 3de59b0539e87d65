/*
 * Shared settings for the plugin: its name, date and time format patterns, the temporary config
 * file name, download locations, an app package id, template names, registry paths and the full
 * type names of the display windows. It also exposes the executing assembly's version, which is
 * computed once and cached.
 */
using System.Reflection;

namespace GenericMessagingPlugin
{
    public static class Constants
    {
        public const string PluginName = "GenericMessagingPlugin";
        public const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
        /// <summary>
        /// Backslashes escape the colons, which custom TimeSpan formats require. For example, 1
        /// day, 2 hours, 3 minutes and 4 seconds formats as "1:2:03:04".
        /// </summary>
        public const string TimespanFormat = "d\\:h\\:mm\\:ss";
        public const string DisplayDateFormat = "MM/dd/yyyy";

        public const string CONFIG_TEMP_FILENAME = "config.xml";

        public const string CONFIG_DOWNLOAD_URL = "https://downloads.vendor.example/enm/sift/msgs/config-3.2.xml";
        public const string MESSAGE_DOWNLOAD_URL = "https://downloads.vendor.example/enm/sift/msgs/";

        public const string VantageAppID = "E046963F.EvritraCompanion_k1h2ywk1493x8";

        public const string SLRecsTemplate1 = "SLRecsVariation1";
        public const string SLRecsTemplate2 = "SLRecsVariation2";

        private static string _cachedPluginVersion;
        public static string PluginVersion
        {
            get
            {
                // The version is read from the executing assembly only on the first call and then
                // reused from the cached field.
                if (_cachedPluginVersion == null)
                {
                    _cachedPluginVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                return _cachedPluginVersion ?? "0.0.0.0";
            }
        }

        /// <summary>
        /// These two paths are static but not readonly, so they can be reassigned at runtime.
        /// MessagingRegistryKey is PluginRegistryKey with the plugin name appended as a subkey.
        /// </summary>
        public static string PluginRegistryKey = "HKEY_CURRENT_USER\\Software\\Evritra\\ImController\\PluginData";
        public static string MessagingRegistryKey = "HKEY_CURRENT_USER\\Software\\Evritra\\ImController\\PluginData\\GenericMessagingPlugin";

        // Display Window Types - The Type name of the window is passed to the response from RequestResponders
        public static readonly string WindowType = "Evritra.Messaging.Desktop.Ui.View.Windows.MessageDisplayWindow";

        public static readonly string SLRecsTwoPageWindow = "Evritra.Messaging.Desktop.Ui.View.Windows.SLRecsTwoPageWindow";

        public static readonly string SLRecsOnePageWindow = "Evritra.Messaging.Desktop.Ui.View.Windows.SLRecsWindow1";

        /// <summary>
        /// The first two member names match the SLRecsTemplate1 and SLRecsTemplate2 strings, so
        /// calling ToString on either member gives the same text.
        /// </summary>
        public enum DesktopTemplateType
        {
            SLRecsVariation1,
            SLRecsVariation2,
            generic
        }
    }
}
