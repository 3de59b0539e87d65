/*
 * Obtains a UPE API key for a UserIdentity. It reuses the cached registration when its ApiKey,
 * Nonce and Timestamp are all non-blank, and otherwise registers the device again. A shared static
 * RegistrationAgent holds that cache. The private overload turns any exception into a false
 * result, so the public method returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evritra.Modern.Utilities.Services.Logging;
using EvritraAppsApi.Models.Identity;
using EvritraAppsApi.Models.Register;
using EvritraAppsApi.Services;
using EvritraAppsApi.Services.UPE;

namespace GenericMessagingPlugin.Services.Cloud
{
    public class UpeRegistrar : IRegistrar
    {
		private static readonly RegistrationAgentBase RegistrationAgent = new RegistrationAgent();

		#region IRegistrar implementation

		public async Task<bool> RegisterAsync(UserIdentity userIdentity, Uri upeBaseUrl, bool forceRegister, IEnumerable<string> publicKeys = null)
		{
			bool result = false;
			// Forcing writes a registration with blank fields into the cache, so
			// IsValidRegistration rejects it below and a new request is made.
			if (forceRegister)
			{
				Logger.Log(Logger.LogSeverity.Debug, "Force to register device.");
				var regInfo = new Registration
				{
					ApiKey = string.Empty,
					Nonce = string.Empty,
					Timestamp = string.Empty
				};
				RegistrationAgent.SaveCachedDetails(regInfo);
			}

			var registration = RegistrationAgent.GetCachedDetails();
			if (!IsValidRegistration(registration))
			{
				var regResult = await RegisterAsync(userIdentity, upeBaseUrl, "GenericMessagingPlugin/" + Constants.PluginVersion, publicKeys);
				if (regResult.Item1)
				{
					userIdentity.ApiKey = regResult.Item2;
					result = true;
				}
				else
				{
					Logger.Log(Logger.LogSeverity.Warning, "UPE RegisterDeviceAsync failed.");
				}
			}
			else
			{
				userIdentity.ApiKey = registration.ApiKey;
				result = true;
			}

			return result;
		}

		#endregion

		private static bool IsValidRegistration(Registration registration)
		{
			return registration != null &&
					!string.IsNullOrWhiteSpace(registration.ApiKey) &&
					!string.IsNullOrWhiteSpace(registration.Nonce) &&
					!string.IsNullOrWhiteSpace(registration.Timestamp);
		}

		private static async Task<Tuple<bool, string>> RegisterAsync(
			UserIdentity userIdentity,
			Uri upeUrl,
			string userAgent,
			IEnumerable<string> publicKeys)
		{
			bool success = false;
			string apiKey = string.Empty;

			try
			{
				var response = await RegistrationAgent.RegisterDeviceAsync(userIdentity, upeUrl, userAgent, publicKeys);
				// The response must pass the same non-blank check as a cached registration;
				// otherwise success stays false and the key stays empty.
				if (IsValidRegistration(response))
				{
					success = true;
					apiKey = response.ApiKey;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Debug, "Exception while Register with UPE. ErrMsg: " + ex.Message);
			}

			return new Tuple<bool, string>(success, apiKey);
		}
    }
}
