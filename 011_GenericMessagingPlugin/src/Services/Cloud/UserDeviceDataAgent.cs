/*
 * Gathers an anonymous user id from the registry, a device id hashed from the machine serial
 * number, and a fixed client id, then caches them after the first call. A SemaphoreSlim lets one
 * caller build the data at a time, so later callers get the same cached object. If no UserID value
 * is found, a new Guid is written to both registry paths. Failures are logged, not thrown, so
 * callers can receive the Guid.Empty string or an empty device id.
 */
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using EvritraAppsApi.Utilities;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GenericMessagingPlugin.Shared;
using GenericMessagingPlugin.Utilities;

namespace GenericMessagingPlugin.Services.Cloud
{
	public class UserDeviceDataAgent : IUserDeviceDataAgent
	{
		public class UserDeviceData
		{
			public string AnonymousUserId { get; set; }
			public string AnonymousDeviceId { get; set; }
			public string ClientId { get; set; }
		}

		private const string Salt = "YOUR_DEVICE_ID_SALT";

		private readonly IMachineInformationAgent _machineInfoAgent;
		private readonly IContainerSystem _regSystem;

		private UserDeviceData _cachedUserDeviceData;
		private readonly SemaphoreSlim _getUserDeviceDataSemaphore = new SemaphoreSlim(1);

		public UserDeviceDataAgent(IMachineInformationAgent machineInfoAgent)
		{
			this._machineInfoAgent = machineInfoAgent;
			this._regSystem = new RegistrySystem();
		}

		#region IUserDeviceDataAgent implementation

		public async Task<UserDeviceData> GetUserDeviceDataAsync()
		{
			try
			{
				// The first caller to find the cache empty builds it; others wait here and then
				// return that same object.
				await _getUserDeviceDataSemaphore.WaitAsync();
				if (this._cachedUserDeviceData == null)
				{
					var userId = GetAnonymousUserId();
					string clientId = "YOUR_CLIENT_ID";
					string anonymousDeviceId = await GetDeviceIdAsync();

					this._cachedUserDeviceData = new UserDeviceData
					{
						AnonymousDeviceId = anonymousDeviceId,
						AnonymousUserId = userId,
						ClientId = clientId
					};

					// Incomplete data is still cached, so a blank device id or empty user id is
					// not retried on later calls.
					if (this._cachedUserDeviceData == null ||
						string.IsNullOrWhiteSpace(this._cachedUserDeviceData.AnonymousDeviceId) ||
						this._cachedUserDeviceData.AnonymousUserId.Equals(Guid.Empty.ToString()))
					{
						Logger.Log(Logger.LogSeverity.Warning,
							$"UserDeviceDataAgent: unable to get necessary information. " +
							$"UID: { this._cachedUserDeviceData.AnonymousUserId }, " +
							$"DID: { this._cachedUserDeviceData.AnonymousDeviceId }");
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(ex, "UserDeviceDataAgent: Exception while gathering user/device data");
			}
			finally
			{
				_getUserDeviceDataSemaphore.Release();
			}

			return this._cachedUserDeviceData;
		}

		#endregion

		#region private implementation

		private string GetAnonymousUserId()
		{
			var userId = Guid.Empty;
			try
			{
				const string uidPath = @"HKEY_CURRENT_USER\SOFTWARE\Evritra\Customer Feedback";
				const string uidPath6432 = @"HKEY_CURRENT_USER\SOFTWARE\Wow6432Node\Evritra\Customer Feedback";

				// try default registry path
				var regKeys = _regSystem.LoadContainer(uidPath);
				// The Wow6432Node path is tried only when the first key is missing, not when it
				// exists without a valid UserID.
				if (regKeys != null)
				{
					var uid = regKeys.GetValues(true).FirstOrDefault(value =>
						value.GetName().Equals("UserID", StringComparison.OrdinalIgnoreCase));
					if (!string.IsNullOrWhiteSpace(uid?.GetValueAsString()))
					{
						// A non-Guid value leaves userId as Guid.Empty, which leads to creating a
						// new id below.
						Guid.TryParse(uid.GetValueAsString(), out userId);
					}
				}
				else
				{
					// try another
					var regKeys6432 = _regSystem.LoadContainer(uidPath6432);
					var valueUid6432 = regKeys6432?.GetValues(true).FirstOrDefault(value =>
						value.GetName().Equals("UserID", StringComparison.OrdinalIgnoreCase));
					if (!string.IsNullOrWhiteSpace(valueUid6432?.GetValueAsString()))
					{
						Guid.TryParse(valueUid6432.GetValueAsString(), out userId);
					}
				}

				// create one if not exists
				if (userId.Equals(Guid.Empty))
				{
					Logger.Log(Logger.LogSeverity.Information, "UserDeviceDataAgent: Anonymous User ID could not be found in the registry, GMP is trying to create it.");
					userId = Guid.NewGuid();
					// A single | runs both writes even when the first succeeds; the new id is kept
					// if at least one write returned true.
					if (!(this.SetAnonymousUserId(userId.ToString(), uidPath6432) |
						  this.SetAnonymousUserId(userId.ToString(), uidPath)))
					{
						userId = Guid.Empty;
						Logger.Log(Logger.LogSeverity.Error, "Anonymous User ID could not be found in the registry and failed to create it.");
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(ex, "UserDeviceDataAgent: exception getting the anonymous user ID from registry");
			}

			return userId.ToString();
		}

		private bool SetAnonymousUserId(string userId, string regPath)
		{
			try
			{
				var key = RegistryWrapper.LocateKey(regPath, true, true);
				// A null key skips the write and the method still returns true; only an exception
				// gives false.
				key?.SetValue("UserID", userId, Microsoft.Win32.RegistryValueKind.String);
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Information, "Exception while SetAnonymousUserId(" + regPath + "). ErrMsg: " + ex.Message);
				return false;
			}
			return true;
		}

		private async Task<string> GetDeviceIdAsync()
		{
			var deviceId = string.Empty;

			try
			{
				var machineInfo = await this._machineInfoAgent.GetSystemInformationAsync();
				// Null machine info passes a null serial, which CalculateDeviceId rejects with an
				// ArgumentException caught below, leaving the device id empty.
				deviceId = this.CalculateDeviceId(machineInfo?.SerialNumber);
			}
			catch (Exception ex)
			{
				Logger.Log(ex, "UserDeviceDataAgent: exception trying to get the anonymous device Id");
			}

			return deviceId;
		}

		private string CalculateDeviceId(string serialNumber)
		{
			if (string.IsNullOrWhiteSpace(serialNumber))
			{
				throw new ArgumentException($"UserDeviceDataAgent: Serial number '{serialNumber}' was null/whitespace");
			}

			// Salt is prepended before hashing, so the same serial always yields the same id, and
			// the serial itself does not appear in it.
			return SHA256Wrapper.GetSha256Hash(Salt + serialNumber);
		}

		#endregion
	}
}
