/*
 * Holds the names the recommendation code shares: the policy registry key and its value name, the
 * per-user registry place of the current offer page, the fields of an offer template, and the
 * SLRecs.* keys looked up in the add-in manifest settings.
 */
namespace SLRecs
{
    /// <summary>Names of the recommendation (SLRecs) settings, registry places and offer template fields.</summary>
    public static class SLRecsConstants
    {
        /// <summary>The manifest setting whose value holds the promotion settings (a whole Addin document).</summary>
        public const string PromotionsSettingsKey = "Promotions";

        public const string ADRegistryRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Evritra\Promotions";
        public const string PromotionsADPolicyKey = "EnablePromotions";

        public const string GMPPluginRegPath = @"HKEY_CURRENT_USER\Software\Evritra\ImController\PluginData\GenericMessagingPlugin";
        public const string PageNumberRegKeyName = "SLRecs";
        /// <summary>
        /// This resolves to the GenericMessagingPlugin key plus \SLRecs, which holds the PageNumber
        /// value. Because the path starts with HKEY_CURRENT_USER, it points into the current user's
        /// hive.
        /// </summary>
        public const string PageNumberRegPath = GMPPluginRegPath + @"\" + PageNumberRegKeyName;
        public const string PageNumberRegValueName = "PageNumber";

        public const string UiTemplate = "uiTemplate";
        public const string Name = "name";
        public const string StartPage = "startPage";

        /// <summary>
        /// SLRecsSettingsAgent matches these keys against the manifest setting keys without regard
        /// to case.
        /// </summary>
        public const string PromotionsEnabledKey = "SLRecs.PromotionsEnabled";
        public const string TwoPageMsgIdKey = "SLRecs.TwoPageMsgId";
        public const string OnePageMsgIdKey = "SLRecs.OnePageMsgId";
        public const string OnePageNoVantageMsgIdKey = "SLRecs.OnePageNoVantageMsgId";
        public const string NewWindowsVersionKey = "SLRecs.NewWindowsVersion";
        public const string SupportedUiTemplatesKey = "SLRecs.SupportedUiTemplates";
    }
}
