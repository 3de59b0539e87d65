/*
 * Keeps message and digest files in a per-user local folder and turns the configured digests into
 * one flat list of messages. GetAllMessagesAsync hashes each configured digest name together with
 * the machine's locale and country into a file name. GetMessageCollection and
 * GetMessagesCollection then read those files from the Digest subfolder, check each digest's token
 * against the configured public key and decode the messages inside it. The add methods copy
 * incoming files into the message or digest folder, creating the folder first. One lazily created
 * instance holds the config and machine-information agents, which it resolves from the shared
 * container when first built.
 */
using System.Collections.Generic;
using System.IO;
using Evritra.VantageService.Utilities;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Services.Repositories.Config;
using System.Threading.Tasks;
using System;
using GenericMessagingAddin.Utilities;
using System.Linq;
using GenericMessagingAddin.Shared;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using EvritraAppsApi.Utilities;

namespace GenericMessagingAddin.Services.Repositories.Messages
{
    public class LocalMessageRespository : IMessageRespository
    {
        #region Private fields

        /// <summary>
        /// Lazy&lt;T&gt; built this way uses thread-safe creation by default, so concurrent first
        /// calls to GetInstance still build a single repository.
        /// </summary>
        private static readonly Lazy<LocalMessageRespository> Instance = new Lazy<LocalMessageRespository>(() => new LocalMessageRespository());
        private readonly IConfigAgent _configAgent;
        private readonly IMachineInformationAgent _machineInformationAgent;

        #endregion

        #region Constructor

        /// <summary>
        /// Private, so the only way in is GetInstance; both agents must already be registered in
        /// the container when the first instance is created.
        /// </summary>
        private LocalMessageRespository()
        {
            var instanceContainer = InstanceContainer.GetInstance();
            _configAgent = instanceContainer.Resolve<IConfigAgent>();
            _machineInformationAgent = instanceContainer.Resolve<IMachineInformationAgent>();
        }

        #endregion

        #region Public Methods

        public static LocalMessageRespository GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Reads one file as a single Message and returns a list of zero or one items, never null.
        /// </summary>
        public static IEnumerable<Message> GetLooseMessage(FileInfo file)
        { 
            return GetMessageListFromFile(file);
        }

        /// <summary>
        /// Any failure in this method, including the config or agent calls, is logged and turned
        /// into an empty list rather than an exception.
        /// </summary>
        public async Task<IEnumerable<Message>> GetAllMessagesAsync()
        {
            IEnumerable<Message> messages;

            try
            {
                List<string> digestNameList = new List<string>();
                string digestName;

                MessagingConfiguration config = await _configAgent.GetConfigurationAsync();
                var machineInformation = _machineInformationAgent.GetSystemInformation();

                // If the configuration, its cloud section or the digest list is null, foreach
                // throws a NullReferenceException, which the catch below turns into an empty
                // result.
                foreach (var digest in config?.CloudConfiguration?.CmsDigests)
                {
                    // Null or blank digest names are skipped, so they never produce a file name.
                    if (!string.IsNullOrWhiteSpace(digest?.Name))
                    {
                        LogUtil.Logger.Info("Digest Name added to Digest List" + digest.Name);
                        // For name "news", locale "en-US" and country "US", the string
                        // "news?lang=en-US&geo=US&getall=true" is hashed and ".json" is added to
                        // the hash. A different locale or country gives a different file name, so
                        // the digest file must be stored under the name derived from the same
                        // values.
                        digestName = EvritraAppsApi.Utilities.SHA256Wrapper.GetSha256Hash(digest.Name + "?lang=" + machineInformation.Locale + "&geo=" + machineInformation.CountryCode + "&getall=true");
                        digestNameList.Add(digestName + ".json");
                    }
                }              

                // The list holds only derived file names; whether a matching file exists is
                // checked later, when it is read.
                messages = GetMessageCollection(digestNameList, config);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("LocalMessageRepository: exception trying to get the list of acceptable digest names. ErrMsg:" + e.Message);
                messages = new List<Message>();
            }

            return messages;
        }

        /// <summary>
        /// Reloads and verifies every digest on each call. A message whose Id is Guid.Empty never
        /// matches, even when Guid.Empty is requested, and null is returned when nothing matches.
        /// </summary>
        public async Task<Message> GetMessageAsync(Guid messageId)
        {
            IEnumerable<Message> messages = await GetAllMessagesAsync();

            return messages?.FirstOrDefault(msg => msg.Id != Guid.Empty && msg.Id == messageId);
        }

        /// <summary>
        /// Runs on a thread-pool task and reports the outcome as a bool: any failure is logged and
        /// gives false instead of a faulted task.
        /// </summary>
        public Task<bool> AddMessageFileAsync(FileInfo file, string newFileName = "")
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    if (file == null || !file.Exists)
                    {
                        // Thrown only so the catch below logs it and the task returns false.
                        throw new ArgumentNullException("file is null or invalid");
                    }

                    var localMessagePathInfo = new DirectoryInfo(GetPathToMessageFiles());
                    if (!localMessagePathInfo.Exists)
                    {
                        localMessagePathInfo.Create();
                    }

                    string filename = string.Empty;
                    // A non-empty newFileName gets ".xml" appended, so "promo" becomes
                    // "promo.xml"; otherwise the source file's own name and extension are kept.
                    if(!string.IsNullOrEmpty(newFileName))
                    {
                        filename = newFileName + ".xml";
                    }
                    else
                    {
                        filename = file.Name;
                    }
                    
                    // The overwrite flag set to true replaces any file that already has the same
                    // name.
                    file.CopyTo(System.IO.Path.Combine(localMessagePathInfo.FullName, filename), true);
                    return true;
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("LocalMessageRepository: AddMessageFileAsync exception thrown trying to add " + file?.Name + " to the local repository. ErrMsg:" + e.Message);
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
        /// The file keeps its own name, so GetAllMessagesAsync finds it only if that name already
        /// matches a hashed digest name plus ".json".
        /// </summary>
        public Task<bool> AddDigestFileAsync(FileInfo file)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    if (file == null || !file.Exists)
                    {
                        throw new ArgumentNullException("file is null or invalid");
                    }

                    var localMessagePathInfo = new DirectoryInfo(GetPathToDigestFiles());
                    if (!localMessagePathInfo.Exists)
                    {
                        localMessagePathInfo.Create();
                    }

                    file.CopyTo(System.IO.Path.Combine(localMessagePathInfo.FullName, file.Name), true);
                    return true;
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("LocalMessageRepository: AddDigestFileAsync exception thrown trying to add " + file?.Name + " to the local repository. ErrMsg:" + e.Message);
                }
                return false;
            });
        }

        /// <summary>
        /// Looks for "&lt;digestId&gt;.json" in the Digest folder; a missing file, or a delete that
        /// fails, is logged and the task returns false.
        /// </summary>
        public Task<bool> RemoveDigestAsync(Guid digestId)
        {
            return Task.Factory.StartNew(() =>
            {
                string localMessagePath = GetPathToDigestFiles();
                FileInfo file = new FileInfo(System.IO.Path.Combine(localMessagePath, digestId.ToString() + ".json"));
                try
                {
                    if (file == null || !file.Exists)
                    {
                        throw new ArgumentNullException("file is null or invalid");
                    }

                    file.Delete();
                    return true;
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("LocalMessageRepository: AddDigestFileAsync exception thrown trying to remove " + file?.Name + " from the local repository. ErrMsg:" + e.Message);
                }
                return false;
            });
        }


        #endregion


        #region Private Methods

        /// <summary>
        /// Returns null on any read or JSON parse error, so callers must check for null.
        /// </summary>
        private static Message GetMessage(FileInfo file)
        {
            try
            {
                return SerializeUtil.Serialization<Message>.FromJson(File.ReadAllText(file.FullName));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("LocalMessageRepo : Exception while retrieving messages from a file. ErrMsg:" + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Logs an error and returns an empty list when the file cannot be parsed.
        /// </summary>
        private static IEnumerable<Message> GetMessageListFromFile(FileInfo file)
        {
            List<Message> messages = new List<Message>();

            Message message = GetMessage(file);
            if (message != null)
            {
                messages.Add(message);
            }
            else
            {
                LogUtil.Logger.Error("LocalMessageRepo : Unable to get message object from message digest file as well.");
            }

            return messages;
        }

        /// <summary>
        /// The Digest subfolder sits under the message folder from GetPathToMessageFiles.
        /// </summary>
        public static string GetPathToDigestFiles()
        {
            return System.IO.Path.Combine(GetPathToMessageFiles(), "Digest");
        }

        /// <summary>
        /// For example: %LOCALAPPDATA%\Evritra\Vantage\AddinData\GenericMessagingAddin\Msgs.
        /// Digest files live in its Digest subfolder.
        /// </summary>
        public static string GetPathToMessageFiles()
        {
            var localAppDataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The middle segment has its own backslashes, and Path.Combine keeps them, so the
            // result is one nested path on Windows.
            return Path.Combine(localAppDataPath, "Evritra\\Vantage\\AddinData\\", "GenericMessagingAddin", "Msgs");
        }

        /// <summary>
        /// Digest temp files go straight into the temp folder, while the config file path below
        /// adds a "digest" segment.
        /// </summary>
        public static string GetPathToTempDigestFiles()
        {
            return GetPathToTemp();
        }

        public static string GetPathToTempConfigFile()
        {
            return System.IO.Path.Combine(GetPathToTemp(), "digest"); 
        }

        private static string GetPathToTemp()
        {
            // %temp% is expanded from the current environment, giving a path such as <user
            // temp>\MessagingAddin\temp.
            return System.IO.Path.Combine(Environment.ExpandEnvironmentVariables("%temp%\\MessagingAddin\\"), "temp");
        }
        
        /// <summary>
        /// Wraps GetMessagesCollection so that any unexpected exception is logged and an empty
        /// list, never null, is returned.
        /// </summary>
        private IEnumerable<Message> GetMessageCollection(List<string> digestNameList, MessagingConfiguration config)
        {
            List<Message> messages = new List<Message>();

            try
            {
                var messagesCollection = GetMessagesCollection(digestNameList, config);
                LogUtil.Logger.Info(string.Format("DigestList count: {0}", messagesCollection?.Count()));
                // An empty collection is logged as no digest files found, even when the files
                // exist but failed to parse or verify.
                if (messagesCollection == null || !messagesCollection.Any())
                {
                    LogUtil.Logger.Info("LocalMessageRepo: Unable to locate any digest files");
                }
                else
                {
                    messages.AddRange(messagesCollection);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("LocalMessageRepo: error while processing local message files. ErrMsg:" + e.Message);
            }

            return messages;
        }
        
        /// <summary>
        /// Each digest file is handled on its own: a missing, unreadable or malformed file is
        /// logged and skipped, and the loop goes on with the rest.
        /// </summary>
        private IEnumerable<Message> GetMessagesCollection(List<string> digestNameList, MessagingConfiguration config)
        {
            List<Message> messages = new List<Message>();

            foreach (var name in digestNameList)
            {
                try
                {
                    // The file path is built from the Digest folder, a backslash and the hashed
                    // name from GetAllMessagesAsync.
                    CmsMessageDigest digest = SerializeUtil.Serialization<CmsMessageDigest>.FromJson(File.ReadAllText(GetPathToDigestFiles() + "\\" + name));

                    // Only messages taken from a token that passes this check, with the configured
                    // issuer, audience and public key, are returned. A digest that fails the check
                    // is skipped without logging.
                    if (JwtHelper.IsJsonSigned(digest.Payload.Metadata.Token, digest.Payload.Issuer, digest.Payload.Audience, config.CloudConfiguration.MessagePublicKey))
                    {
                        // The messages come from the decoded token payload, not from any other
                        // field in the digest file.
                        CmsDigestPayload digestpayload = SerializeUtil.Serialization<CmsDigestPayload>.FromJson(JwtHelper.Decode(digest.Payload.Metadata.Token));
                        // A null Messages array throws here and is caught below, so that digest
                        // adds nothing.
                        if (digestpayload.Messages.Length > 0)
                        {
                            messages.AddRange(digestpayload.Messages);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("LocalMessageRepo: Unable to get digest object from " + name + ". ErrMsg: " + e.Message);
                }
            }

            LogUtil.Logger.Info(string.Format("message count: {0}", messages.Count));
            return messages;
        }

        #endregion
    }
}
