/*
 * Keeps an in-memory list of campaign messages and refreshes it from the cloud only on the first
 * successful fetch or when the stored user data, built from the machine information, reports a
 * change. GetAllMessagesAsync asks UpeAgent for the raw campaign JSON, parses it into a
 * CampaignDigest and flattens every campaign's messages into one list. GetMessageAsync looks up
 * one message in that list by id. When the response is blank, the digest has no campaigns or
 * anything throws, the previous list is returned unchanged, so callers get the last good result
 * rather than an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.UPE;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using EvritraAppsApi.Models.Identity;
using EvritraAppsApi.Utilities;
using GenericMessagingPlugin.Model;
using GenericMessagingPlugin.Services.Repositories.Config;
using GenericMessagingPlugin.Shared;
using GenericMessagingPlugin.Utilities;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace GenericMessagingPlugin.Services.Cloud
{
    public class CampaignDigestManager : ICampaignDigestManager
    {
        private const string VantageSvcRegKeyPath = @"HKEY_CURRENT_USER\Software\WOW6432Node\Evritra\VantageService";
        private readonly IConfigAgent _configAgent;
        private readonly IUserDataManager _userDataManager;
        private readonly IMachineInformationAgent _machineInfoAgent;
        private readonly IHttpRequestAgent _httpRequestAgent;
        private readonly IRegistrar _upeRegistrar;
        /// <summary>
        /// Stays false until a digest with campaigns has been parsed, so every call fetches from
        /// the cloud until then even when user data is unchanged.
        /// </summary>
        private bool _messageFetched;
        /// <summary>
        /// Starts empty and is replaced as a whole on each successful fetch; every return path of
        /// GetAllMessagesAsync hands back this list.
        /// </summary>
        private List<Message> _cachedMessages = new List<Message>();
        
        public CampaignDigestManager()
        {
            var containerInstance = InstanceContainer.GetInstance();
            _configAgent = containerInstance.Resolve<IConfigAgent>();
            _machineInfoAgent = containerInstance.Resolve<IMachineInformationAgent>();
            _userDataManager = new UserDataManagerBase(new RegistrySystem());
            _httpRequestAgent = new HttpRequestAgent();
            _upeRegistrar = new UpeRegistrar();
            _messageFetched = false;
        }
        
        public async Task<Message> GetMessageAsync(Guid msgId)
        {
            // Messages whose id is Guid.Empty never match, so passing Guid.Empty always yields
            // null.
            return  (await GetAllMessagesAsync())?.FirstOrDefault(x => Guid.Empty != x.Id && x.Id == msgId);
        }
        
        public async Task<IEnumerable<Message>> GetAllMessagesAsync()
        {
            try
            {
                var newUserData = await GetUserData();
                // The saved copy only advances after a successful parse below, so a fetch that
                // fails is tried again on the next call.
                var isModified = _userDataManager.IsUserDataModified(newUserData);
                Logger.Log(Logger.LogSeverity.Info, $"IsUserDataModified: {isModified}");
                if (isModified || !_messageFetched)
                {
                    var campaignMessage = await UpeAgent.GetInstance().GetCampaignMessageResponseAsync();
                    if (string.IsNullOrWhiteSpace(campaignMessage))
                    {
                        Logger.Log(Logger.LogSeverity.Error, "GetAllMessagesAsync: Empty campaign message returns.");
                        return _cachedMessages;
                    }
                    
                    var campaignDigest = SerializeUtil.Serialization<CampaignDigest>.FromJson(campaignMessage);
                    if (campaignDigest?.Campaigns != null)
                    {
                        // Saved only here, after the digest parsed with campaigns, so the stored
                        // user data always goes with the messages it produced.
                        _userDataManager.SaveUserData(newUserData);
                        // A new list is built instead of clearing the old one, so a list handed
                        // out earlier keeps its contents.
                        _cachedMessages = new List<Message>();
                        foreach(var campaign in campaignDigest.Campaigns)
                        {
                            _cachedMessages.AddRange(campaign.Messages);
                        }
                        _messageFetched = true;
                        Logger.Log(Logger.LogSeverity.Info, 
                            $"CampaignDigestManager: {_cachedMessages.Count} messages returned. MsgIds: " +
                            $"{string.Join(",", _cachedMessages.Select(message => message.Id))}");
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Warning, "GetAllMessagesAsync: No message fetched.");
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurs while GetAllMessagesAsync. ErrMsg: " + e.Message);
            }

            return _cachedMessages;
        }

        /// <summary>
        /// Wraps the current machine information for change detection; if reading it throws, the
        /// error is logged and null is returned.
        /// </summary>
        private async Task<UserDataInformation> GetUserData()
        {
            try
            {
                var machineInfo = await _machineInfoAgent.GetSystemInformationAsync();

                return new UserDataInformation()
                {
                    MachineInformation = machineInfo,
                };
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Info, "Exception while GetUserData. ErrMsg: " + e.Message);
            }

            return null;
        }
    }
}
