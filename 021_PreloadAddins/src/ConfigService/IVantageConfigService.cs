using System.Collections.Generic;

namespace PreloadAddins.ConfigService
{
    /// <summary>The subscription and settings that the cached configuration gives.</summary>
    public interface IVantageConfigService
    {
        VantageSubscription Subscription { get; }

        Dictionary<string, string> Settings { get; }
    }
}
