using System;
using System.Linq;
using System.Threading.Tasks;
using GenericMessagingPlugin.Services.Repositories.Config;
using GenericMessagingPlugin.Shared;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Utilities.Patterns.Ioc;

namespace GenericMessagingPlugin.Services
{
    /// <inheritdoc />
    /// <summary>
    /// Returns string based on the locale.
    /// </summary>
    public class StringLoader : IStringLoader
    {
        /// <summary>
        /// Configuration agent reference.
        /// </summary>
        private readonly IConfigAgent _configAgent;

        /// <summary>
        /// Machine information agent reference
        /// </summary>
        private readonly IMachineInformationAgent _machineInfoAgent;

        /// <summary>
        /// Configuration object reference.
        /// </summary>
        private MessagingConfiguration _config;

        /// <summary>
        /// Machine Locale reference.
        /// </summary>
        private string _locale;

        /// <summary>
        /// Private so the only instance comes from GetInstance. Both agents are resolved once here,
        /// so they must be registered in the container before the first GetInstance call.
        /// </summary>
        private StringLoader()
        {
            InstanceContainer container = InstanceContainer.GetInstance();
            _configAgent = container.Resolve<IConfigAgent>();
            _machineInfoAgent = container.Resolve<IMachineInformationAgent>();
        }

        /// <summary>
        /// Lazy construction of singleton
        /// </summary>
        private static readonly Lazy<StringLoader> Instance = new Lazy<StringLoader>(() => new StringLoader());

        /// <summary>
        /// Returns an instance of the singleton.
        /// </summary>
        /// <returns></returns>
        public static StringLoader GetInstance()
        {
            return Instance.Value;
        }

        /// <inheritdoc />
        /// <summary>
        /// Returns string based on locale and given id.
        /// </summary>
        /// <param name="appId">Used to filter string based on appid</param>
        /// <param name="id">Button or other element Id</param>
        /// <returns>Returns the String</returns>
        public async Task<string> GetStringAsync(string appId, string id)
        {
            string localization = string.Empty;

            // The locale is resolved once and then kept for the life of the singleton. It falls
            // back to "en" when the system information, or its Locale, is null or blank.
            if (string.IsNullOrWhiteSpace(_locale))
            {
                _locale = "en"; // default to "en" if not part of config

                var sysInfo = await _machineInfoAgent.GetSystemInformationAsync();
                if (!string.IsNullOrWhiteSpace(sysInfo?.Locale))
                {
                    _locale = sysInfo.Locale;
                }
            }

            // A null configuration is not cached, so the next call asks the agent again.
            if (_config == null)
            {
                _config = await _configAgent.GetConfigurationAsync();
            }

            // Returns an empty string when there is nothing to search. When entries exist but none
            // match, the result can be null.
            if (_config?.LocalizationList == null || !_config.LocalizationList.Any())
            {
                return localization;
            }

            // AppId, Lang and Id must match exactly, including case. Entries with an empty AppId
            // never match.
            localization = _config.LocalizationList.Where(x => !string.IsNullOrEmpty(x.AppId) && x.AppId == appId
            && x.Lang == _locale && x.Id == id).Select(s => s.Data).FirstOrDefault();

            // English is tried only when the first lookup found nothing and the locale is not
            // already English. Here Lang is compared ignoring case, so "EN" also counts.
            if (string.IsNullOrWhiteSpace(localization) && !_locale.Equals("en", StringComparison.InvariantCultureIgnoreCase))
            {
                localization = _config.LocalizationList.Where(x => !string.IsNullOrEmpty(x.AppId) && x.AppId == appId
                && x.Lang.Equals("en", StringComparison.InvariantCultureIgnoreCase) && x.Id == id).Select(s => s.Data).FirstOrDefault();
            }

            return localization;
        }
    }
}
