/*
 * Serves messages from digest files on local disk and manages the folders that hold them and the
 * config. GetAllMessagesAsync reads the configuration to learn which digests are expected. It maps
 * each digest name plus the machine's locale and country to a hashed JSON file name, reads each
 * file from the digest folder, checks its signed token against the configured public key and
 * collects the messages inside. The add and remove methods copy or delete files in the message and
 * digest folders on background tasks. The static path helpers define where ConfigAgent and
 * ConfigurationUpdater read and write config.xml. Failures are logged and turned into false or
 * empty results rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GenericMessagingPlugin.Model;
using GenericMessagingPlugin.Services.Repositories.Config;
using GenericMessagingPlugin.Shared;
using GenericMessagingPlugin.Utilities;
using EvritraAppsApi.Utilities;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.VantageService.Utilities;

namespace GenericMessagingPlugin.Services.Repositories.Messages
{
    public class LocalMessageRespository : IMessageRespository
    {
        /// <summary>
        /// Created on first use; the constructor resolves its agents from the shared instance
        /// container, so it depends on what that container has registered at that moment.
        /// </summary>
        private static readonly Lazy<LocalMessageRespository> Instance = new Lazy<LocalMessageRespository>(() => new LocalMessageRespository());

        public static LocalMessageRespository GetInstance()
        {
            return Instance.Value;
        }

        private readonly IConfigAgent _configAgent;
        private readonly IMachineInformationAgent _machineInformationAgent;

        private LocalMessageRespository()
        {
            var instanceContainer = InstanceContainer.GetInstance();
            this._configAgent = instanceContainer.Resolve<IConfigAgent>();
            this._machineInformationAgent = instanceContainer.Resolve<IMachineInformationAgent>();
        }

        /// <summary>
        /// Example: a digest named N on a machine with locale en-US and country US is looked up as
        /// the SHA-256 hash of "N?lang=en-US&amp;geo=US&amp;getall=true" followed by ".json".
        /// Digests with blank names are skipped. Any exception, such as ConfigAgent failing to find
        /// config.xml, is logged and gives an empty list.
        /// </summary>
        public async Task<IEnumerable<Message>> GetAllMessagesAsync()
        {
            try
            {
                List<String> digestNameList = new List<String>();

                MessagingConfiguration config = await _configAgent.GetConfigurationAsync();
                MachineInformation machineInformation = await _machineInformationAgent.GetSystemInformationAsync();
                foreach (var digest in config.CloudConfiguration.CmsDigests)
                {
                    if (!string.IsNullOrWhiteSpace(digest?.Name))
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Digest Name added to Digest List" + digest.Name);
                        String digestName = EvritraAppsApi.Utilities.SHA256Wrapper.GetSha256Hash(digest.Name + "?lang=" + machineInformation.Locale + "&geo=" + machineInformation.CountryCode + "&getall=true");
                        digestNameList.Add(digestName + ".json");
                    }
                }
                return GetMessageCollection(digestNameList, config);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "LocalMessageRepository: exception trying to get the list of acceptable digest names");
            }

            return new List<Message>();
        }

        public async Task<Message> GetMessageAsync(Guid messageId)
        {
            // Messages whose Id is Guid.Empty never match, so asking for Guid.Empty always returns
            // null; an empty collection also gives null.
            return (await GetAllMessagesAsync())?.FirstOrDefault(msg => Guid.Empty != msg.Id && msg.Id == messageId);
        }

        /// <summary>
        /// Copies the file into the message folder, creating the folder if needed and overwriting a
        /// file of the same name. Example: newFileName "abc" writes abc.json, and an empty name
        /// keeps the source file's name. Returns false for a null or missing file or any copy
        /// error.
        /// </summary>
        public bool AddMessageFile(FileInfo file, string newFileName = "")
        {
            if (file == null || !file.Exists)
            {
                return false;
            }

            try
            {
                var pathToMessageFiles = new DirectoryInfo(GetPathToMessageFiles());
                if (!pathToMessageFiles.Exists)
                {
                    pathToMessageFiles.Create();
                }

                String strFileName;

                if (!String.IsNullOrEmpty(newFileName))
                {
                    strFileName = newFileName + ".json";
                }
                else
                {
                    strFileName = file.Name;
                }

                file.CopyTo(Path.Combine(pathToMessageFiles.FullName, strFileName), true);

                return true;

            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "Exception occurs while AddMessageFile. ErrMsg: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs the copy on a background task. A non-empty newFileName gets ".json" appended.
        /// </summary>
        public Task<bool> AddMessageFileAsync(FileInfo file, string newFileName = "")
        {
            return Task.Factory.StartNew(() =>
               {
                   try
                   {
                       // Missing input is turned into an exception so it follows the same
                       // log-and-return-false path as copy errors.
                       if (file == null || !file.Exists) { throw new ArgumentNullException("file is null or invalid"); }

                       var pathToMessageFiles = new DirectoryInfo(GetPathToMessageFiles());
                       if (!pathToMessageFiles.Exists)
                       {
                           pathToMessageFiles.Create();
                       }

                       string strFileName = String.Empty;

                       if (!String.IsNullOrEmpty(newFileName))
                       {
                           strFileName = newFileName + ".json";
                       }
                       else
                       {
                           strFileName = file.Name;
                       }

                       file.CopyTo(Path.Combine(pathToMessageFiles.FullName, strFileName), true);


                       return true;

                   }
                   catch (Exception ex)
                   {
                       Logger.Log(ex, "LocalMessageRepository: AddMessageFileAsync exception thrown trying to add " + file?.Name + " to the local repository");
                   }

                   return false;
               });
        }

        public Task<bool> RemoveMessageAsync(Guid messageId)
        {
            return Task.Factory.StartNew(() =>
            {
                return false;
            });
        }

        /// <summary>
        /// Copies the file into the digest folder under its own name, overwriting any earlier copy;
        /// ConfigurationUpdater uses this to install config.xml. Returns false, after logging, for
        /// a null or missing file or a copy error.
        /// </summary>
        public Task<bool> AddDigestFileAsync(FileInfo file)
        {

            return Task.Factory.StartNew(() =>
            {
                try
                {
                    if (file == null || !file.Exists) { throw new ArgumentNullException("file is null or invalid"); }

                    var pathToMessageFiles = new DirectoryInfo(GetPathToDigestFiles());
                    if (!pathToMessageFiles.Exists)
                    {
                        pathToMessageFiles.Create();
                    }

                    file.CopyTo(Path.Combine(pathToMessageFiles.FullName, file.Name), true);

                    return true;

                }
                catch (Exception ex)
                {
                    Logger.Log(ex, "LocalMessageRepository: AddDigestFileAsync exception thrown trying to add " + file?.Name + " to the local repository");
                }

                return false;
            });

        }

        /// <summary>
        /// Deletes "&lt;digestId&gt;.json" from the digest folder. Returns false if that file is
        /// absent or cannot be deleted.
        /// </summary>
        public Task<bool> RemoveDigestAsync(Guid digestId)
        {
            return Task.Factory.StartNew(() =>
            {
                var file = new FileInfo(Path.Combine(GetPathToDigestFiles(), digestId.ToString() + ".json"));

                try
                {
                    // An absent file goes through the catch so it is logged before false is
                    // returned.
                    if (file == null || !file.Exists) { throw new ArgumentNullException("file is null or invalid"); }

                    file.Delete();

                    return true;


                }
                catch (Exception ex)
                {
                    Logger.Log(ex, "LocalMessageRepository: AddDigestFileAsync exception thrown trying to remove " + file?.Name + " from the local repository");
                }

                return false;
            });

        }

        #region Implementation Details

        /// <summary>
        /// Wraps GetMessagesCollection so any exception it raises becomes an empty list; the list
        /// returned is always a new one and never null.
        /// </summary>
        private IEnumerable<Message> GetMessageCollection(List<string> digestNameList, MessagingConfiguration config)
        {
            List<Message> results = new List<Message>();

            try
            {
                var digestList = GetMessagesCollection(digestNameList, config);
                Logger.Log(Logger.LogSeverity.Information, $"DigestList count {digestList.Count()}");
                if (digestList == null || !digestList.Any())
                {
                    Logger.Log(Logger.LogSeverity.Information, "LocalMessageRepo: Unable to locate any digest files");
                }
                else
                {
                    results.AddRange(digestList);
                }

            }
            catch (Exception ex)
            {
                Logger.Log(ex, "LocalMessageRepo: error while processing local message files");
            }

            return results;

        }

        /// <summary>
        /// Returns nothing when no public key is configured, since no token could then be verified.
        /// Each digest file is read, and its token is checked against the issuer and audience from
        /// the digest and the public key from the config. Only a verified token is decoded into a
        /// payload whose messages are added. A missing, unreadable or unverified file is skipped
        /// without affecting the others.
        /// </summary>
        private static IEnumerable<Message> GetMessagesCollection(List<string> digestNameList, MessagingConfiguration config)
        {
            List<Message> messageCollection = new List<Message>();

            if (string.IsNullOrEmpty(config?.CloudConfiguration?.MessagePublicKey))
            {
                Logger.Log(Logger.LogSeverity.Verbose, "Skip GetMessagesCollection since MessagePublicKey is null or empty.");
                return messageCollection;
            }

            foreach (var digestName in digestNameList)
            {
                try
                {
                    // The path is joined with a backslash, so the digest folder and the hashed
                    // name from GetAllMessagesAsync must match exactly.
                    var cmsDigest = Evritra.VantageService.Utilities.SerializeUtil.Serialization<CmsMessageDigest>.FromJson(File.ReadAllText(GetPathToDigestFiles() + "\\" + digestName));
                    if (JwtHelper.IsJsonSigned(cmsDigest.Payload.Metadata.Token, cmsDigest.Payload.Issuer, cmsDigest.Payload.Audience, config.CloudConfiguration.MessagePublicKey))
                    {
                        var digestPayload = Evritra.VantageService.Utilities.SerializeUtil.Serialization<CmsDigestPayload>.FromJson(JwtHelper.Decode(cmsDigest.Payload.Metadata.Token));
                        // Only digests whose payload lists at least one message add anything; a
                        // null message array throws, and the digest is skipped through the catch.
                        if (digestPayload.Messages.Length > 0)
                            messageCollection.AddRange(digestPayload.Messages);
                    }  
            }
                catch (Exception ex)
                {
                    Logger.Log(ex, "LocalMessageRepo: Unable to get digest object from " + digestName);
                }
            }
            Logger.Log(Logger.LogSeverity.Information, string.Format($"Local message count: {messageCollection.Count}"));
            return messageCollection;
        }

        /// <summary>
        /// Deserializes one message JSON file; returns null after logging if reading or parsing
        /// fails.
        /// </summary>
        private static Message GetMessage(FileInfo file)
        {
            try
            {
                return Evritra.VantageService.Utilities.SerializeUtil.Serialization<Message>.FromJson(File.ReadAllText(file.FullName));
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "Exception while GetNewMessage(" + file.FullName + "). ErrMsg: " + ex.Message);
            }
            return null;
        }


        #region Extension
        /// <summary>
        /// Yields a list holding the single message from the file, or an empty list when the file
        /// cannot be read.
        /// </summary>
        private static IEnumerable<Message> GetMessageListFromFile(FileInfo file)
        {
            List<Message> messageCollection = new List<Message>();

            Message message = GetMessage(file);

            if (message != null)
            {
                messageCollection.Add(message);
            }
            else
            {
                Logger.Log(Logger.LogSeverity.Error, "LocalMessageRepo : Unable to get message object from message digest file as well.");
            }

            return messageCollection;
        }

        /// <summary>
        /// Public entry point for reading one standalone message file.
        /// </summary>
        public static IEnumerable<Message> GetLooseMessage(FileInfo file)
        {
            return GetMessageListFromFile(file);
        }

        #endregion

        /// <summary>
        /// The digest folder sits inside the message folder, and ConfigAgent reads config.xml from
        /// here.
        /// </summary>
        public static string GetPathToDigestFiles() => Path.Combine(GetPathToMessageFiles(), "Digest");
        /// <summary>
        /// A per-user location under local application data that ends in
        /// GenericMessagingPlugin\Msgs.
        /// </summary>
        public static string GetPathToMessageFiles() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Evritra\ImController\PluginData\", "GenericMessagingPlugin", "Msgs");

        /// <summary>
        /// Expands %temp% for the current process, then appends MessagingPlugin\temp.
        /// </summary>
        private static string GetPathToTemp()
        {
            return Path.Combine(Environment.ExpandEnvironmentVariables("%temp%\\MessagingPlugin\\"), "temp");
        }
        public static string GetPathToTempDigestFiles() => GetPathToTemp();
        /// <summary>
        /// The config download goes to a digest subfolder of the temp root, apart from temp digest
        /// files, which use the root itself.
        /// </summary>
        public static string GetPathToTempConfigFile() => Path.Combine(GetPathToTemp(), "digest");
        #endregion

    }
}
