/*
 * Answers three status requests and runs the OOBE step for the plugin. DoOOBEProcess reads the
 * consent status from UserChoices.xml and writes it to the registry. It registers the e-mail with
 * Atlas only when consent was given, then stamps the run time. GetSystemRegistrationResponse later
 * reads those registry values back, while capability and OOBE status query the SDK and the XML
 * file afresh on each call.
 */
using System;
using System.Globalization;
using System.Net.Mail;
using MelneVan.McAfeeAtlas;
using Newtonsoft.Json;
using Logger = Evritra.Modern.Utilities.Services.Logging.Logger;
using Serializer = Evritra.Modern.Utilities.Services.Serializer;

namespace PririZa
{
    /// <summary>
    /// The OOBE engine: reads what the user chose in UserChoices.xml and, with the user's consent,
    /// registers the e-mail address with McAfee Atlas through the vendor SDK; the outcome is kept in
    /// the plugin's registry key for the status requests.
    /// </summary>
    internal class PririZaPluginAgent
    {
        /// <summary>
        /// Value names under RegistryAccessEx.KeyPath; the first three are written by DoOOBEProcess
        /// and read by GetSystemRegistrationResponse, and the last two hold the Atlas keys handed
        /// to the SDK.
        /// </summary>
        private const string ConsentStatusName = "UserConsentStatus";
        private const string RegistrationResultName = "RegistrationResult";
        private const string LastProcessedName = "LastOOBEProcess";
        private const string AppKeyName = "AtlasAppKey";
        private const string SharedKeyName = "AtlasSharedKey";

        /// <summary>
        /// When true, the raw Atlas reply is logged at debug level.
        /// </summary>
        private readonly bool isDebug;

        internal PririZaPluginAgent(bool isDebug)
        {
            this.isDebug = isDebug;
        }

        internal CapabilityResponse GetCapbilityResponse()
        {
            return new CapabilityResponse
            {
                IsAtlasPreinstalled = IsAtlasPreinstalled(),
                UserChoicesXmlExists = OOBEInfo.UserChoicesXMLExists()
            };
        }

        internal SystemRegistrationResponse GetSystemRegistrationResponse()
        {
            // Both values are stored as ints; a missing value reads as null and leaves the
            // matching string null and IsRegistered false. Example: a stored RegistrationResult
            // equal to (int)ResponseCode.Success gives IsRegistered true and RegistrationResult
            // "Success".
            var result = RegistryAccessEx.ReadValue(RegistrationResultName);
            var consent = RegistryAccessEx.ReadValue(ConsentStatusName);
            return new SystemRegistrationResponse
            {
                IsRegistered = result != null && (ResponseCode)Convert.ToInt32(result) == ResponseCode.Success,
                RegistrationResult = result == null ? null : ((ResponseCode)Convert.ToInt32(result)).ToString(),
                UserConsentStatus = consent == null ? null : ((UserConsentStatusCode)Convert.ToInt32(consent)).ToString(),
                LastProcessed = RegistryAccessEx.ReadValue(LastProcessedName) as string
            };
        }

        internal OOBEDataResponse GetOOBEDataResponse()
        {
            // UserConsentStatus here comes from the XML file at call time, not from the value
            // DoOOBEProcess recorded.
            return new OOBEDataResponse
            {
                OOBEUrl = EvritraIDConstants.Win10_OOBE_Url,
                UserConsentStatus = OOBEInfo.GetUserConsentStatus(out _).ToString(),
                IsFirstLaunch = RegistryAccessEx.IsFirstLaunch()
            };
        }

        /// <summary>
        /// Records the user's consent status and, when consent was given, the Atlas registration
        /// result.
        /// </summary>
        internal void DoOOBEProcess()
        {
            var consent = OOBEInfo.GetUserConsentStatus(out var choices);
            Logger.Log(Logger.LogSeverity.Info, "DoOOBEProcess: user consent status " + consent);
            RegistryAccessEx.WriteValue(ConsentStatusName, (int)consent);
            if (consent == UserConsentStatusCode.UserProvidedConsent)
            {
                var result = RegisterWithAtlas(choices);
                Logger.Log(Logger.LogSeverity.Info, "DoOOBEProcess: Atlas registration result " + result);
                // Written only after consent; on other runs any earlier result stays in place.
                RegistryAccessEx.WriteValue(RegistrationResultName, (int)result);
            }
            // Round-trip "o" format of the UTC time, ending in "Z", stored as a string so
            // LastProcessed can be returned as is.
            RegistryAccessEx.WriteValue(LastProcessedName, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }

        private ResponseCode RegisterWithAtlas(UserChoices choices)
        {
            // Checked before the format, so a blank address gives EmailEmpty rather than
            // EmailInvalid.
            if (string.IsNullOrWhiteSpace(choices.Email))
            {
                return ResponseCode.EmailEmpty;
            }
            try
            {
                // The MailAddress is built only to validate the format and is then discarded.
                new MailAddress(choices.Email);
            }
            catch (FormatException)
            {
                return ResponseCode.EmailInvalid;
            }

            try
            {
                var body = JsonConvert.SerializeObject(new { email = choices.Email, consent = choices.Consent });
                // A missing key value is passed as an empty string rather than null.
                McAfeeSDK.SendData(body,
                    RegistryAccessEx.ReadValue(AppKeyName) as string ?? string.Empty,
                    RegistryAccessEx.ReadValue(SharedKeyName) as string ?? string.Empty,
                    out var result);
                if (isDebug)
                {
                    Logger.Log(Logger.LogSeverity.Debug, "Atlas answered: " + result);
                }
                // The reply's Code is cast straight to ResponseCode; any throw from the SDK call
                // or the parse ends in SystemError.
                return (ResponseCode)Serializer.Deserialize<AtlasResult>(result).Code;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Atlas registration failed: " + ex.Message);
                return ResponseCode.SystemError;
            }
        }

        private static bool IsAtlasPreinstalled()
        {
            try
            {
                McAfeeSDK.IsAtlasPreinstalled(out var result);
                // Accepts "true" or "false" in any case; any other text counts as preinstalled
                // only when it is exactly "1".
                return bool.TryParse(result, out var preinstalled) ? preinstalled : result == "1";
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "IsAtlasPreinstalled failed: " + ex.Message);
                return false;
            }
        }

        private class AtlasResult
        {
            public int Code { get; set; }
        }
    }
}
