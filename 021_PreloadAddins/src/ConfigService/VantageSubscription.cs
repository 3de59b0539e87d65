using Evritra.VantageService.Utilities.Addin;

namespace PreloadAddins.ConfigService
{
    /// <summary>The service component and the add-ins that apply to this machine.</summary>
    public class VantageSubscription : SerializeUtil.Serialization<VantageSubscription>
    {
        public UpdateComponent Service { get; set; }

        public AddinManifest[] Addins { get; set; }
    }
}
