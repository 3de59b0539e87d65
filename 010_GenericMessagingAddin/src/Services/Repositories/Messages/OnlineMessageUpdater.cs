/*
 * Refreshes the locally stored message digests listed in the messaging configuration. UpdateAsync
 * loads the configuration through the resolved IConfigAgent and passes each digest to
 * UpdateDigestAsync. That method builds a URL for the machine's locale and country and skips it
 * when the server's etag matches the one remembered for that URL. Otherwise it downloads the JSON,
 * accepts it only if its JWT validates against the configured public key, stages it in a temp
 * folder and hands it to the message repository. Etags are kept one per digest file in a
 * registry-backed container opened in the constructor, and the temp folder is deleted once all
 * digests are processed.
 */
using GenericMessagingAddin.Services.Network;
using GenericMessagingAddin.Services.Repositories.Config;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Utilities;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static EvritraAppsApi.Utilities.SHA256Wrapper;

namespace GenericMessagingAddin.Services.Repositories.Messages
{
    public class OnlineMessageUpdater
    {
        #region singleton
        private static readonly Lazy<OnlineMessageUpdater> Instance = new Lazy<OnlineMessageUpdater>(() => new OnlineMessageUpdater());
        #endregion
        private const string ETAG = "Etag";
        private readonly INetworkAgent _networkAgent;
        private readonly IMessageRespository _localMessageRepository;
        private readonly IConfigAgent _configAgent;
        private readonly IMachineInformationAgent _machineInformationAgent;

        /// <summary>
        /// Set by each UpdateAsync run and read by UpdateDigestAsync for the public key, so
        /// UpdateDigestAsync relies on UpdateAsync having set it first.
        /// </summary>
        private MessagingConfiguration _config;
        private RegistrySystem _regSystem;
        private IContainer _addinContainer;
        private IContainer _genericMessagingContainer;

        /// <summary>
        /// Dependencies are resolved from the shared InstanceContainer, so they must be registered
        /// before the first GetInstance call; the network agent is created directly.
        /// </summary>
        private OnlineMessageUpdater()
        {
            var instanceContainer = InstanceContainer.GetInstance();
            _configAgent = instanceContainer.Resolve<IConfigAgent>();
            _machineInformationAgent = instanceContainer.Resolve<IMachineInformationAgent>();
            _localMessageRepository = instanceContainer.Resolve<IMessageRespository>();
            _networkAgent = new NetworkAgent();
            LoadContainer();
        }

        #region Public Methods

        public static OnlineMessageUpdater GetInstance() => Instance.Value;

        /// <summary>
        /// Returns false when offline, when the temp folder is unavailable or when the
        /// configuration has no digest list. Returns null when the configuration comes back null,
        /// and true once the digest loop finishes, even if every digest failed.
        /// </summary>
        public async Task<bool?> UpdateAsync()
        {
            if (!_networkAgent.IsInternetConnected())
            {
                LogUtil.Logger.Info("Skip updating online message since network not connected");
                return false;
            }

            // Exceptions from loading the configuration are not caught here and propagate to the
            // caller.
            _config = await _configAgent.GetConfigurationAsync();

            if (_config == null)
            {
                LogUtil.Logger.Error($"{nameof(OnlineMessageUpdater)}: No config file found!.");
                return null;
            }

            var tempDigestFolderPath = LocalMessageRespository.GetPathToTempDigestFiles();

            if (!Directory.Exists(tempDigestFolderPath))
            {
                Directory.CreateDirectory(tempDigestFolderPath);
            }

            if (!Directory.Exists(tempDigestFolderPath))
            {
                LogUtil.Logger.Error($"{nameof(OnlineMessageUpdater)} : Temp folder : {tempDigestFolderPath} not exist.");
                return false;
            }

            if (_config.CloudConfiguration?.CmsDigests == null)
            {
                LogUtil.Logger.Error($"{nameof(OnlineMessageUpdater)}: Invalid config file.");
                return false;
            }

            // Each digest has its own try, so one failed download or validation doesn't stop the
            // rest; failures are only logged.
            foreach (var digest in _config.CloudConfiguration.CmsDigests)
            {
                try
                {
                    await UpdateDigestAsync(digest, tempDigestFolderPath);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"{nameof(OnlineMessageUpdater)}: Exception thrown trying to download config file {digest?.Name}. ErrMsg: {ex.Message}");
                }
            }

            // Deletes the whole staging folder, including files that were staged but not moved
            // into the digest folder.
            ClearTempFolder();
            
            return true;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Recursive delete; errors are logged and not rethrown.
        /// </summary>
        private static void ClearTempFolder()
        {
            try
            {
                var tempDigestFolderPath = LocalMessageRespository.GetPathToTempDigestFiles();

                if (Directory.Exists(tempDigestFolderPath))
                {
                    Directory.Delete(tempDigestFolderPath, true);
                    LogUtil.Logger.Info($"{nameof(OnlineMessageUpdater)} : Successfully clear {tempDigestFolderPath} folder!");
                }
                else
                {
                    LogUtil.Logger.Info($"{nameof(OnlineMessageUpdater)} : Folder {tempDigestFolderPath} not exists to be clear!");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"{nameof(OnlineMessageUpdater)} : Error while clearing temp folder!" + ex);
            }
        }

        /// <summary>
        /// Etags are stored per digest file under the name "&lt;hash&gt;.json-Etag". Returns empty
        /// when the value is absent and null when the container is missing or reading fails.
        /// Neither matches a non-blank server etag, so the digest is downloaded.
        /// </summary>
        private string GetLastEtag(string filename)
        {
            try
            {
                if (_genericMessagingContainer != null)
                {
                    var registryKey = filename + "-Etag";
                        return (_genericMessagingContainer.GetValue(registryKey))
                            ?.GetValueAsString()
                        ?? string.Empty;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while {nameof(OnlineMessageUpdater)}:GetLastEtag({filename}). ErrMsg: {e.Message}");
            }
            return null;
        }

        private void SetLastEtag(string filename, string eTagValue)
        {
            try
            {
                var registryKey = filename + "-Etag";
                if (_genericMessagingContainer != null)
                {
                    _genericMessagingContainer.SetValue(registryKey, eTagValue);
                    LogUtil.Logger.Info($"{nameof(OnlineMessageUpdater)} : Successfully set eTag value for {registryKey}.");
                }
                else
                {
                    LogUtil.Logger.Info($"{nameof(OnlineMessageUpdater)} : genericMessagingContainer is null so can't set eTag value for {registryKey}.");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while SetLastEtag({filename}, {eTagValue}). ErrMsg: {e.Message}");
            }
        }

        /// <summary>
        /// Opens the messaging container. If it is absent, creates a "GenericMessagingAddin"
        /// sub-container with no values under the add-in key and reloads. Unlike
        /// ConfigurationUpdater it creates only that one level, so a missing add-in key leaves the
        /// container null and etags unsaved.
        /// </summary>
        private void LoadContainer()
        {
            try
            {
                _regSystem = new RegistrySystem();
                _genericMessagingContainer = _regSystem.LoadContainer(Constants.MessagingRegistryKey);

                if (_genericMessagingContainer == null)
                {
                    IDictionary<string, string> subcontainers = new Dictionary<string, string>();
                    _addinContainer = _regSystem.LoadContainer(Constants.AddinRegistryKey);
                    _addinContainer?.CreateSubContainer("GenericMessagingAddin", subcontainers);
                    _genericMessagingContainer = _regSystem.LoadContainer(Constants.MessagingRegistryKey);

                    if (_genericMessagingContainer == null)
                    {
                        LogUtil.Logger.Info($"{nameof(OnlineMessageUpdater)} : _genericMessagingContainer is null ");
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Exception while {nameof(OnlineMessageUpdater)}:LoadContainer. ErrMsg: {e.Message}");
            }
        }

        /// <summary>
        /// Yields (update needed, new etag). Here failures lean toward downloading: an empty header
        /// set or any exception forces an update. Otherwise a differing non-blank etag, compared
        /// ignoring case, sets the flag and is returned. A missing local file forces the update
        /// even when the etag matched, and in that case no new etag is returned.
        /// </summary>
        private async Task<Tuple<bool, string>> UpdateIfNecessaryAsync(string url, string fileName)
        {
            bool isUpdateNecessary = false;
            string newEtagValue = string.Empty;

            try
            {
                var previousTag = GetLastEtag(fileName);
                var headers = await _networkAgent.GetHttpResponseHeadersAsync(new Uri(url));
                if (headers.Any())
                {
                    string eTag = headers.FirstOrDefault(h => h.Key.Equals("etag", StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(eTag))
                    {
                        if (eTag.Equals(previousTag, StringComparison.OrdinalIgnoreCase))
                        {
                            LogUtil.Logger.Info($"{nameof(OnlineMessageUpdater)} : Online Subscription will not download because file not changed {Path.Combine("https://downloads.example/enm/sift/msgs/", fileName)}");
                        }
                        else
                        {
                            LogUtil.Logger.Info($"{nameof(OnlineMessageUpdater)} Etag changed.");
                            isUpdateNecessary = true;
                            newEtagValue = eTag;
                        }
                    }

                    if (!File.Exists(Path.Combine(LocalMessageRespository.GetPathToDigestFiles(), fileName)))
                    {
                        isUpdateNecessary = true;
                    }
                   
                }
                else
                {
                    isUpdateNecessary = true;
                }
            }
            catch (Exception ex)
            {
                isUpdateNecessary = true;
                LogUtil.Logger.Error($"{nameof(OnlineMessageUpdater)} : Exception while checking if config update necessary for {fileName}. ErrMsg:" + ex.Message);
            }

            return new Tuple<bool, string>(isUpdateNecessary, newEtagValue);
        }

        /// <summary>
        /// Example: a digest named U with locale L and country C is fetched as
        /// U?lang=L&amp;geo=C&amp;getall=true. The SHA-256 of that whole URL plus ".json" names
        /// both the local file and its etag value, so each locale and country pair is tracked
        /// separately.
        /// </summary>
        private async Task UpdateDigestAsync(Digest digest, string tempDigestFolderPath)
        {
            var isDownloaded = false;

            var machineInfo = _machineInformationAgent.GetSystemInformation();
            var url = $"{digest.Name}?lang={machineInfo.Locale}&geo={machineInfo.CountryCode}&getall=true";
            var fileName = GetSha256Hash(url) + ".json";
            var result = await UpdateIfNecessaryAsync(url,fileName);

            if (!result.Item1)
            {
                return;
            }

            var tempDigestFilePath = Path.Combine(tempDigestFolderPath, fileName);

            // The body is fetched with a separate request from the header check above.
            var digestText = await _networkAgent.GetHttpResponseAsStringAsync(new Uri(url));
            if (!string.IsNullOrEmpty(digestText))
            {
                var cmsDigest = SerializeUtil.Serialization<Model.CmsMessageDigest>.FromJson(digestText);
                // The file is staged only when the payload's metadata token validates for its
                // issuer and audience against the configuration's MessagePublicKey. Otherwise
                // nothing is written and the method returns early.
                if (JwtHelper.IsJsonSigned(cmsDigest.Payload.Metadata.Token, cmsDigest.Payload.Issuer, cmsDigest.Payload.Audience, _config.CloudConfiguration.MessagePublicKey))
                {
                    isDownloaded = true;
                    File.WriteAllText(tempDigestFilePath, digestText);
                }
            }

            if (!isDownloaded)
            {
                LogUtil.Logger.Info($"{nameof(OnlineMessageUpdater)} : Not able to download file: {fileName}");
                return;
            }

            var file = new FileInfo(tempDigestFilePath);

            if (!await _localMessageRepository.AddDigestFileAsync(file))
            {
                LogUtil.Logger.Info($"{nameof(OnlineMessageUpdater)} : File: {fileName} not moved to digest folder.");
                return;
            }

            LogUtil.Logger.Info($"{nameof(OnlineMessageUpdater)} : File: {fileName} successfully moved to digest folder.");

            // The etag is saved only after the repository accepts the file, so a rejected or
            // failed file is fetched again next run. An empty etag, from a forced download, is not
            // stored.
            if (!string.IsNullOrEmpty(result.Item2))
            {
                SetLastEtag(fileName, result.Item2);
            }
        }
        #endregion
    }
}
