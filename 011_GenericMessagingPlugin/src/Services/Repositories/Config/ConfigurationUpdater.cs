/*
 * Keeps the signed messaging config.xml in the digest folder current by comparing the server's
 * ETag with the last one stored in a container from the registry system. UpdateAsync runs under a
 * semaphore. It decides whether an update is needed, downloads the file to a temp folder, checks
 * that the file parses and carries a trusted signature, copies it into the digest folder through
 * the local message repository, and only then stores the new ETag. Because the ETag is saved last,
 * any failed step leaves the old value in place and the next call tries again. ConfigAgent calls
 * it when config.xml is absent.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GenericMessagingPlugin.Services.Network;
using GenericMessagingPlugin.Services.Repositories.Messages;
using GenericMessagingPlugin.Shared;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;

namespace GenericMessagingPlugin.Services.Repositories.Config
{
    public class ConfigurationUpdater
    {
        /// <summary>
        /// Name of the container value that holds the last applied ETag.
        /// </summary>
        private const string ETAG = "ConfigEtag";

        private const string SignedConfigUri = "https://filedownload.vendor.example/enm/sift/msgs/config-3.2.xml";

        private static readonly Lazy<ConfigurationUpdater> Instance = new Lazy<ConfigurationUpdater>(() => new ConfigurationUpdater());

        /// <summary>
        /// Allows one update at a time; a second caller waits and then runs the ETag check again.
        /// </summary>
        private readonly SemaphoreSlim _updateSemaphore = new SemaphoreSlim(1);
        private readonly IMessageRespository _localMessageRepository;
        private readonly INetworkAgent _networkAgent;
        private readonly ITextFileReader _fileReader;
        private readonly IContainerSystem _regSystem;
        private IContainer _pluginContainer;
        private IContainer _genericMessagingContainer;

        private ConfigurationUpdater()
        {
            // Resolves to the temp root plus a digest subfolder; the downloaded file is config.xml
            // inside it.
            this.TempDirectory = LocalMessageRespository.GetPathToTempConfigFile();
            _localMessageRepository = LocalMessageRespository.GetInstance();
            _regSystem = new RegistrySystem();
            _networkAgent = new NetworkAgent();
            _fileReader = new TextFileReader();
            // LoadContainer rethrows its exceptions, so a failure here escapes the Lazy factory,
            // and the default Lazy mode caches that exception for later GetInstance calls.
            LoadContainer();
        }

        public static ConfigurationUpdater GetInstance()
        {
            return Instance.Value;
        }

        private string TempDirectory { get; set; }
        
        private string TempConfigFileLocation
        {
            get
            {
                return Path.Combine(this.TempDirectory, "config.xml");
            }
        }


        /// <summary>
        /// Loads the messaging container, creating it as a GenericMessagingPlugin subcontainer of
        /// the plugin container when it is absent. Returns false if it still cannot be loaded, and
        /// in that case ETags are neither read nor stored.
        /// </summary>
        private bool LoadContainer()
        {
            try
            {
                _genericMessagingContainer = _regSystem.LoadContainer(Constants.MessagingRegistryKey);
                if (_genericMessagingContainer == null)
                {
                    var subStoreProperties = new System.Collections.Generic.Dictionary<String, String>();
                   
                    _pluginContainer = _regSystem.LoadContainer(Constants.PluginRegistryKey);
                    _pluginContainer?.CreateSubContainer("GenericMessagingPlugin", subStoreProperties);

                    _genericMessagingContainer = _regSystem.LoadContainer(Constants.MessagingRegistryKey);
                    if (_genericMessagingContainer == null)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "ConfigurationUpdater : ");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "Exception while LoadContainer. ErrMsg: " + ex.Message);
                throw ex;
            }
        }

        private void SetLastEtag(string eTagValue)
        {
            if (_genericMessagingContainer != null)
            {
                _genericMessagingContainer.SetValue(ETAG, eTagValue);
                Logger.Log(Logger.LogSeverity.Information, "ConfigurationUpdater : Successfully set eTag value.");
                return;
            }

            Logger.Log(Logger.LogSeverity.Information, "ConfigurationUpdater : genericMessagingContainer is null so can't set eTag value for ConfigEtag.");
        }

        private string GetLastEtag()
        {
            // Null means there is no container and empty means there is no stored value; neither
            // equals a non-blank header, so an update is then always needed.
            return _genericMessagingContainer != null ?
                _genericMessagingContainer.GetValue(ETAG)?.GetValueAsString() ?? string.Empty :
                null;
        }

        /// <summary>
        /// Returns whether a download is needed and the ETag to store afterwards. Example: stored
        /// "abc" with header "abc" gives (false, ""), or (true, "") if the local config.xml is
        /// missing; header "def" gives (true, "def"). A missing or blank ETag header needs an
        /// update only when config.xml is missing. Any exception, including a failed header
        /// request, gives (false, "").
        /// </summary>
        private async Task<Tuple<bool, string>> UpdateIfNecessaryAsync()
        {
            var isUpdateNecessary = false;
            string newEtagValue = string.Empty;
            try
            {
                var previousTag = GetLastEtag();
                var headers = await _networkAgent.GetHttpResponseHeadersAsync(new Uri(SignedConfigUri));
                // Header names are matched case-insensitively, and only the first value of the
                // first matching header is used.
                var etagHeaders = headers.FirstOrDefault(h => h.Key.Equals("etag", StringComparison.OrdinalIgnoreCase)).Value;
                var newEtag = etagHeaders?.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(newEtag))
                {
                    if (newEtag.Equals(previousTag, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Log(Logger.LogSeverity.Information,
                            "ConfigurationUpdater : Online Subscription will not download because file not changed " +
                            SignedConfigUri);
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Information, "ConfigurationUpdater Etag changed.");
                        isUpdateNecessary = true;
                        newEtagValue = newEtag;
                    }
                }

                // This is the same path as ConfigAgent.GetPathToConfigFile; a missing local file
                // forces a download even when the ETag is unchanged.
                if (!_fileReader.Exists(Path.Combine(LocalMessageRespository.GetPathToDigestFiles(), @"config.xml")))
                    isUpdateNecessary = true;

            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "ConfigurationUpdater : Error while checking if config update necessary!" + ex);
                isUpdateNecessary = false;
            }

            return new Tuple<bool, string>(isUpdateNecessary, newEtagValue);
        }

        /// <summary>
        /// Creates the temp folder if needed; returns false both when the agent reports failure and
        /// when it throws.
        /// </summary>
        private async Task<bool> DownloadFileToTempFolderAsync(string downloadUri)
        {
            var isDownloaded = false;
            try
            {
                if (!Directory.Exists(this.TempDirectory))
                {
                    Directory.CreateDirectory(this.TempDirectory);
                }
                using (var tokenSource = new CancellationTokenSource())
                {
                    // The token source is never cancelled, so the download runs until the network
                    // agent finishes or fails.
                    isDownloaded = await _networkAgent.DownloadToFileAsync(new Uri(downloadUri), this.TempConfigFileLocation, tokenSource.Token);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Warning, "ConfigurationUpdater : Downlad file failed!" + e);
            }

            return isDownloaded;
        }

        private bool IsValidFileXml(string path)
        {
            return XMLValidator.TryParseXml(_fileReader.ReadAllText(path));
        }

        /// <summary>
        /// Returns true when a new config.xml was installed, false when no update was needed or any
        /// step failed, and null when an unexpected exception escaped.
        /// </summary>
        public async Task<bool?> UpdateAsync()
        {
            try
            {
                await _updateSemaphore.WaitAsync();
                var result = await UpdateIfNecessaryAsync();
                if (!result.Item1)
                {
                    return false;
                }

                if (!await DownloadFileToTempFolderAsync(SignedConfigUri))
                {
                    Logger.Log(Logger.LogSeverity.Information, "ConfigurationUpdater : File downloading to temp folder is unsuccessful.");
                    return false;
                }

                Logger.Log(Logger.LogSeverity.Information, "ConfigurationUpdater : File Successfully downloaded to temp folder");
                // The checks run on the temp copy, so a download that does not parse or is not
                // signed never replaces the config in the digest folder.
                if (!IsValidFileXml(this.TempConfigFileLocation))
                {
                    Logger.Log(Logger.LogSeverity.Information, "ConfigurationUpdater : Invalid xml in config file.");
                    return false;
                }
                if (!XMLValidator.IsXmlSigned(this.TempConfigFileLocation))
                {
                    Logger.Log(Logger.LogSeverity.Information, "ConfigurationUpdater : Unauthorize xml as not find signature.");
                    return false;
                }

                var file = new FileInfo(TempConfigFileLocation);
                // Copies the file under its own name, so the temp config.xml lands exactly where
                // ConfigAgent reads it and overwrites any earlier copy.
                if (!await _localMessageRepository.AddDigestFileAsync(file))
                {
                    Logger.Log(Logger.LogSeverity.Information, "ConfigurationUpdater : Config not moved to digest folder.");
                    return false;
                }

                Logger.Log(Logger.LogSeverity.Information, "ConfigurationUpdater : Successfully moved config to digest folder.");
                // Empty when the update was forced only by a missing local file; in that case the
                // stored ETag is left as it was.
                if (!string.IsNullOrEmpty(result.Item2))
                {
                    SetLastEtag(result.Item2);
                }


                return true;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Warning, "ConfigurationUpdater : Error while updating config files." + e);
                return null;
            }
            finally
            {
                _updateSemaphore.Release();
            }
        }

    }
}
