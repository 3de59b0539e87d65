/*
 * Decides whether to show a recommendations offer popup when a daily, login, session-change or
 * power-change event arrives, and shows it through the messaging engine. Each event handler takes
 * a one-slot semaphore, skips the work if a popup is already queued, and otherwise calls
 * HandleSLRecs. HandleSLRecs checks a registry policy and a user setting, then asks the SLS API to
 * validate the system and return an offer template as JSON. The template name is mapped to a
 * message id, the start page may be written to the registry, and display is requested. A
 * successful display sets PluginLifetimeManager.HasSLRecsPopupInQueue, which makes later events
 * skip. Exceptions are logged, and each handler returns an empty EventResponse.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GenericMessagingPlugin.Services;
using GenericMessagingPlugin.Shared;
using Evritra.Messaging.Desktop.Agent;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json.Linq;
using SLSLib;
using SLSLib.Defines;
using Windows.Management.Deployment;
using Constants = GenericMessagingPlugin.Constants;

namespace SLRecs
{
    /// <summary>
    /// A lazily created singleton; the constructor is private, so callers obtain it through
    /// GetInstance.
    /// </summary>
    public class SLRecsRequestResponder
    {
        /// <summary>
        /// The semaphore has a single slot. It serializes HandleSLRecs across all four event
        /// handlers, so only one of them can check HasSLRecsPopupInQueue and request a popup at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _handleSLRecsSemaphore;
        public delegate bool? UIDisplayedHandler();
        /// <summary>
        /// Subscribers report whether the offer UI is already showing. True skips the offer; false,
        /// null or no subscriber continues. With several subscribers, Invoke returns only the last
        /// one's value.
        /// </summary>
        public event UIDisplayedHandler UIDispayedHandle;
        private readonly IContainerSystem _containerSystem;
        /// <summary>
        /// The container is cached once it loads. If the load returns null, it is tried again on
        /// the next call.
        /// </summary>
        private IContainer _adContainer;

        /// <summary>
        /// Lazy&lt;T&gt; built from a factory uses its default thread-safe mode, so concurrent
        /// callers share one instance.
        /// </summary>
        private static readonly Lazy<SLRecsRequestResponder> Instance = new Lazy<SLRecsRequestResponder>(() => new SLRecsRequestResponder());

        public static SLRecsRequestResponder GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// The daily event path. It is the only handler that logs when the event is received.
        /// </summary>
        public async Task<EventResponse> RespondToDailyEventAsync(EventReaction reaction = null)
        {
            Logger.Log(Logger.LogSeverity.Info, "Daily event received.");

            try
            {
                await _handleSLRecsSemaphore.WaitAsync();
                // The flag is read after the semaphore is acquired, so it reflects any popup
                // queued by the handler that held the slot before.
                if (!PluginLifetimeManager.HasSLRecsPopupInQueue)
                {
                    await HandleSLRecs(TriggerEvent.Daily);
                }
            }
            catch(Exception ex)
            {
                // Failures anywhere in the chain end up here, including JSON parse errors thrown
                // from GetMessageInfo. They are logged at Info level, and an empty EventResponse
                // is still returned.
                Logger.Log(Logger.LogSeverity.Info, "RespondToDailyEventAsync: Exception while trying to HandleSLRecs. Error:" + ex.Message);
            }
            finally
            {
                _handleSLRecsSemaphore.Release();
            }

            return new EventResponse();
        }

        /// <summary>
        /// The login counterpart of the daily handler. It passes TriggerEvent.Login through to
        /// SLSApiAgent.ValidateSystem.
        /// </summary>
        public async Task<EventResponse> RespondToUserLoginEventAsync(EventReaction reaction = null)
        {
            try
            {
                await _handleSLRecsSemaphore.WaitAsync();
                if (!PluginLifetimeManager.HasSLRecsPopupInQueue)
                {
                    await HandleSLRecs(TriggerEvent.Login);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "RespondToUserLoginEventAsync: Exception while trying to HandleSLRecs. Error:" + ex.Message);
            }
            finally
            {
                _handleSLRecsSemaphore.Release();
            }

            return new EventResponse();
        }

        /// <summary>
        /// The same flow as the other handlers, with TriggerEvent.SessionChange passed to
        /// ValidateSystem.
        /// </summary>
        public async Task<EventResponse> RespondToSessionChangeEventAsync(EventReaction reaction = null)
        {
            try
            {
                await _handleSLRecsSemaphore.WaitAsync();
                if (!PluginLifetimeManager.HasSLRecsPopupInQueue)
                {
                    await HandleSLRecs(TriggerEvent.SessionChange);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "RespondToSessionChangeEventAsync: Exception while trying to HandleSLRecs. Error:" + ex.Message);
            }
            finally
            {
                _handleSLRecsSemaphore.Release();
            }

            return new EventResponse();
        }

        /// <summary>
        /// The same flow as the other handlers, with TriggerEvent.PowerChange passed to
        /// ValidateSystem.
        /// </summary>
        public async Task<EventResponse> RespondToPowerChangeEventAsync(EventReaction reaction = null)
        {
            try
            {
                await _handleSLRecsSemaphore.WaitAsync();
                if (!PluginLifetimeManager.HasSLRecsPopupInQueue)
                {
                    await HandleSLRecs(TriggerEvent.PowerChange);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "RespondToPowerChangeEventAsync: Exception while trying to HandleSLRecs. Error:" + ex.Message);
            }
            finally
            {
                _handleSLRecsSemaphore.Release();
            }

            return new EventResponse();
        }

        /// <summary>
        /// Returns false only when SLS initialization or system validation fails, and true in every
        /// other case. The event handlers ignore the result.
        /// </summary>
        private async Task<bool> HandleSLRecs(TriggerEvent triggerEvent)
        {
            // The non-short-circuit & runs both checks, so both enabled states are logged even
            // when the first one is false.
            if (IsPromotionsEnabledByAD() & IsPromotionsEnabledBySettings())
            {
                var uiDisplayResult = UIDispayedHandle?.Invoke();
                // A null result means no subscriber is attached, and it is treated the same as
                // false.
                if (uiDisplayResult == false || uiDisplayResult is null)
                {
                    var offerTemplateJson = "";
                    // The SLS API must be initialized before ValidateSystem. If initialization
                    // fails, nothing else is attempted.
                    if (!SLSApiAgent.Initialize())
                    {
                        return false;
                    }

                    var supportedUiTemplates = SLRecsSettingsAgent.GetInstance().SupportedUiTemplates;
                    // The page number is reset to 1 for this attempt, and the failure report below
                    // reads it back.
                    SLRecsSettingsAgent.GetInstance().CurrentPageNumber = 1u;
                    // The supported templates are passed as a string. offerTemplateJson is filled
                    // through the ref parameter, and a false return means no offer is shown.
                    if (!SLSApiAgent.ValidateSystem(triggerEvent, supportedUiTemplates.ToString(), ref offerTemplateJson))
                    {
                        SLSApiAgent.Close();
                        return false;
                    }

                    // The session is closed before awaiting display. If display fails, SetUIResult
                    // is called and Close runs again.
                    SLSApiAgent.Close();
                    var result = await ShowSLRecsOfferUIAsync(offerTemplateJson, supportedUiTemplates);
                    if (!result)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "SetUIResult as UIDisplayError since failed to ShowSLRecsOfferUIAsync");
                        SLSApiAgent.SetUIResult(UIResult.UIDisplayError,
                            SLRecsSettingsAgent.GetInstance().CurrentPageNumber,
                            "GenericMessagePlugin failed to show offer UI");
                        SLSApiAgent.Close();
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Info, "Success to ShowSLRecsOfferUIAsync");
                    }
                }
                else
                {
                    // This branch is reached when a subscriber returns true.
                    Logger.Log(Logger.LogSeverity.Info, "Skip HandleSLRecs since isEnabledByAD = false, or isEnabledBySettings = false or UI is already displayed");
                }
            }
            
            // True is returned both after an attempted display and when the checks skip the work.
            return (true);
        }

        /// <summary>
        /// Promotions count as enabled unless the policy value is exactly 0. A missing container, a
        /// missing value or a non-integer value all leave the result true. For example, 1 gives
        /// true, 0 gives false, and an absent value becomes null and gives true.
        /// </summary>
        private bool IsPromotionsEnabledByAD()
        {
            bool isEnabledByAD = true;

            if (_adContainer == null)
            {
                _adContainer = _containerSystem.LoadContainer(SLRecsConstants.ADRegistryRoot);
            }

            if (_adContainer != null)
            {
                var policyValue = _adContainer.GetValue(SLRecsConstants.PromotionsADPolicyKey);
                var promotionsADPolicyValue = policyValue?.GetValueAsInt();
                if (promotionsADPolicyValue == 0)
                {
                    isEnabledByAD = false;
                }
            }

            Logger.Log(Logger.LogSeverity.Info, $"IsPromotionsEnabledByAD: {isEnabledByAD}");
            return isEnabledByAD;
        }

        private bool IsPromotionsEnabledBySettings()
        {
            // Only an explicit true from the settings agent counts as enabled.
            bool isEnabledBySettings = SLRecsSettingsAgent.GetInstance().IsPromotionsEnabled() == true;
            Logger.Log(Logger.LogSeverity.Info, $"IsPromotionsEnabledBySettings: {isEnabledBySettings}");
            return isEnabledBySettings;
        }

        private async Task<bool> ShowSLRecsOfferUIAsync(string offerTemplateJson, SlRecsSupportedUiTemplates supportedUiTemplates)
        {
            var result = false;
            var messageInfo = GetMessageInfo(offerTemplateJson, supportedUiTemplates);
            // Guid.Empty means GetMessageInfo found no matching template, so nothing is shown and
            // the method returns false.
            if (Guid.Empty != messageInfo.Item1)
            {
                // The start page is written to the registry only when the offer supplies one and
                // the message id is a configured two-page message.
                if (!string.IsNullOrEmpty(messageInfo.Item2) && SLRecsSettingsAgent.GetInstance().IsSLRecsTwoPageMessage(messageInfo.Item1))
                {
                    SavePageNumberToReg(messageInfo.Item2);
                }
                var response = await ShowToastMessage(messageInfo.Item1.ToString());
                if (response != null && response.Result == Result.Success)
                {
                    // Once set, this flag makes every later event handler skip until something
                    // else clears it.
                    PluginLifetimeManager.HasSLRecsPopupInQueue = true;
                }
                Logger.Log(Logger.LogSeverity.Info, $"ShowToastMessage. msgId: {messageInfo.Item1}, Result: {response?.Result}, Description: {response?.Description}");
                // True only for a non-null response with Success. A null response gives false.
                result = response?.Result == (Result.Success);
            }

            return result;
        }

        /// <summary>
        /// Loads the page-number key. If it is missing, the key is created under the plugin key and
        /// loaded again. Returns the SetValue result, or false if no key could be loaded or
        /// created.
        /// </summary>
        private bool SavePageNumberToReg(string pageNumber)
        {
            Logger.Log(Logger.LogSeverity.Info, $"SavePageNumberToReg: {pageNumber}");
            var isSuccessful = false;
            var pageNumberRegPath = SLRecsConstants.PageNumberRegPath;
            var container = _containerSystem.LoadContainer(pageNumberRegPath);
            if (container == null)
            {
                container = _containerSystem.LoadContainer(SLRecsConstants.GMPPluginRegPath);
                if (container != null)
                {
                    // This success value is replaced by the SetValue result below whenever a
                    // container ends up loaded.
                    isSuccessful = container.CreateSubContainer(SLRecsConstants.PageNumberRegKeyName);
                    if (isSuccessful)
                    {
                        container = _containerSystem.LoadContainer(pageNumberRegPath);
                    }
                    else
                    {
                        container = null;
                        Logger.Log(Logger.LogSeverity.Info, "Create sub container: " + SLRecsConstants.PageNumberRegKeyName + " for " + SLRecsConstants.PageNumberRegPath + " failed.");
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Info, "Failed to SavePageNumberToReg cause registry key [" + SLRecsConstants.GMPPluginRegPath + "] not exist.");
                }
            }
            
            if (container != null)
            {
                var value = "";
                // "1" maps to PageOne and "2" to PageTwo. Any other value, such as "3", writes an
                // empty string.
                if (pageNumber == "1")
                {
                    value = "PageOne";
                }
                else if (pageNumber == "2")
                {
                    value = "PageTwo";
                }

                isSuccessful = container.SetValue(SLRecsConstants.PageNumberRegValueName, value);
            }

            return (isSuccessful);
        }

        private async Task<MessageRequestResult> ShowToastMessage(string messageId)
        {
            MessageRequestResult ret = null;
            // For an Arabic or Hebrew locale nothing is requested, and the method returns a
            // Failure result with "Unsupported UI language".
            if (await CheckForRTLAsync())
            {
                try
                {
                }
                finally
                {
                    ret = new MessageRequestResult
                    {
                        Result = Result.Failure,
                        Description = "Unsupported UI language"
                    };
                }
            }
            else
            {
                try
                {
                    var messageQueueRequest = BuildMessageQueueRequest(messageId);
                    var messagingEngine = MessagingEngine.GetInstance();
                    // The token source is never cancelled, so the call runs to completion, and the
                    // source is disposed afterwards.
                    using (var tokenSource = new CancellationTokenSource())
                    {
                        var messagingResponse = await messagingEngine.CollectAndDisplayMessageAsync(messageQueueRequest, tokenSource.Token);
                        // The second item of the engine's tuple is the request result passed back
                        // to the caller.
                        ret = messagingResponse.Item2;
                    }
                    if (ret != null)
                    {
                        if (ret.Result != Result.Success)
                        {
                            Logger.Log(Logger.LogSeverity.Warning, $"Toast message failed. Description: {ret.Description}\r\nResult:{ret.Result}");
                        }
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Warning, "Request for " + messageId + " returns null.");
                    }
                }
                catch (Exception exception)
                {
                    // The exception becomes a Failure result, so the caller reports UIDisplayError
                    // instead of propagating the error.
                    Logger.Log(exception, "SLRecsRequestResponder: exception showing toast message");
                    ret = new MessageRequestResult
                    {
                        Result = Result.Failure,
                        Description = "Toast message failed due to an exception"
                    };
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the message id, or Guid.Empty if there is no match, together with the offer's
        /// start page, or "" if absent. JObject.Parse throws on invalid or empty JSON, and that
        /// exception reaches the event handler's catch.
        /// </summary>
        private Tuple<Guid,string> GetMessageInfo(string offerTemplateJson, SlRecsSupportedUiTemplates supportedUiTemplates)
        {
            var messageTemplate = "";
            var startPage = "";
            var messageId = Guid.Empty;
            var jObject = JObject.Parse(offerTemplateJson);
            // A missing uiTemplate, name or startPage field leaves the matching value as an empty
            // string.
            if (jObject.SelectToken(SLRecsConstants.UiTemplate) != null)
            {
                var jtokenUiTemplate = jObject[SLRecsConstants.UiTemplate];
                if (jtokenUiTemplate?.SelectToken(SLRecsConstants.Name) != null)
                {
                    messageTemplate = (string)jtokenUiTemplate[SLRecsConstants.Name];
                }

                if (jtokenUiTemplate?.SelectToken(SLRecsConstants.StartPage) != null)
                {
                    startPage = (string)jtokenUiTemplate[SLRecsConstants.StartPage];
                }
            }

            if (!string.IsNullOrEmpty(messageTemplate))
            {
                // The first template whose FriendlyName matches case-insensitively wins. For
                // example, "BSVar1" matches "bsvar1".
                foreach (var t in supportedUiTemplates.UiTemplates)
                {
                    if (messageTemplate.Equals(t.FriendlyName, StringComparison.OrdinalIgnoreCase))
                    {
                        messageId = t.MsgId;
                        // if messageTemplate is "bsvar1" and Vantage is not installed, apply the one-page no-Vantage message id
                        if (messageTemplate.Equals("bsvar1", StringComparison.OrdinalIgnoreCase)
                            && !IsVantageInstalled())
                        {
                            messageId = SLRecsSettingsAgent.GetInstance().SLRecsOnePageNoVantageMsgId;
                        }
                        break;
                    }
                }
            }
            Logger.Log(Logger.LogSeverity.Info, $"GetMessageInfo: messageId: {messageId}, pageNumber: {startPage}");
            return new Tuple<Guid, string>(messageId, startPage);
        }

        /// <summary>
        /// Wraps a queue request in a ContractRequest, serializing it as the command parameter with
        /// an empty request type.
        /// </summary>
        private ContractRequest BuildContractRequest(string messageID)
        {
            var messageRequest = BuildMessageQueueRequest(messageID);
            return new ContractRequest
            {
                Name = ContractConstants.Get.ContractName,
                Command = new ContractCommandRequest
                {
                    Name = ContractConstants.Get.CommandNameQueueMessageAction,
                    Parameter = Serializer.Serialize(messageRequest),
                    RequestType = string.Empty
                }
            };
        }

        /// <summary>
        /// AssociatedApp is the same literal as Constants.VantageAppID.
        /// </summary>
        private MessageQueueRequest BuildMessageQueueRequest(string messageID)
        {
            return new MessageQueueRequest
            {
                AssociatedApp = "E046963F.EvritraCompanion_k1h2ywk1493x8",
                Id = messageID,
                RequestingComponent = Constants.PluginName
            };
        }

        private SLRecsRequestResponder()
        {
            _handleSLRecsSemaphore = new SemaphoreSlim(1);
            // Registry access for the policy and page-number keys goes through this container
            // system.
            _containerSystem = new RegistrySystem();
        }

        /// <summary>
        /// Only an exact "ar" or "he" locale, compared case-insensitively, counts as right-to-left,
        /// so "he-IL" gives false. A null or blank locale, or any exception, also gives false.
        /// </summary>
        private async Task<bool> CheckForRTLAsync()
        {
            var isRTL = false;
            try
            {
                var retVal = await MachineInformationAgent.GetInstance().GetSystemInformationAsync();
                if (retVal != null && !String.IsNullOrWhiteSpace(retVal.Locale))
                {
                    if (retVal.Locale.Equals("ar", StringComparison.InvariantCultureIgnoreCase) ||
                        retVal.Locale.Equals("he", StringComparison.InvariantCultureIgnoreCase)
                    )
                    {
                        isRTL = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "SLRecsRequestResponder: exception while checking for RTL language");
            }

            return isRTL;
        }

        private bool IsVantageInstalled()
        {
            try
            {
                var pm = new PackageManager();
                // An empty user id makes PackageManager search the current user's packages by
                // family name. Any match counts as installed, and any exception gives false.
                var appUxPackages = pm.FindPackagesForUser(string.Empty, Constants.VantageAppID);
                return appUxPackages.Any();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception while IsVantageInstalled. ErrMsg: " + e.Message);
            }

            return false;
        }
    }
}
