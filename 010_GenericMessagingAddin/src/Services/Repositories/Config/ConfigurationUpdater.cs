/*
 * Downloads config.xml from a fixed URL, checks that it is well-formed and signed, and installs it
 * into the digest folder. The server's etag is remembered in a registry-backed container so an
 * unchanged file is not fetched again. UpdateAsync runs the steps under a semaphore: network
 * check, etag comparison in UpdateIfNecessaryAsync, download to a temp folder, parse and signature
 * checks, hand-off to the message repository, then storing the new etag. The container is opened,
 * creating its key path if needed, once in the constructor. If that fails, updates still run but
 * no etag is stored, so every run downloads.
 */
using GenericMessagingAddin.Services.Network;
using GenericMessagingAddin.Services.Repositories.Messages;
using GenericMessagingAddin.Shared;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Repositories.Config
{
    public class ConfigurationUpdater
    {
        #region singleton

        private static readonly Lazy<ConfigurationUpdater> Instance = new Lazy<ConfigurationUpdater>(() =>new ConfigurationUpdater());
        #endregion
        #region member variable

        /// <summary>
        /// Registry value name that holds the etag of the last installed config.
        /// </summary>
        private const string ETAG = "ConfigEtag";
        private const string ConfigFileDownloadUrl = "https://downloads.example/enm/sift/msgs/config-3.3.xml";
        private readonly IMessageRespository _localMessageRepository;
        private readonly INetworkAgent _networkAgent;
        private readonly ITextFileReader _fileReader;
        private readonly IContainerSystem _regSystem;
        private readonly IXmlValidator _xmlValidator;
        /// <summary>
        /// Lets only one update run at a time; it is released in the finally block on every path.
        /// </summary>
        private readonly SemaphoreSlim _updateSemaphore = new SemaphoreSlim(1);
        private IContainer _genericMessagingContainer;
        #endregion
        #region ctor

        private ConfigurationUpdater()
        {
            // The temp folder path is resolved once; DownloadFileToTempFolderAsync creates the
            // folder itself on demand.
            TempDirectory = LocalMessageRespository.GetPathToTempConfigFile();
            _localMessageRepository = LocalMessageRespository.GetInstance();
            _regSystem = new RegistrySystem();
            _networkAgent = new NetworkAgent();
            _fileReader = new TextFileReader();
            _xmlValidator = new XmlValidator();
            LoadContainer();
        }

        #endregion
        #region private method

        private string TempDirectory { get; set; }
        private string TempConfigFileLocation => Path.Combine(TempDirectory, "config.xml");

        #endregion
        #region public method

        public static ConfigurationUpdater GetInstance() => Instance.Value;

        /// <summary>
        /// Returns true when a new file was installed. Returns false when the run is skipped or the
        /// file rejected: no network, unchanged etag, failed download, bad XML, missing signature
        /// or failed move. Returns null only when an exception reaches the catch.
        /// </summary>
        public async Task<bool?> UpdateAsync()
        {
            try
            {
                await _updateSemaphore.WaitAsync();
                if (!_networkAgent.IsInternetConnected())
                {
                    LogUtil.Logger.Info("Skip updating config.xml since network not connected");
                    return false;
                }

                var result = await UpdateIfNecessaryAsync();

                // False here also covers the normal case of an unchanged etag with config.xml
                // already present.
                if (!result.Item1)
                {
                    return false;

                }

                if (!await DownloadFileToTempFolderAsync(ConfigFileDownloadUrl))
                {
                    LogUtil.Logger.Info($"{nameof(ConfigurationUpdater)} : File downloading to temp folder is unsuccessful.");
                    return false;
                }

                LogUtil.Logger.Info($"{nameof(ConfigurationUpdater)} : File Successfully downloaded to temp folder");

                if (!IsValidFileXml(TempConfigFileLocation))
                {
                    LogUtil.Logger.Info($"{nameof(ConfigurationUpdater)} : Invalid xml in config file.");
                    return false;
                }

                // The signature is checked on the temp file before installation, so an unsigned
                // download is never handed to the repository.
                if (!_xmlValidator.IsXmlSigned(TempConfigFileLocation))
                {
                    LogUtil.Logger.Info($"{nameof(ConfigurationUpdater)} : Unauthorize xml as not find signature.");
                    return false;
                }


                var file = new FileInfo(TempConfigFileLocation);

                if (!await _localMessageRepository.AddDigestFileAsync(file))
                {
                    LogUtil.Logger.Info($"{nameof(ConfigurationUpdater)} : Config not moved to digest folder.");
                    return false;
                }

                LogUtil.Logger.Info($"{nameof(ConfigurationUpdater)} : Successfully moved config to digest folder.");
                // The etag is saved only after a successful install, so a failed run keeps the old
                // etag and the next run retries. It is empty when the download was forced only
                // because config.xml was missing, and then nothing is stored.
                if (!string.IsNullOrEmpty(result.Item2))
                {
                    SetLastEtag(result.Item2);
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"{nameof(ConfigurationUpdater)} : Error while updating config files. . ErrMsg:" + ex.Message);
            }
            finally
            {
                _updateSemaphore.Release();
            }
            // Reached only through the catch, since every path in the try returns.
            return null;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Opens the messaging container, creating each missing segment of its key path in turn.
        /// For a key A\B\C it loads A, then for A\B and then A\B\C it creates the last segment
        /// under the current container if it doesn't exist and reloads it. Any exception is logged
        /// as a warning and leaves the container null.
        /// </summary>
        private void LoadContainer()
        {
            try
            {
                _genericMessagingContainer = _regSystem.LoadContainer(Constants.MessagingRegistryKey);

                if (_genericMessagingContainer == null)
                {
                    var registryPath = Constants.MessagingRegistryKey.Split('\\');
                    if (!registryPath.Any())
                    {
                        LogUtil.Logger.Warn($"Wrong MessagingRegistryKey");
                        return;
                    }
                    var container= _regSystem.LoadContainer(registryPath[0]);
                    var registryPathKey = registryPath[0];
                    for (var i = 1; i < registryPath.Count(); i++)
                    {
                        registryPathKey = registryPathKey + @"\" + registryPath[i];

                        if (_regSystem.LoadContainer(registryPathKey) == null)
                        {
                            container.CreateSubContainer(registryPath[i]);
                        }
                        container = _regSystem.LoadContainer(registryPathKey);
                    }
                   
                    // Reloaded by the full key. If this is still null, etags won't be saved.
                    _genericMessagingContainer = _regSystem.LoadContainer(Constants.MessagingRegistryKey);

                    if (_genericMessagingContainer == null)
                    {
                        LogUtil.Logger.Info($"{nameof(ConfigurationUpdater)} : _genericMessagingContainer is null ");
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Exception while LoadContainer. ErrMsg: {e.Message}");
            }
        }

        /// <summary>
        /// Errors are logged, never thrown, so a registry failure doesn't turn a finished install
        /// into an error result.
        /// </summary>
        private void SetLastEtag(string eTagValue)
        {
            try
            {
                if (_genericMessagingContainer != null)
                {
                    _genericMessagingContainer.SetValue(ETAG, eTagValue);
                    LogUtil.Logger.Info($"{nameof(ConfigurationUpdater)} : Successfully set eTag value.");
                }
                else
                {
                    LogUtil.Logger.Info($"{nameof(ConfigurationUpdater)} : genericMessagingContainer is null so can't set eTag value for ConfigEtag.");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while SetLastEtag({eTagValue}). ErrMsg: {e.Message}");
            }
        }

        /// <summary>
        /// Returns the stored etag, an empty string when the container exists but has no value, or
        /// null when the container is missing or reading fails. Neither empty nor null matches a
        /// non-blank server etag, so either one leads to a download.
        /// </summary>
        private string GetLastEtag()
        {
            try
            {
                if (_genericMessagingContainer != null)
                {
                    return (_genericMessagingContainer.GetValue(ETAG))
                        ?.GetValueAsString()
                        ?? string.Empty;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while GetLastEtag. ErrMsg: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Yields (update needed, new etag). A non-blank server etag that differs from the stored
        /// one sets the flag and is returned; the comparison ignores case, so "abc" and "ABC"
        /// match. A missing or blank server etag leaves the flag alone, and a missing local
        /// config.xml sets it regardless. Any exception, including a failed header request, yields
        /// (false, empty), so nothing is downloaded that run even if the file is missing.
        /// </summary>
        private async Task<Tuple<bool, string>> UpdateIfNecessaryAsync()
        {
            bool isUpdateNecessary = false;
            string newEtagValue = string.Empty;

            try
            {
                var previousTag = GetLastEtag();
                
                var headers = await _networkAgent.GetHttpResponseHeadersAsync(new Uri(ConfigFileDownloadUrl));
                // Header names are matched ignoring case; ?. turns a null header value into a null
                // etag.
                string eTag = headers.FirstOrDefault(h => h.Key.Equals("etag", StringComparison.OrdinalIgnoreCase)).Value?.FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(eTag))
                {
                    if (eTag.Equals(previousTag, StringComparison.OrdinalIgnoreCase))
                    {
                        LogUtil.Logger.Info($"{nameof(ConfigurationUpdater)} : Online Subscription will not download because file not changed {ConfigFileDownloadUrl}");
                    }
                    else
                    {
                        LogUtil.Logger.Info($"{nameof(ConfigurationUpdater)} Etag changed.");
                        isUpdateNecessary = true;
                        newEtagValue = eTag;
                    }
                }

                if (!_fileReader.Exists(Path.Combine(LocalMessageRespository.GetPathToDigestFiles(), "config.xml")))
                {
                    isUpdateNecessary = true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"{nameof(ConfigurationUpdater)} : Error while checking if config update necessary!. ErrMsg:" + ex.Message);
                isUpdateNecessary = false;
            }

            return new Tuple<bool, string>(isUpdateNecessary, newEtagValue);
        }

        /// <summary>
        /// Returns false on any exception, including failure to create the temp folder. Every run
        /// downloads to the same fixed temp config.xml path.
        /// </summary>
        private async Task<bool> DownloadFileToTempFolderAsync(string downloadUri)
        {
            var isDownloaded = false;

            var uri = new Uri(downloadUri);

            try
            {
                if (!Directory.Exists(TempDirectory))
                {
                    Directory.CreateDirectory(TempDirectory);
                }


                // The token source is never cancelled, so the download runs until the network
                // agent finishes or fails.
                using (var cancelTokenSource = new CancellationTokenSource())
                {

                    isDownloaded = await _networkAgent.DownloadToFileAsync(uri, TempConfigFileLocation, cancelTokenSource.Token);
                }

            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"{nameof(ConfigurationUpdater)} : Download file failed!. ErrMsg:" + e.Message);
            }

            return isDownloaded;
        }

        /// <summary>
        /// Reads the whole file and reports only whether it parses as XML. An exception from the
        /// reader is not caught here and reaches UpdateAsync's catch, which returns null.
        /// </summary>
        private bool IsValidFileXml(string path)
        {
            var digestText = _fileReader.ReadAllText(path);

            return _xmlValidator.TryParseXml(digestText);
        }
        #endregion
    }
}
