using System.Collections.Generic;
using System.Linq;
using PreloadAddins.ConfigService.Entity;

namespace PreloadAddins.ConfigService.Algorithm
{
    public static class VantageConfigExtensions
    {
        /// <summary>
        /// The components (services and add-ins) of every subscription that apply, each with the
        /// filter of its associated app; of two components with one name the higher version wins.
        /// </summary>
        public static Dictionary<string, AbRollOutComponent> GetSubscription(this VantageConfig config)
        {
            var subscription = new Dictionary<string, AbRollOutComponent>();
            foreach(var s in config?.Subscriptions ?? new List<ServiceSubscription>())
            {
                var appFilter = config.SupportedApps?.FirstOrDefault(app => app.Id == s.AssociatedApp)?.Filter;
                var components = (s.Services ?? new List<AbRollOutComponent>()).Concat(s.Addins ?? new List<AbRollOutComponent>());
                foreach(var component in components.Where(c => c.Applicable(appFilter)))
                {
                    if(!subscription.TryGetValue(component.Name, out var known) || component.VersionNum > known.VersionNum)
                        subscription[component.Name] = component;
                }
            }
            return subscription;
        }

        /// <summary>The value of each setting whose filter applies; of two with one key the first wins.</summary>
        public static Dictionary<string, string> GetSettings(this VantageConfig config)
        {
            var settings = new Dictionary<string, string>();
            foreach(var setting in (config?.Settings ?? new List<Setting>()).Where(s => s.Applicable() && !settings.ContainsKey(s.Key)))
                settings[setting.Key] = setting.Value;
            return settings;
        }
    }
}
