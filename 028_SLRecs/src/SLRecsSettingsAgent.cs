using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.Modern.CoreTypes.Models.Subscription;
using Newtonsoft.Json;

namespace SLRecs
{
    public class SlRecsSupportedUiTemplate
    {
        [JsonProperty("friendlyName")]
        public string FriendlyName { get; set; }

        [JsonProperty("msgId")]
        public Guid MsgId { get; set; }
    }

    /// <summary>The offer templates this machine can show; its text is what the recommendation service is told.</summary>
    public class SlRecsSupportedUiTemplates
    {
        [JsonProperty("uiTemplates")]
        public List<SlRecsSupportedUiTemplate> UiTemplates { get; set; } = new List<SlRecsSupportedUiTemplate>();

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    /// <summary>
    /// The recommendation (SLRecs) settings of the messaging add-in's manifest: the ids of the offer
    /// messages, the offer templates, the Windows version that counts as new, and whether promotions
    /// are on; and the offer page the user is on.
    /// </summary>
    public class SLRecsSettingsAgent
    {
        private static readonly Lazy<SLRecsSettingsAgent> Instance = new Lazy<SLRecsSettingsAgent>(() => new SLRecsSettingsAgent(new AddinManifestAgent()));
        private readonly List<AppSetting> _settings;

        public SLRecsSettingsAgent(IAddinManifestAgent manifestAgent)
        {
            try
            {
                _settings = manifestAgent.GetAddinSettings().ToList();
            }
            catch (Exception)
            {
                _settings = new List<AppSetting>();
            }
        }

        public static SLRecsSettingsAgent GetInstance() => Instance.Value;

        public uint CurrentPageNumber { get; set; } = 1u;

        public Guid SLRecsTwoPageMsgId => GetGuid(SLRecsConstants.TwoPageMsgIdKey);

        public Guid SLRecsOnePageMsgId => GetGuid(SLRecsConstants.OnePageMsgIdKey);

        public Guid SLRecsOnePageNoVantageMsgId => GetGuid(SLRecsConstants.OnePageNoVantageMsgIdKey);

        public SlRecsSupportedUiTemplates SupportedUiTemplates
        {
            get
            {
                var value = GetValue(SLRecsConstants.SupportedUiTemplatesKey);
                return string.IsNullOrEmpty(value) ? new SlRecsSupportedUiTemplates() : JsonConvert.DeserializeObject<SlRecsSupportedUiTemplates>(value);
            }
        }

        public bool IsSLRecsTwoPageMessage(Guid messageId) => messageId != Guid.Empty && messageId == SLRecsTwoPageMsgId;

        public bool IsSLRecsOnePageMessage(Guid messageId) => messageId != Guid.Empty && messageId == SLRecsOnePageMsgId;

        public bool IsSLRecsOnePageWithoutVantageMessage(Guid messageId) => messageId != Guid.Empty && messageId == SLRecsOnePageNoVantageMsgId;

        public bool IsSLRecsMessage(Guid messageId) =>
            IsSLRecsTwoPageMessage(messageId) || IsSLRecsOnePageMessage(messageId) || IsSLRecsOnePageWithoutVantageMessage(messageId);

        /// <summary>The first Windows version that counts as new; with no setting, none does.</summary>
        public Version GetNewWindowsVersionFilter() =>
            Version.TryParse(GetValue(SLRecsConstants.NewWindowsVersionKey), out var version) ? version : new Version(int.MaxValue, 0);

        /// <summary>Whether the manifest turns promotions on, or null when it does not say.</summary>
        public bool? IsPromotionsEnabled() =>
            bool.TryParse(GetValue(SLRecsConstants.PromotionsEnabledKey), out var enabled) ? enabled : (bool?)null;

        private string GetValue(string key) =>
            _settings.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase))?.Value;

        private Guid GetGuid(string key) => Guid.TryParse(GetValue(key), out var id) ? id : Guid.Empty;
    }
}
