/*
 * Reverses the subscribe handler: it parses the same JSON key list and calls Unsubscribe on each
 * key's RegMonitor. A null value name maps to the empty string so it matches the name used at
 * subscribe time. A null or empty list returns success. The first exception returns error -1, and
 * the keys after it are not processed.
 */
using System;
using System.Linq;
using GarneVel.CoreAddin.ContractHandlers.RegEventContract.Service;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.RegEventContract
{
	public class UnSubscribeCommand
	{
		public static Response Handle(string payload, Action<Response> reportProgress)
		{
			var subArgs = payload.FromJson<RegistryChangeEventSubArgs>();
			if (subArgs?.Keys != null && subArgs.Keys.Length > 0)
			{
				foreach (var key in subArgs.Keys)
				{
					try
					{
                        RegMonitorManager.GetInstance(key.KeyPath, key.Is32BitView).Unsubscribe(key.ValueName ?? string.Empty);
                        LogUtil.Logger.Info(key.KeyPath + " is removed from monitor.");
					}
					catch (Exception e)
					{
						var msg = "Try unsubscribe " + key.KeyPath + " error: " + e.Message;
						LogUtil.Logger.Error(msg);
						return new Response { ErrorDesc = msg, ErrorCode = -1 };
					}
				}
			}

			return new Response() { ErrorDesc = "Handle unsubscribe reg change event complete" };
		}
    }
}
