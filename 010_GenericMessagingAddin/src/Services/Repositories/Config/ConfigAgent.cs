/*
 * Loads the messaging configuration from a signed config.xml in the digest folder and caches it in
 * a static field, which later callers then receive. GetConfigurationAsync lets one caller in at a
 * time through a semaphore. When the file is absent it asks ConfigurationUpdater to download it.
 * It accepts the document only if it is signed and parses as XML. A failed load leaves the cache
 * empty and throws, so the next call tries again.
 */
using GenericMessagingAddin.Services.Repositories.Messages;
using GenericMessagingAddin.Shared;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace GenericMessagingAddin.Services.Repositories.Config
{
    public class ConfigAgent : IConfigAgent
    {
        #region singleton
        private static readonly Lazy<ConfigAgent> Instance = new Lazy<ConfigAgent>(() => new ConfigAgent());
        #endregion

        #region member variable
        /// <summary>
        /// Static cache. Once set, it is returned without re-reading disk, so a newer file written
        /// by ConfigurationUpdater is not picked up here.
        /// </summary>
        private static MessagingConfiguration _config;

        private readonly IXmlValidator _xmlValidator;
        /// <summary>
        /// Single-slot gate, so concurrent first calls don't all load or download the file at once.
        /// </summary>
        private readonly SemaphoreSlim _getConfigSemaphore = new SemaphoreSlim(1);
        #endregion

        #region ctor
        private ConfigAgent()
        {
            _xmlValidator = new XmlValidator();
        }

        #endregion
        #region public method



        public static ConfigAgent GetInstance() => Instance.Value;
        public static string GetPathToConfigFile()
        {
            // This is the same path ConfigurationUpdater checks when deciding whether a download
            // is forced.
            return Path.Combine(LocalMessageRespository.GetPathToDigestFiles(), "config.xml");
        }

        public async Task<MessagingConfiguration> GetConfigurationAsync()
        {
            try
            {
                await _getConfigSemaphore.WaitAsync();
                if (_config == null)
                {
                    var configFileLocation = GetPathToConfigFile();
                    LogUtil.Logger.Info($"Config File Location " + configFileLocation);
                    if (!File.Exists(configFileLocation))
                    {
                        LogUtil.Logger.Info($"To call Update Async method");
                        // This runs while holding this class's semaphore, but ConfigurationUpdater
                        // waits on its own, separate one. The bool? result is ignored; whether the
                        // file now exists is checked again below.
                        await ConfigurationUpdater.GetInstance().UpdateAsync();
                    }

                    if (File.Exists(configFileLocation))
                    {
                        LogUtil.Logger.Info($"Config File exists");
                        // Whitespace is preserved so the content the signature check sees matches
                        // the file on disk exactly.
                        var xDoc = new XmlDocument { PreserveWhitespace = true };
                        xDoc.Load(configFileLocation);
                        LogUtil.Logger.Info($"Value of IS Security Disabled {false}");
                        LogUtil.Logger.Info($"Is XML Signed {_xmlValidator.IsXmlSigned(xDoc)}");
                        if (_xmlValidator.IsXmlSigned(xDoc) && !string.IsNullOrEmpty(xDoc.OuterXml) && _xmlValidator.TryParseXml(xDoc.OuterXml))
                        { 
                            _config = Serializer.Deserialize<MessagingConfiguration>(xDoc.OuterXml);
                        }
                    }
                }

                // Null here covers a file still missing after the update attempt and a file that
                // failed the signature or parse check. Nothing is cached, so the next call
                // retries.
                if (_config == null)
                {
                    LogUtil.Logger.Fatal("Unable to locate valid config file on disk");
                    throw new FileNotFoundException("Unable to get config file");
                }

                return _config;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _getConfigSemaphore.Release();
            }
        }
        #endregion
    }
}
