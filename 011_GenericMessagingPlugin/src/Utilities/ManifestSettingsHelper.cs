/*
 * Reads the plugin's settings once from the shared subscription XML under the common application
 * data folder and serves them by key. The lazily created singleton does all loading in its
 * constructor. It loads and caches the XmlDocument, picks the Package element for
 * GenericMessagingPlugin, deserializes it into the nested Package type and keeps its Setting
 * entries as a list. If any step throws, a warning is logged and the list stays null, so every
 * later lookup returns an empty sequence. The file is not read again afterwards.
 */
using Evritra.Modern.CoreTypes.Models.Subscription;
using Evritra.Modern.Utilities.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace GenericMessagingPlugin.Utilities
{
    /// <summary>
    /// This contains methods to access the settings from Subscription file file.
    /// </summary>
    public class ManifestSettingsHelper
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the constructor, and so the file read, only once,
        /// even when the first callers arrive at the same time.
        /// </summary>
        private static readonly Lazy<ManifestSettingsHelper> Instance = new Lazy<ManifestSettingsHelper>(() => new ManifestSettingsHelper());
        
        /// <summary>
        /// cached app settings
        /// </summary>
        private readonly List<AppSetting> _cachedAppSettings;

        /// <summary>
        /// Only GetSubscriptionFile fills this field, and it stays null when the load fails.
        /// </summary>
        private XmlDocument _cachedSubscriptionFile;

        /// <summary>
        /// Get the singleton SettingsHelper instance
        /// </summary>
        /// <returns></returns>
        public static ManifestSettingsHelper GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Get App settings anyway
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public IEnumerable<AppSetting> GetAppSettings(string key)
        {
            if(_cachedAppSettings != null)
            {
                // Matching ignores case, and several settings with the same key all come back;
                // DailyScheduleSettings, for one, uses the first. The Where is deferred and runs
                // when the caller enumerates it.
                return _cachedAppSettings.Where(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            }

            // An empty list rather than null when the constructor failed, so callers' Any() checks
            // work without a null test.
            return new List<AppSetting>();
        }

        ManifestSettingsHelper()
        {
            try
            {
                // GetPackage throws for a missing file or a missing package. The catch below
                // leaves the helper usable, with no settings.
                var package = Serializer.Deserialize<Package>(GetPackage("GenericMessagingPlugin").OuterXml);

                _cachedAppSettings = package.SettingList.ToList();
            }
            catch (Exception ex)
            {
                Evritra.Modern.Utilities.Services.Logging.Logger.Log(Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity.Warning, "GetSetting In PluginManifest for key failed for exception: " + ex.Message);
            }
        }

        /// <summary>
        /// a wrapper class to warp all the nodes
        /// </summary>
        [Serializable(), XmlRoot("Package")]
        public sealed class Package
        {
            /// <summary>
            /// The setting list
            /// </summary>
            [XmlArray("SettingList")]
            [XmlArrayItem("Setting")]
            public AppSetting[] SettingList { get; set; }
        }

        private XmlNode GetPackage(String packageName)
        {
            XmlNode theNode = null;
            var doc = GetSubscriptionFile();
            if(doc != null)
            {
                // The XPath selects the first Package anywhere in the document whose
                // PackageInformation child has a name attribute equal to packageName.
                theNode = doc.SelectSingleNode("//Package[PackageInformation/@name='" + packageName + "']");
                // A missing package is raised as an error rather than returned as null, so the
                // constructor logs it.
                if (theNode == null)
                    throw new ArgumentException("Unable to locate package named " + packageName + " inside manifest");
            }

            return theNode;
        }

        private XmlDocument GetSubscriptionFile()
        {
            // Loaded only while the field is null. A failed load throws before the assignment and
            // leaves the field null.
            if(_cachedSubscriptionFile == null)
            {
                //retrieve manifest file
                string manifestFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\ImController\\ImControllerSubscription.xml");
                if (!File.Exists(manifestFilePath))
                {
                    throw new FileNotFoundException("Subscription file not found at " + manifestFilePath);
                }

                //load node
                var subscriptionFile = new XmlDocument { XmlResolver = null };
                // With XmlResolver set to null, the load does not fetch external resources that
                // the file refers to.
                subscriptionFile.Load(manifestFilePath);

                _cachedSubscriptionFile = subscriptionFile;
            }

            return _cachedSubscriptionFile;
        }
    }
}
