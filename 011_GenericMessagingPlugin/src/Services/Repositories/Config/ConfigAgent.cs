/*
 * Provides the messaging configuration as a process-wide singleton. It loads the configuration
 * once from the signed config.xml in the digest folder and caches it in a static field. Calls are
 * serialized by a semaphore. When the file is missing, it asks ConfigurationUpdater to download it
 * while still holding that semaphore, so the updater's own lock is always taken second. Only a
 * document that is signed, parses and deserializes is cached; otherwise every call tries again and
 * throws FileNotFoundException.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using GenericMessagingPlugin.Services.Repositories.Messages;
using GenericMessagingPlugin.Shared;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;

namespace GenericMessagingPlugin.Services.Repositories.Config
{
    public class ConfigAgent : IConfigAgent
    {
        /// <summary>
        /// Shared by all callers and never cleared, so once it is set, later changes to config.xml
        /// on disk are not seen by this process.
        /// </summary>
        private static MessagingConfiguration _config;

        private static readonly Lazy<ConfigAgent> Instance = new Lazy<ConfigAgent>(() => new ConfigAgent());

        private readonly SemaphoreSlim _getConfigSemaphore = new SemaphoreSlim(1);

        private ConfigAgent()
        {

        }

        public static ConfigAgent GetInstance()
        {
            return Instance.Value;
        }

        public async Task<MessagingConfiguration> GetConfigurationAsync()
        {
            try
            {
                await _getConfigSemaphore.WaitAsync();
                if (_config == null)
                {
                    string configFileLocation = GetPathToConfigFile();

                    Logger.Log(Logger.LogSeverity.Information, "Config File Location " + configFileLocation);
                    if (!File.Exists(configFileLocation))
                    {
                        Logger.Log(Logger.LogSeverity.Information, "To call Update Async method");
                        // The updater may return without writing the file (no change, a failed
                        // download or a failed check), so the second File.Exists below decides
                        // what happens next.
                        await ConfigurationUpdater.GetInstance().UpdateAsync();
                    }

                    if (File.Exists(configFileLocation))
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Config File exists");
                        // Whitespace is kept so the signature is checked against the document as
                        // it was stored.
                        var xmlDocument = new XmlDocument { PreserveWhitespace = true };
                        xmlDocument.Load(configFileLocation);
                        Logger.Log(Logger.LogSeverity.Information, string.Format("Value of IS Security Disabled {0}", false));
                        Logger.Log(Logger.LogSeverity.Information, string.Format("Is XML Signed {0}", XMLValidator.IsXmlSigned(xmlDocument)));

                        if (XMLValidator.IsXmlSigned(xmlDocument) && !string.IsNullOrEmpty(xmlDocument.OuterXml) && XMLValidator.TryParseXml(xmlDocument.OuterXml))
                        {
                            _config = Serializer.Deserialize<MessagingConfiguration>(xmlDocument.OuterXml);
                        }

                    }
                }

                // Reached both when loading failed and when the file never appeared, so callers
                // get FileNotFoundException rather than null.
                if (_config == null)
                {
                    Logger.Log(Logger.LogSeverity.Error, "Unable to locate valid config file on disk");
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

        public static string GetPathToConfigFile()
        {
            return Path.Combine(LocalMessageRespository.GetPathToDigestFiles(), "config.xml");
        }
    }
}
