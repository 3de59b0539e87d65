/*
 * Downloads the message digests listed in the cloud configuration, checks their signatures and
 * hands them to the local message repository, skipping any digest whose HTTP ETag is unchanged.
 * UpdateAsync loads the configuration, makes sure a temp folder exists and runs UpdateDigestAsync
 * for each digest. UpdateDigestAsync builds a locale- and country-specific URL, hashes it into a
 * file name, and asks UpdateIfNecessaryAsync to compare the server ETag with the one kept in a
 * registry container under that name. A verified download is written to the temp folder and passed
 * to AddDigestFileAsync, and the new ETag is stored only after that succeeds. The temp folder is
 * deleted once all digests have been processed.
 */
using GenericMessagingPlugin.Model;
using GenericMessagingPlugin.Services.Network;
using GenericMessagingPlugin.Services.Repositories.Config;
using GenericMessagingPlugin.Shared;
using GenericMessagingPlugin.Utilities;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using EvritraAppsApi.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GenericMessagingPlugin.Services.Repositories.Messages
{
    /// <summary>
    /// Single instance obtained through GetInstance; the private constructor resolves its
    /// dependencies when the instance is first requested.
    /// </summary>
    public class OnlineMessageUpdater
    {
        private readonly IMessageRespository _localMessageRepository;
        private List<string> messageDigestCatalog { get; set; }
        private readonly IConfigAgent _configAgent;
        private readonly IMachineInformationAgent _machineInformationAgent;
        /// <summary>
        /// Set by UpdateAsync and read by UpdateDigestAsync for the public key, so digests must
        /// only be processed after UpdateAsync has loaded it.
        /// </summary>
        private MessagingConfiguration _config;
        private RegistrySystem _regSystem;
        private IContainer _pluginContainer;
        /// <summary>
        /// Holds the stored ETag values; stays null when LoadContainer fails, in which case no ETag
        /// is read or saved.
        /// </summary>
        private IContainer _genericMessagingContainer;

        /// <summary>
        /// Used both as the HTTP header name, compared case-insensitively, and as the suffix of the
        /// registry value name, e.g. "abc.json" becomes "abc.json-Etag".
        /// </summary>
        private const string ETAG = "Etag";
        private readonly INetworkAgent _networkAgent;
        /// <summary>
        /// Lazy with a factory is thread-safe by default and caches a constructor exception, so a
        /// throw from LoadContainer is rethrown on every later GetInstance call.
        /// </summary>
        private static readonly Lazy<OnlineMessageUpdater> Instance = new Lazy<OnlineMessageUpdater>(() => new OnlineMessageUpdater());

        private OnlineMessageUpdater()
        {
            InstanceContainer container = InstanceContainer.GetInstance();
            _configAgent = container.Resolve<IConfigAgent>();
            _localMessageRepository = container.Resolve<IMessageRespository>();
            _machineInformationAgent = container.Resolve<IMachineInformationAgent>();
            _networkAgent = new NetworkAgent();
            // The boolean result is ignored; a false result leaves ETag caching disabled instead
            // of failing construction.
            LoadContainer();
        }

        private bool IsValidFileXml(string Path)
        {
            var xml = File.ReadAllText(Path);
            return XMLValidator.TryParseXml(xml);
        }
        
        public static OnlineMessageUpdater GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Returns an empty string when the container exists but has no stored value, and null when
        /// there is no container. Any non-blank server ETag compares unequal to either of these, so
        /// the digest is downloaded.
        /// </summary>
        private string GetLastEtag(string filename)
        {
            if (_genericMessagingContainer != null)
            {
                var containerName = filename + "-" + ETAG;
                return _genericMessagingContainer.GetValue(containerName)?.GetValueAsString() ?? string.Empty;
            }

            return null;
        }

        private void SetLastEtag(string filename, string eTagValue)
        {
            var containerName = filename + "-" + ETAG;
            if (_genericMessagingContainer != null)
            {
                _genericMessagingContainer.SetValue(containerName, eTagValue);
                Logger.Log(Logger.LogSeverity.Info, $"{nameof(OnlineMessageUpdater)} : Successfully set eTag value for { containerName }.");
            }
            else
            {
                Logger.Log(Logger.LogSeverity.Info, $"{nameof(OnlineMessageUpdater)} : genericMessagingContainer is null so can't set eTag value for {containerName}.");
            }
        }

        /// <summary>
        /// Loads the messaging container. If it is missing, creates an empty
        /// "GenericMessagingPlugin" sub-container under the plugin container and loads it again.
        /// Returns false if it is still absent; exceptions are logged and rethrown.
        /// </summary>
        private bool LoadContainer()
        {
            try
            {
                _regSystem = new RegistrySystem();
                _genericMessagingContainer = _regSystem.LoadContainer(Constants.MessagingRegistryKey);
                if (_genericMessagingContainer == null)
                {
                    IDictionary<string, string> emptyDictionary = new Dictionary<string, string>();
                    _pluginContainer = _regSystem.LoadContainer(Constants.PluginRegistryKey);
                    if (_pluginContainer != null)
                    {
                        _pluginContainer.CreateSubContainer("GenericMessagingPlugin", emptyDictionary);
                    }

                    _genericMessagingContainer = _regSystem.LoadContainer(Constants.MessagingRegistryKey);
                    if (_genericMessagingContainer == null)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Exception while {nameof(LoadContainer)}. ErrMsg: {exception.Message}");
                throw exception;
            }
        }

        //clear temp folder for online message after merge with local
        private static bool ClearTempFolder()
        {
            // Deletes the temp folder recursively. Failures are logged and turned into false, and
            // UpdateAsync ignores that result.
            try
            {
                string tempDigestFolderPath = LocalMessageRespository.GetPathToTempDigestFiles();
                if (Directory.Exists(tempDigestFolderPath))
                {
                    Directory.Delete(tempDigestFolderPath, true);
                    Logger.Log(Logger.LogSeverity.Info, $"{nameof(OnlineMessageUpdater)} : Successfully clear {tempDigestFolderPath} folder!");
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Info, $"{nameof(OnlineMessageUpdater)} : Folder {tempDigestFolderPath} not exists to be clear!");
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"{nameof(OnlineMessageUpdater)} : Error while clearing temp folder!" + e);
                return false;
            }
        }


        /// <summary>
        /// Returns (update needed, new ETag). With no headers, or on any exception, the result is
        /// (true, ""). A changed ETag gives (true, eTag). A matching ETag gives (false, "") unless
        /// the local digest file is missing. A blank ETag leaves the decision to the file check.
        /// </summary>
        private async Task<Tuple<bool, string>> UpdateIfNecessaryAsync(string url, string fileName)
        {
            var isUpdateNecessary = false;
            var newEtagValue = string.Empty;
            try
            {
                string previousTag = GetLastEtag(fileName);
                var headers = await _networkAgent.GetHttpResponseHeadersAsync(new Uri(url));
                if (headers.Any())
                {
                    var eTag =  headers.FirstOrDefault(h => h.Key.Equals(ETAG, StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(eTag))
                    {
                        if (eTag.Equals(previousTag, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Log(Logger.LogSeverity.Info, $"{nameof(OnlineMessageUpdater)} : Online Subscription will not download because file not changed {url}");
                        }
                        else
                        {
                            Logger.Log(Logger.LogSeverity.Info, $"{nameof(OnlineMessageUpdater)} Etag changed.");
                            isUpdateNecessary = true;
                            newEtagValue = eTag;
                        }
                    }
                    // Checks the permanent digest folder rather than the temp folder, so an
                    // unchanged ETag still triggers a download when the local copy is gone; the
                    // new ETag stays empty in that case.
                    string path = Path.Combine(LocalMessageRespository.GetPathToDigestFiles(), fileName);

                    if (!File.Exists(path))
                    {
                        isUpdateNecessary = true;
                    }
                }
                else
                {
                    isUpdateNecessary = true;
                }
            }
            catch (Exception exception)
            {
                Logger.Log(exception, $"{nameof(OnlineMessageUpdater)} : Exception while checking if config update necessary for {url}");
                // When the check itself fails, the code downloads rather than risk keeping a stale
                // digest.
                isUpdateNecessary = true;
            }

            return new Tuple<bool, string>(isUpdateNecessary, newEtagValue);
        }

        /// <summary>
        /// Returns null when there is no configuration, and false when the temp folder cannot be
        /// made or the configuration lacks digests or a public key. It returns true otherwise, even
        /// if some digests failed.
        /// </summary>
        public async Task<bool?> UpdateAsync()
        {
            _config = await _configAgent.GetConfigurationAsync();
            if (_config is null)
            {
                Logger.Log(Logger.LogSeverity.Error, $"{nameof(OnlineMessageUpdater)}: No config file found!.");
                return null;
            }

            string tempDigestFolderPath = LocalMessageRespository.GetPathToTempDigestFiles();
            
            if (!Directory.Exists(tempDigestFolderPath))
            {

                Directory.CreateDirectory(tempDigestFolderPath);
            }
            // Checked again because CreateDirectory can finish without the folder being usable
            // here.
            if (!Directory.Exists(tempDigestFolderPath))
            {
                Logger.Log(Logger.LogSeverity.Error, $"{nameof(OnlineMessageUpdater)} : Temp folder : {tempDigestFolderPath} not exist.");
                return false;
            }
            if (_config.CloudConfiguration?.CmsDigests == null || string.IsNullOrEmpty(_config.CloudConfiguration?.MessagePublicKey))
            {
                Logger.Log(Logger.LogSeverity.Error, $"{nameof(OnlineMessageUpdater)}: Invalid config file.");
                return false;
            }

            foreach (var digest in _config.CloudConfiguration.CmsDigests)
            {

                // Each digest has its own try block, so one failed download is logged and the rest
                // are still processed.
                try
                {
                    await UpdateDigestAsync(digest, tempDigestFolderPath);
                }
                catch (Exception exception)
                {
                    Logger.Log(exception, $"{nameof(OnlineMessageUpdater)}: Exception thrown trying to download config file " + digest?.Name);
                }
            }

            // Runs only after the loop; the early returns above leave the temp folder in place.
            ClearTempFolder();
            return true;
        }



        private async Task UpdateDigestAsync(Digest digest, string tempDigestFolderPath)
        {
            MachineInformation systemInformation = await _machineInformationAgent.GetSystemInformationAsync();
            var isDownloaded = false;
            // For a digest name N with locale en-US and country US, this gives
            // "N?lang=en-US&geo=US&getall=true".
            var url = $"{digest.Name}?lang={systemInformation.Locale}&geo={systemInformation.CountryCode}&getall=true";
            // The name is a hash of the full URL, so each locale and country combination gets its
            // own file and its own stored ETag.
            var fileName = $"{SHA256Wrapper.GetSha256Hash(url)}.json";

            var result = await UpdateIfNecessaryAsync(url, fileName);
            if (!result.Item1)
            {
                return;
            }
            var tempDigestFilePath = Path.Combine(tempDigestFolderPath, fileName);
            var downloadString = await _networkAgent.GetHttpResponseAsStringAsync(new Uri(url));
            if (!string.IsNullOrEmpty(downloadString))
            {
                CmsMessageDigest cmsMessageDigest = Serialization<CmsMessageDigest>.FromJson(downloadString);
                // The content is written only when the payload token verifies against the issuer,
                // the audience and the configured public key; content that fails this check is
                // never saved.
                if (JwtHelper.IsJsonSigned(cmsMessageDigest.Payload.Metadata.Token,
                        cmsMessageDigest.Payload.Issuer, cmsMessageDigest.Payload.Audience,
                        _config.CloudConfiguration.MessagePublicKey))
                {
                    isDownloaded = true;
                    File.WriteAllText(tempDigestFilePath, downloadString);
                }
            }
            if (!isDownloaded)
            {
                Logger.Log(Logger.LogSeverity.Info, $"{nameof(OnlineMessageUpdater)} : Not able to download file: {fileName}");
                return;
            }
            var file = new FileInfo(tempDigestFilePath);
            // The file in the temp folder is handed to the local repository, which decides whether
            // it goes into the digest folder.
            if (!await _localMessageRepository.AddDigestFileAsync(file))
            {
                Logger.Log(Logger.LogSeverity.Info, $"{nameof(OnlineMessageUpdater)} : File: {fileName} not moved to digest folder.");
                return;
            }
            Logger.Log(Logger.LogSeverity.Info, $"{nameof(OnlineMessageUpdater)} : File: {fileName} successfully moved to digest folder.");
            // The ETag is saved only after the file is accepted, so a rejected file is fetched
            // again on the next run. An empty value, from a missing or unchanged ETag, is never
            // stored.
            if (!(string.IsNullOrEmpty(result.Item2)))
            {
                SetLastEtag(fileName, result.Item2);
            }
        }
    }
}
