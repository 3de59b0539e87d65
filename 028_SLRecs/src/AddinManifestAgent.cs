/*
 * Loads the addin manifest XML from the addin root folder and deserializes its Settings list. Any
 * setting whose key matches the promotions key, case-insensitively, is parsed as a nested
 * manifest. When that nested manifest holds settings, they replace the original entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using GenericMessagingAddin.Shared;
using Evritra.Modern.CoreTypes.Models.Subscription;
using Evritra.VantageService.Utilities;

namespace SLRecs
{
    public class AddinManifestAgent : IAddinManifestAgent 
    {
        [XmlRoot("Addin")]
        public sealed class AddinManifest : SerializeUtil.Serialization<AddinManifest>
        {
            [XmlArray("Settings")]
            [XmlArrayItem("Setting")]
            public AppSetting[] SettingList { get; set; }
        }

        public IEnumerable<AppSetting> GetAddinSettings()
        {
            var result = SerializeUtil.Serialization<AddinManifest>.FromXml(
                   _fileReader.ReadAllText(VantageConfigUtil.AddinRootFolder + "\\GenericMessagingAddin\\AddinManifest.xml")).SettingList.ToList();
            AnlysisSLRecsSettings(result);
            return result;
        }

        private void AnlysisSLRecsSettings(List<AppSetting> list)
        {
            // The matches are copied with ToList before ForEach because the loop removes from and
            // adds to list, and changing a List while enumerating it throws
            // InvalidOperationException.
            list.Where(x => x.Key.Equals(SLRecsConstants.PromotionsSettingsKey, StringComparison.OrdinalIgnoreCase))
                .ToList()
                .ForEach(x =>
                {
                    var s = SerializeUtil.Serialization<AddinManifest>.FromXml(x.Value).SettingList;
                    if (s != null && s.Length > 0)
                    {
                        list.Remove(x);
                        // Nested settings are appended at the end rather than at the removed
                        // entry's position, and are not themselves expanded again.
                        list.AddRange(s);
                    }
                });
        }

        private readonly ITextFileReader _fileReader = new TextFileReader();
    }
}
